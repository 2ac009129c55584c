/*
 * Builds a settings window whose input controls on five pages are found by walking the logical
 * tree and stored under page-and-label keys, so their values live as one flat string dictionary in
 * the owner's settings. On load it reads each control's starting value as the reset default,
 * writes saved values over it, snapshots the result for Cancel, and only then hooks change events
 * so that each edit calls SaveAll. The audio output pickers, the float checkbox and the heading
 * fonts stay out of that index and write their own settings directly. Index must run before
 * defaults are captured, and Hook must run last so restoring saved values does not trigger saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Headliner.Audio;

namespace Headliner.Host;

/// <summary>Setup, Appearance and Layout in one window, as a list of pages.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Key to control, filled by Index; _defaults feeds Reset, _opened feeds Cancel, and _layout is
    /// the one open layout editor.
    /// </summary>
    readonly Dictionary<string, DependencyObject> _controls = new();
    readonly Dictionary<string, string> _defaults = new();
    Dictionary<string, string> _opened = new();
    LayoutEditorWindow? _layout;

    public SetupWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (Owner is MainWindow w) FloatBox.IsChecked = w.FloatAudience;
            FillOutputs();
            ShowSingerFont();
            Index();
            // Defaults are read before saved values are written, so they hold the values the XAML
            // starts with.
            foreach (var (name, c) in _controls) _defaults[name] = Read(c);
            // Saved keys with no matching control are skipped here, and SaveAll later replaces the
            // whole dictionary, so such keys drop out on the next save.
            if (Owner is MainWindow m)
                foreach (var (name, val) in m.Settings.Setup)
                    if (_controls.TryGetValue(name, out var c)) Write(c, val);
            _opened = _controls.ToDictionary(kv => kv.Key, kv => Read(kv.Value));
            Hook();
        };
    }

    /// <summary>List the audio outputs this machine actually has for karaoke and DJ playback.</summary>
    void FillOutputs()
    {
        if (Owner is not MainWindow m) return;
        var names = AudioDevices.Outputs();
        // Item 0 stands for the Windows default and stores ""; device n sits at n+1. With outputs
        // [A, B] and a saved name matching B, pick is 2. A saved device that is not present is
        // appended with a suffix and selected, so the choice survives.
        void Fill(ComboBox cb, string saved, Action<string> store)
        {
            cb.Items.Clear();
            cb.Items.Add("Windows default output");
            foreach (var n in names) cb.Items.Add(n);
            int pick = 0;
            if (!string.IsNullOrWhiteSpace(saved))
            {
                int i = names.ToList().FindIndex(n => AudioDevices.SameDevice(n, saved));
                if (i >= 0) pick = i + 1;
                else { cb.Items.Add(saved + " (not connected)"); pick = cb.Items.Count - 1; }
            }
            cb.SelectedIndex = pick;
            // Attached after SelectedIndex is set, so the initial selection does not save.
            cb.SelectionChanged += (_, _) =>
            {
                int sel = cb.SelectedIndex;
                if (sel < 0) return;
                // Strips the suffix so the stored name stays the original device name.
                string v = sel == 0 ? ""
                    : cb.Items[sel] is string s && s.EndsWith(" (not connected)")
                        ? s[..^" (not connected)".Length] : (string)cb.Items[sel]!;
                store(v);
                try { m.Settings.Save(); } catch (Exception ex) { m.Notify("The output choice could not be saved: " + ex.Message); }
                m.ApplyOutputs();
            };
        }
        Fill(KaraokeOut, m.Settings.KaraokeOutput ?? "", v => m.Settings.KaraokeOutput = v);
        Fill(DjOut, m.Settings.DjOutput ?? "", v => m.Settings.DjOutput = v);
    }

    void Index()
    {
        _controls.Clear();
        // The duplicate counts in seen restart on each page, since the page prefix already keeps
        // keys on different pages apart.
        foreach (var (page, sv) in new[] { ("P1", P1), ("P2", P2), ("P3", P3), ("P4", P4), ("P5", P5) })
        {
            var seen = new Dictionary<string, int>();
            int n = 0;
            foreach (var c in Walk(sv))
            {
                if (c is FrameworkElement fe && (fe.Name == "FloatBox" || fe.Name == "KaraokeOut" || fe.Name == "DjOut")) continue;
                string? label = c switch
                {
                    CheckBox b => b.Content as string,
                    RadioButton r => r.Content as string,
                    TextBox or ComboBox or Slider => LabelFor(c),
                    _ => null
                };
                if (c is not (TextBox or ComboBox or Slider or CheckBox or RadioButton)) continue;
                // An unlabelled control gets a number in walk order within its page, so its key
                // shifts if controls are added or reordered above it.
                label ??= "#" + (++n);
                int k = seen.TryGetValue(label, out var p) ? p + 1 : 0;
                seen[label] = k;
                // The key is page, label and a duplicate count, e.g. "P4|Scroller speed", or
                // "P4|Scroller speed|1" for a second control with the same label. Saved values follow
                // the label text, so renaming a label orphans its stored value.
                _controls[page + "|" + label + (k > 0 ? "|" + k : "")] = c;
            }
        }
    }

    /// <summary>
    /// Depth-first, parent before children; logical children that are not DependencyObjects, such
    /// as plain string content, are skipped.
    /// </summary>
    static IEnumerable<DependencyObject> Walk(DependencyObject d)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(d))
            if (child is DependencyObject c)
            {
                yield return c;
                foreach (var x in Walk(c)) yield return x;
            }
    }

    /// <summary>
    /// Climbs the ancestors, and the nearest Grid that holds a non-blank TextBlock in column 0
    /// supplies the label.
    /// </summary>
    static string? LabelFor(DependencyObject c)
    {
        for (var p = LogicalTreeHelper.GetParent(c); p != null; p = LogicalTreeHelper.GetParent(p))
            if (p is Grid g)
            {
                var t = g.Children.OfType<TextBlock>()
                       .FirstOrDefault(t => Grid.GetColumn(t) == 0 && !string.IsNullOrWhiteSpace(t.Text));
                if (t != null) return t.Text;
            }
        return null;
    }

    /// <summary>
    /// A ComboBox is stored as its index, not its text, so reordering items changes what a saved
    /// value means. Slider values use the invariant culture so they round-trip in any locale.
    /// </summary>
    static string Read(DependencyObject c) => c switch
    {
        TextBox t => t.Text,
        ComboBox cb => cb.SelectedIndex.ToString(),
        Slider s => s.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        CheckBox b => b.IsChecked == true ? "1" : "0",
        RadioButton r => r.IsChecked == true ? "1" : "0",
        _ => ""
    };

    /// <summary>
    /// Unparsable or out-of-range combo and slider values are ignored and leave the control as it
    /// was; any toggle value other than "1" unchecks.
    /// </summary>
    static void Write(DependencyObject c, string v)
    {
        switch (c)
        {
            case TextBox t: t.Text = v; break;
            case ComboBox cb: if (int.TryParse(v, out var i) && i >= 0 && i < cb.Items.Count) cb.SelectedIndex = i; break;
            case Slider s: if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) s.Value = d; break;
            case CheckBox b: b.IsChecked = v == "1"; break;
            case RadioButton r: r.IsChecked = v == "1"; break;
        }
    }

    /// <summary>
    /// CheckBox and RadioButton both match ToggleButton through Click, which is raised by user
    /// clicks. TextBoxes save on losing focus, not on each keystroke.
    /// </summary>
    void Hook()
    {
        foreach (var c in _controls.Values)
            switch (c)
            {
                case TextBox t: t.LostFocus += (_, _) => SaveAll(); break;
                case ComboBox cb: cb.SelectionChanged += (_, _) => SaveAll(); break;
                case Slider s: s.ValueChanged += (_, _) => SaveAll(); break;
                case ToggleButton tb: tb.Click += (_, _) => SaveAll(); break;
            }
    }

    /// <summary>Gather every control's value and save it.</summary>
    bool SaveAll()
    {
        // Without a MainWindow owner nothing is saved. A save failure is reported, yet ApplySetup
        // still runs with the new values.
        if (Owner is not MainWindow w) return false;
        w.Settings.Setup = _controls.ToDictionary(kv => kv.Key, kv => Read(kv.Value));
        try { w.Settings.SaveSetup(); } catch (Exception ex) { w.Notify("Your setup could not be saved: " + ex.Message); }
        w.ApplySetup();
        return true;
    }

    void Ok_Click(object sender, RoutedEventArgs e) { SaveAll(); Close(); }

    /// <summary>Put it back the way it was when the window opened.</summary>
    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Edits were already saved as they were made, so restoring the snapshot is followed by a
        // save. Output choices and heading fonts are not in the snapshot and are not reverted.
        foreach (var (name, c) in _controls)
            if (_opened.TryGetValue(name, out var v)) Write(c, v);
        SaveAll();
        Close();
    }

    void Apply_Click(object sender, RoutedEventArgs e) => SaveAll();

    /// <summary>The Window Layout editor's Settings button: jump here and point at one of these choices.</summary>
    void SetSetupChoice(string label, int index)
    {
        // Looks only at page P5 labels. For a combo the index becomes the selection, while an
        // unknown label does nothing.
        if (_controls.TryGetValue("P5|" + label, out var c)) { Write(c, index.ToString()); SaveAll(); }
    }

    // --- Speed is whole presses, so keep it there ---
    void SpeedDown_Click(object sender, RoutedEventArgs e) => SpeedSlider.Value = Math.Max(SpeedSlider.Minimum, Math.Round(SpeedSlider.Value) - 1);

    /// <summary>"Number of upcoming performers" is how many singers to announce, 0 through 99.</summary>
    void Upcoming_Step(int d)
    {
        // Text that does not parse counts as 0, so "abc" plus one gives 1, and 120 minus one is
        // clamped to 99. The explicit save is needed because the box itself saves only on losing
        // focus.
        int.TryParse(UpcomingBox.Text.Trim(), out int n);
        UpcomingBox.Text = Math.Clamp(n + d, 0, 99).ToString();
        SaveAll();
    }
    void UpcomingDown_Click(object sender, RoutedEventArgs e) => Upcoming_Step(-1);
    void UpcomingUp_Click(object sender, RoutedEventArgs e) => Upcoming_Step(1);

    /// <summary>
    /// Same rounding as SpeedDown, capped at Maximum; the slider's ValueChanged hook saves the
    /// result.
    /// </summary>
    void SpeedUp_Click(object sender, RoutedEventArgs e) => SpeedSlider.Value = Math.Min(SpeedSlider.Maximum, Math.Round(SpeedSlider.Value) + 1);

    /// <summary>One Layout editor at a time; Settings hands its link back here.</summary>
    void Layout_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow m) return;
        // A closed editor is no longer loaded, so a fresh one is built. The save before it brings
        // the owner's settings up to date first.
        if (_layout != null && _layout.IsLoaded) { _layout.Activate(); return; }
        SaveAll();
        _layout = new LayoutEditorWindow(m, SetSetupChoice) { Owner = this };
        _layout.Show();
    }

    void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (BrandBox.Show(this, "Put every Setup choice back to its starting value?", "Reset All Settings",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // After the controls return to their defaults, the heading fonts, line offsets and hidden
        // lines are cleared and the layout is pushed; save errors here are ignored.
        foreach (var (name, c) in _controls)
            if (_defaults.TryGetValue(name, out var v)) Write(c, v);
        if (Owner is MainWindow m)
        {
            m.Settings.HeadingFonts.Clear(); m.Settings.LineOffsets.Clear(); m.Settings.HiddenLines.Clear();
            m.PushLayout();
            try { m.Settings.Save(); } catch { }
            ShowSingerFont();
        }
        // Setting index 0 fires the pickers' own handler, which stores "" and reapplies outputs,
        // though only when the index actually changes.
        KaraokeOut.SelectedIndex = 0; DjOut.SelectedIndex = 0;          // Windows default
        SaveAll();
    }

    void Float_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow m) m.FloatAudience = FloatBox.IsChecked == true;
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The Setup button by a heading: pick the font that heading uses.</summary>
    void Font_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || Owner is not MainWindow m) return;
        // The label comes from the button's Tag, or else from the first column-0 TextBlock in the
        // button's Grid.
        var label = (b.Tag as string)
                    ?? (b.Parent as Grid)?.Children.OfType<TextBlock>()
                        .FirstOrDefault(t => Grid.GetColumn(t) == 0)?.Text ?? "";
        if (label.Length == 0) return;
        bool isSinger = label == "Singer name";
        m.Settings.HeadingFonts.TryGetValue(label, out var cur);
        // Fallbacks: "Singer name" gets Arial 48, a label ending in "1" gets Arial 64, and any
        // other gets Segoe UI 30.
        var dlg = new FontPickerWindow(
            "Font - " + label, cur,
            isSinger ? "Arial" : label.EndsWith("1") ? "Arial" : "Segoe UI",
            isSinger ? 48 : label.EndsWith("1") ? 64 : 30,
            isSinger || label.EndsWith("1")) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        m.Settings.HeadingFonts[label] = dlg.Value;
        try { m.Settings.Save(); } catch { }
        if (isSinger) ShowSingerFont();
        m.ApplySetup();
    }

    void ShowSingerFont()
    {
        if (Owner is not MainWindow m) return;
        m.Settings.HeadingFonts.TryGetValue("Singer name", out var cur);
        var (face, size, bold, italic) = FontPickerWindow.Parse(cur, "Arial", 48, true);
        // The size shows at most one decimal, so 48 reads "48" and 12.5 reads "12.5".
        SingerFontBtn.Content = $"{face} - {size:0.#} pt" + (bold ? " - Bold" : "") + (italic ? " - Italic" : "");
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Parent is not Grid g) return;
        // The target is the first TextBox in the same Grid as the button.
        var box = g.Children.OfType<TextBox>().FirstOrDefault();
        if (box == null) return;
        var dlg = new OpenFileDialog
        {
            Title = "Choose a picture",
            Filter = "Pictures (*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files (*.*)|*.*"
        };
        try
        {
            // Opens in the current file's folder if QuickIO.DirExists confirms it. An exception
            // from a malformed path is ignored, and the dialog keeps its default folder.
            string? dir = System.IO.Path.GetDirectoryName(box.Text);
            if (!string.IsNullOrEmpty(dir) && QuickIO.DirExists(dir, 1500)) dlg.InitialDirectory = dir;
        }
        catch { }
        if (dlg.ShowDialog(this) == true) { box.Text = dlg.FileName; SaveAll(); }
    }

    /// <summary>Buttons for choices that are not ready yet let the main window answer.</summary>
    void Soon_Click(object sender, RoutedEventArgs e) { if (Owner is MainWindow w) w.SaySoon(sender); }

    /// <summary>Show only the page whose tag matches the chosen navigation button.</summary>
    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while the XAML is still loading, before the page fields are
        // assigned.
        if (P1 == null) return;
        string? want = (sender as FrameworkElement)?.Tag as string;
        foreach (var (tag, sv) in new[] { ("P1", P1), ("P2", P2), ("P3", P3), ("P4", P4), ("P5", P5) })
            sv.Visibility = tag == want ? Visibility.Visible : Visibility.Collapsed;
    }
}
