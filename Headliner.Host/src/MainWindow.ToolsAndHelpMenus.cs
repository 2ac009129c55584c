/*
 * Handles the main window's Tools, Help and catalog-tool menu items. Long work such as writing the
 * CSV, counting new songs, sorting history entries and making a backup runs inside
 * ShowGuard.RunLow, while dialogs and status text stay on the window. After a song list reload,
 * AfterSongListChanged compares the new catalog against a key set like the one SongKeys builds,
 * then runs ReassociateHistory automatically. ReassociateHistory sorts every history entry into
 * buckets, backs up the data, then re-links inside one database transaction. The swap and add-song
 * tools record their change in SongEdits and then reload the library, so the change shows only
 * after LoadLibraryAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Headliner.Core.Catalog;
using Headliner.Core.Playback;
using Headliner.Core.Singers;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    // =====================================================================
    // Tools
    // =====================================================================

    /// <summary>
    /// Save the song list as a CSV file. The CSV can be opened in Excel.
    /// </summary>
    private async void ExportSongList_Click(object sender, RoutedEventArgs e)
    {
        // The catalog is read once into a local, so the worker lambda below keeps using this same
        // object even if _svc.Catalog is replaced during the export.
        var catalog = _svc.Catalog;
        // A missing catalog and an empty one get the same message, and the save dialog is never
        // opened.
        if (catalog == null || catalog.SongCount == 0)
        {
            BrandBox.Show(this,
                "There is no song list loaded yet. Load or refresh the song list first.",
                "Export Song List");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Song List",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "headliner-song-list.csv",
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        if (dlg.ShowDialog(this) != true) return;
        var file = dlg.FileName;

        Say("Exporting the song list...");
        try
        {
            // Can be many thousands of songs - don't freeze the screen while writing.
            var count = await ShowGuard.RunLow(() =>
            {
                // The false argument overwrites an existing file instead of appending to it.
                using var w = new StreamWriter(file, false, new System.Text.UTF8Encoding(true)); // UTF-8 BOM so Excel gets it right
                // The header columns follow the order of the array written for each row, and CRLF
                // line ends are written by hand, so every row ends the same way.
                w.Write("Artist,Title,Copies,Brand,Song Number,Format,Path\r\n");
                foreach (var song in catalog.Songs)
                {
                    // Each song gets one row, showing the version whose Path equals the file
                    // MakeSongRef chose; if no version matches that path, song.Best is used
                    // instead.
                    var sr = _svc.MakeSongRef(song);
                    var pref = song.Versions.FirstOrDefault(v => v.Path == sr.FilePath) ?? song.Best;
                    // Every field, including the copy count, goes through Csv before the fields
                    // are joined with commas.
                    w.Write(string.Join(",",
                        new[] { song.Artist, song.Title, song.Versions.Count.ToString(), pref.Brand, pref.SongNumber, pref.Format, pref.Path }
                            .Select(Csv)));
                    w.Write("\r\n");
                }
                // The number reported is the catalog's SongCount, not a count of rows written.
                return catalog.SongCount;
            });
            Say($"Song list exported: {count:N0} songs.");
            BrandBox.Show(this, $"{count:N0} songs saved to\n{file}", "Export Song List");
        }
        catch (Exception ex)
        {
            Say("Could not export the song list.");
            BrandBox.Show(this, "Could not save the file: " + ex.Message, "Export Song List",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A null catalog gives an empty set, and songs that share an artist and title key collapse
    /// into one entry.
    /// </summary>
    private static HashSet<string> SongKeys(SongCatalog? c)
        => c == null ? new HashSet<string>()
                     : c.Songs.Select(x => HistoryRelinker.Key(x.Artist, x.Title)).ToHashSet();

    /// <summary>
    /// After the song list has been reloaded: tidy the singer history right away and say
    /// exactly how many songs were added.
    /// </summary>
    private async Task AfterSongListChanged(HashSet<string> before)
    {
        var cat = _svc.Catalog;
        if (cat == null) return;

        // An empty before set is treated as a first load, so added stays 0 and the first-load
        // message is used. Otherwise only songs whose key is missing from before are counted. For
        // example, if before holds keys A and B and the new catalog has A, B and C, added is 1;
        // removed songs never lower the count.
        var added = before.Count == 0 ? 0
            : await ShowGuard.RunLow(() => cat.Songs.Count(x => !before.Contains(HistoryRelinker.Key(x.Artist, x.Title))));
        var msg = before.Count == 0
            ? $"The song list is loaded: {cat.SongCount:N0} songs."
            : $"The song list update is complete.\n\n  {cat.SongCount:N0} songs in the list\n  {added:N0} new songs added";
        // The load summary is shown before the automatic history re-link below starts.
        BrandBox.Show(this, msg, "Song List Updated");

        // Keep the performer histories pointed at the current song list.
        await ReassociateHistory(auto: true);
    }

    /// <summary>
    /// Singer history is stored as an artist + title string, with the catalog key on it.
    /// When karaoke discs are added, removed or replaced, singers can be left pointed at
    /// songs that no longer line up. This quietly checks each history file after a song
    /// list load and previews/re-links it when needed.
    /// </summary>
    private async void Reassociate_Click(object sender, RoutedEventArgs e) => await ReassociateHistory(auto: false);

    /// <param name="auto">True when run right after a library load (only acts when something needs changing, and tells you what it did).</param>
    private async Task ReassociateHistory(bool auto)
    {
        // busy is declared outside the try so the finally can hide whatever progress window is
        // still open on any exit path. Each early hide also sets it to null so it is not hidden
        // twice.
        BusyScope? busy = null;
        try
        {
            var cat = _svc.Catalog;
            // On an automatic run the empty cases return without any message, so a load with
            // nothing to check stays silent.
            if (cat == null || cat.SongCount == 0)
            {
                if (!auto)
                    BrandBox.Show(this,
                        "There is no song list loaded yet. Load or refresh the song list first.",
                        "Reassociate History");
                return;
            }

            // All history entries are loaded up front, and the worker only reads this list.
            var all = _svc.History.All();
            if (all.Count == 0)
            {
                if (!auto)
                    BrandBox.Show(this,
                        "There is no performer history yet.",
                        "Reassociate History");
                return;
            }

            // Only the automatic run shows progress this early; a manual run waits until the user
            // has confirmed.
            if (auto)
                busy = Busy.Show(this, "Reassociating your singers' history files with the new song list to keep your tracks tidy...");

            // Figuring out which of thousands of history records belong where can take a few
            // seconds - do it on a worker thread instead of freezing the screen.
            var rel = new HistoryRelinker(cat);
            // Each entry lands in exactly one bucket. It is lost when Resolve returns null, fine
            // when SameTarget says its current link already matches, and otherwise goes into
            // change with its Id and new target. The three counts therefore add up to all.Count.
            var (change, lost, fine) = await ShowGuard.RunLow(() =>
            {
                var change = new List<(long Id, SongRef To)>();
                var lost = new List<HistoryEntry>();
                int fine = 0;
                foreach (var he in all)
                {
                    var to = rel.Resolve(he);
                    if (to == null) { lost.Add(he); continue; }
                    if (HistoryRelinker.SameTarget(rel.FromEntry(he), to)) { fine++; continue; }
                    change.Add((he.Id, to));
                }
                return (change, lost, fine);
            });

            // An automatic run with nothing to change reports and stops before any backup or
            // database write. Lost entries alone never cause a backup.
            if (auto && change.Count == 0)
            {
                busy?.Hide(); busy = null;
                BrandBox.Show(this, $"Singer history already matches the song list.\n\n  {fine:N0} records correct\n  {lost.Count:N0} not in the song list"
                    + (lost.Count > 0 ? "\n\nThose are under History > View History > Show Unresolved Only." : ""),
                    "History Checked");
                return;
            }

            if (!auto)
            {
                var report = new System.Text.StringBuilder();
                report.Append($"{all.Count:N0} history records checked against the song list:\n\n");
                report.Append($"  {change.Count:N0} will be re-linked to the current song\n");
                report.Append($"  {fine:N0} are already correct\n");
                report.Append($"  {lost.Count:N0} are not in the song list (left as they are)\n");
                if (lost.Count > 0)
                {
                    report.Append("\nNot found, for example:\n");
                    // Lost entries are grouped by artist and title key so repeats of one song
                    // appear once, and at most six examples are listed.
                    foreach (var x in lost.GroupBy(x => HistoryRelinker.Key(x.Artist, x.Title)).Select(g => g.First()).Take(6))
                        report.Append($"  {x.Title} - {x.Artist}\n");
                    report.Append("\nThose stay in History under \"Show Unresolved Only\".");
                }

                // When nothing needs re-linking, the report is only informational: there is no
                // question and no backup.
                if (change.Count == 0)
                {
                    BrandBox.Show(this, report.ToString(), "Reassociate History");
                    return;
                }
                report.Append("\nA backup is made first. Re-link now?");
                if (BrandBox.Show(this, report.ToString(), "Reassociate History",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // Progress for a manual run is shown only after the user answers Yes.
                busy = Busy.Show(this, "Reassociating your singers' history files with the song list to keep your tracks tidy...");
            }

            // ---- Safety backup first. Nothing is changed unless this succeeds. ----
            try
            {
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(DataBackup.DefaultBackupFolder);
                // The timestamp pattern yyyyMMdd-HHmmss gives backup names that sort by time.
                var zip = Path.Combine(DataBackup.DefaultBackupFolder,
                    $"Before-Reassociate-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                await ShowGuard.RunLow(() => DataBackup.Backup(zip));
            }
            catch (Exception ex)
            {
                busy?.Hide(); busy = null;
                // A failed backup stops an automatic run with only a status message, while a
                // manual run asks whether to go on without one.
                if (auto) { Say("History was not re-linked because the safety backup failed. Use History > Reassociate History when ready."); return; }
                if (BrandBox.Show(this, "The safety backup could not be made (" + ex.Message + ").\n\nRe-link anyway?",
                        "Reassociate History", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                busy = Busy.Show(this, "Reassociating your singers' history files with the song list to keep your tracks tidy...");
            }

            // ---- One transaction so a crash can never half re-link. ----
            try
            {
                // All Relink calls run between BEGIN and COMMIT. If any of them throws, the
                // ROLLBACK below undoes the ones already applied.
                _svc.Db.Exec("BEGIN");
                foreach (var (id, to) in change) _svc.History.Relink(id, to.CatalogRef, to.FilePath);
                _svc.Db.Exec("COMMIT");
            }
            catch (Exception ex)
            {
                // Errors from ROLLBACK are swallowed so the user sees the error that stopped the
                // re-link.
                try { _svc.Db.Exec("ROLLBACK"); } catch { }
                busy?.Hide(); busy = null;
                BrandBox.Show(this, "Re-linking stopped and nothing was changed: " + ex.Message,
                    "Reassociate History", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            busy?.Hide(); busy = null;
            // Views that show history are refreshed only after the commit succeeds.
            RefreshAfterHistoryChange();
            Say($"History re-linked: {change.Count:N0} updated, {lost.Count:N0} not in the song list.");
            BrandBox.Show(this,
                $"Your tracks are tidy. Singer history was re-linked to the song list.\n\n  {change.Count:N0} records updated\n  {fine:N0} already correct\n  {lost.Count:N0} not in the song list"
                + (lost.Count > 0 ? "\n\nThose are under History > View History > Show Unresolved Only." : ""),
                "History Re-linked");
        }
        finally
        {
            // This also covers exceptions that are not caught above, such as one thrown by Resolve
            // inside the worker.
            busy?.Hide();
        }
    }

    // =====================================================================
    // Help + About
    // =====================================================================

    private void Manual_Click(object sender, RoutedEventArgs e) => HelpDocs.Open(this, "manual.html");
    private void Faq_Click(object sender, RoutedEventArgs e) => HelpDocs.Open(this, "faq.html");

    private void Shortcuts_Click(object sender, RoutedEventArgs e) => HelpDocs.Open(this, "manual.html", "keyboard-shortcuts");
    private void SaveManual_Click(object sender, RoutedEventArgs e) => HelpDocs.SavePdf(this);
    /// <summary>
    /// Opens a web address through HelpDocs.OpenWeb instead of a help document name.
    /// </summary>
    private void Website_Click(object sender, RoutedEventArgs e) => HelpDocs.OpenWeb("https://product-site.example/faq.html");

    private void HelpTopics_Click(object sender, RoutedEventArgs e)
    {
        // The help window is shown with Show, not ShowDialog, so the main window stays usable.
        // Setting Owner keeps it above the main window and closes it along with it.
        new HelpWindow { Owner = this }.Show();
    }

    /// <summary>Bring back every "Don't show this again" choice the user has made on this computer.</summary>
    private void ResetHidden_Click(object sender, RoutedEventArgs e)
    {
        // Both confirmation flags are cleared, the backup reminder is turned back on and any
        // snooze is removed, then SavePrefs stores the settings.
        var s = _svc.Settings;
        s.NoConfirmPerformer = false;
        s.NoConfirmHistory = false;
        s.BackupRemind = true;
        s.BackupSnoozeUntilUtc = null;
        SavePrefs();
        Say("Hidden notifications are back on: confirmations and backup reminders will show again.");
        BrandBox.Show(this,
            "Every \"Don't show this again\" choice has been reset.\n\nConfirmations and the backup reminder will appear again.",
            "Reset Hidden Notifications");
    }

    /// <summary>A summary of the computer and setup.</summary>
    private void SysInfo_Click(object sender, RoutedEventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Headliner Karaoke {AppVersion}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit)   .NET {Environment.Version}");
        // WorkingSet is in bytes, and integer division by 1048576 (1024 × 1024) gives whole
        // megabytes. For example, 157,286,400 bytes shows as 150 MB.
        sb.AppendLine($"Computer memory in use by Headliner: {Environment.WorkingSet / 1048576:N0} MB");
        sb.AppendLine($"Song list: {_svc.Catalog?.SongCount ?? 0:N0} songs, {_svc.Catalog?.FileCount ?? 0:N0} files");
        sb.AppendLine($"Song list file: {_svc.Settings.PlanPath}");
        sb.AppendLine($"Karaoke folder: {_svc.Settings.LibraryRoot}");
        sb.AppendLine($"Data folder: {HostSettings.DataFolder}");
        try
        {
            // If listing the displays fails, only the Displays line is left out and the rest of
            // the report still appears.
            var displays = Displays.All();
            sb.AppendLine($"Displays: {string.Join("; ", displays.Select(d => $"{d.Width}x{d.Height}{(d.IsPrimary ? " (main)" : "")}"))}");
        }
        catch { }
        var outputs = Headliner.Audio.AudioDevices.Outputs();
        sb.AppendLine($"Sound outputs: {(outputs.Count == 0 ? "none found" : string.Join("; ", outputs))}");
        // An empty or null output name is shown as "Windows default".
        sb.AppendLine($"Karaoke output: {(string.IsNullOrEmpty(_svc.Settings.KaraokeOutput) ? "Windows default" : _svc.Settings.KaraokeOutput)}");
        sb.AppendLine($"DJ/Filler output: {(string.IsNullOrEmpty(_svc.Settings.DjOutput) ? "Windows default" : _svc.Settings.DjOutput)}");
        new TextInfoWindow("System Information", sb.ToString()) { Owner = this }.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the licence window closes, so the licence state read next
        // reflects anything done in it.
        new LicenseWindow(_svc) { Owner = this }.ShowDialog();
        // Demo mode is always recalculated from the licence. A failed save is ignored, so the
        // in-memory value still applies for this session.
        _svc.Settings.DemoMode = !_svc.Licence.IsLicensed;
        try { _svc.Settings.Save(); } catch { }
        // An open audience window gets the same demo flag.
        if (_audience != null) _audience.DemoMode = _svc.Settings.DemoMode;
        Say(_svc.Licence.IsLicensed ? "Licensed. Thank you!" : "Demo mode.");
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        Say("Checking for a newer version...");
        try
        {
            // Trim before Split drops a trailing newline, and only the first line is used. The
            // second Trim removes a leftover carriage return when the file uses CRLF line ends.
            var lines = (await Http.GetStringAsync("https://product-site.example/version.txt"))
                        .Trim().Split('\n');
            var latest = lines[0].Trim();
            // Both strings must parse, and Version compares its parts as numbers, so "2.10" counts
            // as newer than "2.9", unlike a plain string comparison.
            if (Version.TryParse(latest, out var latestVersion) && Version.TryParse(AppVersion, out var currentVersion))
            {
                // Clears the "Checking..." status before the result box is shown.
                Say("");
                if (latestVersion > currentVersion)
                    BrandBox.Show(this, $"A newer version is available: {latestVersion}\nYou have {currentVersion}.\n\nVisit product-site.example to get it.",
                        "Software Update");
                else
                    BrandBox.Show(this, $"You have the newest version ({currentVersion}).", "Software Update");
            }
            else
            {
                Say("");
                BrandBox.Show(this, "The update information could not be read. Try again later.", "Software Update");
            }
        }
        catch
        {
            // Any network, HTTP or parsing exception lands here and gets the same offline message.
            Say("");
            BrandBox.Show(this, "Could not check for updates. Make sure this computer is online, then try again.",
                "Software Update");
        }
    }

    // =====================================================================
    // Catalog tools
    // =====================================================================

    /// <summary>
    /// A song whose Artist and Title are backwards (common on karaoke discs).
    /// Flip them here so the display shows the song by the right person.
    /// </summary>
    private async void SwapSong_Click(object sender, RoutedEventArgs e)
    {
        var song = SelectedSong;
        if (song == null) { Say("Select a song in the search list first."); return; }
        // The swap reloads the library, so it is refused unless the stage is Idle.
        if (_svc.Stage.State != StageState.Idle)
        {
            Say("A song is playing. Make this change after it stops.");
            return;
        }

        var origArtist = song.Artist;
        var origTitle  = song.Title;

        // Toggle. On a second swap we put back the names as they were when the file was scanned,
        // so swapping twice always returns the song to exactly how it started.
        var edits = SongEdits.Load();
        // ToggleSwap returns true when the song is now swapped and false when the swap was undone.
        // The edits are saved before the reload starts.
        var nowSwapped = edits.ToggleSwap(origArtist, origTitle);
        edits.Save();

        Say("Swapping title and artist...");
        await LoadLibraryAsync();
        // The names were captured before the reload. For example, a song scanned with artist "Song
        // Name" and title "Band Name" is reported as "Song Name" by Band Name.
        Say(nowSwapped
            ? $"Swapped: now \"{origArtist}\" by {origTitle}. Swap it again to undo."
            : $"Swap undone for \"{origArtist}\" - \"{origTitle}\".");
    }

    /// <summary>
    /// Add a song that wasn't found when the library was loaded - a karaoke file that was
    /// missed, or one dropped into the folder after the last load. The file itself isn't
    /// touched; a note is recorded and the library is reloaded, so the song appears at once.
    /// </summary>
    private async void AddToSongbase_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AddSongDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;

        var edits = SongEdits.Load();
        // An entry counts as a duplicate only when both the path (ignoring case) and the artist
        // and title key match. The same path under different names is added as another entry.
        var dup = edits.AddedSongs.Any(x =>
            string.Equals(x.Path, dlg.Path, StringComparison.OrdinalIgnoreCase) &&
            HistoryRelinker.Key(x.Artist, x.Title) == HistoryRelinker.Key(dlg.Artist, dlg.SongTitle));
        if (!dup) edits.AddedSongs.Add(new SongEdits.Added(dlg.Artist, dlg.SongTitle, dlg.Path, ""));
        edits.Save();

        Say("Adding the song...");
        await LoadLibraryAsync();
        // The search text is set to the new title once the reload has finished.
        SearchBox.Text = dlg.SongTitle;   // show it straight away
        Say($"Added \"{dlg.SongTitle}\" by {dlg.Artist} to the song list.");
    }

    /// <summary>Find the song that was just sung, so it can be queued again.</summary>
    private void LastPlayed_Click(object sender, RoutedEventArgs e)
    {
        var cat = _svc.Catalog;
        if (cat == null) { Say("Load the library first."); return; }
        // _lastPlayed is checked after the catalog, so a missing catalog gets the load message
        // first.
        if (_lastPlayed is null) { Say("Nothing has been played yet in this session."); return; }

        var key = HistoryRelinker.Key(_lastPlayed.Artist, _lastPlayed.Title);
        // The first catalog song with the same artist and title key is used, even if the played
        // file itself has since changed.
        var song = cat.Songs.FirstOrDefault(s => HistoryRelinker.Key(s.Artist, s.Title) == key);
        if (song == null) { Say($"\"{_lastPlayed.Title}\" is not in the song list now."); return; }

        var flag = _svc.SongFlags.Get(song.Artist, song.Title);
        // There is one result per version, in PreferredOrder, and the first one is selected when
        // the list is not empty.
        var items = _svc.PreferredOrder(song).Select(v => new ResultItem(song, flag, v, true)).ToList();
        SearchBox.Text = "";
        ResultList.ItemsSource = items;
        if (items.Count > 0) ResultList.SelectedIndex = 0;
        // A count of 1 reads "1 copy", and any other count, such as 3, reads "3 copies".
        ResultInfo.Text = $"{items.Count} {(items.Count == 1 ? "copy" : "copies")} of \"{song.Title}\" (last played)";
    }
}
