/*
 * Builds a maintenance view over the stored performance history. Reload reads every history entry
 * into the cached _all list as a display Row, with its resolution status, local time, performer
 * name, key shift, tempo and file path. FillLeft groups that cache either by performer id or by a
 * song key, and the selected group drives the record grid through Current and ShowRecords. Rename,
 * merge, delete and purge write through the shared services, then call Reload to rebuild the cache
 * and tell the owning MainWindow to refresh. Export writes whatever rows the grid is showing to a
 * CSV file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Headliner.Core.Singers;

namespace Headliner.Host;

/// <summary>
/// Maintain the performance history. Pick a performer (or a song) on the left,
/// work with their records on the right. Renaming a performer carries their
/// history with them; merging is for combining two performer records that
/// turned out to be the same person.
/// </summary>
public partial class HistoryMaintenanceWindow : Window
{
    /// <summary>
    /// Set once the window has loaded; Reload and the actions read the singer, history and catalog
    /// stores through it.
    /// </summary>
    HostServices? _svc;
    /// <summary>
    /// Snapshot of every history entry as display rows, rebuilt only by Reload; grouping, filtering
    /// and the purge preview count all read this cache rather than storage.
    /// </summary>
    List<Row> _all = new();
    /// <summary>
    /// Chooses how FillLeft groups rows; group ids carry a matching "P" or "S" prefix so Current
    /// can match rows back to the selected group.
    /// </summary>
    bool _byPerformer = true;

    /// <summary>
    /// Display text is computed once per entry, so the grid and the CSV export show exactly the
    /// same strings.
    /// </summary>
    record Row(HistoryEntry Entry, string Status, string When,
               string Who, string Title, string Artist, string Key, string Tempo, string Path);

    /// <summary>
    /// Id is the mode prefix plus the grouping key, while Label is used for display, the find
    /// filter and sorting; a performer "Ann" with 3 records lists as "Ann   (3)".
    /// </summary>
    record Group(string Id, string Label, int Count)
    {
        public override string ToString() => $"{Label}   ({Count})";
    }

    /// <summary>
    /// Rebuilt on every Reload from the current catalog, and left null when there is no catalog, in
    /// which case every row's status is "Unknown".
    /// </summary>
    Headliner.Core.Catalog.HistoryRelinker? _rel;

    public HistoryMaintenanceWindow()
    {
        InitializeComponent();
        // Services come from the owning MainWindow; if the window is opened without that owner, _svc
        // stays null and every action returns early.
        Loaded += (_, _) => { _svc = (Owner as MainWindow)?.Services; Reload(); };
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Reload()
    {
        if (_svc == null) return;
        // Maps singer ids to names, so a history entry whose singer id is not in this map shows as
        // "(deleted performer)".
        var names = _svc.Singers.BrowseAll().ToDictionary(x => x.Singer.Id, x => x.Singer.Name);
        _rel = _svc.Catalog != null ? new Headliner.Core.Catalog.HistoryRelinker(_svc.Catalog) : null;
        _all = _svc.History.All().Select(h =>
        {
            // A row counts as resolved when the relinker finds a match for the entry, and as
            // unresolved otherwise.
            string status = _rel == null ? "Unknown"
                : _rel.Find(h) != null ? "Resolved" : "Unresolved";
            // Key shift formatting: 2 becomes "+2" and -3 becomes "-3"; zero is handled separately
            // because the "+0;-0" format would render it as "+0".
            return new Row(h, status,
                h.PerformedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                names.TryGetValue(h.SingerId, out var n) ? n : "(deleted performer)",
                h.Title, h.Artist,
                h.KeyShift == 0 ? "0" : h.KeyShift.ToString("+0;-0"),
                h.TempoPercent + "%",
                h.FilePath ?? "");
        }).ToList();
        // FillLeft runs after every reload, so the group list and counts always reflect the
        // freshly loaded cache.
        FillLeft();
    }

    void FillLeft()
    {
        string find = FindBox.Text.Trim();
        // Remembers the selected group id so that after a reload or a new search the same group
        // stays selected if it still exists, falling back to the first group otherwise.
        var prev = (LeftList.SelectedItem as Group)?.Id;
        // Each group's label comes from its first row, so song groups whose rows share a key but
        // differ in spelling show whichever spelling appears first in the cache.
        var groups = (_byPerformer
            ? _all.GroupBy(r => r.Entry.SingerId).Select(x => new Group(
                "P" + x.Key, x.First().Who, x.Count()))
            : _all.GroupBy(r => Headliner.Core.Catalog.HistoryRelinker.Key(r.Artist, r.Title))
                  .Select(x => new Group("S" + x.Key, x.First().Title + " - " + x.First().Artist, x.Count())))
            .Where(x => find.Length == 0
                || x.Label.Contains(find, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Label, StringComparer.OrdinalIgnoreCase).ToList();
        LeftList.ItemsSource = groups;
        LeftList.SelectedItem = groups.FirstOrDefault(x => x.Id == prev)
            ?? (groups.Count > 0 ? groups[0] : null);
        // With no groups there is no selection to drive Left_Changed, so the right panel is reset
        // directly to its "no selection" text.
        if (groups.Count == 0) ShowRecords();
        // Rename and merge only make sense for performer groups, so both are disabled in song
        // mode.
        RenameBtn.IsEnabled = _byPerformer;
        MergeBtn.IsEnabled = _byPerformer;
        DeleteGroupBtn.Content = _byPerformer ? "Delete Performer History..." : "Delete Song History...";
    }

    /// <summary>
    /// Returns the selected group's rows, newest first, or an empty list when nothing is selected;
    /// the prefix and key are rebuilt exactly as in FillLeft, so both must use the same key.
    /// </summary>
    List<Row> Current()
    {
        if (LeftList.SelectedItem is not Group g) return new();
        return (_byPerformer ? _all.Where(r => "P" + r.Entry.SingerId == g.Id)
            : _all.Where(r => "S" + Headliner.Core.Catalog.HistoryRelinker.Key(r.Artist, r.Title) == g.Id))
            .OrderByDescending(r => r.Entry.PerformedUtc).ToList();
    }

    void ShowRecords()
    {
        var rows = Current();
        int total = rows.Count;
        // The total is taken before the unresolved filter, so the count line can report both the
        // shown rows and the full group size.
        if (UnresolvedBtn.IsChecked == true) rows = rows.Where(r => r.Status == "Unresolved").ToList();
        Records.ItemsSource = rows;
        HeadText.Text = LeftList.SelectedItem is Group g ? g.Label
            : (_byPerformer ? "No performer selected" : "No song selected");
        CountText.Text = $"{rows.Count} shown / {total} in group. Left-panel actions apply to the entire group.";
        // The grid's contents have just been replaced, so any path shown for a previously selected
        // record is cleared.
        PathBox.Text = "";
    }

    void Left_Changed(object sender, SelectionChangedEventArgs e) => ShowRecords();
    void Record_Changed(object sender, SelectionChangedEventArgs e)
        => PathBox.Text = (Records.SelectedItem as Row)?.Path ?? "";
    void Find_Changed(object sender, TextChangedEventArgs e)
    {
        // Skips filtering until the window has loaded, because before that the services and the
        // cache are not set up.
        if (IsLoaded) FillLeft();
    }
    /// <summary>
    /// Clearing the text raises Find_Changed, which refills the list.
    /// </summary>
    void ClearFind_Click(object sender, RoutedEventArgs e) => FindBox.Text = "";
    void Unresolved_Click(object sender, RoutedEventArgs e) => ShowRecords();
    void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    void Mode_Click(object sender, RoutedEventArgs e)
    {
        // A button tagged "P" switches to performer mode; any other sender or tag switches to song
        // mode.
        _byPerformer = (sender as Button)?.Tag as string == "P";
        PerfBtn.Style = _byPerformer ? (Style)FindResource("PrimaryButton") : null;
        SongsBtn.Style = _byPerformer ? null : (Style)FindResource("PrimaryButton");
        FillLeft();
    }

    // ---------------- Rename ----------------

    void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null || LeftList.SelectedItem is not Group g || !_byPerformer) return;
        // Strips the "P" prefix to recover the singer id.
        long id = long.Parse(g.Id[1..]);
        var box = new TextBox { Text = g.Label, Padding = new Thickness(6), FontSize = 16,
                                Margin = new Thickness(0, 8, 0, 14) };
        var dlg = new Window { Owner = this, Title = "Rename Performer", Width = 420,
                               SizeToContent = SizeToContent.Height,
                               ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (TryFindResource("DialogWindow") is Style ds) dlg.Style = ds;
        dlg.SetResourceReference(Control.BackgroundProperty, "SideBrush");
        dlg.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var ok = new Button { Content = "Rename", Padding = new Thickness(24, 7, 24, 7), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 7, 20, 7),
                                  Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
        // Setting DialogResult closes the dialog and makes ShowDialog return true, while the
        // IsCancel button closes it without a true result.
        ok.Click += (_, _) => { dlg.DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "New name for this performer:" });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        // Focusing and selecting the text once the box is shown lets typing replace the current
        // name directly.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        if (dlg.ShowDialog() != true) return;
        string name = box.Text.Trim();
        // An empty name or an unchanged name does nothing; the comparison is ordinal, so a change
        // that only alters letter case still goes through.
        if (name.Length == 0 || name == g.Label) return;
        var clash = _svc.Singers.FindByName(name);
        // A name match on the same singer id is allowed to continue; only a different performer
        // with that name blocks the rename.
        if (clash != null && clash.Id != id)
        {
            BrandBox.Show(this, $"There is already a performer named \"{name}\". Use "
                + "Merge on the performer list to combine them.", "Name in use", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { _svc.Singers.Rename(id, name); }
        catch (Exception ex)
        {
            BrandBox.Show(this, $"Could not rename: {ex.Message}", "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reloads so the new name appears in every row of the group, then lets the main window
        // refresh its own views.
        Reload();
        if (Owner is MainWindow m) m.RefreshAfterHistoryChange();
    }

    // ---------------- Merge ----------------

    void Merge_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null || LeftList.SelectedItem is not Group g || !_byPerformer) return;
        long dupId = long.Parse(g.Id[1..]);
        var dup = _svc.Singers.Get(dupId);
        // If Get finds no singer record for the id, no merge is offered.
        if (dup == null) return;
        var others = _svc.Singers.BrowseAll().Select(x => x.Singer)
            .Where(x => x.Id != dupId)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (others.Count == 0)
        {
            BrandBox.Show(this, "There is no other performer to merge into.", "Merge Performer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var combo = new ComboBox { Padding = new Thickness(6), FontSize = 16,
                                   Margin = new Thickness(0, 8, 0, 14), IsEditable = false };
        // The combo items are added in the same order as the others list, so SelectedIndex indexes
        // that list directly further down.
        foreach (var o in others) combo.Items.Add(o.Name);
        combo.SelectedIndex = 0;
        var dlg = new Window { Owner = this, Title = "Merge Performer", Width = 460,
                               SizeToContent = SizeToContent.Height,
                               ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (TryFindResource("DialogWindow") is Style ds) dlg.Style = ds;
        dlg.SetResourceReference(Control.BackgroundProperty, "SideBrush");
        dlg.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var ok = new Button { Content = "Next...", Padding = new Thickness(24, 7, 24, 7), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 7, 20, 7),
                                  Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
        ok.Click += (_, _) => { dlg.DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = $"Merge \"{dup.Name}\" into which performer?", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(combo);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        if (dlg.ShowDialog() != true || combo.SelectedIndex < 0) return;
        var keep = others[combo.SelectedIndex];
        // Preview computes the outcome before anything changes, so the confirmation can say how
        // many shared songs will collapse to one record.
        var preview = SingerMerge.Preview(_svc.History, keep.Id, dupId);
        string dupNote = preview.DroppedDuplicates > 0
            ? $"\n\n{preview.DroppedDuplicates} song{(preview.DroppedDuplicates == 1 ? "" : "s")} appear in both "
              + $"histories and will be kept once (the most recent time it was sung)." : "";
        if (BrandBox.Show(this, $"\"{dup.Name}\" will be deleted and all of their history "
            + $"will be merged into \"{keep.Name}\".{dupNote}\n\nAfter this there is only "
            + $"one performer, \"{keep.Name}\". This cannot be undone.\n\nContinue?",
            "Merge Performer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The main window gets a chance to move the duplicate's rotation place before the merge;
        // if it refuses, nothing is merged. This step is skipped when the owner is not a
        // MainWindow.
        if (Owner is MainWindow main
            && !main.MoveRotationBeforeMerge(dupId, keep.Name))
        {
            BrandBox.Show(this, $"\"{dup.Name}\" is on stage right now. Merge after the song is finished.",
                "Merge Performer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Run performs the merge and reports how many records moved and how many duplicates
            // were dropped.
            var result = SingerMerge.Run(_svc.Singers, _svc.History, keep.Id, dupId);
            BrandBox.Show(this, $"Done. \"{dup.Name}\" was merged into \"{keep.Name}\" "
                + $"({result.Moved} record{(result.Moved == 1 ? "" : "s")} moved, "
                + $"{result.DroppedDuplicates} duplicate{(result.DroppedDuplicates == 1 ? "" : "s")} removed).",
                "Merge Performer", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            BrandBox.Show(this, $"Could not merge: {ex.Message}", "Merge Performer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Reload runs even when the merge threw, so the view shows whatever state storage ended up
        // in.
        Reload();
        (Owner as MainWindow)?.RefreshAfterMerge();
    }

    // ---------------- Delete ----------------

    void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null || LeftList.SelectedItem is not Group g) return;
        // Current ignores the unresolved filter, so this deletes the whole group, as the count
        // line warns.
        var rows = Current();
        if (rows.Count == 0) return;
        if (BrandBox.Show(this, $"Delete all {rows.Count} history records for \"{g.Label}\"?\n\n"
            + "This cannot be undone.", "Delete History", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;
        // Performer groups are deleted with one call by singer id; song groups are deleted entry
        // by entry, using the rows from the cached snapshot.
        if (_byPerformer)
            _svc.History.DeleteForSinger(long.Parse(g.Id[1..]));
        else foreach (var r in rows) _svc.History.Delete(r.Entry.Id);
        Reload();
        (Owner as MainWindow)?.RefreshAfterHistoryChange();
    }

    void DeleteRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null) return;
        // Only rows selected in the grid count, so rows hidden by the unresolved filter cannot be
        // deleted here.
        var selected = Records.SelectedItems.OfType<Row>().ToList();
        if (selected.Count == 0) { BrandBox.Show(this, "Select one or more records first.", "Delete Record", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (BrandBox.Show(this, $"Delete {selected.Count} selected history record{(selected.Count==1?"":"s")}?\n\nThis cannot be undone.",
                       "Delete Record", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        foreach (var r in selected) _svc.History.Delete(r.Entry.Id);
        Reload();
        (Owner as MainWindow)?.RefreshAfterHistoryChange();
    }

    // ---------------- Purge / Export ----------------

    void Purge_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null) return;
        // The suggested cutoff is one year before today.
        var box = new TextBox { Text = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                Padding = new Thickness(6), FontSize = 16, Margin = new Thickness(0, 8, 0, 14) };
        var dlg = new Window { Owner = this, Title = "Purge by Date", Width = 440,
                               SizeToContent = SizeToContent.Height,
                               ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (TryFindResource("DialogWindow") is Style ds) dlg.Style = ds;
        dlg.SetResourceReference(Control.BackgroundProperty, "SideBrush");
        dlg.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var ok = new Button { Content = "Purge", Padding = new Thickness(24, 7, 24, 7), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 7, 20, 7),
                                  Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
        ok.Click += (_, _) => { dlg.DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "Delete every history record for ALL performers older than this date (yyyy-mm-dd):", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        dlg.Content = panel;
        if (dlg.ShowDialog() != true) return;
        // Only the exact yyyy-MM-dd form is accepted; the parsed date is midnight with an
        // unspecified kind.
        if (!DateTime.TryParseExact(box.Text.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var cut))
        { BrandBox.Show(this, "Type the date like 2025-06-30.", "Purge by Date", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The preview count comes from the cached rows, with ToUniversalTime treating the
        // unspecified cutoff as local time; the number shown afterwards is whatever PurgeOlderThan
        // reports.
        int n = _all.Count(r => r.Entry.PerformedUtc < cut.ToUniversalTime());
        if (BrandBox.Show(this, $"{n} record{(n==1?"":"s")} older than {cut.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} will be deleted.\n\n"
                + "This cannot be undone. Continue?", "Purge by Date",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        int deleted = _svc.History.PurgeOlderThan(cut);
        Reload();
        (Owner as MainWindow)?.RefreshAfterHistoryChange();
        BrandBox.Show(this, $"{deleted} record{(deleted==1?"":"s")} deleted.", "Purge by Date", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Quotes a value only when it contains a comma, quote or line break, and doubles any inner
    /// quotes: a,b becomes "a,b" and say "x" becomes "say ""x""". Null becomes an empty field.
    /// </summary>
    static string Csv(string? v)
        => v == null ? "" : (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"");

    void Export_Click(object sender, RoutedEventArgs e)
    {
        // Exports the grid's current items, so the unresolved filter and the newest-first order
        // both carry into the file.
        var rows = Records.Items.OfType<Row>().ToList();
        if (rows.Count == 0) { BrandBox.Show(this, "There are no records showing to export.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Export History", Filter = "CSV files (*.csv)|*.csv", FileName = "history.csv" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var sb = new StringBuilder("Performer,Last Performed,Title,Artist,Key,Tempo,Status,Path\r\n");
            foreach (var r in rows)
                sb.Append(string.Join(",", new[] { r.Who, r.When, r.Title, r.Artist, r.Key, r.Tempo, r.Status, r.Path }.Select(Csv))).Append("\r\n");
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            BrandBox.Show(this, $"{rows.Count} records saved to\n{dlg.FileName}", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { BrandBox.Show(this, $"Could not save the file: {ex.Message}", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
