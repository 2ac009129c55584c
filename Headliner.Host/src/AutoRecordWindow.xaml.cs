/*
 * Lets the user set up automatic recording and see a live level meter for the chosen input. The
 * constructor fills each drop-down from the given HostSettings, falling back to a default entry
 * when a stored value has no match. An InputMonitor is started once the window loads, restarted
 * when the input changes, polled by a 60 ms timer for the meter, and stopped on close.
 * Enable_Click checks the form, writes either the advanced choices or fixed simple-mode values
 * into the settings, saves them, and reports success through Enabled and DialogResult.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Headliner.Audio;

using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>
/// Sets up automatic recording of performances: the input to record from, the output folder
/// and, in advanced mode, level, channels, format, tail, minimum length, file naming and
/// normalising. A live level indicator confirms the right audio is reaching it.
/// </summary>
public partial class AutoRecordWindow : Window
{
    /// <summary>
    /// Settings object supplied by the caller; it is written only by a successful Enable_Click.
    /// </summary>
    private readonly HostSettings _st;
    public bool Enabled { get; private set; }

    private readonly InputMonitor _mon = new();
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };

    /// <summary>Names offered in the drop-down, in the same order as the stored values.</summary>
    private static readonly string[] Names =
        { "Date and time, singer, song", "Singer, song, date and time", "Song, singer" };

    public AutoRecordWindow(HostSettings settings)
    {
        InitializeComponent();
        _st = settings;

        // Entry 0 is the system default device, which SelectedInput turns into an empty string.
        InputBox.Items.Add("Default (Windows recording device)");
        foreach (var d in PerformanceRecorder.Devices())
        {
            InputBox.Items.Add(d);
        }
        InputBox.SelectedIndex = 0;
        // Starts at 1 so the default entry is never matched by name; if several devices match
        // case-insensitively, the last one stays selected.
        for (var i = 1; i < InputBox.Items.Count; i++)
        {
            if (string.Equals((string)InputBox.Items[i], _st.RecInput, StringComparison.OrdinalIgnoreCase))
            {
                InputBox.SelectedIndex = i;
            }
        }

        for (var l = 10; l <= 100; l += 10)
        {
            LevelBox.Items.Add(l + "%");
        }
        // Integer division rounds down to a listed step, e.g. a stored 47 becomes 40 and shows
        // "40%", while 5 becomes 0 and is clamped to "10%".
        LevelBox.SelectedItem = Math.Clamp(_st.RecLevel / 10 * 10, 10, 100) + "%";
        if (LevelBox.SelectedIndex < 0)
        {
            LevelBox.SelectedItem = "50%";
        }

        ChannelsBox.Items.Add("Stereo (a mixer's main mix)");
        ChannelsBox.Items.Add("Mono (one microphone)");
        // Any stored value other than "Mono" selects stereo.
        ChannelsBox.SelectedIndex = _st.RecChannels == "Mono" ? 1 : 0;

        foreach (var f in new[] { "MP3 - 128 kbps", "MP3 - 192 kbps", "MP3 - 320 kbps", "WAV" })
        {
            FormatBox.Items.Add(f);
        }
        // Matched by exact item text; an unknown format falls back to index 1, "MP3 - 192 kbps".
        FormatBox.SelectedItem = _st.RecFormat;
        if (FormatBox.SelectedIndex < 0)
        {
            FormatBox.SelectedIndex = 1;
        }

        for (var s = 0; s <= 10; s++)
        {
            // Each item's index equals its number of seconds, so the index is stored directly as
            // RecTail.
            TailBox.Items.Add(s == 0 ? "Stop right at the end" : s + (s == 1 ? " second" : " seconds"));
        }
        TailBox.SelectedIndex = Math.Clamp(_st.RecTail, 0, 10);

        foreach (var m in new[] { 0, 10, 20, 30, 45, 60 })
        {
            MinBox.Items.Add(m == 0 ? "Keep everything" : m + " seconds");
        }
        // A stored value not in the list, such as 15, leaves nothing selected and falls back to
        // index 2, "20 seconds".
        MinBox.SelectedItem = _st.RecMinSeconds == 0 ? "Keep everything" : _st.RecMinSeconds + " seconds";
        if (MinBox.SelectedIndex < 0)
        {
            MinBox.SelectedIndex = 2;
        }

        foreach (var n in Names)
        {
            NamingBox.Items.Add(n);
        }
        NamingBox.SelectedIndex = Math.Clamp(_st.RecNaming, 0, 2);

        NormBox.IsChecked = _st.RecNormalize;
        FolderBox.Text = _st.RecFolder;
        ConfirmBox.IsChecked = _st.RecConfirmed;
        SimpleRadio.IsChecked = !_st.RecAdvanced;
        AdvRadio.IsChecked = _st.RecAdvanced;
        // Sets the panel visibility for the stored mode, since setting the radios above may run
        // the handler before it can act.
        Mode_Changed(null, null);

        _meterTimer.Tick += (_, _) => UpdateMeter();
        // Monitoring begins only once the window is loaded, so Input_Changed ignores the selection
        // changes made during construction.
        Loaded += (_, _) => { StartMonitor(); _meterTimer.Start(); };
        Closed += (_, _) => { _meterTimer.Stop(); _mon.Stop(); };
    }

    private string SelectedInput => InputBox.SelectedIndex > 0
        ? (string)InputBox.SelectedItem
        : "";

    /// <summary>
    /// "40%" parses to 40; with no selection the meter and settings use 50.
    /// </summary>
    private int SelectedLevel => LevelBox.SelectedItem is string s
        ? int.Parse(s.TrimEnd('%'))
        : 50;

    private void StartMonitor()
    {
        if (!_mon.Start(SelectedInput))
        {
            MeterNote.Text = "This input could not be opened (" + _mon.Error + "). Pick a different one.";
            return;
        }
        MeterNote.Text = "Play music or sing into the mixer: this bar should move. "
            + "If it stays empty, the mix is not reaching this computer (see the guide).";
    }

    private void UpdateMeter()
    {
        // 50% is unity gain, so at 100% a peak of 0.3 becomes 0.6, clamped to 1. The level is read
        // on every tick, so a new choice shows on the next tick.
        var gained = Math.Min(1f, _mon.Peak * (SelectedLevel / 50f));
        // The square root lifts quiet signals on the bar, e.g. 0.25 fills half of it.
        MeterBar.Value = Math.Min(1.0, Math.Sqrt(gained));
    }

    private void Input_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            StartMonitor();
        }
    }

    private void Level_Changed(object sender, SelectionChangedEventArgs e)
    {
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Lets the handler run before these named controls have been assigned.
        if (AdvPanel == null || SimpleRadio == null)
        {
            return;
        }
        var advanced = AdvRadio.IsChecked == true;
        AdvPanel.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        SimpleNote.Visibility = advanced ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Guide_Click(object sender, RoutedEventArgs e) => new AutoRecordGuideWindow { Owner = this }.Show();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose the folder for completed recordings",
            InitialDirectory = FolderBox.Text,
        };
        if (dlg.ShowDialog(this) == true)
        {
            FolderBox.Text = dlg.FolderName;
        }
    }

    private void Enable_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: the permission tick, a non-blank folder, then a folder that can be
        // created or already exists.
        if (ConfirmBox.IsChecked != true)
        {
            BrandBox.Show(this,
                "Please tick the box to confirm you have permission to record licensed performances.",
                "AutoRecord");
            return;
        }
        if (string.IsNullOrWhiteSpace(FolderBox.Text))
        {
            BrandBox.Show(this, "Choose a folder for the recordings.", "AutoRecord");
            return;
        }
        try
        {
            Directory.CreateDirectory(FolderBox.Text);
        }
        catch (Exception ex)
        {
            BrandBox.Show(this, "That folder cannot be used: " + ex.Message, "AutoRecord");
            return;
        }

        _st.RecInput = SelectedInput;
        _st.RecFolder = FolderBox.Text.Trim();
        _st.RecConfirmed = true;
        _st.RecAdvanced = AdvRadio.IsChecked == true;
        // Only advanced mode keeps the form's choices; simple mode overwrites every advanced
        // setting with the fixed values below.
        if (_st.RecAdvanced)
        {
            _st.RecLevel = SelectedLevel;
            _st.RecChannels = ChannelsBox.SelectedIndex == 1 ? "Mono" : "Stereo";
            _st.RecFormat = (string)FormatBox.SelectedItem;
            _st.RecTail = TailBox.SelectedIndex;
            // "30 seconds" splits to "30" and is stored as 30; "Keep everything" stores 0.
            _st.RecMinSeconds = MinBox.SelectedItem is string m && m != "Keep everything"
                ? int.Parse(m.Split(' ')[0])
                : 0;
            _st.RecNaming = NamingBox.SelectedIndex;
            _st.RecNormalize = NormBox.IsChecked == true;
        }
        else
        {
            _st.RecLevel = 50;
            _st.RecChannels = "Stereo";
            _st.RecFormat = "MP3 - 192 kbps";
            _st.RecTail = 3;
            _st.RecMinSeconds = 20;
            _st.RecNaming = 0;
            _st.RecNormalize = true;
        }
        _st.AutoRecordOn = true;
        // A failed save is ignored, and the window still reports that recording was enabled.
        try { _st.Save(); } catch { }
        Enabled = true;
        // Setting DialogResult closes the window when it was opened with ShowDialog.
        DialogResult = true;
    }
}
