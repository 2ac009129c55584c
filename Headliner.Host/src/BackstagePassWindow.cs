/*
 * A window that lets staff point at a removable drive or folder, find the karaoke zip files on it,
 * mark those already in the song library, and copy the chosen ones into a destination folder. The
 * drive scan and the duplicate check run through BackstagePass.RunLow, and their results reach the
 * UI only through the dispatcher. The list is bound to the shared _files collection, and each
 * entry's Selected, ExactDuplicate and SameSong flags tie the steps together: the scan sets the
 * duplicate flags, the checkboxes and select buttons set Selected, and the import reads both. _cts
 * ties cancellation to the newest scan, and _busy blocks closing and a second import while copying
 * runs. Imported songs are recorded as added songs before the main window reloads its library.
 */
using Headliner.Core.Catalog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Headliner.Host;

/// <summary>Backstage Pass™ in a window: plug in a USB stick, pick from everything it holds, and the songs land in
/// your library ready for tonight. Anything already on the drive that you already own is caught and left out.</summary>
public sealed class BackstagePassWindow : Window
{
    /// <summary>
    /// Owner window, used for its Services, for saving preferences and for reloading the library
    /// once songs are copied.
    /// </summary>
    private readonly MainWindow _main;
    private readonly HostServices _svc;
    private readonly ComboBox _drives;
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly ListView _list;
    /// <summary>
    /// The rows of the list: filled by Scan, flagged by CheckDuplicates, edited through the bound
    /// cells and read by ImportAsync.
    /// </summary>
    private readonly ObservableCollection<UsbFile> _files = new();
    private readonly TextBox _dest;
    private readonly Button _import;
    private readonly Button _scan;
    private readonly TextBlock _count;
    /// <summary>
    /// Belongs to the newest scan; Scan cancels the previous one before making its own, and closing
    /// the window cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only while ImportAsync is copying; it refuses closing and keeps the import button
    /// disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Namespace attributes added to the style strings so XamlReader.Parse can resolve the WPF
    /// element names and x:Name.
    /// </summary>
    private const string Xmlns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// Builds the whole layout in code: the banner, the toolbar, the status line and bar, the list,
    /// the select row and the footer. The drive list is only filled once the window has loaded;
    /// root, when given, is preselected there.
    /// </summary>
    public BackstagePassWindow(MainWindow main, string? root)
    {
        _main = main;
        _svc = main.Services;
        // The app-wide dialog style is optional; when no resource has that key the window keeps
        // its default look.
        var appStyle = Application.Current.TryFindResource("DialogWindow") as Style;
        if (appStyle != null) Style = appStyle;
        Title = "Backstage Pass™";
        Width = 1180; Height = 720; MinWidth = 900; MinHeight = 500;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A resource reference rather than a fixed brush, so a later change to the app's theme
        // brushes also reaches this window.
        SetResourceReference(BackgroundProperty, "SideBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontSize = 15;

        _drives = new ComboBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 15, MinWidth = 220 };
        _status = new TextBlock { Margin = new Thickness(2, 10, 0, 6), TextWrapping = TextWrapping.Wrap, Foreground = Hex("#CCD6FF") };
        _bar = new ProgressBar { Height = 8, IsIndeterminate = false, Visibility = Visibility.Collapsed, Foreground = Hex("#FFC21A"), Background = Hex("#16227A"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 6) };
        _list = new ListView { SelectionMode = SelectionMode.Extended };
        _dest = new TextBox { Padding = new Thickness(6), FontSize = 14, IsReadOnly = true };
        _import = new Button { Content = "Import Selected", Padding = new Thickness(26, 8, 26, 8) };
        _scan = new Button { Content = "Scan", Padding = new Thickness(20, 6, 20, 6), Margin = new Thickness(8, 0, 0, 0) };
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };

        // Read-only; the shown destination changes only through the Browse button, which saves the
        // setting and reads DestFolder again.
        _dest.Text = DestFolder();

