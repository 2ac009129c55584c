/*
 * Drives the search-results list and the right-hand song list, which shows either the selected
 * singer's request queue or their song history. Result rows are rebuilt whenever songs are listed
 * or flagged, and the Backstage Facts mark on a row leads to the facts dialog or to the unlock and
 * download flow. The shared _showHistory flag decides how RefreshQueue builds that list and how
 * remove, start and double-click act on it. History mode also uses _histSort and _histAsc for
 * ordering, and _histKeepSinger and _histWasShown to keep the selection across rebuilds. Actions
 * that change a singer's queue in the engine call RefreshSingers and then RefreshQueue, so both
 * lists show the new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Headliner.Audio;
using Headliner.Core.Catalog;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>Code-behind for the host window: singers and their queues, search and listings, play and tempo controls.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Sorts the songs with Sorted, then expands each song through Results, which may yield more
    /// than one row per song. The count shown is songs, not rows: 3 songs giving 6 rows reads "3
    /// listings".
    /// </summary>
    void ShowSongs(IEnumerable<CatalogSong> songs, string what)
    {
        var list = Sorted(songs).ToList();
        var rows = list.SelectMany(Results).ToList();
        ResultList.ItemsSource = rows;
        // Only when rows exist, because rows[0] would throw on an empty list; selecting the first
        // row lets Add work at once.
        if (rows.Count > 0) { ResultList.SelectedIndex = 0; ResultList.ScrollIntoView(rows[0]); }
        // N0 adds group separators, so 1234 shows as "1,234" in an English culture.
        ResultInfo.Text = rows.Count == 0 ? "Nothing found." : $"{list.Count:N0} {what}";
    }

    private void SongFlag_Click(object sender, RoutedEventArgs e)
    {
        var song = SelectedSong;
        if (song == null) { Say("Select a song in the search list first."); return; }
        // The clicked element's Tag must name a SongFlag member; a missing or unknown tag does
        // nothing, after the selected-song check has already passed.
        if (!Enum.TryParse<SongFlag>((sender as FrameworkElement)?.Tag as string, out var flag)) return;
        // Toggle returns the flag's new state, which picks "set" or "cleared" for the message.
        var on = _svc.SongFlags.Toggle(song.Artist, song.Title, flag);
        SaveFlags();
        // Every row is rebuilt with its flag re-read, since several rows can share one artist and
        // title. Replacing ItemsSource drops the selection, so the old index is restored when it
        // still fits.
        if (ResultList.ItemsSource is IEnumerable<ResultItem> items)
        {
            var rows = items.Select(r => r with { Flag = _svc.SongFlags.Get(r.Song.Artist, r.Song.Title) }).ToList();
            var idx = ResultList.SelectedIndex;
            ResultList.ItemsSource = rows;
            if (idx >= 0 && idx < rows.Count) ResultList.SelectedIndex = idx;
        }
        // Any flag other than Offensive or Damaged is reported as the omit label.
        var name = flag switch
        {
            SongFlag.Offensive => "Offensive",
            SongFlag.Damaged => "Damaged/Corrupt",
            _ => "Omit from songbook"
        };
        Say($"{song.Artist} - {song.Title}: {name} flag {(on ? "set" : "cleared")}.");
    }

    private void ListAll_Click(object sender, RoutedEventArgs e)
    {
        var catalog = _svc.Catalog;
        if (catalog == null) { Say("Load the library first."); return; }
        SearchBox.Text = "";
        // Title then artist, both case-insensitive, before ShowSongs applies Sorted.
        ShowSongs(catalog.Songs.OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(s => s.Artist, StringComparer.OrdinalIgnoreCase), "listings (all songs)");
    }

    private void ListFlagged_Click(object sender, RoutedEventArgs e)
    {
        var catalog = _svc.Catalog;
        if (catalog == null) { Say("Load the library first."); return; }
        // A missing Tag means "Any", whose mask holds all three flags, so HasAny matches a song
        // with at least one. Any other tag must name a SongFlag member exactly, as Enum.Parse
        // throws otherwise.
        var which = (sender as FrameworkElement)?.Tag as string ?? "Any";
        var mask = which == "Any" ? SongFlag.Offensive | SongFlag.Damaged | SongFlag.Omit : Enum.Parse<SongFlag>(which);
        SearchBox.Text = "";
        ShowSongs(catalog.Songs.Where(s => _svc.SongFlags.HasAny(s.Artist, s.Title, mask))
                               .OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase),
                  which == "Any" ? "flagged listings" : which.ToLowerInvariant() + " listings");
    }

    private void UpdateSaytLabel()
    {
        var on = _svc.Settings.Sayt;
        // A resource reference rather than a fixed brush, so the switch follows later changes to
        // that resource.
        SaytSwitch.SetResourceReference(Border.BackgroundProperty, on ? "GoldBrush" : "LineBrush");
        SaytKnob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The knob sits at the on or off end with a 2-pixel gap from the switch edge.
        SaytKnob.Margin = on ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
        // The tooltip is rebuilt on every call; its text is the same in both states.
        SaytHelp.ToolTip = new ToolTip
        {
            MaxWidth = 300,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "SAYT = Search As You Type.\nOn: the list updates as you type.\nOff: type your search, then press Enter."
            }
        };
    }

    private void SaytSwitch_Click(object sender, MouseButtonEventArgs e) => SetSayt(!_svc.Settings.Sayt);

    private void SetSayt(bool on)
    {
        _svc.Settings.Sayt = on;
        // A failed save is ignored: the setting still applies in memory and the switch still
        // updates.
        try { _svc.Settings.Save(); } catch { }
        UpdateSaytLabel();
        Say(on ? "Search As You Type is on." : "Search As You Type is off: press Enter to search.");
    }

    /// <summary>
    /// Takes the menu item's checked state as the new value; a sender that isn't a MenuItem turns
    /// SAYT off.
    /// </summary>
    private void Sayt_Click(object sender, RoutedEventArgs e) => SetSayt((sender as MenuItem)?.IsChecked ?? false);

    CatalogSong? SelectedSong => (ResultList.SelectedItem as ResultItem)?.Song;
    /// <summary>
    /// Gives a specific entry only for rows marked OneCopy; other rows yield null, so the add
    /// passes no entry.
    /// </summary>
    CatalogEntry? SelectedEntry => (ResultList.SelectedItem as ResultItem) is { OneCopy: true } ri ? ri.Entry : null;

    private void ResultList_RightDown(object sender, MouseButtonEventArgs e)
    {
        // Right-button down selects the row under the pointer, so commands that read SelectedSong
        // act on that row.
        if (ResultList.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem li) li.IsSelected = true;
    }

    // Double-clicking a search result adds it to the selected singer (a double-click on its info mark doesn't).
    private void ResultList_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        // A preview handler, so it runs before the ListBox handles the second press; ClickCount 2
        // means only the second press of a double-click counts.
        if (e.ClickCount != 2 || InInfo(e.OriginalSource as DependencyObject)) return;
        if (ResultList.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem li) return;
        li.IsSelected = true; e.Handled = true;
        AddSong_Click(sender, e);
    }

    private static bool InInfo(DependencyObject? d)
    {
        // Walks up the visual tree for Visual elements and the logical tree otherwise, since
        // content such as a text run has no visual parent. Any ancestor tagged "info" counts.
        for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is FrameworkElement fe && fe.Tag as string == "info") return true;
        return false;
    }

    private void Info_Down(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;   // a single click on the little i must not also select the row
        if ((sender as FrameworkElement)?.DataContext is not ResultItem ri) return;
        // Locked facts go straight to the unlock and download flow, without awaiting it; otherwise
        // the free facts are shown.
        if (SongFactsStore.HasLocked(ri.Artist, ri.Title)) GetMoreFactsAsync();
        else ShowFacts(ri.Artist, ri.Title);
    }

    private async void ShowFacts(string artist, string title)
    {
        var facts = SongFactsStore.For(artist, title);
        // No facts for the song means no dialog.
        if (facts.Count == 0) return;
        // The callback reloads _promos from PromoStore when the dialog invokes it.
        var dlg = new SongFactsWindow(artist, title, facts, () => _promos = PromoStore.Load()) { Owner = this };
        dlg.ShowDialog();
        // Asking for more after closing the dialog reuses the same unlock and download path as a
        // locked row.
        if (dlg.WantsMore) await GetMoreFactsAsync();
    }

    private async Task GetMoreFactsAsync()
    {
        // An unlicensed user must choose Unlock in the ask dialog (ShowDialog returns true only
        // then), and the license is checked again after LicenseWindow closes, so cancelling it
        // stops here.
        if (!_svc.Facts.IsLicensed)
        {
            if (new FactsAskDialog("Unlock the full Backstage Facts™",
                "1,000 facts are included free. The full package holds thousands more about your karaoke songs, and new facts are added from time to time.\n\nEnter your Backstage Facts key to unlock it, or get one from the buy link on the next screen.",
                "Unlock...", "Not now") { Owner = this }.ShowDialog() != true) return;
            new LicenseWindow(_svc) { Owner = this }.ShowDialog();
            if (!_svc.Facts.IsLicensed) return;
        }
        // Being licensed is not enough: the extras must also be available.
        if (!_svc.Facts.ExtrasAvailable)
        {
            Say("Backstage Facts is unlocked, but it needs one internet connection to resume. Connect and try again.");
            return;
        }
        // The download is refused while the stage is anything but Idle.
        if (_svc.Stage.State != StageState.Idle) { Say("The full facts will download as soon as the song ends. Ask again then."); return; }
        Say("Downloading the full Backstage Facts™...");
        var r = await SongFactsStore.UpdateFromServerAsync("2.0");
        // Re-reads the existing rows, so anything bound to the facts store reflects the download.
        ResultList.Items.Refresh();
        Say("Backstage Facts™: " + r.Message);
    }

    private void AddSong_Click(object sender, RoutedEventArgs e)
    {
        var song = SelectedSong;
        var singer = SelectedSinger;
        if (song == null) { Say("Pick a song first."); return; }
        if (singer == null) { Say("Pick a singer first (or add one), then add the song."); return; }
        AddSongTo(song, SelectedEntry, singer);
    }

    private void AddSongTo(CatalogSong song, CatalogEntry? entry, RotationSinger singer)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Captured before enqueueing so RefreshSingers keeps the current selection, falling back
        // to the target singer when none is selected.
        var sel = SelectedSinger?.SingerId ?? singer.SingerId;
        // Enqueue returns the queued entry, whose key shift and tempo are reused for the history
        // record.
        var q = _svc.Engine.Enqueue(singer.SingerId, _svc.MakeSongRef(song, entry));
        if (_svc.Settings.HistoryAtRequest)   // Options: log the entry in history at request time
        {
            // HistoryAtRequest logs the song at request time as a zero-second placeholder, using the
            // key shift and tempo the queued entry received.
            try { _svc.History.RecordCompleted(new long[] { singer.SingerId }, _svc.Engine.NightId, _svc.Engine.Venue, DateTime.UtcNow, q.Song, q.KeyShift, q.TempoPercent, 0); }
            catch { }   // logging only; the request itself succeeded
        }
        // Splits the timing: enqueue plus history write, then refresh. A 40 ms enqueue in a 200 ms
        // total logs "200 ms total (40 ms ..., 160 ms ...)"; totals of 150 ms or less log nothing.
        var tAdd = sw.ElapsedMilliseconds;
        Say($"Added \"{song.Title}\" to {singer.Name}'s list.");
        RefreshSingers(sel);
        RefreshQueue();
        if (sw.ElapsedMilliseconds > 150) DLog($"slow add: {sw.ElapsedMilliseconds} ms total ({tAdd} ms to pick the song file, {sw.ElapsedMilliseconds - tAdd} ms to refresh the lists)");
    }

    private void UpdateHistoryHeaders()
    {
        // Mark the sorted column with ▼ (descending) or ▲ (ascending)
        string Arrow(string k) => _showHistory && _histSort == k ? (_histAsc ? " ▲" : " ▼") : "";
        HdrTitle.Text = "Title" + Arrow("title");
        HdrArtist.Text = "Artist" + Arrow("artist");
        HdrDate.Text = "Last Sung" + Arrow("date");
        HdrDate.Visibility = _showHistory ? Visibility.Visible : Visibility.Collapsed;
        // The hand cursor appears only in history mode, matching the guard in HistHeader_Click.
        foreach (var h in new[] { HdrTitle, HdrArtist, HdrDate }) h.Cursor = _showHistory ? Cursors.Hand : Cursors.Arrow;
    }

    private void HistHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (!_showHistory || sender is not FrameworkElement fe) return;
        var key = fe.Tag as string ?? "date";
        // Clicking the current sort column flips its direction; a new column starts ascending. A
        // header without a tag sorts by date.
        if (_histSort == key) _histAsc = !_histAsc; else { _histSort = key; _histAsc = true; }
        RefreshQueue();
    }

    private void ShowQueue_Click(object sender, RoutedEventArgs e) { _showHistory = false; RefreshQueue(); }
    private void ShowHistory_Click(object sender, RoutedEventArgs e) { _showHistory = true; RefreshQueue(); }

    private void RefreshQueue()
    {
        var s = SelectedSinger;
        if (_showHistory)
        {
            QueueHeader.Text = s == null ? "Selected Performer's Song History" : "Song History: " + s.Name;
            // Same singer as last time and the same song still selected: after adding a song to this list, keep it selected
            // (on the fresh copy of the row just added); otherwise pick what lands at the newest end of the list.
            var keepSinger = _histKeepSinger;
            // Read from the old selection before ItemsSource is replaced below.
            var keepSong = (QueueList.SelectedItem as QueueItem)?.Q.Song;
            var keepHistId = (QueueList.SelectedItem as QueueItem)?.HistId ?? 0;
            // Follows the added song only when the same singer was shown last time, a song was
            // selected, and the previous refresh was also in history mode.
            var followAdd = s != null && keepSinger == s.SingerId && keepSong != null && _histWasShown;
            var raw = s == null ? new List<HistoryEntry>() : _svc.History.ForSinger(s.SingerId).ToList();
            // Any key other than title or artist sorts by performance time.
            var sorted = _histSort switch
            {
                "title"   => _histAsc ? raw.OrderBy(h => h.Title, StringComparer.OrdinalIgnoreCase) : raw.OrderByDescending(h => h.Title, StringComparer.OrdinalIgnoreCase),
                "artist"  => _histAsc ? raw.OrderBy(h => h.Artist, StringComparer.OrdinalIgnoreCase) : raw.OrderByDescending(h => h.Artist, StringComparer.OrdinalIgnoreCase),
                _         => _histAsc ? raw.OrderBy(h => h.PerformedUtc) : raw.OrderByDescending(h => h.PerformedUtc)
            };
            // History rows become QueueItems carrying their history id and date; the QueuedSong
            // gets no queue id here.
            QueueList.ItemsSource = sorted.Select(h => new QueueItem(new QueuedSong
            {
                Song = new SongRef(h.Artist, h.Title, h.CatalogRef, h.FilePath, h.IsGuest),
                KeyShift = h.KeyShift, TempoPercent = h.TempoPercent
            }, h.Id, h.PerformedUtc)).ToList();
            if (QueueList.Items.Count > 0)
            {
                // Default selection is the last row for an ascending date sort and the first row
                // otherwise.
                var keep = _histSort == "date" && _histAsc ? QueueList.Items.Count - 1 : 0;
                if (followAdd)
                {
                    var hit = -1;
                    // A first pass matches by history id; an id of 0 never matches.
                    for (var i = 0; i < QueueList.Items.Count; i++)   // the just-added song: same row id, or the same song nearest the end
                        if (QueueList.Items[i] is QueueItem qi && qi.HistId != 0 && qi.HistId == keepHistId) { hit = i; break; }
                    // Failing that, searches from the end for the same title and artist, ignoring
                    // case, so the match lying lowest in the list wins.
                    if (hit < 0)
                        for (var i = QueueList.Items.Count - 1; i >= 0; i--)
                            if (QueueList.Items[i] is QueueItem qi
                                && string.Equals(qi.Q.Song.Title, keepSong!.Title, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(qi.Q.Song.Artist, keepSong.Artist, StringComparison.OrdinalIgnoreCase)) { hit = i; break; }
                    if (hit >= 0) keep = hit;
                }
                QueueList.SelectedIndex = keep;
                QueueList.ScrollIntoView(QueueList.Items[keep]);
            }
            UpdateHistoryHeaders();
            // Remembered for the next call's followAdd test; 0 when no singer is selected.
            _histKeepSinger = s?.SingerId ?? 0;
            _histWasShown = true;
            return;
        }
        // Cleared so a return to history after the queue view does not try to follow a previous
        // add.
        _histWasShown = false;
        QueueHeader.Text = s == null ? "Selected Performer's Song Request Queue" : "Song Request Queue: " + s.Name;
        UpdateHistoryHeaders();
        // Queue rows carry history id 0 and no date; with no singer the list is cleared.
        QueueList.ItemsSource = s == null ? null : s.Queue.Select(q => new QueueItem(q, 0, null)).ToList();
        if (QueueList.Items.Count > 0) QueueList.SelectedIndex = 0;
    }

    private void QueueRemove_Click(object sender, RoutedEventArgs e)
    {
        var s = SelectedSinger;
        if (s == null || QueueList.SelectedItem is not QueueItem qi) return;
        if (_showHistory)
        {
            // Rows without a history id can't be deleted; a confirmation is asked unless
            // NoConfirmHistory is set.
            if (qi.HistId == 0) return;
            if (!_svc.Settings.NoConfirmHistory
                && BrandBox.Show(this, $"Delete \"{qi.Title}\" from {s.Name}'s history?\n\nThis cannot be undone. (Options > Disable History Deletion Confirmations turns this question off.)", "Delete History Entry",
                                 MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _svc.History.Delete(qi.HistId); RefreshQueue(); Say("Removed from history."); return;
        }
        // Queue mode removes by the queued entry's id, then refreshes with this singer kept
        // selected.
        _svc.Engine.RemoveQueued(s.SingerId, qi.Q.Id);
        RefreshSingers(s.SingerId);
        RefreshQueue();
    }

    private void StartSong_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSinger is not { } s || QueueList.SelectedItem is not QueueItem qi) { Say("Pick a singer and one of their songs."); return; }
        if (_showHistory)
        {
            // In history mode Start re-queues the song with its stored key and tempo and switches
            // the list back to the queue view.
            _svc.Engine.Enqueue(s.SingerId, qi.Q.Song, qi.Q.KeyShift, qi.Q.TempoPercent);   // re-queue a past song
            _showHistory = false;
            RefreshSingers(s.SingerId);
            RefreshQueue();
            Say("Song added back to " + s.Name + "'s queue.");
            return;
        }
        // StartPerformance is handed the engine call to run for this singer and queued entry.
        StartPerformance(() => _svc.Engine.Go(new[] { s.SingerId }, qi.Q.Id));
    }

    private void QueueList_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        if (QueueList.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem li) return;
        li.IsSelected = true; e.Handled = true;
        if (SelectedSinger is not { } s || QueueList.SelectedItem is not QueueItem qi) return;
        if (_showHistory)
        {
            // QuickLaunch plays the past song directly without adding it to the queue; otherwise
            // StartSong_Click re-queues it.
            if (_svc.Settings.QuickLaunch)   // double-click plays the past song right away
                StartPerformance(() => _svc.Engine.GoAdHoc(new[] { s.SingerId }, qi.Q.Song, qi.Q.KeyShift, qi.Q.TempoPercent));
            else StartSong_Click(sender, e);   // otherwise it goes back into the singer's queue
            return;
        }
        // In the queue view, QuickLaunch starts the song and otherwise the double-click opens the
        // editor.
        if (_svc.Settings.QuickLaunch) StartSong_Click(sender, e);   // or it's performance time — straight to the running song screen
        else EditSong_Click(sender, e);
    }

    private void StartNext_Click(object sender, RoutedEventArgs e)
    {
        var up = _svc.Engine.UpNext;
        // A null UpNext is treated as having no singers.
        if (up == null) { Say("Add a singer first."); return; }
        var q = up.NextSong;
        if (q == null)
        {
            // No queued songs: if this list is the selected singer's song history, replay the highlighted song.
            if (_showHistory && SelectedSinger is { } sel && sel.SingerId == up.SingerId
                && QueueList.SelectedItem is QueueItem hi && hi.HistId != 0)
            {
                StartPerformance(() => _svc.Engine.GoAdHoc(new[] { up.SingerId }, hi.Q.Song, hi.Q.KeyShift, hi.Q.TempoPercent));
                return;
            }
            // Refreshes the singer list, passing the up-next singer's id.
            Say(up.Name + " has no songs yet. Pick a song and add it to their list."); RefreshSingers(up.SingerId); return;
        }
        // Plays the up-next singer's NextSong, whatever is selected in the lists.
        StartPerformance(() => _svc.Engine.Go(new[] { up.SingerId }, q.Id));
    }
}
