using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    private void UpdateNowPlaying()
    {
        var cur = _svc.Engine.Current;
        // A song counts as live only while the stage is not idle and a current entry exists; every
        // toggle below keys off this one flag.
        bool live = _svc.Stage.State != StageState.Idle && cur is not null;

        if (!live)
        {
            LcdTitle.Text = "READY";
            NowText.Text = "";
            Progress.Value = 0;
            TimeText.Text = "00:00 / 00:00";
            RemainingText.Text = "00:00";
            KeyText.Text = "0";
            TempoText.Text = "100%";
            LcdKeyText.Text = "KEY +0   TMP +0%";
        }
        else
        {
            // Singer ids with no matching entry in the rotation show as "?" instead of failing the
            // whole line.
            string singer = cur!.SingerIds.Count == 0 ? "Group Performance"
                : string.Join(" & ", cur.SingerIds.Select(id => _svc.Engine.Singers.FirstOrDefault(s => s.SingerId == id)?.Name ?? "?"));
            NowText.Text = $"{singer}: {cur.Song.Artist} - {cur.Song.Title}";
            LcdTitle.Text = cur.Song.Title;
            var pos = _svc.Stage.PlayPosition;
            var dur = _svc.Stage.PlayDuration;
            // Clamped to 1 because the position can run past the reported duration; a zero
            // duration gives 0 rather than dividing by zero.
            Progress.Value = dur.TotalSeconds > 0 ? Math.Min(1, pos.TotalSeconds / dur.TotalSeconds) : 0;
            TimeText.Text = $"{pos:m\\:ss} / {dur:m\\:ss}";
            // A position past the end would give a negative span, and the "mm\:ss" format drops
            // the sign, so it is floored at zero.
            var left = dur - pos; if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            RemainingText.Text = left.ToString("mm\\:ss");
            KeyText.Text = cur.KeyShift.ToString("+#;-#;0");
            TempoText.Text = $"{cur.TempoPercent}%";
            // Tempo is shown as an offset from 100, e.g. 92% reads "TMP -8%"; the third format
            // section makes zero read "+0" on the LCD, while KeyText above shows plain "0".
            LcdKeyText.Text = $"KEY {cur.KeyShift:+#;-#;+0}   TMP {cur.TempoPercent - 100:+#;-#;+0}%";
        }

        RoundText.Text = _svc.Engine.Round.ToString();
        AvgText.Text = TimeSpan.FromSeconds(_svc.Engine.EffectiveAverageSeconds).ToString(@"hh\:mm\:ss");

        // After-song controls: shown ONLY after a finished song, until Start Next is clicked.
        ChoicePanel.Visibility = _svc.Engine.AwaitingAfterSongChoice ? Visibility.Visible : Visibility.Collapsed;
        StartNextBtn.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        StopBtn.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        InstructionText.Text = live
            ? (_svc.Settings.AutoFadeStop ? "STOP fades out the song and saves it to history" : "STOP ends the song and saves it to history")
            : _svc.Engine.AwaitingAfterSongChoice ? ""
            : "Select Performer, Select Desired Song from Performer's Queue and click START";

        // drop a finished banner when a new song begins
        if (live && _audience is not null)
            _audience.SetBanner(null);
    }

    private void UpdateAudienceIdle()
    {
        // The idle card is shown only while the stage is idle, so it never covers a song in
        // progress.
        if (_audience is null || _svc.Stage.State != StageState.Idle) return;
        _audience.ShowIdle(_svc.Engine.UpNext?.Name);
    }

    /// <summary>Refresh the average list and the queue (after an add/remove/next/adjust).</summary>
    private void RefreshAll()
    {
        RefreshSingers(SelectedSinger?.SingerId);
        RefreshQueue();
        UpdateNowPlaying();
    }

    /// <summary>Bell row icon for a singer's saved celebration kind (empty when none).</summary>
    private string IconOf(long singerId)
        => _svc.Settings.Celebrations.TryGetValue(singerId, out var kind) ? CelebrationKinds.Find(kind)?.Icon ?? "" : "";

    /// <summary>Double-click a row (avg or pin) = open that singer's Edit dialog.</summary>
    private void SingerList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedSinger is not null) EditSinger_Click(sender, e);
    }

    /// <summary>Rebuild the pinned group (top two rows of the avg order) and the remaining list,
    /// then scroll so the selection stays visible.</summary>
    private void RefreshSingers(long? keep)
    {
        SyncAvgControls();

        var cur = _svc.Engine.Current;
        int elapsed = _svc.Stage.State == StageState.Idle ? 0 : (int)_svc.Stage.PlayPosition.TotalSeconds;

        var all = _svc.Engine.Singers.Select((s, i) => new SingerItem(s, i + 1, IconOf(s.SingerId),
            _svc.Settings.MidDeferHighlight && cur != null && cur.SingerIds.Contains(s.SingerId), elapsed))
            .Select(r => r with { Wait = TimeSpan.FromSeconds(_svc.Engine.EstimatedSecondsToStage(r.Position - 1, r.ElapsedSeconds)).ToString(@"hh\:mm\:ss") })
            .ToList();
        // With rows locked, the first two rows of the average order move to PinList and SingerList
        // gets the rest; unlocked, SingerList holds everything and PinList is hidden.
        var pinned = _lockRows ? all.Take(2).ToList() : new List<SingerItem>();
        var rest = _lockRows ? all.Skip(2).ToList() : all;

        // Setting ItemsSource and SelectedItem raises selection events; this flag lets those
        // handlers tell a rebuild from a user pick.
        _syncSel = true;
        PinList.ItemsSource = pinned;
        PinList.Visibility = pinned.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SingerList.ItemsSource = rest;
        // Falls back to the first row when the kept singer is gone or none was given, so a
        // non-empty list always ends with a selection.
        var sel = keep.HasValue ? all.FirstOrDefault(i => i.Singer.SingerId == keep.Value) : null;
        sel ??= all.FirstOrDefault();
        if (sel is not null)
        {
            // The item lives in only one of the two lists, so selection is set on whichever list
            // actually holds it.
            if (pinned.Contains(sel)) PinList.SelectedItem = sel; else SingerList.SelectedItem = sel;
        }
        _syncSel = false;

        UpdateScroller();
        LockHint.Text = _lockRows ? "First TWO Rows Locked in View. Right-Click to Unlock."
                                  : "Right-Click to lock the first TWO rows in view.";
        if (sel is not null) RefreshQueue();
    }

    /// <summary>General status message bar (File>Backup / Settings>Advanced prefs / maintenance / errors).</summary>
    private void Say(string? text)
    {
        StatusText.Text = text ?? "";
        if (!string.IsNullOrWhiteSpace(text)) Splash.Trace("STATUS: " + text);
    }

    // ---- asked by the Backup/Restore + Settings dialogs ----

    public HostSettings Prefs => _svc.Settings;
    public void Notify(string text) => Say(text);
    public void SavePrefs() { try { _svc.Settings.Save(); } catch { } }

    /// <summary>A backup just completed (taken or restored) - reset the reminder counters and persist.</summary>
    public void BackupDone()
    {
        _svc.Settings.LastBackupUtc = DateTime.UtcNow;
        _svc.Settings.SessionsSinceBackup = 0;
        SavePrefs();
    }

    /// <summary>Called once per session start (Load): count it and show the reminder card if due.</summary>
    private void CheckBackupReminder()
    {
        var s = _svc.Settings;
        s.SessionsSinceBackup++;
        // Without a stored date the day count below would have nothing to measure from, so the
        // first run starts the clock now.
        if (s.LastBackupUtc is null) s.LastBackupUtc = DateTime.UtcNow; // start the 30-day clock on first run
        SavePrefs();

        if (!s.BackupRemind) return;
        bool dueSessions = s.SessionsSinceBackup >= 10;
        // Whole days only, truncated; 29.9 days still counts as 29.
        int days = (int)(DateTime.UtcNow - s.LastBackupUtc!.Value).TotalDays;
        bool dueDays = days >= 30;
        if (!dueSessions && !dueDays) return;
        // A snooze silences the reminder even when both thresholds are met; once it expires the
        // card shows again at the next session start.
        if (s.BackupSnoozeUntilUtc is { } until && DateTime.UtcNow < until) return;

        var dlg = new BackupReminderDialog(s.SessionsSinceBackup, days, s.BackupRemindDays) { Owner = this };
        dlg.ShowDialog();
        switch (dlg.Result)
        {
            case BackupReminderDialog.Choice.BackupNow:
                new BackupRestoreWindow { Owner = this }.Show();
                // The counters are not reset here; BackupDone resets them only when a backup
                // actually finishes.
                break;                                         // stays due until the backup completes
            case BackupReminderDialog.Choice.Never:
                s.BackupRemind = false;
                SavePrefs();
                Say("Backup reminders are off. You can turn them back on in File > Backup/Restore Datafiles.");
                break;
            default:                                           // Later: snooze for the chosen days
                s.BackupRemindDays = dlg.Days;
                s.BackupSnoozeUntilUtc = DateTime.UtcNow.AddDays(dlg.Days);
                SavePrefs();
                break;
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        bool active = _svc.Stage.State != StageState.Idle || (_dj?.IsPlayingAnything ?? false);
        var ask = new ConfirmCloseDialog("Close Headliner Karaoke?",
            active ? "A song is playing. Closing will stop it." : "This also closes the performer screen and the DJ player.")
        { Owner = this };
        // Any answer other than an explicit yes, including closing the dialog, cancels the close.
        if (ask.ShowDialog() != true) { e.Cancel = true; return; }   // No - keep open

        _exiting = true;                      // user chose to quit - bypass the close prompt, suppress teardown errors
        try { _dictation?.Dispose(); } catch { }
        _timer.Stop();
        // Saved with force before the services are disposed on the next lines, which would leave
        // nothing to save with.
        SaveRotation(force: true); // make sure nothing is lost on close
        _dj?.ForceClose();         // belt-and-braces: never leave the DJ player behind
        _audience?.ForceClose();
        // Last, because the rotation save and the DJ and audience teardown above still use the
        // services.
        _svc.Dispose();
    }

}
