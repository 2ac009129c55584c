/*
 * Lets the user point at a folder of .tps files from another karaoke program, previews what it
 * holds, and copies its singers and performance history into the app's repositories. Control runs
 * from FindAsync or ChooseAsync to LoadFolderAsync, which stores a good load in _data and enables
 * Import. RunImportAsync then backs up the database file, imports on a worker thread and asks the
 * main window to match songs. Busy switches the buttons off while work runs, and _data is cleared
 * whenever a new folder is read, so Import acts only on the load now shown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Headliner.Core.Import;
using Headliner.Core.Singers;
using Microsoft.Win32;

namespace Headliner.Host;

/// <summary>
/// Imports a CompuHost install: its singers and every song they have sung. Found automatically when
/// it can be, otherwise the folder (or the drive, or the .tps files) is chosen by hand. A backup of the
/// Headliner database is saved before the import runs.
/// </summary>
public sealed class CompuHostImportWindow : Window
{
    /// <summary>
    /// Used only after a successful import, to run AfterHistoryImport.
    /// </summary>
    private readonly MainWindow _main;
    private readonly ISingerRepository _singers;
    private readonly IHistoryRepository _history;
    private readonly TextBlock _status;
    private readonly TextBlock _details;
    private readonly ListBox _folders;
    private readonly Button _find;
    private readonly Button _choose;
    private readonly Button _import;
    private readonly Button _close;

    /// <summary>
    /// Set only by LoadFolderAsync, and only when the preview has no error; RunImportAsync reads
    /// it, and FindAsync, ChooseAsync and LoadFolderAsync clear it first.
    /// </summary>
    private CompuHostData _data;
    /// <summary>
    /// True while a search, load or import is running; FindAsync, ChooseAsync, RunImportAsync and
    /// the Close button check it before doing anything.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once Import returns, so the catch in RunImportAsync can tell a failed song match from a
    /// failed import.
    /// </summary>
    private bool _imported;
    /// <summary>
    /// Raised while ItemsSource is replaced, so any selection change that causes does not start a
    /// load.
    /// </summary>
    private bool _loadingList;

    public CompuHostImportWindow(MainWindow main, ISingerRepository singers, IHistoryRepository history)
    {
        _main = main;
        _singers = singers;
        _history = history;
        var holder = FactsUi.MakeWindow(this, 740);
        var root = new StackPanel();
        holder.Child = root;

        root.Children.Add(TextLine("Import from CompuHost", 26, "#FFC21A", true));
        root.Children.Add(TextLine("Brings your singers and every song they sang in CompuHost into Headliner, so their history, times sung and favorites carry over. CompuHost's files are only read, never changed, and importing twice never adds anything twice.", 14, "#DCE6FF"));
        _status = TextLine("", 15, "#FFFFFF", true);
        root.Children.Add(_status);

        // Offered when there is more than one CompuHost folder (a drive found two installs, say).
        _folders = new ListBox
        {
            MaxHeight = 96, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed,
            Background = FactsUi.Hex("#0A1450"), Foreground = Brushes.White, BorderBrush = FactsUi.Hex("#2F6BFF"),
        };
        // Items are folder paths, so a pick loads that folder directly.
        _folders.SelectionChanged += async (_, _) =>
        {
            if (!_loadingList && _folders.SelectedItem is string folder) await LoadFolderAsync(folder);
        };
        root.Children.Add(_folders);

        var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        _find = FactsUi.Pill("Find CompuHost", "#1B2A8C", "#FFFFFF", 150);
        _choose = FactsUi.Pill("Choose Folder or USB Drive...", "#1B2A8C", "#FFFFFF", 220);
        _find.Margin = new Thickness(0, 0, 8, 0);
        _choose.Margin = new Thickness(0);
        _find.Click += async (_, _) => await FindAsync();
        _choose.Click += async (_, _) => await ChooseAsync();
        pickRow.Children.Add(_find);
        pickRow.Children.Add(_choose);
        root.Children.Add(pickRow);

        _details = TextLine("", 13, "#DCE6FF", false, new Thickness(0));
        root.Children.Add(new ScrollViewer { MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _details, Margin = new Thickness(0, 0, 0, 12) });

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        _import = FactsUi.Pill("Import", "#1FBF5B", "#FFFFFF", 200);
        _import.IsEnabled = false;
        _close = FactsUi.Pill("Close", "#2A3A9C", "#FFFFFF", 100);
        _import.Click += async (_, _) => await RunImportAsync();
        _close.Click += (_, _) => { if (!_busy) Close(); };
        row.Children.Add(_import);
        row.Children.Add(_close);
        root.Children.Add(row);

        // The search runs by itself as soon as the window is shown.
        Loaded += async (_, _) => await FindAsync();
    }

    /// <summary>
    /// Busy can only turn Import off, never on, so each caller decides afterward whether Import
    /// should be enabled again.
    /// </summary>
    private void Busy(bool on)
    {
        _busy = on;
        _find.IsEnabled = _choose.IsEnabled = _close.IsEnabled = !on;
        _folders.IsEnabled = !on;
        if (on) _import.IsEnabled = false;
    }

    /// <summary>Look for CompuHost's folders and use the one found, or offer the choices when it is not there.</summary>
    private async Task FindAsync()
    {
        if (_busy) return;
        Busy(true);
        _data = null;
        _import.IsEnabled = false;
        _details.Text = "";
        _status.Text = "Looking for CompuHost on this computer...";

        List<string> folders;
        // The search runs off the UI thread, and any exception is treated as finding no folders.
        try { folders = await Task.Run(() => CompuHostImporter.FindInstalls()); }
        catch { folders = new List<string>(); }

        // Busy is cleared before a single folder is loaded, because LoadFolderAsync sets and
        // clears it itself.
        Busy(false);
        _loadingList = true;
        _folders.ItemsSource = folders;
        _loadingList = false;

        if (folders.Count == 0)
        {
            _folders.Visibility = Visibility.Collapsed;
            _status.Text = "CompuHost was not found on this computer.";
            _details.Text =
                "If CompuHost is installed somewhere else, or you copied its folder (or just its .tps files) to a USB drive, " +
                "use Choose Folder or USB Drive.";
            return;
        }

        // With one folder, the list stays hidden and that folder loads at once. With two, the list
        // is shown and nothing loads until the user picks one.
        _folders.Visibility = folders.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (folders.Count == 1) await LoadFolderAsync(folders[0]);
        else _status.Text = $"Found {folders.Count} CompuHost folders. Pick the one to import.";
    }

    /// <summary>
    /// Let the user choose the CompuHost folder, or a folder or USB drive that holds its .tps files.
    /// </summary>
    private async Task ChooseAsync()
    {
        if (_busy) return;
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the CompuHost folder, or a folder or USB drive that holds its .tps files",
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
        // current state as it was.
        if (dialog.ShowDialog(this) != true) return;

        var folder = CompuHostImporter.ResolveFolder(dialog.FolderName);
        // A null result is reported as a missing History.tps, and the .tps files that are present
        // are listed so the user can choose again.
        if (folder == null)
        {
            _data = null;
            _import.IsEnabled = false;
            _status.Text = "No History.tps in that folder.";
            var tps = CompuHostImporter.ListTpsFiles(dialog.FolderName);
            _details.Text = tps.Count == 0
                ? "No CompuHost (.tps) files were found there. Choose the folder that holds History.tps."
                : "These .tps files are there, but History.tps (the singers and their songs) is missing:\n" +
                  string.Join("\n", tps.Select(f => "  " + f.Name));
            return;
        }

        await LoadFolderAsync(folder);
    }

    /// <summary>Read one folder and show what it would import.</summary>
    private async Task LoadFolderAsync(string folder)
    {
        // This method does not check _busy itself; while work runs, the folder list is disabled
        // and the other callers check _busy first.
        Busy(true);
        _data = null;
        _details.Text = "";
        _status.Text = "Reading CompuHost's history...";

        CompuHostData data;
        // A load error becomes a preview with Error set, so the normal display path shows it under
        // the folder name.
        try { data = await Task.Run(() => CompuHostImporter.Load(folder)); }
        catch (Exception ex)
        {
            data = new CompuHostData
            {
                Preview = new CompuHostPreview { Folder = folder, Error = ex.Message },
            };
        }

        Busy(false);
        var p = data.Preview;
        var sb = new StringBuilder();
        sb.AppendLine("Folder: " + p.Folder);
        sb.AppendLine();
        if (p.Files.Count > 0)
        {
            sb.AppendLine("Files found:");
            foreach (var f in p.Files) sb.AppendLine($"  {f.Name}  ({FormatSize(f.Bytes)})  -  {f.Meaning}");
            sb.AppendLine();
        }

        // An error preview leaves _data null, so Import stays disabled.
        if (p.Error != null)
        {
            _status.Text = "Nothing to import.";
            sb.AppendLine(p.Error);
            _details.Text = sb.ToString();
            return;
        }

        _data = data;
        _status.Text = $"{p.Singers:N0} singers and {p.Performances:N0} performances are ready to import.";

        if (p.FirstDate.HasValue && p.LastDate.HasValue)
            sb.AppendLine($"Dates: {p.FirstDate:MMM d, yyyy} to {p.LastDate:MMM d, yyyy}");
        // For 3 with no singer and none otherwise, this prints "Skipped: 3 with no singer name, 0
        // with no song title."; the date clause appears only when its own count is above zero.
        if (p.SkippedNoSinger + p.SkippedNoTitle + p.SkippedBadDate > 0)
        {
            sb.AppendLine(
                $"Skipped: {p.SkippedNoSinger:N0} with no singer name, {p.SkippedNoTitle:N0} with no song title" +
                (p.SkippedBadDate > 0 ? $", {p.SkippedBadDate:N0} with no usable date." : "."));
        }

        // Each entry pairs a name with a count, and only the first five are shown.
        if (p.TopSingers.Count > 0)
            sb.AppendLine("Most songs: " + string.Join(", ",
                p.TopSingers.Take(5).Select(x => $"{x.Item1} ({x.Item2:N0})")));

        // Up to three groups are shown, with the names in each group joined by " / ".
        if (p.PossibleDuplicates.Count > 0)
            sb.AppendLine().AppendLine(
                $"{p.PossibleDuplicates.Count:N0} groups of names look like the same person, for example: " +
                string.Join("; ", p.PossibleDuplicates.Take(3).Select(g => string.Join(" / ", g))) +
                ". They are imported as they are; combine them later with Merge Singers.");

        _details.Text = sb.ToString();
        _import.Content = $"Import {p.Performances:N0} performances";
        // A clean load with zero performances still leaves Import disabled.
        _import.IsEnabled = p.Performances > 0;
    }

    private async Task RunImportAsync()
    {
        if (_busy || _data is null) return;
        // A local copy is kept, so later changes to _data do not reach the running import.
        var data = _data;
        Busy(true);

        // Backup first, so a bad import can always be thrown away.
        _status.Text = "Saving a backup of your Headliner data first...";
        try
        {
            // The copy sits beside the database and is overwritten on each run, so it holds the
            // state from just before the latest import. A failed copy does not stop the import.
            var db = Path.Combine(HostSettings.DataFolder, "headliner.db");
            if (File.Exists(db)) File.Copy(db, db + ".before-compuhost-import.bak", overwrite: true);
        }
        catch { }

        // Progress is created on the UI thread, so its callbacks run there and can set _status
        // directly.
        var progress = new Progress<(int Done, int Total)>(x =>
            _status.Text = $"Importing... {x.Done:N0} of {x.Total:N0}");

        try
        {
            // The default token means the import cannot be cancelled from this window.
            var result = await Task.Run(() =>
                CompuHostImporter.Import(data, _singers, _history, progress, default));
            // Set before AfterHistoryImport, so an exception from song matching is reported as a
            // matching failure, not an import failure.
            _imported = true;
            _status.Text = "Import finished.";
            _details.Text = result.Summary + "\n\n" +
                "Your singers now show their CompuHost history, times sung and favorites. " +
                "Next, Headliner matches the imported songs to your current song list.";
            _import.Content = "Imported";
            Busy(false);
            // Disabled after Busy(false), so the same data cannot be imported again from this
            // window.
            _import.IsEnabled = false;

            // And match the songs they sang to the songs now in the library, for everyone.
            await _main.AfterHistoryImport();
            _details.Text += "\nDone.";
        }
        catch (Exception ex)
        {
            // The import itself finished; only matching the songs to the song list failed.
            if (_imported) { _details.Text += "\nThe songs could not be matched to your song list: " + ex.Message; return; }
            // Full exception text is appended with the local time, and a failure to write the log
            // is ignored.
            try
            {
                var log = Path.Combine(HostSettings.DataFolder, "compuhost-import-error.txt");
                File.AppendAllText(log, DateTime.Now + "  " + ex + "\r\n\r\n");
            }
            catch { }
            _status.Text = "The import stopped before it finished.";
            _details.Text = ex.GetType().Name + ": " + ex.Message +
                "\n\nNothing already imported is lost, and running the import again continues safely. " +
                "The details were saved in compuhost-import-error.txt.";
            Busy(false);
            // Re-enabled so the user can retry with the same _data.
            _import.IsEnabled = true;
        }
    }

    /// <summary>
    /// Integer division truncates: 500 bytes gives 0, raised to 1 KB; 1,500 bytes gives 1 KB;
    /// 2,621,440 bytes gives 2.5 MB.
    /// </summary>
    private static string FormatSize(long b) =>
        b < 1048576 ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1048576.0:0.0} MB";

    /// <summary>
    /// Wrapping text with an 8-pixel bottom margin unless another margin is given; it is internal
    /// so other windows can reuse it.
    /// </summary>
    internal static TextBlock TextLine(string text, double size, string color, bool bold = false, Thickness? margin = null) =>
        new()
        {
            Text = text, FontSize = size, Foreground = FactsUi.Hex(color),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0, 0, 0, 8),
        };
}
