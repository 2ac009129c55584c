using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Headliner.Core.Catalog;
using Microsoft.Win32;

namespace Headliner.Host;

public partial class IndexCatalogWindow : Window
{
    private CancellationTokenSource? _cts;
    private bool _busy;

    // The simple path asks three questions. Everything else lives here.
    private ImportOptions _opt = new();

    public IndexCatalogWindow()
    {
        InitializeComponent();
        // Owner is only set by whoever opens this dialog, so the plan and root boxes stay empty
        // unless it was opened from MainWindow. Everything in this block depends on that.
        Loaded += (_, _) =>
        {
            if (Owner is MainWindow shell)
            {
                PlanBox.Text = shell.LibraryPlanPath;
                RootBox.Text = shell.LibraryRootPath;
                // A bare filename or a dead drive leaves both boxes without a
                // usable home. Fill in the standard folders rather than showing
                // half a path that nothing resolves.
                if (!QuickIO.DirExists(RootBox.Text, 1500))
                {
                    // The catalog file's folder is created quietly here so a later save has
                    // somewhere to land. A failure is ignored because the message below already
                    // tells the user what happened.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(HostSettings.DefaultCatalogFile)!); } catch { }
                    PlanBox.Text = HostSettings.DefaultCatalogFile;
                    RootBox.Text = HostSettings.DefaultKaraokeFolder;
                    StatusText.Text = "Your saved song folder is not available, so the standard Karaoke folder is shown.";
                }
                // Settings can hold no saved prefs, so fall back to defaults. The checkbox and
                // radios are then made to match. A radio's Checked saves both (IsLoaded is already
                // true here), so the checkbox is set first.
                _opt = shell.Settings.ImportPrefs ?? new ImportOptions();
                SkipDupes.IsChecked = _opt.Duplicates == DuplicateMode.Skip;
                AppendRadio.IsChecked = _opt.Append;
                FreshRadio.IsChecked = !_opt.Append;
            }
            HintText.Text = "Folders inside " + HostSettings.InstallFolder +
                            " are saved relative to it, so they keep working if the program is moved or installed somewhere else.";
            // The label is chosen once, at load. If Tidy Tracks is installed while this dialog is
            // open, the button still says "Get" but TidyOpen_Click looks again and opens it.
            TidyOpenBtn.Content = FindTidyTracks() != null ? "Open Tidy Tracks" : "Get Tidy Tracks";
            ShowAdvSummary();
        };
        // Closing mid-run only asks the importer to stop and keeps the window open. The import's
        // finally path clears _busy, and after that a second close goes through.
        Closing += (_, e) =>
        {
            if (_busy)
            {
                e.Cancel = true;
                _cts?.Cancel();
                StatusText.Text = "Stopping...";
            }
        };
    }

    // Keep this faithful. The wizard says "Standard settings", and whatever it
    // has been configured to do is what runs. Showing one thing while doing
    // another is how users learn not to trust the app.
    private void ShowAdvSummary()
    {
        // If no type is ticked the list is empty and the summary shows a bare "File types: .".
        // Import_Click refuses to run in that state.
        var formats = new List<string>();
        if (_opt.Zip) formats.Add("zip");
        if (_opt.Cdg) formats.Add("cdg");
        if (_opt.Video) formats.Add("video");
        AdvSummary.Text =
            $"Reading names: {(_opt.SmartDetect ? "Smart detect" : "pattern " + _opt.Pattern)}.   " +
            $"{(_opt.IncludeSubfolders ? "Including subfolders" : "This folder only")}.   " +
            $"File types: {string.Join(", ", formats)}.   Change these under Advanced.";
    }

    // A fresh start has to be an opt-in, because choosing it discards the
    // current list. Append is the safe default and the common case.
    private void Mode_Changed(object sender, RoutedEventArgs e) => Simple_Changed(sender, e);

    private void Simple_Changed(object sender, RoutedEventArgs e)
    {
        // The radios already carry IsChecked="True" in XAML, and they can raise
        // Checked before Loaded has run. Saving then would overwrite the user's
        // stored choice with the append defaults.
        if (!IsLoaded) return;
        _opt.Append = AppendRadio.IsChecked == true;
        // Keep this in step with the matching lines in Import_Click and Advanced_Click, which map
        // the checkbox to DuplicateMode the same way.
        _opt.Duplicates = SkipDupes.IsChecked == true ? DuplicateMode.Skip : DuplicateMode.KeepAll;
        SavePrefs();
    }

