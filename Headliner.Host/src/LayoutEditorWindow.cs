/*
 * Shows a dialog that lets the host place the performer screen's six text lines and its corner
 * logo by dragging them on a scaled preview, and writes each change straight to shared settings
 * and to the main window. The constructor builds the side panel once and wires its controls. Build
 * redraws the whole preview from setup values and settings after Loaded and after any change that
 * affects the picture. Down, Move and Up drag one element, storing its position in _st.LineOffsets
 * as fractions of the preview size, keyed by Key. Each change calls a Push method on _main at
 * once, and saves to disk on release or per click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Headliner.Host;

/// <summary>
/// Puts the performer screen's lines where the host wants them. A preview of
/// the screen mirrors the real background, watermark and heading fonts; each
/// line can be dragged anywhere (with center snap), and optionally hidden.
/// Changes apply live as you drag and persist with everything else.
/// </summary>
public sealed class LayoutEditorWindow : Window
{
    /// <summary>
    /// Indexes 0 to 5 match _show, _text, _wrap and AudienceWindow.LineKeys; index 6 names the
    /// corner logo, and ShowWhere uses it while the logo is dragged.
    /// </summary>
    private static readonly string[] Names =
    {
        "Title (heading line 1)", "Heading line 2", "Heading line 3",
        "Now Appearing line (line 4)", "Singer name", "Note line (line 5)",
        "Corner logo"
    };
    /// <summary>
    /// Design-pixel font sizes per line, multiplied by the preview scale in Build and passed to
    /// FontPickerWindow.Parse as the fallback size; TopGap is the scaled top margin above each
    /// line.
    /// </summary>
    private static readonly double[] DefSize = { 64, 30, 26, 30, 36, 22 };
    private static readonly double[] TopGap = { 0, 10, 10, 22, 24, 16 };

    private readonly MainWindow _main;
    private readonly HostSettings _st;
    // Preview canvas width adapts to the chosen preview shape so the text
    // rarely wraps; the height stays fixed.
    private double _w = 1280;
    /// <summary>
    /// Fixed preview height in design units; vertical offsets are multiplied and divided by this,
    /// while horizontal ones use _w.
    /// </summary>
    private const double DesignH = 720;

    /// <summary>
    /// Root of the preview, cleared and refilled by every Build; a Viewbox scales its design size
    /// to fit the frame.
    /// </summary>
    private readonly Grid _screen;
    /// <summary>
    /// Entries are replaced on each Build; slot 6 stays null when no logo image loads, which is why
    /// ApplyOffset and the checkbox handler check for null.
    /// </summary>
    private readonly Border[] _wrap = new Border[7]; // 6 lines + corner logo
    private Image? _wmImg;
    /// <summary>
    /// Scale from the last Build, kept so ApplyWmSize can run from the slider without rebuilding.
    /// </summary>
    private double _previewScale = 1;
    private readonly Slider _wmSize;
    private readonly TextBlock[] _text = new TextBlock[6];
    private readonly CheckBox[] _show = new CheckBox[6];
    private readonly TextBlock _where = new()
    {
        Opacity = 0.75,
        Margin = new Thickness(0, 10, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// -1 means no drag is in progress; otherwise it holds the index of the element that has the
    /// mouse captured.
    /// </summary>
    private int _drag = -1;
    private Point _start;
    /// <summary>
    /// Pointer position and offset at mouse-down; Move measures from these, so each move sets an
    /// absolute offset instead of adding up small steps.
    /// </summary>
    private double[] _startOff = new double[2];
    /// <summary>
    /// May be null; then the logo toggle and corner choice still rebuild and push, but write
    /// nothing to setup.
    /// </summary>
    private readonly Action<string, int>? _setSetup;
    private readonly CheckBox _wm = new() { Margin = new Thickness(0, 14, 0, 0) };
    // 0 = match the performer screen, 1 = wide 16:9, 2 = standard 4:3.
    private int _shapeMode;

    public LayoutEditorWindow(MainWindow m, Action<string, int>? setSetup = null)
    {
        _main = m; _st = m.Settings; _setSetup = setSetup;

        if (Application.Current.TryFindResource("DialogWindow") is Style ds)
            Style = ds;
        Title = "Marquee Studio\u2122";
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var wa = SystemParameters.WorkArea;
        // Sizes to the work area less 40; e.g. a 1366-wide area gives Width 1320, a 1280-wide one
        // gives 1240. The minimums never exceed the starting size.
        Width = Math.Min(1320, wa.Width - 40); Height = Math.Min(800, wa.Height - 40);
        MinWidth = Math.Min(900, Width); MinHeight = Math.Min(560, Height);
        SetResourceReference(BackgroundProperty, "SideBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontSize = 15;

        // ---------- the live preview ----------
        _screen = new Grid { ClipToBounds = true, Background = Brushes.Black };

        // ---------- side panel ----------
        var stack = new StackPanel { Margin = new Thickness(16, 0, 12, 8) };
        {
            var branded = new StackPanel { Orientation = Orientation.Horizontal };
            branded.Children.Add(new TextBlock
            {
                Text = "MARQUEE STUDIO",
                FontWeight = FontWeights.Bold, FontSize = 22,
                Foreground = Application.Current.TryFindResource("GoldBrush") as Brush
                             ?? Brushes.Gold,
            });
            branded.Children.Add(new TextBlock
            {
                Text = "\u2122",
                FontWeight = FontWeights.Bold, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(2, 4, 0, 0),
                Foreground = Application.Current.TryFindResource("GoldBrush") as Brush
                             ?? Brushes.Gold,
            });
            stack.Children.Add(branded);
        }
        stack.Children.Add(new TextBlock
        {
            Text = "Arrange the lines on your performer screen",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Drag any line on the preview to move it. The real " +
                   "performer screen follows as you drag. Double-click a " +
                   "line to put it back.",
            TextWrapping = WrapText(),
            Margin = new Thickness(0, 6, 0, 14),
        });

        // ---- preview shape ----
        stack.Children.Add(new TextBlock
            { Text = "Preview shape", FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = "Pick the shape of the screen your audience sees. This " +
                   "only changes this preview; your layout is saved as " +
                   "percentages of the screen, so it works on any shape.",
            TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13,
            Opacity = 0.7, Margin = new Thickness(0, 2, 0, 6),
        });
        // Builds one radio button holding a bold title and a faint description; gap is its bottom
        // margin.
        RadioButton Choice(string title, string desc, bool enabled, double gap)
        {
            var c = new StackPanel();
            c.Children.Add(new TextBlock
                { Text = title, FontWeight = FontWeights.SemiBold,
                  TextWrapping = System.Windows.TextWrapping.Wrap });
            c.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 12.5, Opacity = 0.7,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
            });
            var r = new RadioButton
            {
                Content = c, GroupName = "shape",
                IsEnabled = enabled, Margin = new Thickness(0, 0, 0, gap),
            };
            r.SetResourceReference(ForegroundProperty, "TextBrush");
            return r;
        }
        // The Match option is disabled and reworded when no performer screen size is known.
        var rMatch = Choice(
            m.PerformerScreenSize is { } ms
                ? $"Match my performer screen ({ms.Width:0} x {ms.Height:0})"
                : "Match my performer screen",
            m.PerformerScreenSize is { }
                ? "Uses the exact shape of the performer screen window " +
                  "that is open right now. Best when it is on your second " +
                  "monitor or sized by hand."
                : "Open the performer screen first, then this uses its " +
                  "exact shape.",
            m.PerformerScreenSize is { }, 8);
        var rWide = Choice("Wide: modern TV or monitor (16:9)",
            "The shape of most TVs and monitors today.", true, 8);
        var rStd = Choice("Standard: older square TV (4:3)",
            "The shape of older tube TVs and some projectors.", true, 12);
        // Each handler records the shape and rebuilds; when IsChecked is set below before Loaded,
        // Build returns at once and the Loaded handler draws instead.
        rMatch.Checked += (_, _) => { _shapeMode = 0; Build(); };
        rWide.Checked += (_, _) => { _shapeMode = 1; Build(); };
        rStd.Checked += (_, _) => { _shapeMode = 2; Build(); };
        if (m.PerformerScreenSize is { }) { rMatch.IsChecked = true; _shapeMode = 0; }
        else { rWide.IsChecked = true; _shapeMode = 1; }
        stack.Children.Add(rMatch); stack.Children.Add(rWide);
        stack.Children.Add(rStd);

        stack.Children.Add(new TextBlock
            { Text = "Show these lines", FontWeight = FontWeights.SemiBold });
        // k copies the loop index so each Click handler keeps its own line.
        for (int i = 0; i < 6; i++)
        {
            int k = i;
            var cb = new CheckBox
            {
                Content = Names[i], Margin = new Thickness(0, 6, 0, 0),
                IsChecked = !_st.HiddenLines.Contains(Key(i)),
            };
            cb.Click += (_, _) =>
            {
                string key = AudienceWindow.LineKeys[k];
                // Removing first and then adding at most once keeps this handler from adding a
                // second copy of the key.
                _st.HiddenLines.Remove(key);
                if (cb.IsChecked != true) _st.HiddenLines.Add(key);
                // A failed save is ignored; the in-memory change and the push still happen.
                try { _st.Save(); } catch { }
                _main.PushLayout();
                // Hidden lines are only dimmed, not removed, so they can still be dragged; _wrap
                // is empty until the first Build.
                if (_wrap[k] is not null)
                    _wrap[k].Opacity = cb.IsChecked == true ? 1 : 0.3;
            };
            _show[i] = cb;
            stack.Children.Add(cb);
        }

        // ---------- corner logo (watermark) ----------
        stack.Children.Add(new TextBlock
        {
            Text = "Corner logo (watermark)", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 0),
            Foreground = Application.Current.TryFindResource("GoldBrush") as Brush
                         ?? Brushes.Gold,
        });

        string SetupText(string label) => m.SetupValue("P5", label);
        // Reads an integer from the "P5" setup page, treating a missing or non-numeric value as 0.
        int Mode(string label) =>
            int.TryParse(SetupText(label), out int x) ? x : 0;
        // A small logo on top of everything. Movable anywhere like the lines.
        stack.Children.Add(new TextBlock
        {
            Text = "A small logo on top of everything. Drag it anywhere on " +
                   "the preview, or use the size slider.",
            TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13, Opacity = 0.7,
            Margin = new Thickness(0, 2, 0, 0),
        });
        _wm.Content = "Show the corner logo";
        // Mode 2 means off; any other value, including an unreadable one read as 0, shows the box
        // checked.
        _wm.IsChecked = Mode("Performer-screen watermark") != 2;
        _wm.Click += (_, _) =>
        {
            // Keep the leader's chosen type when it comes back on.
            int cur = Mode("Performer-screen watermark");
            if (_wm.IsChecked == true)
            {
                string file = m.SetupValue("P5", "Custom watermark image");
                bool hasFile = !string.IsNullOrWhiteSpace(file)
                               && File.Exists(file);
                int want = _st.WatermarkLastMode == 1 && hasFile ? 1 : 0;
                _setSetup?.Invoke("Performer-screen watermark", want);
            }
            else
            {
                if (cur != 2) { _st.WatermarkLastMode = cur;
                    try { _st.Save(); } catch { } }
                _setSetup?.Invoke("Performer-screen watermark", 2);
            }
            // Build reads the mode back from setup, so the preview follows whatever _setSetup
            // actually stored.
            Build();
        };
        stack.Children.Add(_wm);

        // Corner preset as an alternative to dragging.
        var corner = new ComboBox
        {
            Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 4, 6, 4),
        };
        foreach (var c in new[]
        {
            "Bottom right", "Bottom left", "Top right", "Top left"
        })
            corner.Items.Add(c);
        // Unreadable placement becomes 0 and out-of-range values are clamped, so "7" selects index
        // 3.
        corner.SelectedIndex = Math.Clamp(
            int.TryParse(m.SetupValue("P5", "Watermark placement"), out int pl) ? pl : 0,
            0, 3);
        // Choosing a corner also drops the logo's dragged offset so it lands exactly in that
        // corner.
        corner.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared; nothing is written then.
            if (corner.SelectedIndex < 0) return;
            _setSetup?.Invoke("Watermark placement", corner.SelectedIndex);
            _st.LineOffsets.Remove("watermark");
            try { _st.Save(); } catch { }
            _main.PushOffsets(); Build();
        };
        stack.Children.Add(new TextBlock
        {
            Text = "Starting corner", Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13, Opacity = 0.8,
        });
        stack.Children.Add(corner);

        // The slider works in percent, 30 to 250, while WatermarkScale is a factor; 150 on the
        // slider stores 1.5.
        _wmSize = new Slider { Minimum = 30, Maximum = 250, Value = 100, TickFrequency = 10,
                               IsSnapToTickEnabled = false };
        // Clamps the stored factor into slider range; when this differs from 100 it raises
        // ValueChanged, which writes the clamped value back, e.g. 0.1 becomes 0.3.
        _wmSize.Value = Math.Clamp(_st.WatermarkScale * 100, 30, 250);
        _wmSize.ValueChanged += (_, _) =>
        {
            _st.WatermarkScale = _wmSize.Value / 100.0;
            ApplyWmSize();
            _main.PushWatermarkScale();
        };
        // Saves once when the mouse button is released, rather than on every value change during a
        // drag.
        _wmSize.PreviewMouseLeftButtonUp += (_, _) =>
        {
            try { _st.Save(); } catch { }
        };
        stack.Children.Add(new TextBlock
        {
            Text = "Size", Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13, Opacity = 0.8,
        });
        stack.Children.Add(_wmSize);

        var reset = new Button
        {
            Content = "Put every line back in its standard spot",
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 18, 0, 0),
        };
        // Clears every offset, including the logo's, and resets the size; hidden lines are left as
        // they are. Setting the slider to 100 also raises ValueChanged.
        reset.Click += (_, _) =>
        {
            _st.LineOffsets.Clear();
            _st.WatermarkScale = 1;
            _wmSize.Value = 100;
            _main.PushWatermarkScale();
            try { _st.Save(); } catch { }
            _main.PushOffsets();
            Build();
        };
        stack.Children.Add(reset);

        // IsDefault and IsCancel let both Enter and Escape close the window through this button.
        var done = new Button
        {
            Content = "Done", Padding = new Thickness(30, 8, 30, 8),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            IsDefault = true, IsCancel = true,
        };
        if (Application.Current.TryFindResource("PrimaryButton") is Style bs)
            done.Style = bs;
        done.Click += (_, _) => Close();

        stack.Children.Add(_where);
        stack.Children.Add(new TextBlock
        {
            Text = "The preview uses the background, watermark and heading " +
                   "text from Setup. Lines left empty on the Headings page " +
                   "are not shown. Dragging a line near the middle snaps it " +
                   "to the center.",
            TextWrapping = WrapText(), FontSize = 13, Opacity = 0.7,
            Margin = new Thickness(0, 14, 0, 0),
        });

        // Uniform stretch keeps the preview's shape, and GetPosition(_screen) still returns design
        // units, which the drag math relies on.
        var frame = new Border
        {
            Background = Brushes.Black, BorderThickness = new Thickness(1),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = _screen },
        };
        frame.SetResourceReference(BorderBrushProperty, "LineBrush");

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack,
        };

        var row = new Grid { Margin = new Thickness(20) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // The side panel is fixed at 330 wide; the preview takes the rest.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

        // Replaces the margin set above now that Done sits in the bottom strip.
        done.Margin = new Thickness(16, 0, 0, 0);
        var side = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        side.Children.Add(new TextBlock
        {
            Text = "Changes are instant. Your performer screen updates as you "
                 + "go and everything is saved automatically, so there is no "
                 + "Save button.",
            FontSize = 13.5, TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(125, 224, 143)),
            Margin = new Thickness(16, 0, 0, 8),
        });
        side.Children.Add(done);
        // The scrolling panel fills the star row and the note plus Done sit in the auto row, so
        // Done stays visible however far the panel scrolls.
        var sideGrid = new Grid();
        sideGrid.RowDefinitions.Add(new RowDefinition());
        sideGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(side, 1);
        sideGrid.Children.Add(scroll);
        sideGrid.Children.Add(side);
        Grid.SetColumn(sideGrid, 1);
        row.Children.Add(frame);
        row.Children.Add(sideGrid);

        Content = row;
        // Build refuses to run before Loaded, so the first draw happens here.
        Loaded += (_, _) => Build();
    }

    private static TextWrapping WrapText() => System.Windows.TextWrapping.Wrap;

    /// <summary>
    /// Counts a heading as real only when it is not blank and does not start with one of the
    /// placeholder texts.
    /// </summary>
    private static bool IsRealHeading(string t) =>
        !string.IsNullOrWhiteSpace(t)
        && !t.StartsWith("Your Heading") && !t.StartsWith("Your Sub-Heading")
        && !t.StartsWith("Select \"File");

    /// <summary>
    /// Returns null for a blank or missing path or any decode failure; OnLoad reads the whole file
    /// during EndInit, and Freeze makes the image read-only.
    /// </summary>
    private static BitmapImage? Load(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.UriSource = new Uri(path);
            b.EndInit(); b.Freeze();
            return b;
        }
        catch { return null; }
    }

    // ================================================================ build

    private void Build()
    {
        // Radio handlers can fire during construction; this guard keeps them from building early.
        if (!IsLoaded) return;
        string SetupText(string page, string label) => _main.SetupValue(page, label);
        int Mode(string page, string label) =>
            int.TryParse(SetupText(page, label), out int x) ? x : 0;

        // 16:9 gives 1280 and 4:3 gives 960; Match derives the width from the screen's shape at
        // height 720, clamped to 480..2400. E.g. 1920x1080 gives 1280, 1024x768 gives 960,
        // 3440x1440 gives 1720; an unknown size or a height of 50 or less falls back to 1280.
        _w = _shapeMode switch
        {
            1 => 1280,
            2 => 960,
            _ => _main.PerformerScreenSize is { Height: > 50 } ps
                ? Math.Clamp(DesignH * ps.Width / ps.Height, 480, 2400) : 1280,
        };
        // Only previews narrower than 960 shrink their fonts and margins; 480 gives 0.5, 960 and
        // wider give 1.
        double scale = Math.Min(_w / 960.0, 1);
        _screen.Children.Clear();
        _screen.RowDefinitions.Clear();
        _screen.Width = _w; _screen.Height = DesignH;
        _screen.RowDefinitions.Add(new RowDefinition
            { Height = new GridLength(1, GridUnitType.Star) });
        // Row 0 takes the remaining height for the background and lines; row 1 sizes to the
        // footer.
        _screen.RowDefinitions.Add(new RowDefinition
            { Height = GridLength.Auto });   // footer lives outside the
                                             // background, like the real one

        var above = new Grid { ClipToBounds = true };
        Grid.SetRow(above, 0);
        _screen.Children.Add(above);

        // Background image the host set under Setup -> Performer Screen.
        if (SetupText("P5", "Use custom performer-screen background") != "0")
        {
            var img = Load(SetupText("P5", "Background image file"));
            if (img is not null)
                above.Children.Add(new Image
                {
                    Source = img,
                    Stretch = Mode("P5", "Custom backdrop sizing") switch
                    {
                        1 => Stretch.None, 2 => Stretch.Fill,
                        3 => Stretch.Uniform, _ => Stretch.UniformToFill,
                    },
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    IsHitTestVisible = false,
                });
        }

        var fonts = _st.HeadingFonts;
        string? FontSpec(string label) => fonts.TryGetValue(label, out string? v) ? v : null;

        // Index 4 has no label because the singer name is sample text, not read from setup, and
        // gets no stored font.
        string[] labels = { "Display heading line 1", "Display heading line 2",
                            "Display heading line 3", "Display line 4", "",
                            "Display line 5" };
        string[] demo = new string[6];
        for (int i = 0; i < 6; i++)
        {
            if (i == 4) { demo[i] = "JW"; continue; }
            string text = SetupText("P3", labels[i]);
            // Real text wins; otherwise mirror the real renderer's placeholder
            // (title falls back to the app name, the rest stay empty so a
            // hidden line does not appear in the preview at all).
            demo[i] = IsRealHeading(text) ? text.Trim()
                      : (i == 0 ? "Headliner Karaoke" : "");
        }

        var backPanel = new Border
        {
            CornerRadius = new CornerRadius(28 * scale),
            Padding = new Thickness(52 * scale, 30 * scale, 52 * scale, 30 * scale),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var stack = new StackPanel();
        backPanel.Child = stack;
        above.Children.Add(backPanel);

        Brush gold = Application.Current.TryFindResource("GoldBrush") as Brush
                     ?? Brushes.Gold;
        // White at alpha 204 of 255, used for the secondary lines.
        Brush sub = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255));

        for (int i = 0; i < 6; i++)
        {
            int k = i;
            var tb = new TextBlock
            {
                Text = demo[i],
                FontSize = DefSize[i] * scale,
                TextAlignment = TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = Math.Max(200, _w - 220 * scale),
            };
            tb.FontWeight = i == 0 ? FontWeights.Bold : FontWeights.Normal;
            tb.Foreground = i == 4 ? gold : i is 0 or 3 ? Brushes.White : sub;
            if (i != 4)
            {
                string? spec = FontSpec(labels[i]);
                if (!string.IsNullOrEmpty(spec))
                {
                    // A stored font spec overrides the defaults; the parsed size is in design
                    // pixels and is scaled here like the default.
                    var (fam, size, bold, italic) = FontPickerWindow.Parse(
                        spec, "Segoe UI", DefSize[i], i == 0);
                    // An unusable family name is ignored and the default family stays.
                    try { tb.FontFamily = new FontFamily(fam); } catch { }
                    tb.FontSize = size * scale;
                    tb.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
                    tb.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
                }
            }

            var box = new Border
            {
                Child = tb,
                Margin = new Thickness(0, TopGap[i] * scale, 0, 0),
                Padding = new Thickness(6, 2, 6, 2),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x2F, 0x6B, 0xFF)),
                Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0)),
                Cursor = Cursors.SizeAll,
                Visibility = demo[i].Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            _wrap[i] = box; _text[i] = tb;
            stack.Children.Add(box);
            box.MouseEnter += (s, _) => ((Border)s!).BorderBrush = new SolidColorBrush(Color.FromRgb(0x19, 0xC3, 0xFF));
            // Keeps the highlight while this box is being dragged, since the pointer can leave it
            // mid-drag.
            box.MouseLeave += (s, _) => { if (_drag != k) ((Border)s!).BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x2F, 0x6B, 0xFF)); };
            box.MouseLeftButtonDown += (s, e) => Down(k, e);
            box.MouseMove += (s, e) => Move(k, e);
            box.MouseLeftButtonUp += (s, e) => Up(k);

            bool has = demo[i].Length > 0;
            _show[i].IsEnabled = has;
            _show[i].Content = Names[i] + (has ? "" : "  (no text)");
            // Matches the dimming the checkbox handler applies, so hidden lines look the same
            // after a rebuild.
            box.Opacity = _st.HiddenLines.Contains(Key(i)) ? 0.3 : 1;
            ApplyOffset(i);
        }

        // Corner logo (the watermark). Off when the host turned it off.
        int wmMode = Mode("P5", "Performer-screen watermark");
        int wmPlace = Mode("P5", "Watermark placement");
        BitmapImage? wmImg = wmMode switch
        {
            0 => new BitmapImage(new Uri(
                "pack://application:,,,/Assets/HeadlinerStar.png")),
            1 => Load(SetupText("P5", "Custom watermark image")),
            _ => null,
        };
        // Clears the previous build's logo so ApplyWmSize and ApplyOffset cannot touch a stale
        // element; _previewScale must be set before ApplyWmSize runs.
        _wrap[6] = null!; _wmImg = null; _previewScale = scale;
        if (wmImg is not null)
        {
            _wmImg = new Image
            {
                Source = wmImg, Stretch = Stretch.Uniform, Opacity = 0.55,
            };
            // _previewScale is assigned just above because ApplyWmSize reads it to scale the logo for this
            // preview width.
            ApplyWmSize();
            var wbox = new Border
            {
                Child = _wmImg,
                Margin = new Thickness(20 * scale),
                Padding = new Thickness(2), BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x2F, 0x6B, 0xFF)),
                Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0)),
                Cursor = Cursors.SizeAll,
                ToolTip = "Drag to move the corner logo",
                HorizontalAlignment = (wmPlace == 1 || wmPlace == 3)
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = (wmPlace == 2 || wmPlace == 3)
                    ? System.Windows.VerticalAlignment.Top
                    : System.Windows.VerticalAlignment.Bottom,
            };
            wbox.MouseEnter += (s, _) => ((Border)s!).BorderBrush =
                new SolidColorBrush(Color.FromRgb(0x19, 0xC3, 0xFF));
            wbox.MouseLeave += (s, _) => { if (_drag != 6) ((Border)s!).BorderBrush =
                new SolidColorBrush(Color.FromArgb(0x99, 0x2F, 0x6B, 0xFF)); };
            wbox.MouseLeftButtonDown += (s, e) => Down(6, e);
            wbox.MouseMove += (s, e) => Move(6, e);
            wbox.MouseLeftButtonUp += (s, e) => Up(6);
            // _wrap[6] is assigned before ApplyOffset because ApplyOffset reads it.
            _wrap[6] = wbox; ApplyOffset(6);
            above.Children.Add(wbox);
        }

        // Footer mirrors the real screen: a sample message in a bordered
        // box, outside the background (the margin around it is the
        // host's background).
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0, 8, 20)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2F, 0x6B, 0xFF)),
            BorderThickness = new Thickness(Math.Max(2, 5 * scale)),
            CornerRadius = new CornerRadius(34 * scale),
            Margin = new Thickness(14 * scale, 8 * scale, 14 * scale, 12 * scale),
            Height = 74 * scale,
            IsHitTestVisible = false,
        };
        var fRow = new Grid();
        fRow.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
        fRow.ColumnDefinitions.Add(new ColumnDefinition());
        var star = new Border
        {
            Child = new Image
            {
                Source = new BitmapImage(new Uri(
                    "pack://application:,,,/Assets/HeadlinerStar.png")),
                Height = 46 * scale,
            },
            Padding = new Thickness(16, 4, 12, 4),
            BorderBrush = footer.BorderBrush,
            BorderThickness = new Thickness(0, 0, 3, 0),
        };
        var ftxt = new TextBlock
        {
            Text = "Happy Birthday, Dana!    Be sure to tip your KJ",
            FontSize = 30 * scale, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(24 * scale, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(ftxt, 1);
        fRow.Children.Add(star); fRow.Children.Add(ftxt);
        footer.Child = fRow;
        Grid.SetRow(footer, 1);
        _screen.Children.Add(footer);

        // Clears the position readout, since any drag in progress was on the elements just
        // replaced.
        ShowWhere(-1);
    }

    /// <summary>
    /// Indexes 6 and above all map to the logo's key.
    /// </summary>
    private static string Key(int i) =>
        i < 6 ? AudienceWindow.LineKeys[i] : "watermark";

    /// <summary>
    /// Bounds the logo by a base size times the user's scale and the preview scale; e.g. scale 1.5
    /// at preview scale 0.75 gives at most 157.5 wide by 63 high.
    /// </summary>
    private void ApplyWmSize()
    {
        if (_wmImg is null) return;
        _wmImg.MaxHeight = 56 * _st.WatermarkScale * _previewScale;
        _wmImg.MaxWidth = 140 * _st.WatermarkScale * _previewScale;
    }

    /// <summary>
    /// Returns the stored array itself or a fresh zero pair; a stored array shorter than two values
    /// counts as no offset.
    /// </summary>
    private double[] Off(int i) =>
        _st.LineOffsets.TryGetValue(Key(i), out var o) && o.Length >= 2
            ? o : new double[2];

    private void ApplyOffset(int i)
    {
        var o = Off(i);
        // Offsets are percentages of the screen size; pixels depend on _w.
        if (_wrap[i] is not null) _wrap[i].RenderTransform =
            new TranslateTransform(o[0] * _w, o[1] * DesignH);
    }

    private void ShowWhere(int i)
    {
        if (i < 0) { _where.Text = ""; return; }
        var o = Off(i);
        // Magnitudes under 0.0005 read as no movement; -0.125 becomes "12.5% left".
        string Dir(double v, string neg, string pos) =>
            Math.Abs(v) < 0.0005 ? ""
            : $"{Math.Abs(v) * 100:0.#}% {(v < 0 ? neg : pos)}";
        string txt = string.Join(", ", new[]
        {
            Dir(o[0], "left", "right"), Dir(o[1], "up", "down")
        }.Where(s => s.Length > 0));
        // E.g. offset (0.05, 0) reads "moved 5% right", and (0, 0) reads "standard spot".
        _where.Text = Names[i] + ": " +
                      (txt.Length == 0 ? "standard spot" : "moved " + txt);
    }

    private void Down(int i, MouseButtonEventArgs e)
    {
        // A double-click removes the offset, putting the element back in its standard spot, and
        // saves at once.
        if (e.ClickCount == 2)
        {
            _st.LineOffsets.Remove(Key(i));
            ApplyOffset(i);
            try { _st.Save(); } catch { }
            _main.PushOffsets();
            ShowWhere(i);
            e.Handled = true; return;
        }
        // Capturing the mouse keeps Move and Up coming to this element even when the pointer
        // leaves it.
        _drag = i; _start = e.GetPosition(_screen);
        // Cloned so the starting snapshot stays fixed however the stored offsets change during the
        // drag.
        _startOff = (double[])Off(i).Clone();
        _wrap[i].CaptureMouse();
        e.Handled = true;
    }

    private void Move(int i, MouseEventArgs e)
    {
        // Ignores moves unless this element is the one being dragged and the button is still down.
        if (_drag != i || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(_screen);
        // Pointer travel divided by the design size gives a fraction; dragging 64 px on a 1280
        // preview adds 0.05.
        double dx = _startOff[0] + (p.X - _start.X) / _w;
        double dy = _startOff[1] + (p.Y - _start.Y) / DesignH;
        // Center snap, like dropping a sticker in the middle.
        if (Math.Abs(dx) < 0.012) dx = 0;
        if (Math.Abs(dy) < 0.012) dy = 0;
        // Keeps every offset within 95% of the screen size in either direction.
        dx = Math.Clamp(dx, -0.95, 0.95);
        dy = Math.Clamp(dy, -0.95, 0.95);
        string key = Key(i);
        // A zero offset is removed rather than stored, so the element counts as in its standard
        // spot.
        if (dx == 0 && dy == 0) _st.LineOffsets.Remove(key);
        else _st.LineOffsets[key] = new[] { dx, dy };
        // Pushes each move to the performer screen for a live update; saving waits until Up.
        ApplyOffset(i); _main.PushOffsets(); ShowWhere(i);
    }

    /// <summary>
    /// Ends the drag and releases capture. It resets the border that MouseLeave left lit during the
    /// drag, and saves once per drag.
    /// </summary>
    private void Up(int i)
    {
        if (_drag != i) return;
        _drag = -1; _wrap[i].ReleaseMouseCapture();
        _wrap[i].BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x2F, 0x6B, 0xFF));
        try { _st.Save(); } catch { }
    }
}
