using System.IO;
using System.Windows;
using System.Windows.Controls;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Microsoft.Win32;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    /// <summary>A saved performer playlist: the format tag, the performer's name and the queued songs.</summary>
    private sealed record PlaylistFile(string Format, string Name, List<PlaylistSong> Songs);
    private sealed record PlaylistSong(string Artist, string Title, string CatalogRef, string FilePath, bool IsGuest, int KeyShift, int TempoPercent);

    /// <summary>Save the Performer's queue to a .plq file; nothing leaves the local computer.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SavePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick a performer first."); return; }
        // Only songs not yet sung are saved, so a locked queue's dimmed, performed songs never
        // reach the file.
        var songs = s.Queue.Where(q => !q.Sung).ToList();
        if (songs.Count == 0) { Say(s.Name + " has no songs in the queue to save."); return; }

        // Characters Windows forbids in file names become '_' so any performer name can seed the
        // suggested file name.
        string safe = string.Concat(s.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dlg = new SaveFileDialog
        {
            Title = "Save PlayList", InitialDirectory = PlaylistFolder,
            FileName = safe + " playlist", DefaultExt = ".plq",
            Filter = "Headliner PlayList (*.plq)|*.plq",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The saved fields match what LoadPlaylist_Click reads back into SongRef plus key
            // shift and tempo, so both methods must change together.
            var file = new PlaylistFile(PlaylistFormat, s.Name,
                songs.Select(q => new PlaylistSong(q.Song.Artist, q.Song.Title, q.Song.CatalogRef,
                    q.Song.FilePath, q.Song.IsGuest, q.KeyShift, q.TempoPercent)).ToList());
            File.WriteAllText(dlg.FileName, System.Text.Json.JsonSerializer.Serialize(file,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Say($"Saved {songs.Count} songs to {Path.GetFileName(dlg.FileName)}.");
        }
        catch (Exception ex) { Say("Could not save the playlist: " + ex.Message); }
    }

    /// <summary>Add a saved playlist's songs to the Performer's queue, at the end, in saved order.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void LoadPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick the performer to load the playlist into."); return; }
        var dlg = new OpenFileDialog
        {
            Title = "Load PlayList", InitialDirectory = PlaylistFolder,
            Filter = "Headliner PlayList (*.plq)|*.plq|All files|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        PlaylistFile? file = null;
        // A read error and unparsable JSON both leave file null, so every bad file gets the same
        // message below.
        try { file = System.Text.Json.JsonSerializer.Deserialize<PlaylistFile>(File.ReadAllText(dlg.FileName)); } catch { }
        // The Format tag must equal PlaylistFormat exactly; any other JSON that happens to
        // deserialize is turned away here.
        if (file == null || file.Format != PlaylistFormat || file.Songs == null)
        {
            BrandBox.Show(this, "That file is not a Headliner playlist.\n\n(Importing playlists from other karaoke programs is planned for later.)",
                "Load PlayList");
            return;
        }
        // Songs are appended in file order after whatever is already queued; nothing already in
        // the queue is replaced or removed.
        foreach (var song in file.Songs)
            _svc.Engine.Enqueue(s.SingerId, new SongRef(song.Artist, song.Title, song.CatalogRef, song.FilePath, song.IsGuest),
                song.KeyShift, song.TempoPercent);
        // Switching back to the queue view makes the songs just added show up.
        _showHistory = false;
        RefreshSingers(s.SingerId); RefreshQueue();
        Say($"Added {file.Songs.Count} songs from \"{file.Name}\" to {s.Name}'s queue.");
    }

    /// <summary>Toggle whether performed songs stay in the queue list (dimmed) or the list shows only what is still to sing.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void QueueLock_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick a performer first."); return; }
        bool on = _svc.Engine.ToggleLockQueue(s.SingerId);
        RefreshSingers(s.SingerId); RefreshQueue();
        Say(on ? s.Name + "'s queue is locked: performed songs stay in the list, dimmed."
               : s.Name + "'s queue is unlocked: performed songs were removed from the list.");
    }

    /// <summary>Empty the selected singer's whole queue after a confirmation.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void QueueClear_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick a performer first."); return; }
        // An empty queue returns without asking anything.
        if (s.Queue.Count == 0) return;
        if (BrandBox.Show(this, $"Clear all {s.Queue.Count} songs from {s.Name}'s queue?", "Clear Queue",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _svc.Engine.ClearQueue(s.SingerId);
        RefreshSingers(s.SingerId); RefreshQueue(); Say(null);
    }

    /// <summary>Remember the typeface of one host list; Tag is "listKey|BaseName".</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void ListFace_Click(object sender, RoutedEventArgs e)
    {
        // Split into at most two parts, so a base name containing '|' stays whole; a missing or
        // malformed Tag, or an unknown list key, does nothing.
        var parts = ((sender as FrameworkElement)?.Tag as string ?? "").Split('|', 2);
        if (parts.Length != 2 || !FontBases.ContainsKey(parts[0])) return;
        _svc.Settings.ListFaces[parts[0]] = parts[1];
        // A failed save is ignored; the new face still applies for this session.
        try { _svc.Settings.Save(); } catch { }
        ApplyListFonts();
    }

    /// <summary>The editor saved a new promo list: reload it and restart the crawl so the new line shows.</summary>
    public void PromosChanged()
    {
        _promos = PromoStore.Load();
        // Back to the first promo so the line just edited shows up on the next crawl.
        _promoIndex = 0;
        UpdateScroller();
    }

    /// <summary>Build the ticker: [Now Appearing] · singer · (T by A) · [Upcoming] · numbered list · celebrations · cycling promo line.</summary>
    private void UpdateScroller()
    {
        if (_audience == null) return;
        var s = _svc.Settings.Setup;

        // "Scroller visibility" 0=always,1=Clean Slate only,2=never.
        int visibility = s.ValueOrDefault("Scroller visibility", 0);
        bool songOnStage = _svc.Stage.State != StageState.Idle;
        // 0 always shows the ticker, 2 never does, and 1 shows it only while the stage is Idle.
        bool showScroller = visibility == 0 || (visibility == 1 && !songOnStage);

        string nowTpl = s.ReadValue("Now appearing template", "<2>Now Appearing:<0>");
        string upcomingTpl = s.ReadValue("Upcoming performance template", "<2>Upcoming Performances:");
        string titleTpl = s.ReadValue("Title/artist template (T%=title, A%=artist)", "<2>(<5>T%<2> by <5>A%<2>)");
        bool showNowSong = s.ReadValue("Display current performance title and artist", "1") == "1";
        bool showUpcomingSong = s.ReadValue("Display upcoming performance title and artist", "0") == "1";
        // Negative settings are raised to 0, which means every upcoming performer is listed.
        int upcomingCount = Math.Max(0, s.ValueOrDefault("Number of upcoming performers (0 = all)", 0));
        int upcomingDetail = Math.Max(0, s.ValueOrDefault("Upcoming performers showing song details (0 = all)", 0));
        bool hideSinger = s.ReadValue("Hide current singer/performer name", "0") == "1";

        var segs = new List<ScrollSeg>();
        var cur = _svc.Engine.Current;
        if (cur != null)
        {
            // Two singers read as "Ann & Bo"; no singer ids reads as "Group Performance". Each id
            // has to belong to a singer in Engine.Singers, since First throws when none matches.
            string who = cur.SingerIds.Count == 0 ? "Group Performance" : string.Join(" & ", cur.SingerIds.Select(id => _svc.Engine.Singers.First(x => x.SingerId == id).Name));
            segs.AddRange(ScrollerText.Parse(nowTpl, "", ""));
            if (!hideSinger) segs.Add(new ScrollSeg(" " + who + " "));
            if (showNowSong) segs.AddRange(ScrollerText.Parse(titleTpl, cur.Song.Title, cur.Song.Artist));
            segs.Add(new ScrollSeg("        "));
        }

        // Everyone on stage is left out so no one is also listed as upcoming.
        var upcoming = _svc.Engine.AudienceRotation().Where(x => _svc.Engine.Current?.SingerIds.Contains(x.SingerId) != true).ToList();
        if (upcomingCount > 0) upcoming = upcoming.Take(upcomingCount).ToList();
        if (upcoming.Count > 0)
        {
            segs.AddRange(ScrollerText.Parse(upcomingTpl, "", ""));
            for (int i = 0; i < upcoming.Count; i++)
            {
                var up = upcoming[i];
                string ic = IconOf(up.SingerId);
                // A segment looks like "  1. Ann* " with no icon; when there is an icon it appears
                // on both sides of the name. "*" marks a first-time performer, and the footnote
                // below explains it.
                segs.Add(new ScrollSeg("  " + (i + 1) + ". " + (!string.IsNullOrEmpty(ic) ? ic + " " : "") + up.Name + (up.Marker == NewSingerMarker.FirstTimeEver ? "*" : "") + (!string.IsNullOrEmpty(ic) ? " " + ic : "") + " "));
                var nextSong = up.NextSong;
                // With upcomingDetail at 2, only positions 1 and 2 get title and artist; 0 gives
                // every listed performer song details.
                if (showUpcomingSong && nextSong != null && (upcomingDetail == 0 || i < upcomingDetail)) segs.AddRange(ScrollerText.Parse(titleTpl, nextSong.Song.Title, nextSong.Song.Artist));
            }
            // The footnote is added only when someone listed carries the first-time star.
            if (upcoming.Any(x => x.Marker == NewSingerMarker.FirstTimeEver)) segs.Add(new ScrollSeg("     * First time performer"));
        }

        foreach (var x in _svc.Engine.Singers.Where(x => x.Active && _svc.Settings.CelebrationAnnounce.Contains(x.SingerId)))
        {
            // Only celebrations the host chose to announce show. Singers with no celebration, or
            // one of no known kind, are skipped.
            var kind = CelebrationKinds.Find(_svc.Settings.Celebrations.GetValueOrDefault(x.SingerId));
            if (kind == null) continue;
            // The gap is added only when something comes before it, so the ticker never starts
            // with blank space.
            if (segs.Count > 0) segs.Add(new ScrollSeg("          ")); // same gap the promo line keeps
            segs.Add(new ScrollSeg(kind.Icon + " " + string.Format(kind.Greeting, CelebrationKinds.FirstName(x.Name)) + " " + kind.Icon, 9, true));
        }

        // A promo whose runs are all blank is dropped, so it never uses up a turn in the rotation.
        var live = _promos.Where(pl => pl.Runs.Any(r => r.Text.Trim().Length > 0)).ToList();
        if (live.Count > 0)
        {
            // _promoIndex only ever grows, once per finished scroll pass, so the modulo wraps it:
            // index 5 with 3 live promos shows live[2].
            var promo = live[_promoIndex % live.Count];
            if (segs.Count > 0) segs.Add(new ScrollSeg("          ")); // long clean gap before the promo
            foreach (var r in promo.Runs) segs.Add(new ScrollSeg(r.Text, r.Color, r.Bold, r.Italic, r.Underline));
            segs.Add(new ScrollSeg("          "));
        }

        string[] faces = ["Arial", "Segoe UI", "Verdana"];
        string[] themes = ["#DCEBFF", "#FFD21F", "#19FF8C", "#FFFFFF"];
        // Out-of-range saved indices are clamped to the nearest entry instead of throwing.
        int face  = Math.Clamp(s.ValueOrDefault("Scroller font", 0), 0, faces.Length - 1);
        int theme = Math.Clamp(s.ValueOrDefault("Scroller theme", 0), 0, themes.Length - 1);
        // Parsed with the invariant culture so "2.5" reads the same in every locale; unreadable
        // text falls back to 3.
        double speed = double.TryParse(s.ReadValue("Scroller speed", "3"), System.Globalization.NumberStyles.Float,
                                       System.Globalization.CultureInfo.InvariantCulture, out var sp) ? sp : 3;
        _audience.SetScroller(segs, showScroller, s.ValueOrDefault("Scroller position", 0) == 1, speed, faces[face], themes[theme], theme);
    }

    private void HideAudience_Click(object sender, RoutedEventArgs e)
    {
        // This reuses the toggle path, which saves the floating bounds before hiding; a shrunk or
        // stranded screen, which that path would rescue instead, is hidden as it is.
        if (_audience != null && _audience.IsVisible)
        {
            if (_audience.NeedsRescue()) { _audience.Hide(); UpdateAudienceIdle(); } else Audience_Click(sender, e);
            return;
        }
        Say("The performer screen is not showing.");
    }

    /// <summary>The rescue hatch when a saved window position leaves a window stranded off a monitor: forgets the floating viewer's and the floating search's saved spots and places the viewer back at its default. Saved Preferences are untouched.</summary>
    private void ResetWindows_Click(object sender, RoutedEventArgs e)
    {
        // Only saved positions are cleared; the floating choice itself is kept and passed to Place
        // below.
        _svc.Settings.AudienceBounds = null;
        _svc.Settings.SearchWinBounds = "";
        try { _svc.Settings.Save(); } catch { }
        _audience?.Place(_svc.Settings.FloatAudience, null);
        Say("Window positions are back to their defaults. The performer screen and the floating search will open where they started.");
    }

    /// <summary>Open the performer screen, rescue it when it was shrunk or moved out of sight, or toggle it hidden and shown, remembering where it floated.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void Audience_Click(object sender, RoutedEventArgs e)
    {
        // A window that was closed is no longer loaded, so a fresh one is built instead of reusing
        // the closed one.
        if (_audience == null || !_audience.IsLoaded)
        {
            var w = new AudienceWindow();
            _audience = w;
            w.Closed += (_, _) =>
            {
                // The last floating spot is saved on close so the next window opens in the same
                // place.
                if (w.LastFloatingBounds is Rect last)
                {
                    _svc.Settings.AudienceBounds = new[] { last.X, last.Y, last.Width, last.Height };
                    try { _svc.Settings.Save(); } catch { }
                }
                // Cleared only when this is still the current window, so a close arriving late
                // cannot null a newer window.
                if (_audience == w) _audience = null;
            };
            // Each finished pass moves to the next promo and rebuilds the ticker text.
            w.ScrollPassCompleted += () => { _promoIndex++; UpdateScroller(); };
            w.Owner = this;
            w.DemoMode = _svc.Settings.DemoMode;
            w.Place(_svc.Settings.FloatAudience, _svc.Settings.AudienceBounds);
            w.Show();
            // Setup is applied after Show so it acts on a window that is already showing.
            ApplySetup();
        }
        else if (_audience.NeedsRescue())
        {
            _audience.Rescue();
            Say("The performer screen had been shrunk or moved out of sight. It is back at a normal size.");
        }
        else if (_audience.IsVisible)
        {
            // The floating spot is saved before hiding so a restart puts it back where it was.
            if (_audience.FloatingNow is Rect now)
            {
                _svc.Settings.AudienceBounds = new[] { now.X, now.Y, now.Width, now.Height };
                try { _svc.Settings.Save(); } catch { }
            }
            _audience.Hide();
        }
        else
        {
            _audience.Show();
            // The window is checked again once shown, since it can come back off-screen or shrunk.
            if (_audience.NeedsRescue()) _audience.Rescue();
        }
        UpdateAudienceIdle();
    }

    /// <summary>Push the latest picture to the embedded preview.</summary>
    /// <param name="f">A freshly composed stage frame.</param>
    private void ShowPreview(StageFrame f)
    {
        _preview.Update(f);
        // The bitmap is assigned once; later frames only update it through _preview.
        if (PreviewImage.Source == null) PreviewImage.Source = _preview.Bitmap;
        PreviewImage.Visibility = Visibility.Visible;
        PreviewHint.Visibility  = Visibility.Collapsed;
    }

    /// <summary>Nothing on stage: drop the preview picture back to the placeholder text.</summary>
    private void ClearPreview()
    {
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewHint.Visibility  = Visibility.Visible;
    }

    /// <summary>Show the DJ console, bringing it to the front if it is already open.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void Dj_Click(object sender, RoutedEventArgs e)
    {
        if (_dj == null || !_dj.IsLoaded)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _dj = new DjWindow();
            // Records how long building the DJ console took.
            Splash.Trace("DJ console created in " + sw.ElapsedMilliseconds + " ms");
            _dj.Prefs = _svc.Settings;
            _dj.PrefsSaved = SavePrefs;
            // Remembered volumes and fade time from last time.
            _dj.SetFade(_svc.Settings.DjFadeSeconds);
            _dj.SetVolumes(_svc.Settings.DjVolA, _svc.Settings.DjVolMain, _svc.Settings.DjVolB);
            _dj.VolumesChanged += (a, m, b) => { _svc.Settings.DjVolA = a; _svc.Settings.DjVolMain = m; _svc.Settings.DjVolB = b; SavePrefs(); };
            _dj.FadeChanged += sec => { _svc.Settings.DjFadeSeconds = sec; SavePrefs(); };
            // Clearing the field lets the next click build a new console.
            _dj.Closed += (_, _) => _dj = null;
            _dj.Owner = this; _dj.Show();
        }
        else
        {
            if (!_dj.IsVisible) _dj.Show();
            // A minimized console is restored before Activate, which alone would leave it
            // minimized.
            if (_dj.WindowState == WindowState.Minimized) _dj.WindowState = WindowState.Normal;
            _dj.Activate();
        }
    }

    #region Singer list management
    private void AddSinger_Click(object sender, RoutedEventArgs e)
    {
        // Suggestions leave out names already in tonight's rotation, compared without regard to
        // case.
        var dlg = new AddPerformerDialog(t =>
            _svc.Singers.Autocomplete(t, 300).Select(s => s.Name).Where(n => !_svc.Engine.Singers.Any(r => r.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList())
        { Owner = this };
        // Blank or cancelled input adds nobody; the name is trimmed before it is added.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result)) return;
        try
        {
            var rs = _svc.Engine.AddSinger(dlg.Result.Trim());
            if (dlg.Position is int pos)
            {
                var all = _svc.Engine.Singers;
                int from = -1; for (int i = 0; i < all.Count; i++) { if (all[i].SingerId == rs.SingerId) { from = i; break; } }
                // Position is 1-based and capped at the list size: position 9 in a list of 4 moves
                // the singer to index 3. When it already matches, no move is made.
                if (from >= 0 && pos - 1 != from) _svc.Engine.MoveSinger(from, Math.Min(pos, all.Count) - 1);
            }
            if (dlg.Celebration != null)
            {
                _svc.Settings.Celebrations[rs.SingerId] = dlg.Celebration;
                if (dlg.AnnounceCelebration) _svc.Settings.CelebrationAnnounce.Add(rs.SingerId);
                SavePrefs();
            }
            if (dlg.IsRoundStart) _svc.Engine.SetRoundMarker(rs.SingerId);
            // ToggleActive flips the flag, so it is called only while the singer is still active.
            if (dlg.IsInactive && rs.Active) _svc.Engine.ToggleActive(rs.SingerId);
            RefreshSingers(rs.SingerId); Say(null);
        }
        catch (Exception ex) { Say("Could not add the singer: " + ex.Message); }
    }

    /// <summary>Whichever performer's row is highlighted, in either list: SingerList when the Performers view is showing, PinList when a playlist is selected.</summary>
    private RotationSinger? SelectedSinger => (SingerList.SelectedItem ?? PinList.SelectedItem) is SingerItem it ? it.Singer : null;

    /// <summary>Move the selected singer up one seat in the rotation.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    /// <summary>Move the selected singer down one seat in the rotation.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int d)
    {
        var s = SelectedSinger;
        if (s == null) return;
        var list = _svc.Engine.Singers.ToList();
        int from = list.FindIndex(x => x.SingerId == s.SingerId);
        int to = from + d;
        // A move past either end is ignored.
        if (to < 0 || to >= list.Count) return;
        _svc.Engine.MoveSinger(from, to);
        RefreshSingers(s.SingerId);
    }

    /// <summary>Move the selected singer to the bottom of the rotation, so everyone else in line sings first.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerRotate_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick a performer first."); return; }
        if (!_svc.Engine.MoveSingerToBottom(s.SingerId)) { Say("That performer is on stage right now."); return; }
        RefreshSingers(s.SingerId);
        Say(null);
    }

    /// <summary>Flip an active and inactive switch; inactive performers stay in place but get skipped at the turn-change.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerActive_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Pick a performer first."); return; }
        bool nowActive = _svc.Engine.ToggleActive(s.SingerId);
        RefreshSingers(s.SingerId);
        Say(s.Name + " is now " + (nowActive ? "active" : "inactive and will be skipped") + ".");
    }

    /// <summary>Move the selected performer to the top or bottom of the rotation, or one seat up or down.</summary>
    /// <param name="where">Top, Up, Down, or Bottom.</param>
    private void MoveSelectedTo(string where)
    {
        var s = SelectedSinger;
        if (s == null) { Say("Select a performer first, then use the arrows to move them."); return; }
        var list = _svc.Engine.Singers;
        int from = -1; for (int i = 0; i < list.Count; i++) { if (list[i].SingerId == s.SingerId) { from = i; break; } }
        if (from < 0) return;
        int to = where switch
        {
            "Top" => 0, "Up" => from - 1, "Down" => from + 1, "Bottom" => list.Count - 1, _ => from
        };
        // Clamping turns Up at the top or Down at the bottom into to == from, which returns
        // without moving.
        to = Math.Clamp(to, 0, list.Count - 1);
        if (to == from) return;
        _svc.Engine.MoveSinger(from, to);
        RefreshSingers(s.SingerId);
        Say($"{s.Name} moved to position {to + 1}.");
    }

    /// <summary>Move the selected song within that singer's own queue.</summary>
    /// <param name="where">Top, Up, Down, or Bottom.</param>
    private void MoveSongTo(string where)
    {
        // History is not reordered; moves apply only in the queue view.
        if (_showHistory) { Say("History is a record; switch to Queue to reorder songs."); return; }
        if (SelectedSinger is not { } s || QueueList.SelectedItem is not QueueItem qi)
        { Say("Select a song in the queue first, then use the arrows to move it."); return; }

        // Indices count every queued entry, including sung ones kept by a locked queue.
        int from = s.Queue.FindIndex(q => q.Id == qi.Q.Id);
        if (from < 0) return;
        int to = where switch { "Top" => 0, "Up" => from - 1, "Down" => from + 1, "Bottom" => s.Queue.Count - 1, _ => from };
        to = Math.Clamp(to, 0, s.Queue.Count - 1);
        if (to == from) return;
        _svc.Engine.MoveQueued(s.SingerId, from, to);
        // The moved song is selected again and scrolled into view so repeated arrow presses keep
        // acting on it.
        RefreshQueue(); QueueList.SelectedIndex = to; QueueList.ScrollIntoView(QueueList.SelectedItem);
        Say(null);
    }

    /// <summary>Delete the selected performer from the rotation, after asking, unless the Prefs option to skip that confirmation is switched on.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerRemove_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null) return;
        // A singer who is part of the current performance cannot be removed.
        if (_svc.Engine.Current?.SingerIds.Contains(s.SingerId) == true)
        { Say("That singer is on stage right now."); return; }
        if (!_svc.Settings.NoConfirmPerformer
            && BrandBox.Show(this, "Delete " + s.Name + " from tonight's rotation?\n\n(Options > Disable Performer Deletion Confirmations turns this question off.)",
                   "Delete Performer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _svc.Engine.RemoveSinger(s.SingerId);
        RefreshSingers(null); RefreshQueue();
    }
    #endregion

    #region List selection and rules
    /// <summary>Only one list can hold a highlight at a time: picking a performer and then a playlist (or the other way around) clears the other list's highlight instead of leaving two seats ringed at once.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void SingerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncSel) return;
        // Clearing the other list fires its SelectionChanged; _syncSel stops that handler from
        // clearing this list back in turn.
        if (SingerList.SelectedItem != null) { _syncSel = true; PinList.SelectedItem = null; _syncSel = false; }
        RefreshQueue();
    }

    /// <summary>See SingerList_SelectionChanged: the same rule, flipped for a PinList pick.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void PinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncSel) return;
        if (PinList.SelectedItem != null) { _syncSel = true; SingerList.SelectedItem = null; _syncSel = false; }
        RefreshQueue();
    }

    /// <summary>Toggle whether singer rows drag or stay put, and re-render the lists so the rule takes hold.</summary>
    /// <param name="sender">WPF event sender.</param>
    /// <param name="e">Routed event arguments.</param>
    private void LockRows_Click(object sender, RoutedEventArgs e)
    {
        _lockRows = !_lockRows;
        _svc.Settings.LockRows = _lockRows;
        try { _svc.Settings.Save(); } catch { }
        RefreshSingers(SelectedSinger?.SingerId);
    }

    /// <summary>Apply the new-singer break point typed into the BreakBox: 0 to 99, anything unreadable counts as 0.</summary>
    private void BreakBox_Changed(object sender, TextChangedEventArgs e)
    {
        // Changes made while the rule is being loaded into the box are not pushed to the engine.
        if (_loadingRule) return;
        // "150" becomes 99, "-4" becomes 0, and "abc" becomes 0.
        _svc.Engine.BreakPointNewSingers = int.TryParse(BreakBox.Text.Trim(), out int bv) ? Math.Clamp(bv, 0, 99) : 0;
    }

    private void SyncAvgControls()
    {
        DynamicBtn.Content = _svc.Engine.DynamicAverage ? "Dynamic" : "Fixed";
        // 245 seconds shows as 00:04:05.
        AvgText.Text = TimeSpan.FromSeconds(_svc.Engine.EffectiveAverageSeconds).ToString(@"hh\:mm\:ss");
    }
    #endregion
}
