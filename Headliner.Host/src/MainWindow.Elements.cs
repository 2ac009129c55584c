/*
 * Binds the main window's markup elements to code by integer connection id. ConnectElement
 * receives an id and the element it stands for, casts the element to the type that id expects, and
 * then subscribes one of the window's handlers, stores the element in one of the internal fields,
 * or does both. The fields stay null until ConnectElement has run for their id, so code that reads
 * them must run after the connections are made. Many ids share a handler, and such a handler has
 * to tell its senders apart; ids that match no case are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Headliner.Host;

/// <summary>
/// Headliner Main window: search, singer rotation, queue, history and player controls.
/// Controls that are not wired yet route to a soon dialog.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each field is assigned in only one place, the ConnectElement case for its id (RootGrid by id
    /// 68, LibStatus by id 270), and holds null before that call.
    /// </summary>
    internal Grid RootGrid;
    internal TextBlock MaxGlyph;
    internal TextBlock RoundText;
    internal TextBox BreakBox;
    internal TextBlock AvgText;
    internal Button DynamicBtn;
    internal TextBlock LockHint;
    internal ListBox PinList;
    internal ListBox SingerList;
    internal TextBlock QueueHeader;
    internal TextBlock HdrDate;
    internal TextBlock HdrTitle;
    internal TextBlock HdrArtist;
    internal ListBox QueueList;
    internal TabControl LeftTabs;
    internal TabItem SearchTab;
    internal DockPanel SearchPanel;
    internal TextBox SearchBox;
    internal Button MicBtn;
    internal Button PinBtn;
    internal TextBlock SortTitle;
    internal TextBlock SortArtist;
    internal Border SaytSwitch;
    internal Ellipse SaytKnob;
    internal Border SaytHelp;
    internal TextBlock ResultInfo;
    internal ListBox ResultList;
    internal Grid EqHost;
    /// <summary>
    /// The Insta, Audio and Video groups each hold three set buttons, a use button, a config
    /// button, a hint and a grid, and Audio adds a volume slider. Only the Insta buttons get click
    /// handlers in ConnectElement.
    /// </summary>
    internal Button InstaSetA;
    internal Button InstaSetB;
    internal Button InstaSetC;
    internal Button InstaUse;
    internal Button InstaCfg;
    internal TextBlock InstaHint;
    internal UniformGrid InstaGrid;
    internal Button AudioSetA;
    internal Button AudioSetB;
    internal Button AudioSetC;
    internal Button AudioUse;
    internal Button AudioCfg;
    internal TextBlock AudioHint;
    internal Slider AudioVolSlider;
    internal UniformGrid AudioGrid;
    internal Button VideoSetA;
    internal Button VideoSetB;
    internal Button VideoSetC;
    internal Button VideoUse;
    internal Button VideoCfg;
    internal TextBlock VideoHint;
    internal UniformGrid VideoGrid;
    internal Border ChoicePanel;
    internal Button StartNextBtn;
    internal Button StopBtn;
    internal TextBlock InstructionText;
    internal TextBlock LcdTitle;
    internal TextBlock TimeText;
    internal TextBlock LcdKeyText;
    internal TextBlock NowText;
    internal TextBlock RemainingText;
    internal ProgressBar Progress;
    internal RadioButton RuleSelect;
    internal RadioButton RuleRotate;
    internal RadioButton RuleDelete;
    internal RadioButton RuleAuto;
    internal Button AutoRecBtn;
    internal Grid AutoRecPanel;
    internal ProgressBar RecMeterL;
    internal ProgressBar RecMeterR;
    internal TextBlock RecPeakText;
    internal TextBlock KeyText;
    internal TextBlock TempoText;
    internal Slider PlayerVolSlider;
    internal TextBlock PlayerVolText;
    internal Rectangle MeterL;
    internal Ellipse ClipL;
    internal Ellipse ClipR;
    internal Rectangle MeterR;
    internal Button ChanL;
    internal Button ChanR;
    internal Button PauseBtn;
    internal TextBlock SeekElapsed;
    internal Slider SeekSlider;
    internal TextBlock SeekTotal;
    internal Image PreviewImage;
    internal TextBlock PreviewHint;
    internal TextBlock BackstageHint;
    internal TextBlock StatusText;
    internal TextBlock DateText;
    internal TextBlock PowerText;
    internal TextBlock LibStatus;

    /// <summary>
    /// Each case casts target directly, so an element of the wrong type throws InvalidCastException
    /// instead of being skipped. For example, id 1 must be the Window itself and id 145 must be a
    /// TextBox. With no default branch, an id that no case lists does nothing.
    /// </summary>
    private void ConnectElement(int connectionId, object target)
    {
        // Cases must not overlap. A new case for an id already inside a range, such as 20 inside
        // 16 to 27, will not compile if written after that range. Written before it, the new case
        // quietly takes that id away from the range's handler.
        switch (connectionId)
        {
            // Id 1 is the window itself rather than a child element, so Window_Closing is attached
            // to the window's own Closing event.
            case 1:
                ((Window)target).Closing += Window_Closing;
                break;

            // Menu items
            case >= 2 and <= 6:
            // Soon_Click also serves buttons 76, 78, 83 and 264 and the TextBlock at id 85 through
            // MouseLeftButtonUp. It is therefore bound both as a RoutedEventHandler and as a
            // MouseButtonEventHandler, so its second parameter must be RoutedEventArgs or a base
            // of it, not MouseButtonEventArgs.
            case 12:
            case >= 28 and <= 30:
            case 164:
            case 187:
                ((MenuItem)target).Click += Soon_Click;
                break;
            // Exit_Click is also attached to button 72, so its sender may be a MenuItem or a
            // Button.
            case 7:
                ((MenuItem)target).Click += Exit_Click;
                break;
            // FocusSearch_Click is shared with buttons 106 and 146.
            case 8:
                ((MenuItem)target).Click += FocusSearch_Click;
                break;
            case 9:
                ((MenuItem)target).Click += IndexCatalog_Click;
                break;
            case 10:
                ((MenuItem)target).Click += Load_Click;
                break;
            case 11:
                ((MenuItem)target).Click += ExportSongList_Click;
                break;
            case 13:
                ((MenuItem)target).Click += Reassociate_Click;
                break;
            case 14:
                ((MenuItem)target).Click += ImportCompuHost_Click;
                break;
            // Thirteen menu items, ids 16 to 27 plus 32, share Option_Click, which must work out
            // from its sender which option was clicked.
            case >= 16 and <= 27:
            case 32:
                ((MenuItem)target).Click += Option_Click;
                break;
            case 33:
                ((MenuItem)target).Click += HideAudience_Click;
                break;
            case 34:
                ((MenuItem)target).Click += ResetWindows_Click;
                break;
            // Audience_Click is shared with button 262, as Dj_Click below is shared with button
            // 263.
            case 35:
                ((MenuItem)target).Click += Audience_Click;
                break;
            case 36:
                ((MenuItem)target).Click += Dj_Click;
                break;
            case 37:
                ((MenuItem)target).Click += Manual_Click;
                break;
            case 38:
                ((MenuItem)target).Click += Faq_Click;
                break;
            case 39:
                ((MenuItem)target).Click += HelpTopics_Click;
                break;
            case 40:
                ((MenuItem)target).Click += Shortcuts_Click;
                break;
            case 41:
                ((MenuItem)target).Click += SaveManual_Click;
                break;
            case 42:
                ((MenuItem)target).Click += License_Click;
                break;
            case 43:
                ((MenuItem)target).Click += CheckUpdate_Click;
                break;
            case 44:
                ((MenuItem)target).Click += Website_Click;
                break;
            case 45:
                ((MenuItem)target).Click += SysInfo_Click;
                break;
            case 46:
                ((MenuItem)target).Click += ResetHidden_Click;
                break;
            case 47:
                ((MenuItem)target).Click += About_Click;
                break;
            case 49:
                ((MenuItem)target).Click += SingerUp_Click;
                break;
            case 50:
                ((MenuItem)target).Click += SingerDown_Click;
                break;
            // SingerRemove_Click is also attached to button 94, so it runs from both the menu item
            // and the button.
            case 51:
                ((MenuItem)target).Click += SingerRemove_Click;
                break;
            case 52:
                ((MenuItem)target).Click += LockRows_Click;
                break;
            // Three separate groups of five ids share ListFont_Click, so the sender decides which
            // item was picked.
            case >= 53 and <= 57:
            case >= 127 and <= 131:
            case >= 171 and <= 175:
                ((MenuItem)target).Click += ListFont_Click;
                break;
            // Three separate groups of ten ids share ListFace_Click, with the sender again telling
            // them apart.
            case >= 58 and <= 67:
            case >= 132 and <= 141:
            case >= 176 and <= 185:
                ((MenuItem)target).Click += ListFace_Click;
                break;
            case 120:
                ((MenuItem)target).Click += StartSong_Click;
                break;
            // QueueRemove_Click is shared with button 110.
            case 121:
                ((MenuItem)target).Click += QueueRemove_Click;
                break;
            case 122:
                ((MenuItem)target).Click += QueueLock_Click;
                break;
            case 123:
                ((MenuItem)target).Click += QueueClear_Click;
                break;
            case 124:
                ((MenuItem)target).Click += LoadPlaylist_Click;
                break;
            case 125:
                ((MenuItem)target).Click += SavePlaylist_Click;
                break;
            case 126:
                ((MenuItem)target).Click += QueueView_Click;
                break;
            case 158:
                ((MenuItem)target).Click += AddSong_Click;
                break;
            case 159:
                ((MenuItem)target).Click += SwapSong_Click;
                break;
            // Three menu items share SongFlag_Click, which has to read its sender to know which
            // flag was chosen.
            case >= 160 and <= 162:
                ((MenuItem)target).Click += SongFlag_Click;
                break;
            case 163:
                ((MenuItem)target).Click += AddToSongbase_Click;
                break;
            case 165:
                ((MenuItem)target).Click += ListAll_Click;
                break;
            case 166:
                ((MenuItem)target).Click += LastPlayed_Click;
                break;
            // Four menu items, ids 167 to 170, share ListFlagged_Click.
            case >= 167 and <= 170:
                ((MenuItem)target).Click += ListFlagged_Click;
                break;
            case 186:
                ((MenuItem)target).Click += DupToggle_Click;
                break;
            case 188:
                ((MenuItem)target).Click += Sayt_Click;
                break;

            // Context menus
            case 15:
            // Opened is raised each time a context menu opens, not once, so Options_Opened runs on
            // every opening of either of these two menus.
            case 31:
                ((ContextMenu)target).Opened += Options_Opened;
                break;
            // Three menus share ListMenu_Opened, and it runs on every opening of each of them.
            case 48:
            case 119:
            case 157:
                ((ContextMenu)target).Opened += ListMenu_Opened;
                break;

            // Unnamed buttons
            case 69:
                ((Button)target).Click += MinBtn_Click;
                break;
            case 70:
                ((Button)target).Click += MaxBtn_Click;
                break;
            case 72:
                ((Button)target).Click += Exit_Click;
                break;
            // Seven buttons share Menu_Click: 73 to 75, 77 and 79 to 81.
            case >= 73 and <= 75:
            case 77:
            case >= 79 and <= 81:
                ((Button)target).Click += Menu_Click;
                break;
            case 76:
            case 78:
            case 83:
            case 264:
                ((Button)target).Click += Soon_Click;
                break;
            case 82:
                ((Button)target).Click += NewSession_Click;
                break;
            case 92:
                ((Button)target).Click += AddSinger_Click;
                break;
            case 93:
                ((Button)target).Click += EditSinger_Click;
                break;
            case 94:
                ((Button)target).Click += SingerRemove_Click;
                break;
            case 95:
                ((Button)target).Click += SingerRotate_Click;
                break;
            case 96:
                ((Button)target).Click += SingerActive_Click;
                break;
            // Eight buttons share Nav_Click, in two blocks of four ids.
            case >= 97 and <= 100:
            case >= 114 and <= 117:
                ((Button)target).Click += Nav_Click;
                break;
            case 104:
                ((Button)target).Click += ShowQueue_Click;
                break;
            case 105:
                ((Button)target).Click += ShowHistory_Click;
                break;
            case 106:
            case 146:
                ((Button)target).Click += FocusSearch_Click;
                break;
            case 107:
                ((Button)target).Click += PhysicalMedia_Click;
                break;
            case 108:
                ((Button)target).Click += GuestMedia_Click;
                break;
            case 109:
                ((Button)target).Click += EditSong_Click;
                break;
            case 110:
                ((Button)target).Click += QueueRemove_Click;
                break;
            case 148:
                ((Button)target).Click += Dice_Click;
                break;
            case 215:
                ((Button)target).Click += ChoiceRotate_Click;
                break;
            case 216:
                ((Button)target).Click += ChoiceStay_Click;
                break;
            case 217:
                ((Button)target).Click += ChoiceDelete_Click;
                break;
            case 220:
                ((Button)target).Click += Cancel_Click;
                break;
            case 237:
                ((Button)target).Click += RecPeakReset_Click;
                break;
            case 238:
                ((Button)target).Click += KeyDown_Click;
                break;
            case 240:
                ((Button)target).Click += KeyUp_Click;
                break;
            case 241:
                ((Button)target).Click += TempoDown_Click;
                break;
            case 243:
                ((Button)target).Click += TempoUp_Click;
                break;
            case 253:
                ((Button)target).Click += Rewind_Click;
                break;
            case 254:
                ((Button)target).Click += Play_Click;
                break;
            case 256:
                ((Button)target).Click += PlayerStop_Click;
                break;
            case 262:
                ((Button)target).Click += Audience_Click;
                break;
            case 263:
                ((Button)target).Click += Dj_Click;
                break;
            // The up handler is hooked both to PreviewMouseLeftButtonUp and to MouseLeave, so it
            // runs on release and also when the pointer leaves the button. AvgArrow_Up's second
            // parameter must therefore be MouseEventArgs or a base of it, because MouseLeave
            // supplies MouseEventArgs. The preview events are used because Button handles the
            // plain left-button events for its own click logic, and the tunnelling preview events
            // reach these subscribers first.
            case 88:
            case 89:
            {
                var arrow = (Button)target;
                arrow.PreviewMouseLeftButtonDown += AvgArrow_Down;
                arrow.PreviewMouseLeftButtonUp += AvgArrow_Up;
                arrow.MouseLeave += AvgArrow_Up;
                break;
            }

            // Clickable text and borders
            case 85:
                ((TextBlock)target).MouseLeftButtonUp += Soon_Click;
                break;
            // Border has no Click event, so MeterReset_Click here and Backstage_Click at id 265
            // run on left-button release over the border.
            case 246:
                ((Border)target).MouseLeftButtonUp += MeterReset_Click;
                break;
            case 265:
                ((Border)target).MouseLeftButtonUp += Backstage_Click;
                break;

            // Named elements
            case 68:
                RootGrid = (Grid)target;
                break;
            case 71:
                MaxGlyph = (TextBlock)target;
                break;
            case 84:
                RoundText = (TextBlock)target;
                break;
            case 86:
                BreakBox = (TextBox)target;
                // TextChanged fires on every edit to the text, including text assigned from code,
                // not only when editing finishes.
                BreakBox.TextChanged += BreakBox_Changed;
                break;
            case 87:
                AvgText = (TextBlock)target;
                break;
            case 90:
                DynamicBtn = (Button)target;
                DynamicBtn.Click += AvgDynamic_Click;
                break;
            case 91:
                LockHint = (TextBlock)target;
                break;
            case 101:
                PinList = (ListBox)target;
                // PinList and SingerList share SingerList_DoubleClick but keep separate
                // SelectionChanged handlers. The double-click handler has to use its sender to
                // know which list was clicked.
                PinList.MouseDoubleClick += SingerList_DoubleClick;
                PinList.SelectionChanged += PinList_SelectionChanged;
                break;
            case 102:
                SingerList = (ListBox)target;
                SingerList.MouseDoubleClick += SingerList_DoubleClick;
                SingerList.SelectionChanged += SingerList_SelectionChanged;
                break;
            case 103:
                QueueHeader = (TextBlock)target;
                break;
            case 111:
                HdrDate = (TextBlock)target;
                // The three history headers share HistHeader_Click, and the sender identifies the
                // clicked column header.
                HdrDate.MouseLeftButtonUp += HistHeader_Click;
                break;
            case 112:
                HdrTitle = (TextBlock)target;
                HdrTitle.MouseLeftButtonUp += HistHeader_Click;
                break;
            case 113:
                HdrArtist = (TextBlock)target;
                HdrArtist.MouseLeftButtonUp += HistHeader_Click;
                break;
            case 118:
                QueueList = (ListBox)target;
                // The preview event tunnels down before the list and its items handle the press.
                // QueueList_PreviewDown therefore sees a left press before the list acts on it,
                // for example before the selection changes.
                QueueList.PreviewMouseLeftButtonDown += QueueList_PreviewDown;
                break;
            case 142:
                LeftTabs = (TabControl)target;
                break;
            case 143:
                SearchTab = (TabItem)target;
                break;
            case 144:
                SearchPanel = (DockPanel)target;
                break;
            case 145:
                SearchBox = (TextBox)target;
                // TextChanged fires on every keystroke, while KeyDown lets SearchBox_KeyDown react
                // to individual keys in the same box.
                SearchBox.TextChanged += SearchBox_TextChanged;
                SearchBox.KeyDown += SearchBox_KeyDown;
                break;
            case 147:
                MicBtn = (Button)target;
                // A press and a release are handled separately, which supports press-and-hold
                // behaviour. The preview events are needed because Button handles the plain
                // left-button events itself.
                MicBtn.PreviewMouseLeftButtonDown += Mic_Down;
                MicBtn.PreviewMouseLeftButtonUp += Mic_Up;
                break;
            case 149:
                PinBtn = (Button)target;
                PinBtn.Click += Pin_Click;
                break;
            case 150:
                SortTitle = (TextBlock)target;
                // SortTitle and SortArtist share SortBy_Click, so the sender tells which sort
                // column was chosen.
                SortTitle.MouseLeftButtonUp += SortBy_Click;
                break;
            case 151:
                SortArtist = (TextBlock)target;
                SortArtist.MouseLeftButtonUp += SortBy_Click;
                break;
            case 152:
                SaytSwitch = (Border)target;
                // SaytSwitch reacts to MouseLeftButtonUp on a Border. SaytKnob and SaytHelp are
                // only stored here.
                SaytSwitch.MouseLeftButtonUp += SaytSwitch_Click;
                break;
            case 153:
                SaytKnob = (Ellipse)target;
                break;
            case 154:
                SaytHelp = (Border)target;
                break;
            case 155:
                ResultInfo = (TextBlock)target;
                break;
            case 156:
                ResultList = (ListBox)target;
                // Both left and right presses are caught in the tunnelling phase, before the
                // list's own item handling.
                ResultList.PreviewMouseLeftButtonDown += ResultList_PreviewDown;
                ResultList.PreviewMouseRightButtonDown += ResultList_RightDown;
                break;
            case 191:
                EqHost = (Grid)target;
                break;
            case 192:
                InstaSetA = (Button)target;
                // The three Insta set buttons share InstaSet_Click.
                InstaSetA.Click += InstaSet_Click;
                break;
            case 193:
                InstaSetB = (Button)target;
                InstaSetB.Click += InstaSet_Click;
                break;
            case 194:
                InstaSetC = (Button)target;
                InstaSetC.Click += InstaSet_Click;
                break;
            case 195:
                InstaUse = (Button)target;
                // InstaUse and InstaCfg share InstaMode_Click, which distinguishes them by sender.
                InstaUse.Click += InstaMode_Click;
                break;
            case 196:
                InstaCfg = (Button)target;
                InstaCfg.Click += InstaMode_Click;
                break;
            case 197:
                InstaHint = (TextBlock)target;
                break;
            case 198:
                InstaGrid = (UniformGrid)target;
                break;
            case 199:
                // The Audio and Video buttons, slider, hints and grids are only stored, and this
                // method subscribes to none of their events.
                AudioSetA = (Button)target;
                break;
            case 200:
                AudioSetB = (Button)target;
                break;
            case 201:
                AudioSetC = (Button)target;
                break;
            case 202:
                AudioUse = (Button)target;
                break;
            case 203:
                AudioCfg = (Button)target;
                break;
            case 204:
                AudioHint = (TextBlock)target;
                break;
            case 205:
                AudioVolSlider = (Slider)target;
                break;
            case 206:
                AudioGrid = (UniformGrid)target;
                break;
            case 207:
                VideoSetA = (Button)target;
                break;
            case 208:
                VideoSetB = (Button)target;
                break;
            case 209:
                VideoSetC = (Button)target;
                break;
            case 210:
                VideoUse = (Button)target;
                break;
            case 211:
                VideoCfg = (Button)target;
                break;
            case 212:
                VideoHint = (TextBlock)target;
                break;
            case 213:
                VideoGrid = (UniformGrid)target;
                break;
            case 214:
                ChoicePanel = (Border)target;
                break;
            case 218:
                StartNextBtn = (Button)target;
                StartNextBtn.Click += StartNext_Click;
                break;
            case 219:
                StopBtn = (Button)target;
                StopBtn.Click += Stop_Click;
                break;
            case 221:
                InstructionText = (TextBlock)target;
                break;
            case 222:
                LcdTitle = (TextBlock)target;
                break;
            case 223:
                TimeText = (TextBlock)target;
                break;
            case 224:
                LcdKeyText = (TextBlock)target;
                break;
            case 225:
                NowText = (TextBlock)target;
                break;
            case 226:
                RemainingText = (TextBlock)target;
                break;
            case 227:
                Progress = (ProgressBar)target;
                break;
            case 228:
                RuleSelect = (RadioButton)target;
                // Checked fires only when a radio button becomes checked, so Rule_Checked sees the
                // newly chosen rule of the four. The button being cleared raises Unchecked, which
                // is not subscribed.
                RuleSelect.Checked += Rule_Checked;
                break;
            case 229:
                RuleRotate = (RadioButton)target;
                RuleRotate.Checked += Rule_Checked;
                break;
            case 230:
                RuleDelete = (RadioButton)target;
                RuleDelete.Checked += Rule_Checked;
                break;
            case 231:
                RuleAuto = (RadioButton)target;
                RuleAuto.Checked += Rule_Checked;
                break;
            case 232:
                AutoRecBtn = (Button)target;
                AutoRecBtn.Click += AutoRecord_Click;
                break;
            case 233:
                AutoRecPanel = (Grid)target;
                break;
            case 234:
                RecMeterL = (ProgressBar)target;
                break;
            case 235:
                RecMeterR = (ProgressBar)target;
                break;
            case 236:
                RecPeakText = (TextBlock)target;
                break;
            case 239:
                KeyText = (TextBlock)target;
                break;
            case 242:
                TempoText = (TextBlock)target;
                break;
            case 244:
                PlayerVolSlider = (Slider)target;
                // ValueChanged fires on every change of Value, including each step of a drag and
                // values set from code.
                PlayerVolSlider.ValueChanged += PlayerVol_Changed;
                break;
            case 245:
                PlayerVolText = (TextBlock)target;
                break;
            case 247:
                MeterL = (Rectangle)target;
                break;
            case 248:
                ClipL = (Ellipse)target;
                break;
            case 249:
                ClipR = (Ellipse)target;
                break;
            case 250:
                MeterR = (Rectangle)target;
                break;
            case 251:
                ChanL = (Button)target;
                // ChanL and ChanR share Chan_Click, which tells the channels apart by sender.
                ChanL.Click += Chan_Click;
                break;
            case 252:
                ChanR = (Button)target;
                ChanR.Click += Chan_Click;
                break;
            case 255:
                PauseBtn = (Button)target;
                PauseBtn.Click += Pause_Click;
                break;
            case 257:
                SeekElapsed = (TextBlock)target;
                break;
            case 258:
                // SeekSlider is stored without a handler here, unlike PlayerVolSlider.
                SeekSlider = (Slider)target;
                break;
            case 259:
                SeekTotal = (TextBlock)target;
                break;
            case 260:
                PreviewImage = (Image)target;
                break;
            case 261:
                PreviewHint = (TextBlock)target;
                break;
            // BackstageHint is a separate element from the Border at id 265 that carries
            // Backstage_Click.
            case 266:
                BackstageHint = (TextBlock)target;
                break;
            case 267:
                // The status texts at ids 267 to 270 are only stored in this method.
                StatusText = (TextBlock)target;
                break;
            case 268:
                DateText = (TextBlock)target;
                break;
            case 269:
                PowerText = (TextBlock)target;
                break;
            case 270:
                LibStatus = (TextBlock)target;
                break;
        }
    }
}
