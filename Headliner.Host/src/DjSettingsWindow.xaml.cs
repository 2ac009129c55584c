/*
 * Copies the DJ timing, karaoke-mode and Talk Over values from HostSettings into the form, and
 * writes them back only after every field passes, closing with DialogResult true. On the first
 * failing field, its message goes to Err and the settings stay unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Headliner.Host;

/// <summary>
/// The DJ settings: the crossfade, start-before-end and return fade-in times in milliseconds, what the
/// DJ music does during karaoke, and the Talk Over key and volume.
/// </summary>
public partial class DjSettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Combo box positions map to stored strings through these arrays, so their order decides which
    /// item each position stands for.
    /// </summary>
    private static readonly string[] Keys = { "RightCtrl", "F9", "F10", "F11", "F12", "Pause", "Scroll" };
    private static readonly string[] Modes = { "Silent", "Pause", "Next" };

    private readonly HostSettings _s;

    public DjSettingsWindow(HostSettings s)
    {
        InitializeComponent();
        _s = s;
        // Seconds are shown as milliseconds: 1.25 becomes 1250.
        XfadeMs.Text = ((int)Math.Round(s.DjFadeSeconds * 1000)).ToString();
        StartBeforeMs.Text = s.DjStartBeforeMs.ToString();
        ReturnMs.Text = s.DjReturnFadeMs.ToString();
        // A stored value not in the list gives -1, which is raised to 0, the first entry.
        DuringBox.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, s.DjDuringKaraoke));
        KeyBox.SelectedIndex = Math.Max(0, Array.IndexOf(Keys, s.DjTalkKey));
        TalkPct.Text = s.DjTalkLevel.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadMs(XfadeMs, "crossfade", out var fade) || !TryReadMs(StartBeforeMs, "start-before-end", out var startBefore) ||
            !TryReadMs(ReturnMs, "return fade-in", out var returnFade))
            return;

        if (!int.TryParse(TalkPct.Text.Trim(), out var talk) || talk < 0 || talk > 100)
        {
            Err.Text = "Talk Over volume must be a number from 0 to 100.";
            return;
        }

        // Milliseconds go back to seconds: 1250 becomes 1.25.
        _s.DjFadeSeconds = fade / 1000.0;
        _s.DjStartBeforeMs = startBefore;
        _s.DjReturnFadeMs = returnFade;
        _s.DjTalkLevel = talk;
        _s.DjDuringKaraoke = Modes[Math.Max(0, DuringBox.SelectedIndex)];
        _s.DjTalkKey = Keys[Math.Max(0, KeyBox.SelectedIndex)];
        DialogResult = true;
    }

    private bool TryReadMs(TextBox box, string what, out int v)
    {
        // On failure, v may still hold the parsed number, but every caller returns without using
        // it.
        if (int.TryParse(box.Text.Trim(), out v) && v >= 0 && v <= 30000) return true;
        Err.Text = "The " + what + " time must be a number from 0 to 30000 (milliseconds).";
        return false;
    }
}
