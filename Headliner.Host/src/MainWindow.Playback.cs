using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    #region Now playing, queue and play
    private void StartPerformance(Action go)
    {
        // The refusals are checked in this order: a song already on stage, then a pending
        // after-song choice, then the trial limit. None of them runs go(), changes audio settings
        // or counts a song.
        if (_svc.Stage.State != StageState.Idle)
        { Say($"A song is already playing. Stop it first. (stage state: {_svc.Stage.State})"); return; }
        // While a choice is pending, the last performers' held-back auto rules sit in _awaitIds.
        // Starting another song first would leave them unapplied.
        if (_svc.Engine.AwaitingAfterSongChoice)
        {
            Say("Choose what happens to the last singer first.");
            try { ChoicePanel.BringIntoView(); } catch { }
            BrandBox.Show(this,
                "The last song has ended, and the app is waiting to hear "
                + "what to do with that performer.\n\n"
                + "Click Rotate, Stay or Delete in the panel under the singer list, "
                + "then start the next song.",
                "Headliner Karaoke");
            return;
        }
        // This is checked before the song starts, with the count of songs started so far in this
        // run. The counter only grows after a successful Begin().
        if (!_svc.Licence.TrialAllowsSong(_songsThisRun))
        { Say($"The trial plays {_svc.Licence.Product.TrialSongsPerRun} songs each time Headliner Karaoke is opened. Register under Help > License Management to keep going."); return; }
        // If go() throws, the method returns before any playback settings or outputs are touched,
        // so nothing is half applied.
        try { go(); }
        catch (Exception ex)
        { Say(ex.Message); Splash.Trace("START refused: " + ex.Message); return; }
        var s = _svc.Settings;
        var np = _svc.Audio;
        np.SilenceDetect = s.SilenceDetect;
        np.VolumeNorm = s.VolumeNorm;
        // The fade is kept between 1 and 5 seconds. For example, 0.4 s becomes 1000 ms and 7.5 s
        // becomes 5000 ms.
        np.FadeOutMs = (int)(Math.Clamp(s.DjFadeSeconds, 1.0, 5.0) * 1000);    // audio and picture fade together
        _svc.VideoSong.FadeOutMs = np.FadeOutMs;                               // the picture's own fade lasts as long as the sound's
        np.OpeningSilenceRetained = TimeSpan.FromMilliseconds(s.OpenSilenceMs);
        np.ClosingSilenceRetained = TimeSpan.FromMilliseconds(s.CloseSilenceMs);
        ApplyOutputs();
        // AfterSong later matches this song's title and artist against history placeholders, so it
        // is taken from the rotation before Begin() can move Current on.
        _stageSong = _svc.Engine.Current?.Song;          // captured before Begin()
        var begin = _svc.Stage.Begin();
        // a song only counts as played once it actually starts; a refusal (a locked file, a missing
        // copy of the library) must not leak into the history or block a retry
        if (begin.Started && _stageSong != null) _lastPlayed = _stageSong;
        if (begin.Started) WarnMissingOutput();
        if (begin.Started && (s.SilenceDetect || s.VolumeNorm))
        {
            // say what the plan did, so a song that plays late or quiet leaves a line to follow up
            var p = _svc.Audio.LastPlan;
            DLog($"playback plan: start {p.Start.TotalSeconds:0.0}s, end {p.End?.TotalSeconds.ToString("0.0") ?? "natural"}, volume x{p.Gain:0.00}");
        }
        if (!begin.Started)
        {
            // A video-file error is shown exactly as given. Otherwise an unreachable library root
            // takes priority over the player's own error, and a generic line is used only when no
            // error text came back.
            string reason = begin.Error != null && begin.Error.Contains("video karaoke file")
                ? begin.Error
                : (_svc.RootAvailable()
                    ? begin.Error ?? "The file could not be opened."
                    : $"The song library ({_svc.Settings.LibraryRoot}) is not reachable. Check that the drive is connected.");
            Say("This song could not start: " + reason);
            BrandBox.Show(this,
                $"This song could not start.\n\n{reason}\n\nIt is still in the performer's queue.",
                "Headliner Karaoke");
        }
        else Say(null);
        if (begin.Started) _songsThisRun++;          // the free-trial counter
        RefreshAll();
        UpdateAudienceIdle();
    }

    /// <summary>Quietly checks the licences with the server. A slow connection or no internet at all must never hold up a performer.</summary>
    private async Task CheckLicensesAsync()
    {
        try
        {
            // Both licences are checked one after the other. An exception from either one ends the
            // whole check, and it is swallowed below.
            foreach (var lic in new[] { _svc.Licence, _svc.Facts })
            {
                var note = await lic.CheckInAsync();
                // Only the first line of the server's message fits on the status line.
                if (note != null) Say($"{note.Title}. {note.Message.Split('\n')[0]}");
            }
            // the Backstage Facts pack refreshes while the stage is idle
            if (_svc.Facts.ExtrasAvailable && _svc.Stage.State == StageState.Idle)
            {
                // The download only runs while nothing is on stage.
                var r = await SongFactsStore.UpdateFromServerAsync("2.0");
                if (r.Installed)
                    Say("Backstage Facts™: " + r.Message);
            }
        }
        catch { /* offline: the performance runs on */ }
    }

    // player volume, 0-100
    private void PlayerVol_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_svc == null || PlayerVolText == null) return;          // fires during InitializeComponent
        int pct = (int)Math.Round(PlayerVolSlider.Value);
        PlayerVolText.Text = pct + "%";
        // A slider value of 75 becomes a volume of 0.75.
        _svc.Audio.Volume = pct / 100f;                     // audible at once even when paused
        // the player sets the volume of the picture as well as the sound, or one would carry on at the old level
        _svc.VideoSong.Volume = pct / 100f;
        // slider fires once at startup while the settings load; don't write over the saved value then
        if (IsLoaded && _svc.Settings.PlayerVolume != pct)
        {
            _svc.Settings.PlayerVolume = pct;
            try { _svc.Settings.Save(); } catch { }
        }
    }

    private void Rewind_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Stage.State == StageState.Idle)
        { Say("Start a song first, then this goes back to the beginning."); return; }
        _svc.Stage.Seek(TimeSpan.Zero);
    }

    // L / R lead-vocal isolation: click a channel to hear just it, click again for both.
    private void Chan_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the channel number: 1 for left, 2 for right.
        int want = int.Parse((string)((FrameworkElement)sender).Tag);
        // Clicking the channel that is already selected sends 0, which plays both channels.
        _svc.Stage.SetChannel(_svc.Stage.Channel == want ? 0 : want);
        int c = _svc.Stage.Channel;
        ChanL.Foreground = c == 1 ? (System.Windows.Media.Brush)FindResource("GoldBrush")
                                  : (System.Windows.Media.Brush)FindResource("TextBrush");
        ChanR.Foreground = c == 2 ? (System.Windows.Media.Brush)FindResource("GoldBrush")
                                  : (System.Windows.Media.Brush)FindResource("TextBrush");
        Say(c == 1 ? "Playing the left channel only." : c == 0 ? "Playing both channels." : "Playing the right channel only.");
    }

    // -- transport bar: seek, elapsed/total, VU meters ---------------------------

    private void UpdateSeekAndMeter()
    {
        // Minutes are not wrapped into hours, so 75 s shows "1:15" and 65 minutes shows "65:00".
        static string MinSec(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
        bool loaded = _svc.Stage.State != StageState.Idle;
        var dur = loaded ? _svc.Stage.PlayDuration : TimeSpan.Zero;
        var pos = loaded ? _svc.Stage.PlayPosition : TimeSpan.Zero;

        // Tracks of one second or less leave the seek bar disabled.
        if (loaded && dur.TotalSeconds > 1.0)
        {
            SeekSlider.IsEnabled = true;
            // Maximum is only reassigned when it is more than half a second out, so a duration
            // that jitters slightly does not reset it every tick.
            if (Math.Abs(SeekSlider.Maximum - dur.TotalSeconds) > 0.5)
                SeekSlider.Maximum = dur.TotalSeconds;
            // don't fight the performer while they're dragging
            if (!_seeking) SeekSlider.Value = Math.Min(pos.TotalSeconds, dur.TotalSeconds);
            SeekElapsed.Text = MinSec(_seeking ? TimeSpan.FromSeconds(SeekSlider.Value) : pos);
            SeekTotal.Text = MinSec(dur);
        }
        else if (SeekSlider.IsEnabled)
        {
            SeekSlider.IsEnabled = false; SeekSlider.Value = 0;
            SeekElapsed.Text = "0:00"; SeekTotal.Text = "0:00"; _seeking = false;
        }

        var (l, r) = loaded ? _svc.Stage.Levels : (0f, 0f);
        // The clip lights are only switched on here. Nothing in this method hides them again.
        if (l >= 0.98f) ClipL.Visibility = Visibility.Visible;
        if (r >= 0.98f) ClipR.Visibility = Visibility.Visible;
        // bar height follows the square root of the audio level
        MeterL.Height = Math.Min(70, Math.Sqrt(Math.Min(1f, l)) * 70);
        MeterR.Height = Math.Min(70, Math.Sqrt(Math.Min(1f, r)) * 70);
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Stage.State == StageState.Playing) _svc.Stage.Pause();
        else if (_svc.Stage.State == StageState.Paused) _svc.Stage.Resume();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Settings.DoubleStop)
        {
            var now = DateTime.Now;
            // The first click only arms STOP for 700 ms and returns. A second click inside that
            // window stops the song and disarms it, so a third click has to arm it again.
            if ((now - _lastStopClick).TotalMilliseconds > 700)
            { _lastStopClick = now; Say("Double-click STOP to end the song."); return; }
            _lastStopClick = DateTime.MinValue;
        }
        // Stop returns null when nothing was on stage, and then there is no after-song step.
        if (_svc.Stage.Stop(_svc.Settings.AutoFadeStop) is not null) AfterSong("Stopped. ");
    }

    // the player's own stop: cancels the song, which stays in the queue
    private void PlayerStop_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Stage.Cancel() is not null)
            // a cancelled song goes straight back to the queue with no
            // auto-rules and is not saved to the history
            AfterSong("Stopped: the song is still in the queue. ");
    }

    // a song that was started by accident: goes straight back to the queue, never saved to history
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Stage.Cancel() is not null) AfterSong("Cancelled (not saved). ");
    }

    // After-song follow-up shared by Stop and a song that finishes on its own.
    // Saved songs get the auto rules and may pause for the after-song chooser;
    // cancelled songs get none of that.
    private void AfterSong(string prefix)
    {
        var result = _svc.Stage.LastFinish;
        string rules = "";
        // Only saved songs drop the request placeholder and get the auto rules. A cancelled or
        // null result only reports the prefix.
        if (result is not null && result.Saved)
        {
            DropRequestPlaceholder(result.SingerIds);
            // When a choice is needed, the rules are deferred to Resolve, which applies them to
            // _awaitIds after the host picks.
            if (result.NeedsAfterSongChoice)
                _awaitIds = result.SingerIds;            // after-song rules wait for the chooser
            else
                rules = ApplyAutoRules(result.SingerIds);
        }
        Say(prefix + (result is not null && result.Saved ? "Saved to the singer's history." : "")
            + rules);
        // A faded finish fades the video as long as the sound did. A song that played to its end
        // takes 1500 ms and any other finish 300 ms.
        if (_svc.Stage.LastWasVideo)
            _audience?.FadeOutVideo(_svc.Stage.LastFinishFaded ? _svc.VideoSong.FadeOutMs
               : _svc.Stage.LastFinishKind == FinishKind.Completed ? 1500 : 300);
        RefreshAll();
        UpdateAudienceIdle();
    }

    // When the history is written at request time, the song's zero-length placeholder entry
    // is removed once the song has been saved with its real play.
    private void DropRequestPlaceholder(IReadOnlyList<long> ids)
    {
        // Placeholders only exist when history is written at request time, and they are only
        // recognised by the captured stage song.
        if (!_svc.Settings.HistoryAtRequest || _stageSong is null) return;
        try
        {
            foreach (var id in ids)
            {
                // Only the first zero-second entry with the same title and artist is removed for
                // each performer, so a second request for the same song keeps its own placeholder.
                var entry = _svc.History.ForSinger(id).FirstOrDefault(h =>
                    h.SecondsPlayed == 0 && h.Title == _stageSong.Title && h.Artist == _stageSong.Artist);
                if (entry != null) _svc.History.Delete(entry.Id);
            }
        }
        catch { }
    }

    // auto-deactivate / auto-delete rules for the performers of the finished song
    private string ApplyAutoRules(IEnumerable<long> ids)
    {
        var s = _svc.Settings;
        // With none of the three rules on, the engine is not touched at all.
        if (!s.AutoDeactIfEmpty && !s.AutoDeactAlways && !s.AutoDeleteIfEmpty) return "";
        var done = new List<string>();
        foreach (var id in ids)
        {
            RotationSinger perf;
            // A performer who is no longer in the rotation is skipped rather than failing the
            // whole list.
            try { perf = _svc.Engine.Require(id); }
            catch { continue; }
            bool empty = perf.PendingCount == 0;
            // Deactivation wins over deletion. With AutoDeactAlways set, the delete rule is never
            // reached, and an inactive performer is left as is.
            if (s.AutoDeactAlways || (s.AutoDeactIfEmpty && empty))
            {
                if (perf.Active) { _svc.Engine.ToggleActive(id); done.Add($"{perf.Name} deactivated"); }
            }
            else if (s.AutoDeleteIfEmpty && empty && _svc.Engine.RemoveSinger(id))
                done.Add($"{perf.Name} removed (no more requests)");
        }
        // The text starts with a space so it can follow the saved message, for example " Ann
        // deactivated; Bo removed (no more requests)."
        return done.Count == 0 ? "" : " " + string.Join("; ", done) + ".";
    }

    // key and tempo on the running track
    private void KeyUp_Click(object sender, RoutedEventArgs e)
    {
        // The key steps by one from the current song's shift. Any range limit is left to the
        // stage.
        if (_svc.Engine.Current is { } c) _svc.Stage.SetKey(c.KeyShift + 1);
    }

    private void KeyDown_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Engine.Current is { } c) _svc.Stage.SetKey(c.KeyShift - 1);
    }

    private void TempoUp_Click(object sender, RoutedEventArgs e)
    {
        // The tempo steps by 5 percent from the current song's value.
        if (_svc.Engine.Current is { } c) _svc.Stage.SetTempo(c.TempoPercent + 5);
    }

    private void TempoDown_Click(object sender, RoutedEventArgs e)
    {
        if (_svc.Engine.Current is { } c) _svc.Stage.SetTempo(c.TempoPercent - 5);
    }

    // After-song rule. Setting it writes to the engine at once.
    private void SetRuleButtons()
    {
        var r = _svc.Engine.Rule;
        // Setting IsChecked raises Rule_Checked. The flag stops these echoes from writing back to
        // the engine.
        _loadingRule = true;     // so selecting one rule doesn't fire an event for the others
        RuleSelect.IsChecked = r == AfterSongRule.Select;
        RuleRotate.IsChecked = r == AfterSongRule.Rotate;
        RuleDelete.IsChecked = r == AfterSongRule.Delete;
        RuleAuto.IsChecked   = r == AfterSongRule.Auto;
        _loadingRule = false;
    }

    private void Rule_Checked(object sender, RoutedEventArgs e)
    {
        if (_loadingRule) return;
        // Any sender other than the three named buttons, including RuleRotate, maps to Rotate.
        _svc.Engine.Rule = sender == RuleSelect ? AfterSongRule.Select
                         : sender == RuleDelete ? AfterSongRule.Delete
                         : sender == RuleAuto   ? AfterSongRule.Auto
                         : AfterSongRule.Rotate;
    }

    private void Soon_Click(object sender, RoutedEventArgs e)
    {
        // Underscores are access-key markers in WPF headers, so they are stripped before the
        // labels are compared.
        string what = HeaderOf(sender).Replace("_", "");

        // The menus that have a window of their own open it rather than answering "coming soon".
        Window? window = what switch
        {
            "Hall of Fame"                          => new FunFactsWindow(),
            "Backup/Restore Datafiles"              => new BackupRestoreWindow(),
            "Activate Optional Addons" or
            "License Management..."                 => new LicenseWindow(_svc),
            "View History"                          => new HistoryMaintenanceWindow(),
            _ when what.EndsWith("Library Vault")   => new MediaLockWindow(),
            _                                       => null
        };
        // The second table is only consulted when the first found no window.
        if (window == null) window = what switch
        {
            "Dynamic" or "Refresh"                          => new PerformanceTimingWindow(),
            "What is this?"                                 => new BreakPointHelpWindow(),
            "Karaoke Drop Zone"                             => new QuickAddSettingsWindow(),
            "Promo-Trailers"                                => new PromoTrailerDesignerWindow(),
            "System Devices and Options"                    => new SetupWindow(),
            "Configure Collapsed Duplicates"                => new CollapsedDuplicatesWindow(),
            "Activate Stage Door Remote Request System" or
            "Configure Stage Door Remote Request System" or
            "View Incoming Tips"                            => new SongbooksOnlineWindow(),
            _ => null
        };
        if (window != null)
        {
            // a menu window opens owned by the main window
            window.Owner = this;
            window.Show();
            return;
        }

        // "Open Existing Setup" and "Save Current Setup" open a file picker rather than a page
        if (what == "Open Existing Setup")
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Setup File",
                Filter = "Setup Files (*.cfg)|*.cfg|All files|*.*",
                InitialDirectory = Path.GetDirectoryName(HostSettings.DefaultSetupFile) ?? ""
            };
            if (dlg.ShowDialog(this) != true) return;
            _svc.Settings.LoadSetup(dlg.FileName);
            // The loaded file is also written as the default setup, so the next start-up uses it.
            // A failure to write it does not undo the load.
            try { _svc.Settings.SaveSetup(); } catch { }   // keep the default file in step with it
            ApplySetup();
            Say("Setup loaded: " + Path.GetFileName(dlg.FileName));
        }
        else if (what == "Save Current Setup")
        {
            var dlg = new SaveFileDialog
            {
                Title = "Save Current Setup",
                Filter = "Setup Files (*.cfg)|*.cfg",
                FileName = "default.cfg",
                InitialDirectory = Path.GetDirectoryName(HostSettings.DefaultSetupFile) ?? ""
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The setup is saved to the default file first. A failure there skips the chosen
                // file and reports the error instead.
                _svc.Settings.SaveSetup();                       // the setup in use
                _svc.Settings.SaveSetup(dlg.FileName);           // and to the file asked for
                Say("Setup saved: " + dlg.FileName);
            }
            catch (Exception ex) { Say("Could not save the setup: " + ex.Message); }
        }
        else SaySoon(sender);
    }

    /// <summary>the label of the menu entry or button that was clicked</summary>
    private static string HeaderOf(object sender) => sender switch
    {
        MenuItem m   => m.Header?.ToString() ?? "",
        Button { Content: string t } when t.Length > 2 => t,      // the title, when a button answers for a couple of labels
        Button b     => b.ToolTip as string ?? b.Content as string
                        ?? LastText(b.Content) ?? "That button",
        TextBlock t  => t.Text,
        Border       => "Karaoke Drop Zone",                      // the drop bar
        _            => "That"
    };

    /// <summary>the label of a button that is built of a few controls rather than one line of text</summary>
    private static string? LastText(object? content) =>
        content is Panel p ? p.Children.OfType<TextBlock>().LastOrDefault()?.Text : null;

    public void SaySoon(object sender) =>
        Say("\"" + HeaderOf(sender).Replace("_", "") + "\" is coming in a future update.");

    // -- Physical Media Request Manager ---
    private void PhysicalMedia_Click(object sender, RoutedEventArgs e) =>
        new PhysicalMediaWindow { Owner = this }.Show();

    // -- Guest Karaoke Media --------------------
    private void GuestMedia_Click(object sender, RoutedEventArgs e) =>
        new GuestKaraokeMediaWindow { Owner = this }.Show();

    // Edit performer: the add-performer dialog, filled in with the selected performer's details.
    private void EditSinger_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedSinger;
        if (r is null) { Say("Pick a performer first."); return; }

        // If no celebration is stored, held stays at its default value and the dialog opens
        // without one.
        _svc.Settings.Celebrations.TryGetValue(r.SingerId, out var held);
        var dlg = new AddPerformerDialog(_ => new List<string>(), r.Name,
            _svc.Engine.RoundBreakSingerId == r.SingerId, !r.Active,
            held,
            _svc.Settings.CelebrationAnnounce.Contains(r.SingerId))
        { Owner = this };
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result)) return;

        if (dlg.IsRoundStart) _svc.Engine.SetRoundMarker(r.SingerId);
        // ToggleActive flips the state, so it is only called when the dialog's inactive flag
        // differs from the current state.
        if (dlg.IsInactive != !r.Active) _svc.Engine.ToggleActive(r.SingerId);
        if (dlg.Celebration != null) _svc.Settings.Celebrations[r.SingerId] = dlg.Celebration;
        else _svc.Settings.Celebrations.Remove(r.SingerId);
        // An announcement is only kept while a celebration is set. Clearing the celebration also
        // clears the announcement.
        if (dlg.Celebration != null && dlg.AnnounceCelebration) _svc.Settings.CelebrationAnnounce.Add(r.SingerId);
        else _svc.Settings.CelebrationAnnounce.Remove(r.SingerId);
        SavePrefs();
        UpdateScroller();
        // The trimmed name is applied after the preferences are saved, then the list and the queue
        // headings are redrawn with it.
        r.Name = dlg.Result.Trim();
        RefreshSingers(r.SingerId);
        RefreshQueue();                                             // a heading may be showing the name
        Say(null);                                                  // not a refusal: the host stays quiet
    }

    // Edit song request: opens the editor for the highlighted song in the selected performer's queue.
    private void EditSong_Click(object sender, RoutedEventArgs e)
    {
        // In history view the selected item is not a queue request, so editing is refused.
        if (_showHistory)
        {
            Say("Switch to Queue to edit a request.");
            return;
        }
        var r = SelectedSinger;
        if (r is null || QueueList.SelectedItem is not QueueItem chosen)
        {
            Say("Pick a performer and one of their songs.");
            return;
        }
        var editor = new EditSongRequestWindow { Owner = this };
        editor.Load(chosen.Q);
        editor.ShowDialog();
        // Only a save changed anything.
        if (editor.Saved) { RefreshSingers(r.SingerId); RefreshQueue(); }
    }

    // reloads the queue on request
    private void RefreshQueue_Click(object sender, RoutedEventArgs e) => RefreshQueue();

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // While a song is playing, Play does nothing. Pause and Stop handle a song in progress.
        if (_svc.Stage.State == StageState.Paused) _svc.Stage.Resume();
        else if (_svc.Stage.State == StageState.Idle) StartNext_Click(sender, e);
    }
    #endregion

    #region After-song choice and the host loop
    // The three after-song options, in the order a performer reads them. Each ends the choice.
    private void ChoiceRotate_Click(object sender, RoutedEventArgs e) => Resolve(AfterSongRule.Rotate);
    private void ChoiceStay_Click(object sender, RoutedEventArgs e) => Resolve(AfterSongRule.Stay);
    private void ChoiceDelete_Click(object sender, RoutedEventArgs e) => Resolve(AfterSongRule.Delete);

    private void Resolve(AfterSongRule rule)
    {
        try
        {
            _svc.Engine.ResolveAfterSong(rule);
            // _awaitIds is only set when the finished song needed a choice. A plain rule change
            // leaves it null.
            if (_awaitIds != null)                              // now apply the auto rules held back
            {
                var note = ApplyAutoRules(_awaitIds);
                _awaitIds = null;
                if (note.Length > 0) Say(note.Trim());
            }
        }
        catch (Exception ex) { Say(ex.Message); }
        RefreshAll();
        UpdateAudienceIdle();
    }

    // -- Show playback state on the audience window (song over the video) ---------------------

    private void Tick(object? sender, EventArgs e)
    {
        // This is sampled before Stage.Tick(), which can move the stage to Idle, and that change
        // is what marks the song's natural end below.
        bool wasPlaying = _svc.Stage.State != StageState.Idle;   // for detecting a song that just ended

        if (!wasPlaying)
        {
            // safety net: the show should sit on the waiting screen by the second
            if ((DateTime.UtcNow - _idleNudge).TotalSeconds >= 1) { _idleNudge = DateTime.UtcNow; UpdateAudienceIdle(); }
        }

        // seconds left in the current song
        double? secondsLeft = null;
        if (_svc.Stage.State != StageState.Idle)            // counts the song down whether playing or paused
        {
            var ap = _svc.Audio;
            // An audio song counts down to the plan's trimmed end when there is one, so a closing
            // silence that is cut is not shown as time left.
            var full = _svc.Stage.IsVideo ? _svc.Stage.PlayDuration
                     : (ap.LastPlan.End ?? ap.Duration);
            if (full > TimeSpan.Zero)
                secondsLeft = Math.Max(0, (full - _svc.Stage.PlayPosition).TotalSeconds);
        }
        _dj?.SetHold(_svc.Stage.State != StageState.Idle, secondsLeft);
        _audience?.SetCountdown(_svc.Stage.State != StageState.Idle ? secondsLeft : null);
        _audience?.SetDemoPlaying(_svc.Stage.State != StageState.Idle
                                  && _svc.Stage.PlayPosition.TotalSeconds >= DemoCardAfterSeconds);
        _audience?.SetSlideshow(_dj != null && _dj.SlideshowWanted && _svc.Stage.State == StageState.Idle);

        bool djVideo = _dj != null && _audience != null && _dj.VideoWanted && _svc.Stage.State == StageState.Idle;
        string? djCaption = null;
        if (djVideo)
        {
            var next = _svc.Engine.UpNext;
            if (next != null)
                djCaption = $"Up next: {next.Name}" + (next.NextSong is not null ? $"  -  {next.NextSong.Song.Artist} - {next.NextSong.Song.Title}" : "");
        }
        _audience?.SetDjVideo(djVideo, djCaption);
        if (djVideo && _audience!.VideoMirror != null) _dj!.MirrorTo(_audience.VideoMirror);

        var frame = _svc.Stage.Tick();

        // A Stage.Tick frame takes priority. The video frame is used only when Tick returned none.
        bool playVideo = frame == null && _svc.Stage.IsVideo && _svc.VideoSong.Frame != null;
        bool djShow    = frame == null && !playVideo && _dj != null && _dj.VideoWanted && _dj.PreviewFrame != null;

        if (playVideo)   // a video song is playing: it goes to the preview and the audience window
        {
            var f = _svc.VideoSong.Frame!;
            if (!ReferenceEquals(PreviewImage.Source, f)) PreviewImage.Source = f;
            PreviewImage.Visibility = Visibility.Visible; PreviewHint.Visibility = Visibility.Collapsed;
            // The flag tells the later branches that PreviewImage.Source must be cleared when the
            // video stops.
            _djPreview = true;                 // the preview now holds a frame it will have to clear itself
            _audience?.ShowVideoFrame(f);
        }
        else if (frame != null)
        {
            if (_djPreview) { PreviewImage.Source = null; _djPreview = false; }  // the station video has stopped
            _audience?.ShowFrame(frame);   // live progress, channel, clipping while playing
            ShowPreview(frame);
        }
        else if (djShow)    // the station video is playing behind the idle screens
        {
            PreviewImage.Source = _dj!.PreviewFrame;
            PreviewImage.Visibility = Visibility.Visible; PreviewHint.Visibility = Visibility.Collapsed;
            _djPreview = true;
        }
        else if (PreviewImage.Visibility == Visibility.Visible)    // ended or stopped → back to the hint
        {
            if (_djPreview) { PreviewImage.Source = null; _djPreview = false; }  // only the station video goes
            ClearPreview();
        }

        // Now Playing follows the stage song
        UpdateNowPlaying();

        // transport: seek bar position, L/R meters
        UpdateSeekAndMeter();
        UpdateToolsTick();      // a menu window left open

        // The rotation is saved every 60 ticks.
        if (++_saveTick >= 60)
        { _saveTick = 0; SaveRotation(); }          // ~2 s safety net: progress survives a crash

        // _saveTick wraps at 60, so this refreshes at ticks 0 and 30 of every 60-tick cycle.
        if (_saveTick % 30 == 0)       // the card's time/date/day line
            UpdateScroller();

        // a song that plays through to its end (not stopped or cancelled) follows the
        // same after-song rules as Stop
        if (wasPlaying && _svc.Stage.State == StageState.Idle)
        {
            // a video song that fails mid-play ends here, not in Stop
            if (_svc.Stage.LastVideoError is { } videoError)
            {
                // The error is cleared first, so a later ending is not reported as the same
                // failure.
                _svc.Stage.ClearVideoError();
                AfterSong("Stopped. ");
                BrandBox.Show(this,
                    $"The video song stopped.\n\n{videoError}\n\nIt was not saved to the singer's history.",
                    "Headliner Karaoke", MessageBoxImage.Warning);
            }
            else
                AfterSong("Song finished. ");
        }
    }
    #endregion
}