        // ---- header: a gold-edged banner with the star and the Backstage Pass™ name ----
        Brush gold = (Brush)new BrushConverter().ConvertFromString("#FFC21A")!;
        // Gold fading to blue across the border at a 20-degree angle; the fill below uses the same
        // angle with two blues.
        var goldEdge = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFC21A")!, (Color)ColorConverter.ConvertFromString("#2F7BFF")!, 20);
        var bannerFill = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#1E2FA0")!, (Color)ColorConverter.ConvertFromString("#101B60")!, 20);
        var header = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        header.Children.Add(new TextBlock { Text = "BACKSTAGE PASS™", FontWeight = FontWeights.ExtraBold, FontSize = 30, Foreground = gold });
        header.Children.Add(new TextBlock { Text = "Instantly import your customers' favorite songs from a USB drive.",
            FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = "Plug in a USB drive. Pick your songs. Sing tonight.",
            FontSize = 13.5, Foreground = Hex("#AFC0FF"), Margin = new Thickness(0, 3, 0, 0) });
        var banner = new Grid();
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        banner.ColumnDefinitions.Add(new ColumnDefinition());
        // A pack URI, so the star image is read from the application's own resources rather than
        // from disk.
        banner.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/HeadlinerStar.png")), Height = 72, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(header, 1); banner.Children.Add(header);
        var headerCard = new Border { Background = bannerFill, BorderBrush = goldEdge, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 14, 22, 14), Margin = new Thickness(0, 0, 0, 14), Child = banner };

        // ---- toolbar row: drive, browse, scan, auto-detect ----
        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(new TextBlock { Text = "Drive:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        toolbar.Children.Add(_drives);
        var browse = new Button { Content = "Choose a folder...", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
        browse.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder to look in" };
            // ShowDialog returns a nullable bool, so only a confirmed choice goes on; SetDrive
            // then scans the folder straight away.
            if (dlg.ShowDialog(this) == true) SetDrive(dlg.FolderName);
        };
        toolbar.Children.Add(browse);
        toolbar.Children.Add(_scan);
        var auto = new CheckBox
        {
            Content = "Open by itself when a USB drive is plugged in",
            IsChecked = _svc.Settings.UsbAutoDetect,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0),
        };
        // Saved at once, so the choice holds even if the window is closed without importing.
        auto.Click += (_, _) => { _svc.Settings.UsbAutoDetect = auto.IsChecked == true; _main.SavePrefs(); };
        toolbar.Children.Add(auto);
        var pause = new CheckBox
        {
            Content = "Pause while a song is playing",
            IsChecked = _svc.Settings.BackstagePauseDuringShow,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0),
            ToolTip = "Backstage Pass always works gently during a show. Tick this to stop it completely until the song ends.",
        };
        // Updates both the stored setting and the live flag that BackstagePass reads, so the
        // change takes effect during this session.
        pause.Click += (_, _) => { _svc.Settings.BackstagePauseDuringShow = pause.IsChecked == true; BackstagePass.PauseDuringShow = pause.IsChecked == true; _main.SavePrefs(); };
        // Brings the live flag in line with the stored setting as the window opens, before any
        // scan starts.
        BackstagePass.PauseDuringShow = pause.IsChecked == true;
        toolbar.Children.Add(pause);
        // Replaced on each window; the callback is marshalled to this window's dispatcher and only
        // writes text when waiting is true, so a false leaves the message until the next status
        // update. Closing clears it again.
        BackstagePass.Waiting = waiting =>
            Dispatcher.BeginInvoke(() => { if (waiting) _status.Text = "Waiting for the song to end, then Backstage Pass carries on..."; }, DispatcherPriority.Background);

        // ---- the song list ----
        var grid = new GridView();
        // The checkbox's click handler refreshes the count; the binding writes Selected, and
        // UpdateCount is what turns that into the count text and the import button state.
        var checkTemplate = new FrameworkElementFactory(typeof(CheckBox));
        checkTemplate.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("Selected") { Mode = System.Windows.Data.BindingMode.TwoWay });
        checkTemplate.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => UpdateCount()));
        // The checkbox column has an empty header.
        grid.Columns.Add(new GridViewColumn { Header = "", Width = 36, CellTemplate = new DataTemplate { VisualTree = checkTemplate } });
        grid.Columns.Add(EditCol("Artist", "Artist", 200));
        grid.Columns.Add(EditCol("Title", "Title", 250));
        grid.Columns.Add(new GridViewColumn { Header = "File", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding("FileName") });
        grid.Columns.Add(new GridViewColumn { Header = "Size", Width = 75, DisplayMemberBinding = new System.Windows.Data.Binding("SizeText") });
        grid.Columns.Add(new GridViewColumn { Header = "What Headliner found", Width = 300, DisplayMemberBinding = new System.Windows.Data.Binding("Status") });
        _list.View = grid;
        _list.ItemsSource = _files;
        // a clear header strip and crisp rows, matching the rest of the app
        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        // Added under the header type as key, which makes it the implicit style for every column
        // header inside this list.
        _list.Resources.Add(typeof(GridViewColumnHeader), ListHeaderStyle());
        _list.ItemContainerStyle = ListRowStyle();
        _list.SetResourceReference(ForegroundProperty, "TextBrush");
        var selAll = new Button { Content = "Select All", Padding = new Thickness(16, 6, 16, 6) };
        selAll.Click += (_, _) => { foreach (var f in _files) f.Selected = true; UpdateCount(); };
        var selNone = new Button { Content = "Select None", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
        selNone.Click += (_, _) => { foreach (var f in _files) f.Selected = false; UpdateCount(); };
        var selNew = new Button { Content = "Select New Only", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
        // Ticks only files that are neither identical to something owned nor already in the
        // library under the same artist and title.
        selNew.Click += (_, _) => { foreach (var f in _files) f.Selected = !f.ExactDuplicate && !f.SameSong; UpdateCount(); };
        var selRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        selRow.Children.Add(selAll); selRow.Children.Add(selNone); selRow.Children.Add(selNew); selRow.Children.Add(_count);

        // ---- destination + actions ----
        var footer = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var destLabel = new TextBlock { Text = "Copy to:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var chooseDest = new Button { Content = "Browse...", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
        chooseDest.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the Backstage Pass folder" };
            // Saves the new folder immediately and shows it through DestFolder, so a blank setting
            // would still show the default path.
            if (dlg.ShowDialog(this) == true) { _svc.Settings.BackstageFolder = dlg.FolderName; _main.SavePrefs(); _dest.Text = DestFolder(); }
        };
        // IsCancel lets Escape close the window the same way, subject to the Closing check.
        var close = new Button { Content = "Close", Padding = new Thickness(24, 8, 24, 8), Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
        _import.Margin = new Thickness(12, 0, 0, 0);
        // Off until UpdateCount finds at least one ticked row.
        _import.IsEnabled = false;
        var primary = Application.Current.TryFindResource("PrimaryButton") as Style;
        if (primary != null) _import.Style = primary;
        Grid.SetColumn(_dest, 1); Grid.SetColumn(chooseDest, 2); Grid.SetColumn(_import, 3); Grid.SetColumn(close, 4);
        footer.Children.Add(destLabel); footer.Children.Add(_dest); footer.Children.Add(chooseDest);
        footer.Children.Add(_import); footer.Children.Add(close);

        // ---- assemble ----
        var panel = new DockPanel { Margin = new Thickness(20) };
        var top = new StackPanel();
        top.Children.Add(headerCard);
        top.Children.Add(Card(toolbar));
        top.Children.Add(_status); top.Children.Add(_bar);
        DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(selRow);
        bottom.Children.Add(Card(footer));
        DockPanel.SetDock(bottom, Dock.Bottom); panel.Children.Add(bottom);
        // Added last without a dock side, so the DockPanel gives the list all the space left
        // between the top and bottom stacks.
        panel.Children.Add(new Border { Background = Hex("#0A1250"), BorderBrush = Hex("#2F3FA0"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(3), Child = _list });
        Content = panel;

        _scan.Click += (_, _) => Scan();
        _import.Click += async (_, _) => await ImportAsync();
        close.Click += (_, _) => Close();
        Closing += (_, e) =>
        {
            // While copying, closing is refused and the user is told why; otherwise the running
            // scan is cancelled and the waiting callback is removed so it no longer points at this
            // window.
            if (_busy) { e.Cancel = true; _status.Text = "Please wait: copying is still running."; return; }
            _cts?.Cancel();
            BackstagePass.Waiting = null;
        };
        Loaded += (_, _) =>
        {
            // Filling happens after loading; an empty drive box means nothing was found or passed
            // in, so the user gets a hint instead of a scan.
            FillDrives(root);
            if (_drives.Text.Length > 0) Scan(); else _status.Text = "Plug in a USB drive, or choose a folder to look in.";
        };
        // With no files yet the count text is blank and the import button stays off.
        UpdateCount();
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new solid brush each time it is called.
    /// </summary>
    private static SolidColorBrush Hex(string c) => (SolidColorBrush)new BrushConverter().ConvertFromString(c)!;

    /// <summary>
    /// The rounded dark-blue panel used for both the toolbar and the footer.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Background = Hex("#101B60"), BorderBrush = Hex("#2F3FA0"), BorderThickness = new Thickness(1.5),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 12, 16, 12), Child = child,
    };

    // Table header: warm gold labels on a deeper blue strip, so it reads as a header not another row
    private static Style ListHeaderStyle() => (Style)System.Windows.Markup.XamlReader.Parse(
        "<Style " + Xmlns + " TargetType=\"GridViewColumnHeader\">\n" +
        "  <Setter Property=\"Foreground\" Value=\"#FFC21A\"/><Setter Property=\"FontWeight\" Value=\"SemiBold\"/><Setter Property=\"FontSize\" Value=\"14\"/>\n" +
        "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"GridViewColumnHeader\">\n" +
        "    <Border Background=\"#16227A\" BorderBrush=\"#2F3FA0\" BorderThickness=\"0,0,1,1\" Padding=\"8,7\">\n" +
        "      <Grid><ContentPresenter HorizontalAlignment=\"Left\" VerticalAlignment=\"Center\"/><Thumb x:Name=\"PART_HeaderGripper\" HorizontalAlignment=\"Right\" Width=\"6\" Opacity=\"0\" Cursor=\"SizeWE\"/></Grid>\n" +
        "    </Border></ControlTemplate></Setter.Value></Setter></Style>");

    // Each song is a roomy, stripe-free card-style row with a soft hover, replacing thin grid-lined rows
    private static Style ListRowStyle() => (Style)System.Windows.Markup.XamlReader.Parse(
        "<Style " + Xmlns + " TargetType=\"ListViewItem\">\n" +
        "  <Setter Property=\"Foreground\" Value=\"{DynamicResource TextBrush}\"/><Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>\n" +
        "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListViewItem\">\n" +
        "    <Border x:Name=\"B\" Background=\"Transparent\" CornerRadius=\"4\" Padding=\"2,3\" Margin=\"0,1\">\n" +
        "      <GridViewRowPresenter VerticalAlignment=\"Center\" Content=\"{TemplateBinding Content}\" Columns=\"{TemplateBinding GridView.ColumnCollection}\"/>\n" +
        "    </Border>\n" +
        "    <ControlTemplate.Triggers>\n" +
        "      <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#1A2A8A\"/></Trigger>\n" +
        "      <Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"B\" Property=\"Background\" Value=\"#2440B8\"/></Trigger>\n" +
        "    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");

    // A column whose cell is a text box, bound both ways, so the staff can correct what the discovery guessed
    // (a filename, the wrong way round) before the song reaches the library.
    private static System.Windows.Data.Binding Twoway(string path) => new(path)
    {
        Mode = System.Windows.Data.BindingMode.TwoWay,
        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
    };
    /// <summary>
    /// Builds a column whose cells are borderless, transparent text boxes using the two-way,
    /// per-keystroke binding above, so edits reach the row at once.
    /// </summary>
    private static GridViewColumn EditCol(string header, string path, double width)
    {
        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetBinding(TextBox.TextProperty, Twoway(path));
        box.SetValue(Control.PaddingProperty, new Thickness(3, 1, 3, 1));
        box.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        box.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        // The 20 subtracted leaves room for the cell padding: a 200-wide column gets a box at
        // least 180 wide.
        box.SetValue(MinWidthProperty, width - 20);   // leave the cell its padding
        box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return new GridViewColumn { Header = header, Width = width, CellTemplate = new DataTemplate { VisualTree = box } };
    }

    /// <summary>
    /// A blank or whitespace setting falls back to Documents\Headliner Karaoke\Backstage Pass;
    /// anything else is used exactly as stored.
    /// </summary>
    private string DestFolder() => string.IsNullOrWhiteSpace(_svc.Settings.BackstageFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Headliner Karaoke", "Backstage Pass")
        : _svc.Settings.BackstageFolder;

    /// <summary>
    /// The box stays editable so a drive letter or folder path can be typed in. A passed root is
    /// added and selected without scanning, because the Loaded handler scans next; otherwise the
    /// first detected drive is picked.
    /// </summary>
    private void FillDrives(string? root)
    {
        _drives.IsEditable = true;            // type a drive letter or a network folder, not just plug-in detection
        _drives.IsReadOnly = false;
        foreach (var r in BackstagePass.RemovableDrives()) _drives.Items.Add(r);
        if (!string.IsNullOrEmpty(root)) SetDrive(root, scan: false);
        else if (_drives.Items.Count > 0) _drives.SelectedIndex = 0;
    }

    /// <summary>
    /// Adds the path only when the box lacks it, so choosing the same folder again does not repeat
    /// it. Selected item and text are both set, because Scan reads the text.
    /// </summary>
    private void SetDrive(string root, bool scan = true)
    {
        if (!_drives.Items.Contains(root)) _drives.Items.Add(root);
        _drives.SelectedItem = root;
        _drives.Text = root;
        if (scan) Scan();
    }

    /// <summary>
    /// For example 3 ticked out of 10 rows shows "3 of 10 selected"; an empty list shows nothing.
    /// </summary>
    private void UpdateCount()
    {
        int n = _files.Count(f => f.Selected);
        _count.Text = _files.Count == 0 ? "" : $"{n} of {_files.Count} selected";
        // Import needs at least one ticked row and no copy already running.
        _import.IsEnabled = n > 0 && !_busy;
    }

    /// <summary>
    /// Async void, so every failure has to be caught here; a bad path just sets the status text.
    /// </summary>
    private async void Scan()
    {
        string root = _drives.Text.Trim();
        // An empty path, or one the QuickIO.DirExists check rejects, stops before anything is
        // cleared.
        if (root.Length == 0 || !QuickIO.DirExists(root, 3000))
        { _status.Text = "That drive or folder is not available."; return; }
        _cts?.Cancel();
        // The local copy lets the finally block tell whether this scan is still the newest one
        // after the awaits.
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        // The old rows go before the search starts, so leftovers from another drive never mix with
        // the new results.
        _files.Clear(); UpdateCount();
        _scan.IsEnabled = false; _bar.Visibility = Visibility.Visible; _bar.IsIndeterminate = true;
        _status.Text = "Looking for karaoke zip files on " + root + " ...";
        try
        {
            // The search runs through RunLow; its progress callback gets the running count n and
            // posts it at Background priority.
            var found = await BackstagePass.RunLow(() =>
                BackstagePass.FindZips(root, n =>
                    // updated from off the UI thread: marshal it, and let a cancelled scan go quiet
                    Dispatcher.BeginInvoke(() => { if (!ct.IsCancellationRequested) _status.Text = $"Looking for karaoke zip files on {root} ... {n:N0} found"; }, DispatcherPriority.Background), ct));
            foreach (var f in found)
            {
                // Artist and title are guessed from the file path and may come back empty; those
                // rows are later labelled as needing a name.
                var (artist, title) = BackstagePass.ParseName(f.Path);
                f.Artist = artist; f.Title = title;
                _files.Add(f);
            }
            UpdateCount();
            // Returning here still runs the finally block, which restores the bar and the Scan
            // button.
            if (found.Count == 0) { _status.Text = "No karaoke zip files were found there."; return; }
            _status.Text = $"{found.Count:N0} karaoke zip files found. Checking which ones you already have...";
            // Duplicate flags arrive only after every row is already visible, so the list shows up
            // before the slower checking ends.
            await CheckDuplicates(found, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _status.Text = "Could not read the drive: " + e.Message; }
        finally
        {
            // a scan that was cancelled must not switch off the bar and re-enable the button of the scan that took its place
            if (ReferenceEquals(_cts, cts)) { _bar.Visibility = Visibility.Collapsed; _bar.IsIndeterminate = false; _scan.IsEnabled = true; }
        }
    }

    /// <summary>Find the songs we already own. Identical bytes, or the same song, are caught and smartly skipped.</summary>
    private async Task CheckDuplicates(List<UsbFile> found, CancellationToken ct)
    {
        // With no catalog there is no relinker, so every file skips the library check and only the
        // check against the other files found applies.
        var catalog = _svc.Catalog;
        var rel = catalog == null ? null : new HistoryRelinker(catalog);
        int done = 0;
        // Counted only for songs that were not proven identical, and added through Interlocked
        // like the done count.
        int couldNotOpenCount = 0;   // songs we know, but whose file would not open just now (a disconnected drive, say)
        await BackstagePass.RunLow(() =>
        {
            // First: anything that is exactly the same file twice on the stick itself (size, then hash only on ties).
            var seen = new Dictionary<string, UsbFile>();   // hash -> first file with that hash
            // Counts files per size, e.g. sizes 100, 100 and 200 give {100: 2, 200: 1}, so only
            // the two 100-byte files are ever hashed against each other.
            var bySize = found.GroupBy(f => f.Size).ToDictionary(g => g.Key, g => g.Count());
            foreach (var f in found)
            {
                // Checked before each file, so a newer scan or closing stops the loop between
                // files; Pace is called before any work on the file.
                ct.ThrowIfCancellationRequested();
                BackstagePass.Pace(ct);
                bool exact = false, matchesMine = false, couldNotOpen = false;
                string note = "";

                // 1) does our library already hold this song? Then its file (size first, a hash only on ties) decides.
                var existing = rel != null && f.Artist.Length > 0 && f.Title.Length > 0
                    ? rel.FindByText(f.Artist, f.Title) : null;
                // A catalog match on artist and title marks the song as known even if no file
                // proves identical.
                if (existing != null)
                {
                    matchesMine = true;
                    string? usbHash = null;
                    foreach (var v in existing.Versions)
                    {
                        // Only zip versions are compared with the zip from the drive; other
                        // versions are skipped.
                        if (string.IsNullOrEmpty(v.Path) || !v.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            var path = _svc.ResolvePath(v.Path);
                            var fi = new FileInfo(path);
                            // A missing library file marks the song as unopened but lets the next
                            // version still be tried.
                            if (!fi.Exists) { couldNotOpen = true; continue; }
                            // Different lengths cannot be identical, so no hashing is needed.
                            if (fi.Length != f.Size) continue;
                            // The drive file is hashed at most once, on the first version whose
                            // size matches, and reused for any later version.
                            usbHash ??= BackstagePass.Sha256(f.Path, ct);
                            // A matching hash ends the search over versions and marks the file
                            // identical to one already owned.
                            if (BackstagePass.Sha256(path, ct) == usbHash) { exact = true; note = "Already have it (identical)"; break; }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { couldNotOpen = true; }
                    }
                }

                // 2) duplicate of something else on this stick?
                if (!exact && bySize[f.Size] > 1)
                {
                    // Reached only by files not already proven identical and sharing their size
                    // with another file found; such a file that was proven through the library
                    // never enters seen.
                    try
                    {
                        var h = BackstagePass.Sha256(f.Path, ct);
                        // The first file with a given hash is stored; any later one with the same
                        // hash is the copy that gets flagged.
                        if (seen.ContainsKey(h)) { exact = true; note = "Same file is already on this drive"; }
                        else seen[h] = f;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* a file the drive will not give us back is left alone, not lost */ }
                }

                // A song that was proven identical through another version does not count as
                // unopened, even if some other version failed to open.
                if (couldNotOpen && !exact) Interlocked.Increment(ref couldNotOpenCount);
                // Taken before posting, so each posted update carries its own position.
                int checkedSoFar = Interlocked.Increment(ref done);
                // The row flags are written on the UI thread because the list is bound to them.
                Dispatcher.BeginInvoke(() =>
                {
                    f.ExactDuplicate = exact;
                    // SameSong is set only when the library knows the song but no file proved
                    // identical, so the two flags never both hold.
                    f.SameSong = matchesMine && !exact;
                    // An identical file shows its note; a known song shows whether its file could
                    // be opened; a new file with an empty artist or title asks for them.
                    f.Status = exact ? note :
                        matchesMine ? (couldNotOpen ? "Song is in your list (could not open that file to compare)" : "Same song is in your list (different file)") :
                        (f.Artist.Length == 0 || f.Title.Length == 0) ? "New - type the artist and title" : "New";
                    // Progress shows every 25th file and the last, e.g. 60 files update at 25, 50
                    // and 60.
                    if (checkedSoFar % 25 == 0 || checkedSoFar == found.Count) _status.Text = $"Checking against your song list... {checkedSoFar:N0} of {found.Count:N0}";
                }, DispatcherPriority.Background);
            }
        });
        // The flags are set through BeginInvoke at Background priority, so an empty step queued
        // behind them at the same priority lets every flag and progress line land before counting.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        // Only exact duplicates count as already owned; same-song files count as new, so 120 found
        // with 15 identical reads "105 new, 15 you already have".
        int dups = found.Count(f => f.ExactDuplicate);
        int fresh = found.Count - dups;
        _status.Text = $"{found.Count:N0} songs found: {fresh:N0} new{(dups > 0 ? $", {dups:N0} you already have" : "")}." +
                       (couldNotOpenCount > 0 ? $" {couldNotOpenCount:N0} are in your song list but their files could not be opened to compare (is your karaoke drive connected?)." : "") +
                       " Tick the ones to import.";
        UpdateCount();
    }

    private async Task ImportAsync()
    {
        // Selection comes from the ticked Selected flags, not from the list's highlighted rows.
        var chosen = _files.Where(f => f.Selected).ToList();
        if (chosen.Count == 0) return;
        var dups = chosen.Where(f => f.ExactDuplicate).ToList();
        // Exact duplicates are never copied, even when ticked.
        var todo = chosen.Where(f => !f.ExactDuplicate).ToList();
        // When every ticked file is an exact duplicate, a notice is shown and nothing else
        // happens.
        if (todo.Count == 0) { BrandBox.Show(this, $"Tidy Tracks™ noticed that all {chosen.Count:N0} of these songs are exact duplicates of files you already have, so nothing was imported. Your tracks are tidy.", "Backstage Pass"); return; }

        // nameless songs cannot be imported: say so before committing, so you can fix them in the list
        var nameless = todo.Where(f => f.Artist.Trim().Length == 0 || f.Title.Trim().Length == 0).ToList();
        // Checked with trimmed text, so a name of spaces counts as empty; the list scrolls to the
        // first such row so it can be fixed.
        if (nameless.Count > 0)
        {
            BrandBox.Show(this, $"{nameless.Count:N0} of the selected songs need an artist and a title. Type them in the list, or untick those songs.",
                "Backstage Pass");
            _list.ScrollIntoView(nameless[0]);
            return;
        }

        // With duplicates among the ticked files, the user must confirm importing only the rest.
        if (dups.Count > 0)
        {
            // Names at most four duplicates, e.g. seven give four names and "and 3 more".
            string list = string.Join("\n", dups.Take(4).Select(d => "   " + d.FileName)) + (dups.Count > 4 ? $"\n   and {dups.Count - 4:N0} more" : "");
            var go = BrandBox.Show(this,
                $"Importing {todo.Count:N0} of {chosen.Count:N0} songs.\n\n" +
                $"Tidy Tracks™ noticed that {dups.Count:N0} of them {(dups.Count == 1 ? "is a duplicate" : "are duplicates")} of files you already have (identical, byte for byte), so {(dups.Count == 1 ? "it won't" : "they won't")} be imported. That keeps your tracks tidy.\n\n{list}\n\nContinue with the other {todo.Count:N0}?",
                "Backstage Pass", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything but Yes cancels before any copying starts.
            if (go != MessageBoxResult.Yes) return;
        }

        // Set before the count refresh, so the import button turns off for the whole copy.
        _busy = true; UpdateCount();
        _scan.IsEnabled = false; _bar.Visibility = Visibility.Visible;
        // The bar's maximum is the number of files to copy; each file sets it to the count already
        // done, e.g. 0 to 4 for five files.
        _bar.IsIndeterminate = false; _bar.Maximum = todo.Count; _bar.Value = 0;
        // Read once, so a change of folder during the copy cannot split one import across two
        // places.
        string dest = DestFolder();
        var ok = new List<(UsbFile file, string path)>();
        var failed = new List<string>();
        await BackstagePass.RunLow(() =>
        {
            int i = 0;
            foreach (var f in todo)
            {
                // A copy of the counter for the posted update, which runs later on the UI thread.
                int n = ++i;
                Dispatcher.BeginInvoke(() => { _status.Text = $"Copying {n:N0} of {todo.Count:N0}: {f.FileName}"; _bar.Value = n - 1; }, DispatcherPriority.Background);
                // Returns the copied file's path, or null with the reason in err; passed
                // CancellationToken.None, and closing is refused while _busy, so the copy runs to
                // the end.
                string? local = BackstagePass.CopyAndVerify(f, dest, out string err, CancellationToken.None);
                if (local != null) ok.Add((f, local));
                else failed.Add(f.FileName + ": " + err);
            }
        });

        // Make the newly copied songs available right away, so you can sing on them.
        if (ok.Count > 0)
        {
            // Each copied song is added with its trimmed artist and title, the new path and
            // "Backstage Pass" as the last argument.
            var edits = SongEdits.Load();
            foreach (var (file, path) in ok)
                edits.AddedSongs.Add(new SongEdits.Added(file.Artist.Trim(), file.Title.Trim(), path, "Backstage Pass"));
            // The added entries are saved before the library reload is awaited.
            edits.Save();
            _status.Text = "Adding the songs to your song list...";
            await _main.ReloadLibraryForImport();
            // Imported rows are unticked and relabelled, so importing again does not copy them a
            // second time.
            foreach (var (file, _) in ok) { file.Status = "Imported"; file.Selected = false; }
        }
        // Skipped duplicates are unticked too, leaving only failed copies still ticked.
        foreach (var f in dups) f.Selected = false;

        // Cleared only after the library reload, so the window cannot close while songs are still
        // being registered.
        _busy = false;
        _bar.Visibility = Visibility.Collapsed; _scan.IsEnabled = true;
        UpdateCount();
        var msg = new StringBuilder();
        msg.Append($"{ok.Count:N0} songs imported into\n{dest}\n\nThey are in your song list now, ready for tonight.");
        if (dups.Count > 0) msg.Append($"\n\nTidy Tracks™ skipped {dups.Count:N0} duplicate{(dups.Count == 1 ? "" : "s")} to keep things tidy.");
        // Lists at most five failures while the count covers all of them.
        if (failed.Count > 0) msg.Append($"\n\n{failed.Count:N0} could not be copied:\n" + string.Join("\n", failed.Take(5).Select(x => "   " + x)));
        msg.Append("\n\nYou can safely remove the USB drive.");
        // The status line keeps a short summary after the message box is dismissed.
        _status.Text = $"{ok.Count:N0} imported" + (dups.Count > 0 ? $", {dups.Count:N0} duplicates skipped" : "") + (failed.Count > 0 ? $", {failed.Count:N0} failed" : "") + ".";
        BrandBox.Show(this, msg.ToString(), "Backstage Pass", MessageBoxButton.OK,
            failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
