using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Headliner.Audio;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using WinForms = System.Windows.Forms;

namespace Headliner.Host;

/// <summary>
/// The tools beside the player: the EQ, the InstaTune pad, the bit boards, AutoRecord, and the
/// clock and power line.
/// </summary>
public partial class MainWindow
{
    // ---- static data ----------------------------------------------------------

    private static readonly HttpClient Http = new();

    /// <summary>
    /// A field is quoted only when it contains a comma, quote or line break, and embedded quotes
    /// are doubled. Null becomes an empty field.
    /// </summary>
    private static string Csv(string? v)
        => v == null ? "" : (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"");

    /// <summary>
    /// Each host list's prefix and the base font sizes its rows use; ApplyListFonts turns them
    /// into the resources "&lt;prefix&gt;F&lt;size&gt;" and "&lt;prefix&gt;Family".
    /// </summary>
    private static readonly Dictionary<string, int[]> FontBases = new()
    {
        ["Singer"] = new[] { 15, 11 },
        ["Queue"] = new[] { 14, 11 },
        ["Result"] = new[] { 14, 12 },
    };

    /// <summary>The five font size levels; level 2 is the base size.</summary>
    private static readonly double[] FontScale = { 0.8, 0.9, 1.0, 1.15, 1.3 };
    private static readonly string[] LevelNames = { "Smallest", "Small", "Normal", "Large", "Largest" };

    /// <summary>The sound pack put into the first audio bit set: label and file in the Bits folder.</summary>
    private static readonly (string, string)[] EssentialsPack =
    {
        ("Applause", "ess-applause.wav"), ("Cheers", "ess-cheers.wav"), ("Drum Roll", "ess-drumroll.wav"),
        ("Rimshot", "ess-rimshot.wav"), ("Air Horn", "ess-airhorn.wav"), ("Laughter", "ess-laugh.wav"),
        ("Boo", "ess-boo.wav"), ("Crickets", "ess-crickets.wav"), ("Ta-Da", "ess-tada.wav"),
        ("Sad Trombone", "ess-sadtrombone.wav"), ("Wolf Whistle", "ess-whistle.wav"), ("Record Scratch", "ess-scratch.wav"),
        ("Gong", "ess-gong.wav"), ("Encore!", "ess-encore.wav"), ("Last Call", "ess-lastcall.wav"),
    };

    private void InitTools()
    {
        InitEq();
        InitInsta();
        InitBits();
        BuildThemeMenu();
    }

    // ---- EQ --------------------------------------------------------------------