    private void SavePrefs()
    {
        if (Owner is MainWindow shell)
        {
            shell.Settings.ImportPrefs = _opt;
            // Saving prefs is best effort. A write failure must not block the dialog, and the
            // import still runs with _opt as it is held in memory.
            try { shell.Settings.Save(); } catch { }
        }
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ImportAdvancedWindow(_opt, this);
        if (dlg.ShowDialog() == true)
        {
            // The advanced dialog can change Duplicates, so the simple checkbox is synced back.
            // Otherwise Import_Click would overwrite that choice from a stale checkbox.
            _opt = dlg.Options;
            SkipDupes.IsChecked = _opt.Duplicates == DuplicateMode.Skip;
            SavePrefs();
            ShowAdvSummary();
        }
    }

    private void BrowsePlan_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the library list",
            Filter = "Library lists (*.csv;*.csv.gz;*.gz)|*.csv;*.csv.gz;*.gz|All files (*.*)|*.*",
            CheckFileExists = false
        };
        try
        {
            var dir = Path.GetDirectoryName(PlanBox.Text);
            // Probe with a timeout so an unreachable network path doesn't freeze the dialog before
            // it opens.
            if (!string.IsNullOrEmpty(dir) && QuickIO.DirExists(dir, 1500)) dlg.InitialDirectory = dir;
        }
        catch { }
        if (dlg.ShowDialog(this) == true) PlanBox.Text = dlg.FileName;
    }

    private void BrowseRoot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the folder your karaoke files are in"
        };
        if (QuickIO.DirExists(RootBox.Text, 1500)) dlg.InitialDirectory = RootBox.Text;
        if (dlg.ShowDialog(this) == true) RootBox.Text = dlg.FolderName;
    }

    private void Standard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HostSettings.DefaultCatalogFile)!);
            PlanBox.Text = HostSettings.DefaultCatalogFile;
            RootBox.Text = HostSettings.DefaultKaraokeFolder;
            StatusText.Text = "Folders ready. Put your karaoke files in the Karaoke folder, then click Find songs and add them.";
        }
        catch (Exception ex) { StatusText.Text = "Could not create the folders: " + ex.Message; }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) { _cts?.Cancel(); StatusText.Text = "Stopping..."; return; }
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Only the inputs that feed a run are locked. CloseBtn stays enabled because it acts as
        // Stop.
        AdvBtn.IsEnabled = LoadBtn.IsEnabled = ImportBtn.IsEnabled = RootBox.IsEnabled = PlanBox.IsEnabled = !busy;
        // Close doubles as Cancel while a run is in flight, so say so.
        CloseBtn.Content = busy ? "Stop" : "Close";
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow shell) return;
        SetBusy(true);
        StatusText.Text = "Loading...";
        try { StatusText.Text = await shell.ReloadLibraryAsync(PlanBox.Text, RootBox.Text); }
        finally { SetBusy(false); }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (Owner is not MainWindow shell) return;
        var folder = RootBox.Text.Trim();
        var plan = PlanBox.Text.Trim();
        if (folder.Length == 0 || plan.Length == 0)
        {
            BrandBox.Show(this, "Choose the song folder and where to keep the library list first. \"Use the standard Headliner folders\" fills both in for you.",
                "Index/Catalog", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Check before the run so a missing or slow location is a sentence,
        // not a window that looks hung while Windows times out in the background.
        StatusText.Text = "Checking the folder...";
        // The probe runs off the UI thread with a longer 4000 ms budget. A slow drive gets time to
        // answer and the window keeps repainting.
        if (!await Task.Run(() => QuickIO.DirExists(folder, 4000)))
        {
            StatusText.Text = "";
            BrandBox.Show(this, $"That song folder is not available right now:\n\n{folder}\n\n" +
                                "If it is on a network or external drive, make sure the drive is connected, or choose another folder.",
                "Index/Catalog", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _opt.SourceFolder = folder;
        _opt.PlanPath = plan;
        _opt.Append = AppendRadio.IsChecked == true;
        _opt.Duplicates = SkipDupes.IsChecked == true ? DuplicateMode.Skip : DuplicateMode.KeepAll;
        // The root that was in use before this run is recorded, so the importer can tell that the
        // song folder has changed.
        _opt.PreviousRoot = shell.LibraryRootPath;
        SavePrefs();

        // Starting over throws the current song list away. Most people only
        // ever add to it, so make a fresh start take a deliberate yes.
        if (!_opt.Append &&
            BrandBox.Show(this, "Start a fresh list?\n\nYour song list will be rebuilt from this folder only. " +
                                "Your current list is kept next to it as a backup copy.",
                          "Index/Catalog", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // This check comes after SavePrefs and the fresh-start prompt, so a user can confirm a
        // fresh start and only then be told no file types are chosen.
        if (!_opt.Zip && !_opt.Cdg && !_opt.Video)
        {
            BrandBox.Show(this, "No file types are chosen. Open Advanced and tick at least one.",
                "Index/Catalog", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var progress = new Progress<string>(t => StatusText.Text = t);
        // The run gets its own copies of the options reference and token. Later changes to the
        // _opt and _cts fields don't reach the import in progress.
        ImportOptions opt = _opt;
        CancellationToken token = _cts.Token;
        ImportResult? res = null;
        string? err = null;
        try
        {
            // Progress<string> was created on the UI thread, so its reports come back there and
            // StatusText can be set directly.
            res = await ShowGuard.RunLow(() => CatalogImporter.Run(opt, progress, token));
        }
        catch (OperationCanceledException) { StatusText.Text = "Stopped. Nothing was changed."; }
        catch (Exception ex) { err = ex.Message; }

        if (err != null)
        {
            SetBusy(false);
            StatusText.Text = "";
            BrandBox.Show(this, "The import could not finish:\n\n" + err, "Index/Catalog",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // res is null only after the cancel catch above. The "Stopped" text it set stays on
        // screen.
        if (res == null) { SetBusy(false); return; }   // cancelled: leave everything as it was

        StatusText.Text = "Loading the new list...";
        // A reload failure is swallowed. The import itself has already finished, and the summary
        // below still reports it.
        try { await shell.ReloadLibraryAsync(plan, folder); } catch { }
        SetBusy(false);
        StatusText.Text = $"Done. {res.Added:N0} added, {res.SongsAfter:N0} songs in total.";

        var msg = new StringBuilder(res.Summary(_opt.Append));
        if (res.BackupPath != null)
            msg.Append($"\n\nYour previous list was saved as a backup (the newest 5 are kept):\n{res.BackupPath}");
        if (res.NotRecognized > 0)
        {
            msg.Append("\n\nFiles Headliner could not read the name of (first few):\n" +
                       string.Join("\n", res.NotRecognizedFiles.Take(8)));
            // Only the first 8 names are listed. For example, 20 unrecognized files show 8 names
            // and then "...and 12 more".
            if (res.NotRecognized > 8) msg.Append($"\n...and {res.NotRecognized - 8:N0} more. Tidy Tracks can fix names like these.");
        }
        if (res.Added == 0 && res.Scanned == 0)
            msg.Append("\n\nNo karaoke files were found. Check the song folder, and Advanced > file types.");
        BrandBox.Show(this, msg.ToString(), "Index/Catalog finished", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // The library tool is a separate download, included here so nobody hunts
    // for it.
    private static string? FindTidyTracks()
    {
        // Per-machine and per-user install locations are checked in this order, and the first one
        // with the exe wins.
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") })
        {
            try
            {
                var exe = Path.Combine(root, "Headliner Karaoke Library Manager", "HeadlinerLibraryManager.exe");
                if (File.Exists(exe)) return exe;
            }
            catch { }
        }
        return null;
    }

    private void TidyOpen_Click(object sender, RoutedEventArgs e)
    {
        var exe = FindTidyTracks();
        try
        {
            // With no install found, this falls through to the product page. The button then works
            // as "Get Tidy Tracks".
            if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            else TidyLearn_Click(sender, e);
        }
        catch (Exception ex) { StatusText.Text = "Could not open Tidy Tracks: " + ex.Message; }
    }

    private void TidyLearn_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://www.product-site.example/tidy-tracks/") { UseShellExecute = true }); }
        catch { }
    }
}
