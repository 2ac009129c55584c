/*
 * Main operator window for the karaoke host. The constructor restores settings and the saved
 * singer rotation, wires keyboard shortcuts and seek-slider dragging, and starts the timers. A
 * second, async Loaded handler loads the song catalog, opens the performer screen unless Solo Mode
 * is on, and closes the splash screen. Context-menu options are keyed by their MenuItem Tag
 * strings and routed through GetOpt and SetOpt, which also keep some options mutually exclusive.
 * Changes to Setup, layout and output are pushed to _audience, the performer screen, which may be
 * null, so every push uses a null-conditional call.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Headliner.Audio;
using Headliner.Core.Catalog;
using Headliner.Core.Playback;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _usbTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly BitPlayer _bits = new();
    private readonly Slider[] _eqSliders = new Slider[10];
    /// <summary>
    /// One slot per button, sized by the InstaPerSet constant.
    /// </summary>
    private readonly Button[] _instaBtn = new Button[InstaPerSet];
    /// <summary>
    /// Starts at -1, which no index into _instaBtn can equal.
    /// </summary>
    private int _instaKey = -1;
    private readonly PerformanceRecorder _rec = new();
    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so a comparison against the current time
    /// reads as already past.
    /// </summary>
    private DateTime _recEndAt = DateTime.MinValue;
    private string _recWho = "";
    private string _recTitle = "";
    private string _recLabel = "";
    private readonly HostServices _svc = new();
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// 33 ms is roughly 30 ticks a second; each tick runs Tick.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// The last rotation text read or written; SaveRotation compares against it so an unchanged
    /// rotation is not written again.
    /// </summary>
    private string _lastSaved = "";
    private DateTime _lastStopClick = DateTime.MinValue;
    /// <summary>
    /// Runs as a field initializer, so promos are loaded before the constructor body starts.
    /// </summary>
    private List<PromoLine> _promos = PromoStore.Load();
    private readonly FrameBitmap _preview = new();
    /// <summary>
    /// Defaults to true but is replaced by the saved LockRows setting in the constructor.
    /// </summary>
    private bool _lockRows = true;
    private string _modelDownloadProgress = "";
    /// <summary>
    /// History sorting starts on the "date" key, ascending.
    /// </summary>
    private string _histSort = "date";
    private bool _histAsc = true;

    public MainWindow()
    {
        // Each Splash.Step reports a rising progress fraction (0.12, 0.3, 0.48, then 0.8) with a
        // set of messages for that stage.
        Splash.Step("Opening your settings", 0.12, new[] { "Dusting off the song books...", "Counting the microphones...", "Asking the speakers to behave..." });
        InitializeComponent();
        WireDragDrop();
        // This must follow InitializeComponent, because the named controls exist only after it
        // runs.
        PlayerVolSlider.Value = _svc.Settings.PlayerVolume;
        Closed += (_, _) =>
        {
            // Errors are swallowed so that closing the performer screen cannot interrupt the main
            // window's shutdown.
            try { _audience?.Close(); } catch { }
        };
        // Demo mode is recomputed from the licence on every start, never taken from the saved
        // value.
        _svc.Settings.DemoMode = !_svc.Licence.IsLicensed;
        InitTools();
        // Passing true for handledEventsToo lets this handler see mouse events that the slider
        // already handles itself. _seeking marks a drag in progress, so a seek is sent once on
        // release instead of on every value change.
        SeekSlider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, _) => _seeking = true), true);
        SeekSlider.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) =>
        {
            // A button release with no matching press on the slider does nothing.
            if (!_seeking)
                return;
            _seeking = false;
            _svc.Stage.Seek(TimeSpan.FromSeconds(SeekSlider.Value));
        }), true);
        StateChanged += (_, _) => UpdateWindowFrame();
        Loaded += (_, _) => UpdateWindowFrame();
        ApplyListFonts();
        ApplyQueueView();
        UpdateSaytLabel();
        UpdateSortLabels();
        ApplyOutputs();
        _lockRows = _svc.Settings.LockRows;
        Splash.Step("Remembering your singers", 0.3, new[] { "Reading the sign-up sheet...", "Checking who loves a power ballad...", "Saving the best seat for the birthday singer..." });
        // _loadingRule stays true from here until the average controls are synced, bracketing
        // LoadRotation, SetRuleButtons, BreakBox and SyncAvgControls.
        _loadingRule = true;
        LoadRotation();
        SetRuleButtons();
        BreakBox.Text = _svc.Engine.BreakPointNewSingers.ToString();
        SyncAvgControls();
        _loadingRule = false;
        // The checks run in order: F1 help, Ctrl+F Solo Mode, Ctrl+F4 swap (only while the result
        // list has focus), then the DJ talk key. Modifiers must equal Control exactly, so
        // Ctrl+Shift+F does not match.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpDocs.Open(this, "manual.html", null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleSolo();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.Control && ResultList.IsKeyboardFocusWithin)
            {
                // The click handler is called directly, so null stands in for its event args.
                SwapSong_Click(this, null!);
                e.Handled = true;
                return;
            }
            // Auto-repeat presses are ignored so that holding the talk key calls TalkOver(true)
            // only once; the key-up handler below turns talk-over off.
            if (_dj != null && !e.IsRepeat && DjWindow.RealKey(e) == DjWindow.TalkKeyOf(_svc.Settings))
            {
                _dj.TalkOver(true);
                // Alt combinations and F10 arrive as Key.System; marking them handled keeps
                // Windows from treating them as menu keys.
                if (e.Key == Key.System)
                    e.Handled = true;
            }
        };
        PreviewKeyUp += (_, e) =>
        {
            if (_dj != null && DjWindow.RealKey(e) == DjWindow.TalkKeyOf(_svc.Settings))
            {
                _dj.TalkOver(false);
                if (e.Key == Key.System)
                    e.Handled = true;
            }
        };
        // The 33 ms timer starts here, before the library has loaded in the Loaded handler.
        _timer.Tick += Tick;
        _timer.Start();
        StartUsbWatch();
        OfferCompuHostOnFirstRun();
        _clockTimer.Tick += (_, _) => UpdateClockAndPower();
        _clockTimer.Start();
        UpdateClockAndPower();
        // This handler runs after the window is shown, so the library loads with the UI already
        // visible.
        Loaded += async (_, _) =>
        {
            Splash.Step("Loading your song list", 0.48, new[] { "Alphabetizing the classics...", "Shuffling the songbook...", "Tidying the shelves...", "Finding every last Sinatra..." });
            await LoadLibraryAsync();
            RefreshAll();
            // N0 adds thousands separators, for example "12,345 songs ready"; an empty or missing
            // catalog shows "Song list ready".
            Splash.Step((_svc.Catalog?.SongCount ?? 0) > 0 ? $"{_svc.Catalog!.SongCount:N0} songs ready" : "Song list ready", 0.8,
                new[] { "Dimming the house lights...", "Polishing the star...", "Rolling out the red carpet..." });
            if (_svc.Settings.SearchFloating)
                FloatSearch();
            // The performer screen opens only if Solo Mode is off and no screen is already open.
            if (!_svc.Settings.SoloMode && _audience == null)
                Audience_Click(this, new RoutedEventArgs());
            PrepareDictation();
            Splash.Trace("performer screen and dictation ready");
            Splash.Done("Showtime!");
            VlcDeck.WarmUp();
            CheckLicensesAsync();
            // ApplicationIdle priority defers the backup reminder until the dispatcher has
            // finished its startup work.
            Dispatcher.BeginInvoke(new Action(CheckBackupReminder), DispatcherPriority.ApplicationIdle);
        };
    }

    /// <summary>
    /// Kept in the same data folder as the other host settings.
    /// </summary>
    private static string RotationFile => Path.Combine(HostSettings.DataFolder, "rotation.json");

    private void LoadRotation()
    {
        try
        {
            if (File.Exists(RotationFile))
            {
                _svc.Engine.ImportState(File.ReadAllText(RotationFile));
                // The re-exported form is stored, not the raw file text, so the first SaveRotation
                // after startup finds no change and skips the write.
                _lastSaved = _svc.Engine.ExportState();
            }
        }
        catch (Exception ex)
        {
            // The engine keeps whatever state it had before, and startup goes on.
            Say("The saved singer list could not be read, so it was skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// force skips the unchanged check; NewSession_Click uses it so the cleared list is always
    /// written.
    /// </summary>
    private void SaveRotation(bool force = false)
    {
        try
        {
            string state = _svc.Engine.ExportState();
            if (!force && state == _lastSaved)
                return;
            Directory.CreateDirectory(HostSettings.DataFolder);
            // The state is written to a temp file and then moved over rotation.json with overwrite
            // on. A write that fails partway therefore leaves the previous rotation file whole.
            string tmp = RotationFile + ".tmp";
            File.WriteAllText(tmp, state);
            File.Move(tmp, RotationFile, true);
            // Updated only after the move succeeds, so a failed save is tried again on the next
            // call.
            _lastSaved = state;
        }
        catch (Exception ex) { Say("The singer list could not be saved: " + ex.Message); }
    }

    /// <summary>A menu button opens the context menu named by its Tag, below the button.</summary>
    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button whose Tag is a string naming a ContextMenu
        // resource.
        if (sender is not Button b || b.Tag is not string key || FindResource(key) is not ContextMenu m)
            return;
        m.PlacementTarget = b;
        m.Placement = PlacementMode.Bottom;
        m.IsOpen = true;
    }

    /// <summary>
    /// Unknown keys read as false. "Solo" comes from whether the performer screen exists, not from
    /// the SoloMode setting, and "AutoPlacementOff" reads FloatAudience.
    /// </summary>
    private bool GetOpt(string key)
    {
        var s = _svc.Settings;
        return key switch
        {
            "QuickLaunch" => s.QuickLaunch,
            "DoubleStop" => s.DoubleStop,
            "HistoryAtRequest" => s.HistoryAtRequest,
            "AutoDeactIfEmpty" => s.AutoDeactIfEmpty,
            "AutoDeactAlways" => s.AutoDeactAlways,
            "AutoDeleteIfEmpty" => s.AutoDeleteIfEmpty,
            "SilenceDetect" => s.SilenceDetect,
            "VolumeNorm" => s.VolumeNorm,
            "AutoFadeStop" => s.AutoFadeStop,
            "NoConfirmPerformer" => s.NoConfirmPerformer,
            "NoConfirmHistory" => s.NoConfirmHistory,
            "Solo" => _audience == null,
            "AutoPlacementOff" => s.FloatAudience,
            _ => false
        };
    }

    /// <summary>
    /// QuickLaunch and DoubleStop exclude each other, and at most one of the three
    /// auto-deactivate/delete options can be on. Turning an option off leaves the others alone.
    /// Unknown keys, including "Solo" and "AutoPlacementOff", change nothing here, but prefs are
    /// still saved.
    /// </summary>
    private void SetOpt(string key, bool v)
    {
        var s = _svc.Settings;
        switch (key)
        {
            case "QuickLaunch":
                s.QuickLaunch = v;
                if (v) s.DoubleStop = false;
                break;
            case "DoubleStop":
                s.DoubleStop = v;
                if (v) s.QuickLaunch = false;
                break;
            case "HistoryAtRequest":
                s.HistoryAtRequest = v;
                break;
            case "AutoDeactIfEmpty":
                s.AutoDeactIfEmpty = v;
                if (v)
                {
                    s.AutoDeactAlways = false;
                    s.AutoDeleteIfEmpty = false;
                }
                break;
            case "AutoDeactAlways":
                s.AutoDeactAlways = v;
                if (v)
                {
                    s.AutoDeactIfEmpty = false;
                    s.AutoDeleteIfEmpty = false;
                }
                break;
            case "AutoDeleteIfEmpty":
                s.AutoDeleteIfEmpty = v;
                if (v)
                {
                    s.AutoDeactIfEmpty = false;
                    s.AutoDeactAlways = false;
                }
                break;
            case "SilenceDetect":
                s.SilenceDetect = v;
                break;
            case "VolumeNorm":
                s.VolumeNorm = v;
                break;
            case "AutoFadeStop":
                s.AutoFadeStop = v;
                break;
            case "NoConfirmPerformer":
                s.NoConfirmPerformer = v;
                break;
            case "NoConfirmHistory":
                s.NoConfirmHistory = v;
                break;
        }
        SavePrefs();
    }

    /// <summary>Tick each option item to match its setting.</summary>
    private void Options_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu m)
            return;
        // Only the menu's direct items are marked; items inside submenus are not visited.
        foreach (var o in m.Items)
        {
            if (o is MenuItem it && it.Tag is string key)
                it.IsChecked = GetOpt(key);
        }
    }

    private void Option_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem it || it.Tag is not string key)
            return;
        // Solo and AutoPlacementOff are handled here and never reach SetOpt.
        if (key == "Solo")
        {
            ToggleSolo();
            return;
        }
        if (key == "AutoPlacementOff")
        {
            FloatAudience = it.IsChecked;
            Say(it.IsChecked
                ? "Performer screen: you place and stretch it yourself (drag it onto the other display and size it to fit)."
                : "Performer screen: placed automatically, full screen on a second display at its own size.");
            return;
        }
        // it.IsChecked is read as the option's new value.
        SetOpt(key, it.IsChecked);
        string msg = key switch
        {
            "QuickLaunch" => it.IsChecked ? "Double-click a queued song to play it." : "Double-click a queued song to edit it.",
            "DoubleStop" => it.IsChecked ? "STOP now needs a double-click." : "STOP works with one click.",
            "AutoDeactIfEmpty" => it.IsChecked ? "After a song, a performer with no more requests is made inactive." : "",
            "AutoDeactAlways" => it.IsChecked ? "After a song, the performer is made inactive." : "",
            "AutoDeleteIfEmpty" => it.IsChecked ? "After a song, a performer with no more requests is removed from tonight's rotation." : "",
            "HistoryAtRequest" => it.IsChecked ? "New requests are now added to the performer's history right away." : "",
            "SilenceDetect" => it.IsChecked ? "Dead air at the start and end of a track is skipped (about 4 seconds kept). Applies to the next song." : "",
            "VolumeNorm" => it.IsChecked ? "Song volume is evened out. Applies to the next song." : "",
            "AutoFadeStop" => it.IsChecked
                ? $"STOP now fades the song out over {Math.Clamp(_svc.Settings.DjFadeSeconds, 1d, 5d):0} s (the DJ player's fade length)."
                : "STOP now ends the song with the short fade set in Setup > Playback and Visuals (0 = an instant cut).",
            _ => ""
        };
        // Many options have an empty message when switched off, and those show nothing.
        if (msg.Length > 0)
            Say(msg);
    }

    /// <summary>Solo Mode: switch the performer screen off, or back on.</summary>
    private void ToggleSolo()
    {
        // SoloMode is saved before the screen closes, so the choice is remembered even if closing
        // fails. Save errors are swallowed and the toggle still goes ahead.
        if (_audience != null && _audience.IsLoaded)
        {
            _svc.Settings.SoloMode = true;
            try { _svc.Settings.Save(); } catch { }
            _audience.ForceClose();
            Say("Solo Mode on: the performer screen is off.");
            return;
        }
        _svc.Settings.SoloMode = false;
        try { _svc.Settings.Save(); } catch { }
        Audience_Click(this, new RoutedEventArgs());
        Say("Solo Mode off: the performer screen is on.");
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaxBtn_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void UpdateWindowFrame()
    {
        bool max = WindowState == WindowState.Maximized;
        // When the window is maximized, the root grid is padded by the system resize-border
        // thickness so content is not cut off at the screen edges.
        RootGrid.Margin = max ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        MaxGlyph.Text = max ? "\uE923" : "\uE922";
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        BrandBox.Show("Headliner Karaoke 2.0 (build 235)\nby BRAVADEX Software Designs\n\n" + (_svc.Licence.IsLicensed ? "Registered to " + _svc.Licence.Status().Name : Splash.RegistrationLine) +
            "\n\nYour singers are saved automatically.",
            "About Headliner Karaoke", MessageBoxButton.OK, MessageBoxImage.None);
    }

    private void NewSession_Click(object sender, RoutedEventArgs e)
    {
        // Three guards in turn: the stage must be idle, the operator must confirm, and
        // Engine.NewShow must accept the request.
        if (_svc.Stage.State != StageState.Idle)
        {
            Say("A song is playing. Stop it first.");
            return;
        }
        if (BrandBox.Show("Start a new session? This clears tonight's singer list.", "New Session",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (!_svc.Engine.NewShow())
        {
            Say("Finish the current performance first.");
            return;
        }
        // Celebration lists belong to the night, so they are cleared along with the singers.
        _svc.Settings.Celebrations.Clear();
        _svc.Settings.CelebrationAnnounce.Clear();
        SavePrefs();
        RefreshSingers(null);
        RefreshQueue();
        SaveRotation(true);
        Say(null);
    }

    private void BuildThemeMenu()
    {
        if (FindResource("FileMenu") is not ContextMenu m)
            return;
        var themes = new MenuItem { Header = "Themes" };
        themes.Click += Soon_Click;
        // Items are inserted before the menu's last two. Both inserts use the same index, so the
        // separator ends up above Themes. For example, with 5 items, at = 3 and the order becomes
        // ..., Separator, Themes, then the old last two. Math.Max keeps the index at 0 when the
        // menu has fewer than two items.
        int at = Math.Max(0, m.Items.Count - 2);
        m.Items.Insert(at, themes);
        m.Items.Insert(at, new Separator());
    }

    private async Task LoadLibraryAsync()
    {
        LibStatus.Text = "Loading...";
        try
        {
            // On success the status shows the song count; on failure it shows "No library loaded",
            // and the error message goes to Say.
            int n = await _svc.LoadCatalogAsync();
            LibStatus.Text = $"{n:N0} songs";
        }
        catch (Exception ex)
        {
            LibStatus.Text = "No library loaded";
            Say("Could not load the library list: " + ex.Message);
        }
        // Runs whether or not the load succeeded, so the result list always reflects the current
        // catalog.
        RunSearch(SearchMode.Contains);
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        // Song keys are captured before the reload so AfterSongListChanged can compare the old and
        // new lists.
        var before = SongKeys(_svc.Catalog);
        await LoadLibraryAsync();
        await AfterSongListChanged(before);
    }

    public string LibraryPlanPath => _svc.Settings.PlanPath ?? "";

    public string LibraryRootPath => _svc.Settings.LibraryRoot ?? "";

    /// <summary>Save a new library list and root folder, then load the list again.</summary>
    public async Task<string> ReloadLibraryAsync(string plan, string root)
    {
        Splash.Trace("library reload: start");
        // Both paths are trimmed before saving; save errors are ignored and the load is still
        // attempted.
        _svc.Settings.PlanPath = plan.Trim();
        _svc.Settings.LibraryRoot = root.Trim();
        try { _svc.Settings.Save(); } catch { }
        Splash.Trace("library reload: settings saved, loading list");
        await LoadLibraryAsync();
        Splash.Trace("library reload: done, " + LibStatus.Text);
        // Returns the status text, such as "12,345 songs" or "No library loaded". Load errors are
        // caught inside LoadLibraryAsync, so this call does not throw for them.
        return LibStatus.Text;
    }

    private async void IndexCatalog_Click(object sender, RoutedEventArgs e)
    {
        var old = _svc.Catalog;
        var before = SongKeys(old);
        new IndexCatalogWindow { Owner = this }.ShowDialog();
        // A reference comparison: the follow-up runs only if the dialog replaced the catalog
        // object.
        if (!ReferenceEquals(old, _svc.Catalog))
            await AfterSongListChanged(before);
    }

    /// <summary>The operator places and sizes the performer screen (true), or it is placed automatically, full screen (false).</summary>
    public bool FloatAudience
    {
        get => _svc.Settings.FloatAudience;
        set
        {
            _svc.Settings.FloatAudience = value;
            try { _svc.Settings.Save(); } catch { }
            // Saved and applied to an open performer screen immediately.
            _audience?.Place(value, _svc.Settings.AudienceBounds);
        }
    }

    /// <summary>The live host settings.</summary>
    public HostSettings Settings => _svc.Settings;

    /// <summary>The live performer screen's real size, or null when it isn't on this PC.</summary>
    public Size? PerformerScreenSize =>
        _audience != null && _audience.IsLoaded && _audience.ActualWidth > 100 && _audience.ActualHeight > 100
            ? new Size(_audience.ActualWidth, _audience.ActualHeight) : null;

    /// <summary>Send the current watermark scale to the performer screen.</summary>
    public void PushWatermarkScale() => _audience?.SetWatermarkScale(_svc.Settings.WatermarkScale);

    /// <summary>Send the line offsets to the performer screen.</summary>
    public void PushOffsets() => _audience?.SetOffsets(_svc.Settings.LineOffsets);

    /// <summary>Send the line offsets and hidden lines to the performer screen.</summary>
    public void PushLayout()
        => _audience?.SetLayout(_svc.Settings.LineOffsets, _svc.Settings.HiddenLines);

    /// <summary>A field's saved value ("" when untouched), for reopening a setup window.</summary>
    public string SetupValue(string page, string label)
        => _svc.Settings.Setup.TryGetValue(page + "|" + label, out string v) ? v : "";

    /// <summary>Send each player to the sound output picked in File > System Devices and Options.</summary>
    public void ApplyOutputs()
    {
        var s = _svc.Settings;
        // A null output becomes "", and the audio and video karaoke players always share one
        // output.
        _svc.Audio.OutputDevice = s.KaraokeOutput ?? "";
        _svc.VideoSong.OutputDevice = s.KaraokeOutput ?? "";
        VlcDeck.OutputName = s.DjOutput ?? "";
    }

    private string _warnedOutput = "";

    /// <summary>Tell the operator when a chosen karaoke output has gone missing (once per pick).</summary>
    private void WarnMissingOutput()
    {
        // Warns at most once per output name. Picking a different output that is also missing
        // warns again, but the same missing name stays silent.
        if (!_svc.Audio.OutputMissing && !_svc.VideoSong.OutputMissing)
            return;
        var outname = _svc.Settings.KaraokeOutput ?? "";
        if (outname == _warnedOutput)
            return;
        _warnedOutput = outname;
        BrandBox.Show("The karaoke sound output you picked (" + outname + ") is not connected, " +
            "so this song is playing on the Windows default output.\n\nPlug it in again, or pick " +
            "another output in File > System Devices and Options > Playback Devices.",
            "Sound output not found", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Push the Setup settings to the performer screen and the players now.</summary>
    public void ApplySetup()
    {
        var setup = _svc.Settings.Setup;
        var hf = _svc.Settings.HeadingFonts;
        // Five heading texts are sent, with six fonts: the extra one is "Singer name".
        _audience?.SetHeadings(
            new[] { SetupText("P3", "Display heading line 1"), SetupText("P3", "Display heading line 2"), SetupText("P3", "Display heading line 3"), SetupText("P3", "Display line 4"), SetupText("P3", "Display line 5") },
            new[] { HeadingFont("Display heading line 1"), HeadingFont("Display heading line 2"), HeadingFont("Display heading line 3"), HeadingFont("Display line 4"), HeadingFont("Display line 5"), HeadingFont("Singer name") });
        _audience?.SetLayout(_svc.Settings.LineOffsets, _svc.Settings.HiddenLines);
        _audience?.SetWatermarkScale(_svc.Settings.WatermarkScale);
        // Playback settings that map onto the audience player's transitions.
        _audience?.SetPlayback(
            PlaybackNumber("Karaoke graphics scaling", 0),
            PlaybackNumber("Entry transition", 7),
            PlaybackNumber("Entry transition duration (milliseconds)", 600),
            PlaybackNumber("Exit transition", 7),
            PlaybackNumber("Exit transition duration (milliseconds)", 600));
        // Audio settings the stage itself uses: retained silence at each end, switch fades.
        var settings = _svc.Settings;
        // Silence values are clamped to 0 to 20000 ms; text that is not a number leaves the
        // current setting unchanged.
        if (int.TryParse(SetupText("P2", "Opening silence retained (milliseconds)"), out int so))
            settings.OpenSilenceMs = Math.Clamp(so, 0, 20000);
        if (int.TryParse(SetupText("P2", "Closing silence retained (milliseconds)"), out int sc))
            settings.CloseSilenceMs = Math.Clamp(sc, 0, 20000);
        // Fades are clamped to 0 to 10000 ms, so "15000" becomes 10000; a missing start fade
        // defaults to 5000 and a missing end fade to 350.
        _svc.Audio.StartFadeMs = _svc.VideoSong.StartFadeMs = Math.Clamp(PlaybackNumber("Playback start fade (milliseconds)", 5000), 0, 10000);
        _svc.Audio.ShortFadeMs = _svc.VideoSong.ShortFadeMs = Math.Clamp(PlaybackNumber("Playback end fade (milliseconds)", 350), 0, 10000);
        _audience?.SetLook(
            SetupText("P5", "Use custom performer-screen background") != "0",
            SetupText("P5", "Background image file"),
            SetupNumber("P5", "Custom backdrop sizing"),
            SetupNumber("P5", "Performer-screen watermark"),
            SetupText("P5", "Custom watermark image"),
            SetupNumber("P5", "Watermark placement"));
        UpdateScroller();

        // These local helpers capture setup and hf and return "" or the default when a key is
        // absent.
        string SetupText(string page, string label) => setup.TryGetValue(page + "|" + label, out string? v) ? v : "";
        string HeadingFont(string label) => hf.TryGetValue(label, out string? f) ? f : "";
        int PlaybackNumber(string label, int def) => int.TryParse(SetupText("P2", label), out int n) ? n : def;
        int SetupNumber(string page, string label) => int.TryParse(SetupText(page, label), out int n) ? n : 0;
    }

    // ------------------------------------------------------------------ fonts
    private void ApplyListFonts()
    {
        foreach (var (prefix, bases) in FontBases)
        {
            // The size level defaults to 2 and is clamped to 0 to 4. Each base size gets a
            // resource keyed prefix+"F"+base, so a base of 12 at a scale of 1.25 is stored as 15.
            int level = _svc.Settings.ListFonts.TryGetValue(prefix, out int l) ? Math.Clamp(l, 0, 4) : 2;
            foreach (var b in bases)
                Resources[prefix + "F" + b] = Math.Round(b * FontScale[level]);
            Resources[prefix + "Family"] = new System.Windows.Media.FontFamily(
                _svc.Settings.ListFaces.TryGetValue(prefix, out string? f) ? f : "Segoe UI");
        }
    }

    /// <summary>Size submenu item, Tag = "Prefix|level"; picks one list's font size.</summary>
    private void ListFont_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string ?? "";
        var p = tag.Split('|');
        // A tag is used only if it has two parts, a known prefix and a numeric level; anything
        // else is ignored.
        if (p.Length != 2 || !FontBases.ContainsKey(p[0]) || !int.TryParse(p[1], out int lvl))
            return;
        _svc.Settings.ListFonts[p[0]] = Math.Clamp(lvl, 0, 4);
        try { _svc.Settings.Save(); } catch { }
        ApplyListFonts();
    }

    /// <summary>Mark each List menu item with the current setting of its list.</summary>
    private void ListMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu m)
            MarkFonts(m.Items);
    }

    private void MarkFonts(ItemCollection items)
    {
        foreach (var o in items)
        {
            if (o is not MenuItem it)
                continue;
            if (it.Tag as string == "LockQueue")
                it.IsChecked = SelectedSinger?.LockQueue ?? false;
            if (it.Tag as string == "QueueView")
                it.Header = _svc.Settings.QueueCompact ? "Switch to Expanded List View" : "Switch to Collapsed List View";
            if (it.Tag as string == "Sayt")
                it.IsChecked = _svc.Settings.Sayt;
            if (it.Tag as string == "DupToggle")
                it.Header = _svc.Settings.CollapseDups ? "Expand All Duplicates (show every copy on its own row)" : "Collapse Duplicates (show each song once)";
            // If the part after "|" is a number it is compared with the size level, otherwise with
            // the face name, so one scheme marks both the size and face items.
            if (it.Tag is string tag && tag.Contains('|'))
            {
                var p = tag.Split('|', 2);
                if (FontBases.ContainsKey(p[0]))
                {
                    int lvl = _svc.Settings.ListFonts.TryGetValue(p[0], out int l) ? Math.Clamp(l, 0, 4) : 2;
                    string face = _svc.Settings.ListFaces.TryGetValue(p[0], out string? f) ? f : "Segoe UI";
                    it.IsChecked = int.TryParse(p[1], out int rank) ? rank == lvl : p[1] == face;
                }
            }
            if (it.HasItems)
            {
                // The first child tagged "prefix|..." identifies which list a submenu belongs to.
                // Its header is rebuilt from the "Font Face" or "Font Size" prefix, so reopening
                // the menu replaces the suffix rather than adding another one.
                var one = it.Items.OfType<MenuItem>().FirstOrDefault(c => c.Tag is string t && t.Contains('|'));
                if (one?.Tag is string t1 && FontBases.ContainsKey(t1.Split('|')[0]))
                {
                    string prefix = t1.Split('|')[0];
                    string face = _svc.Settings.ListFaces.TryGetValue(prefix, out string? f) ? f : "Segoe UI";
                    int lvl = _svc.Settings.ListFonts.TryGetValue(prefix, out int l) ? Math.Clamp(l, 0, 4) : 2;
                    if (it.Header is string h && h.StartsWith("Font Face")) it.Header = "Font Face (" + face + ")";
                    else if (it.Header is string h2 && h2.StartsWith("Font Size")) it.Header = "Font Size (" + LevelNames[lvl] + ")";
                }
                // Recurses so that nested submenus are marked too.
                MarkFonts(it.Items);
            }
        }
    }

    /// <summary>View > Expanded / Collapsed List View: the queue shows two lines (key number,
    /// title and a grayed artist line) or just one line, title first. Remembered.</summary>
    private void QueueView_Click(object sender, RoutedEventArgs e)
    {
        _svc.Settings.QueueCompact = !_svc.Settings.QueueCompact;
        SavePrefs();
        ApplyQueueView();
        Say(_svc.Settings.QueueCompact ? "Queue shows one line per song." : "Queue shows two lines per song.");
    }

    private void ApplyQueueView()
    {
        // The first call caches the expanded template defined in XAML, so switching back from
        // compact can restore it.
        _queExpanded ??= QueueList.ItemTemplate;
        QueueList.ItemTemplate = _svc.Settings.QueueCompact
            ? (DataTemplate)FindResource("QueueRowCompact")
            : _queExpanded;
    }

    private static string PlaylistFolder
    {
        get
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Headliner Playlists");
            // The folder is created on every access; a failure is ignored and the path is still
            // returned.
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }
}