    /// <summary>Ten band sliders on EqHost; they set EqState, which every player's GraphicEq follows.</summary>
    private void InitEq()
    {
        var st = _svc.Settings;
        EqState.Enabled = st.EqOn;
        _eqOn = new CheckBox { Content = "EQ on", IsChecked = st.EqOn, VerticalAlignment = VerticalAlignment.Center };
        _eqOn.Click += (_, _) =>
        {
            EqState.Enabled = st.EqOn = _eqOn.IsChecked == true;
            EqState.Touch();
            SavePrefs();
        };
        _eqRead = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        top.Children.Add(_eqOn);
        top.Children.Add(_eqRead);
        var bands = new UniformGrid { Rows = 1, Columns = 10 };
        for (int i = 0; i < 10; i++)
        {
            int b = i;
            EqState.Set(b, (float)st.EqGains[b]);
            var s = new Slider
            {
                Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Value = st.EqGains[b],
                TickFrequency = 1, IsSnapToTickEnabled = true, Height = 90,
                HorizontalAlignment = HorizontalAlignment.Center, ToolTip = EqState.Name(b)
            };
            s.ValueChanged += (_, e) =>
            {
                EqState.Set(b, (float)e.NewValue);
                st.EqGains[b] = e.NewValue;
                _eqRead.Text = $"{EqState.Name(b)}: {e.NewValue:+0;-0;0} dB";
            };
            // Saved on release, as a drag does not end with a ValueChanged of its own.
            s.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => SavePrefs()), true);
            _eqSliders[b] = s;
            var label = new TextBlock { Text = EqState.Label(b), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 10 };
            var col = new DockPanel();
            DockPanel.SetDock(label, Dock.Bottom);
            col.Children.Add(label);
            col.Children.Add(s);
            bands.Children.Add(col);
        }
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(bands);
        EqHost.Children.Clear();
        EqHost.Children.Add(root);
    }

    // ---- InstaTune -------------------------------------------------------------

    /// <summary>The 15 buttons of the InstaTune pad; three sets of them are kept in the settings.</summary>
    private void InitInsta()
    {
        var st = _svc.Settings;
        while (st.InstaSlots.Count < InstaPerSet * 3) st.InstaSlots.Add(new InstaSlot());
        InstaGrid.Children.Clear();
        for (int i = 0; i < InstaPerSet; i++)
        {
            int n = i;
            var b = new Button { Margin = new Thickness(2), Content = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center } };
            b.Click += (_, _) => InstaPad(n);
            _instaBtn[i] = b;
            InstaGrid.Children.Add(b);
        }
        RefreshInsta();
    }

    /// <summary>A stored set number out of range shows the first set.</summary>
    private int InstaSetNo => _svc.Settings.InstaSet is >= 0 and <= 2 ? _svc.Settings.InstaSet : 0;

    private void RefreshInsta()
    {
        int set = InstaSetNo;
        for (int i = 0; i < InstaPerSet; i++)
        {
            var slot = _svc.Settings.InstaSlots[set * InstaPerSet + i];
            ((TextBlock)_instaBtn[i].Content).Text = slot.Label.Length > 0 ? slot.Label : slot.Title;
            BitBoard.Mark(_instaBtn[i], set * InstaPerSet + i == _instaKey);
        }
        BitBoard.Mark(InstaSetA, set == 0);
        BitBoard.Mark(InstaSetB, set == 1);
        BitBoard.Mark(InstaSetC, set == 2);
        BitBoard.Mark(InstaUse, !_instaCfg);
        BitBoard.Mark(InstaCfg, _instaCfg);
        InstaHint.Text = _instaCfg ? "Click a button to choose its song." : "Click a button to play its song now; click it again to stop.";
    }

    private void InstaSet_Click(object sender, RoutedEventArgs e)
    {
        _svc.Settings.InstaSet = sender == InstaSetB ? 1 : sender == InstaSetC ? 2 : 0;
        SavePrefs();
        RefreshInsta();
    }

    private void InstaMode_Click(object sender, RoutedEventArgs e)
    {
        _instaCfg = sender == InstaCfg;
        RefreshInsta();
    }

    private void InstaPad(int n)
    {
        var st = _svc.Settings;
        int key = InstaSetNo * InstaPerSet + n;
        var slot = st.InstaSlots[key];
        if (_instaCfg)
        {
            var w = new InstaTuneConfigureWindow(_svc.Catalog!, slot, (song, entry) =>
            {
                var r = _svc.MakeSongRef(song, entry);
                return (r.CatalogRef ?? "", r.FilePath ?? "");
            }) { Owner = this };
            if (w.ShowDialog() != true || w.Result == null) return;
            st.InstaSlots[key] = w.Result;
            SavePrefs();
            RefreshInsta();
            return;
        }
        // Pressing the playing button again stops its song.
        if (key == _instaKey && _svc.Stage.State != StageState.Idle)
        {
            if (_svc.Stage.Stop(st.AutoFadeStop) is not null) AfterSong("Stopped. ");
            return;
        }
        if (string.IsNullOrEmpty(slot.FilePath))
        {
            Say("That InstaTune button is empty. Click Configure, then the button, to choose its song.");
            return;
        }
        // A performance with no singers plays through the stage but writes no history and leaves
        // the rotation as it is.
        var song = new SongRef(slot.Artist, slot.Title, slot.CatalogRef.Length > 0 ? slot.CatalogRef : null, slot.FilePath);
        StartPerformance(() => _svc.Engine.GoAdHoc(Array.Empty<long>(), song));
        // Lit only when this song started, not when another was already playing.
        if (ReferenceEquals(_svc.Engine.Current?.Song, song) && _svc.Stage.State != StageState.Idle) _instaKey = key;
        RefreshInsta();
    }

    // ---- bit boards ------------------------------------------------------------

    /// <summary>The set-up of one bit slot, or null when it is cancelled. Sounds use their
    /// dialog; a video bit is a picture or clip chosen from a file.</summary>
    private BitSlot? ConfigureBit(BitSlot slot, string kind)
    {
        if (kind == "audio")
        {
            var w = new AudioBitConfigureWindow(slot) { Owner = this };
            return w.ShowDialog() == true ? w.Result : null;
        }
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture or video clip",
            Filter = "Pictures and clips|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.mp4;*.wmv;*.avi;*.mov|All files|*.*"
        };
        if (d.ShowDialog(this) != true) return null;
        string name = Path.GetFileNameWithoutExtension(d.FileName);
        bool clip = Path.GetExtension(d.FileName).ToLowerInvariant() is ".mp4" or ".wmv" or ".avi" or ".mov";
        return new BitSlot { Label = name.Length > 24 ? name[..24] : name, Path = d.FileName, Kind = clip ? "video" : "image", Seconds = slot.Seconds };
    }

    // ---- AutoRecord ------------------------------------------------------------

    /// <summary>Turns AutoRecord off, or opens its set-up, which turns it on.</summary>
    private void AutoRecord_Click(object sender, RoutedEventArgs e)
    {
        var st = _svc.Settings;
        if (st.AutoRecordOn)
        {
            st.AutoRecordOn = false;
            SavePrefs();
            // A take in progress is kept as if its song had ended now.
            if (_rec.Recording) EndTake();
            _rec.Close();
            Say("AutoRecord is off.");
        }
        else if (new AutoRecordWindow(st) { Owner = this }.ShowDialog() == true)
        {
            // The input opens on the next tick with the new settings.
            _recFailed = false;
            _rec.Close();
            Say("AutoRecord is on: each performance is saved to " + st.RecFolder + ".");
        }
    }

    private void RecPeakReset_Click(object sender, RoutedEventArgs e) => _rec.ResetPeak();

    /// <summary>
    /// Runs on every tick: clears the InstaTune light when its song ends, and with AutoRecord on
    /// starts a take when a song goes on stage, ends it the tail after the song, and drives the
    /// record meters.
    /// </summary>
    private void UpdateToolsTick()
    {
        if (_instaKey >= 0 && _svc.Stage.State == StageState.Idle)
        {
            _instaKey = -1;
            RefreshInsta();
        }
        var st = _svc.Settings;
        AutoRecPanel.Visibility = st.AutoRecordOn ? Visibility.Visible : Visibility.Collapsed;
        if (!st.AutoRecordOn) return;
        if (!_rec.IsOpen)
        {
            // After a failure the input is tried again only when AutoRecord is set up again.
            if (_recFailed) return;
            if (!_rec.Open(st.RecInput, st.RecLevel, st.RecChannels != "Mono"))
            {
                _recFailed = true;
                Say("AutoRecord could not open the recording input: " + _rec.LastError);
                return;
            }
        }
        var cur = _svc.Engine.Current;
        bool live = _svc.Stage.State != StageState.Idle && cur is not null;
        if (_rec.Recording)
        {
            // The song has just ended: a cancelled song's take ends at once, any other runs on for
            // the tail.
            if (!live && _recEndAt == DateTime.MinValue)
            {
                _recCancelled = _svc.Stage.LastFinishKind == FinishKind.Cancelled;
                _recEndAt = DateTime.Now.AddSeconds(_recCancelled ? 0 : Math.Clamp(st.RecTail, 0, 10));
            }
            // A new song cuts the previous song's tail short.
            if (_recEndAt != DateTime.MinValue && (live || DateTime.Now >= _recEndAt)) EndTake();
        }
        if (live && !_rec.Recording) BeginTake(cur!);

        // The meters run 0 to 1; the square root lifts quiet input, as the player's meters do.
        var (l, r) = _rec.Levels;
        RecMeterL.Value = Math.Sqrt(Math.Min(1f, l));
        RecMeterR.Value = Math.Sqrt(Math.Min(1f, r));
        RecPeakText.Text = _rec.Clipped ? "CLIPPED" : "Peak OK";
    }

    private void BeginTake(Performance cur)
    {
        var st = _svc.Settings;
        // Named as the Now Playing line names them; an InstaTune song has no singers.
        _recWho = cur.SingerIds.Count == 0 ? "Group Performance"
            : string.Join(" & ", cur.SingerIds.Select(id => _svc.Engine.Singers.FirstOrDefault(s => s.SingerId == id)?.Name ?? "?"));
        _recTitle = cur.Song.Title;
        _recLabel = $"{_recWho}: {cur.Song.Artist} - {cur.Song.Title}";
        _recStart = DateTime.Now;
        _recCancelled = false;
        _recEndAt = DateTime.MinValue;
        if (!_rec.BeginFile(Path.Combine(st.RecFolder, $"~take {_recStart:yyyyMMdd-HHmmss}.wav")))
        {
            string err = _rec.LastError ?? "";
            _recFailed = true;
            _rec.Close();
            Say("AutoRecord could not write to " + st.RecFolder + ": " + err);
        }
    }

    /// <summary>
    /// Closes the take; a cancelled song's take, or one shorter than RecMinSeconds, is deleted,
    /// any other is named by RecNaming and finished in the background.
    /// </summary>
    private void EndTake()
    {
        var st = _svc.Settings;
        var wav = _rec.EndFile();
        _recEndAt = DateTime.MinValue;
        if (wav == null) return;
        if (_recCancelled || (DateTime.Now - _recStart).TotalSeconds < st.RecMinSeconds)
        {
            try { File.Delete(wav); } catch { }
            return;
        }
        string when = _recStart.ToString("yyyy-MM-dd HH.mm");
        string name = st.RecNaming switch
        {
            1 => $"{_recWho} - {_recTitle} {when}",
            2 => $"{_recTitle} - {_recWho}",
            _ => $"{when} {_recWho} - {_recTitle}",
        };
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // A name already taken (the same singer and song under "Song, singer") gets a number.
        string stem = Path.Combine(st.RecFolder, name), dest = stem;
        for (int n = 2; File.Exists(dest + ".mp3") || File.Exists(dest + ".wav"); n++) dest = $"{stem} ({n})";
        string label = _recLabel;
        PerformanceRecorder.Finish(wav, dest, st.RecFormat, st.RecNormalize, (file, err) => Dispatcher.BeginInvoke(() =>
            Say(file == null ? $"The recording of {label} could not be saved: {err}"
                : "Recording saved: " + Path.GetFileName(file) + (err != null ? ". " + err : ""))));
    }

    // ---- clock, power and clip lights -------------------------------------------

    /// <summary>The date and time, and whether the computer runs on battery (blank without one).</summary>
    private void UpdateClockAndPower()
    {
        DateText.Text = DateTime.Now.ToString("dddd, MMMM d   h:mm tt");
        var p = WinForms.SystemInformation.PowerStatus;
        bool hasBattery = !p.BatteryChargeStatus.HasFlag(WinForms.BatteryChargeStatus.NoSystemBattery);
        bool onBattery = hasBattery && p.PowerLineStatus == WinForms.PowerLineStatus.Offline;
        PowerText.Text = hasBattery ? (onBattery ? "On battery " : "Plugged in ") + p.BatteryLifePercent.ToString("P0") : "";
        // Said once when the power lead comes out, not on every update.
        if (onBattery && _wasOnBattery == false)
            Say("The computer is now running on battery. Check its power lead.");
        _wasOnBattery = onBattery;
    }

    /// <summary>The clip lights stay on until clicked.</summary>
    private void MeterReset_Click(object sender, MouseButtonEventArgs e)
        => ClipL.Visibility = ClipR.Visibility = Visibility.Collapsed;
}
