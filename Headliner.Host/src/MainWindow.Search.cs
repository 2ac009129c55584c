/*
 * Handles the search side of the main window and the controls around it: the per-singer average
 * arrows and dynamic toggle, queue and singer navigation, a search panel that can float in its own
 * window, a random pick, hold-to-talk dictation, and catalog search with sorting and copy
 * handling. Changes to the average go to the rotation engine, and then the singer list is redrawn.
 * The floating window and the settings share one search panel, and its bounds are saved after a
 * short debounce. Dictation follows a fixed order: download the model if it is missing, load it in
 * the background, then hold to record and let go to transcribe into the search box, which runs a
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Headliner.Audio;
using Headliner.Core.Catalog;
using Headliner.Core.Rotation;
using Microsoft.Win32;

namespace Headliner.Host;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves the effective average to the next multiple of step in the given direction, then clamps
    /// it to 30-3600 s. Because it steps from the effective value, the arrows also work while the
    /// average is dynamic, and they switch it to fixed.
    /// </summary>
    private void AvgStep(int dir, int step)
    {
        int cur = _svc.Engine.EffectiveAverageSeconds;
        // Worked: cur 127, step 5 gives 130 going up and 125 going down. cur 130 going down gives
        // 125, because an exact multiple drops a whole step instead of staying where it is.
        int next = dir > 0 ? (cur / step + 1) * step : cur % step == 0 ? cur - step : (cur / step) * step;
        // The floor is 30 s, as in ApplyTiming.
        _svc.Engine.AverageSongSeconds = Math.Clamp(next, 30, 3600);
        _svc.Engine.DynamicAverage = false;
        SyncAvgControls();
        RefreshSingers(SelectedSinger?.SingerId);
    }

    /// <summary>
    /// The button Tag must be a string that parses as an int, and its sign gives the direction. One
    /// step is applied at once, and after that the timer repeats while the button is held.
    /// </summary>
    private void AvgArrow_Down(object sender, MouseButtonEventArgs e)
    {
        _avgDir = int.Parse((string)((FrameworkElement)sender).Tag);
        _avgRepeats = 0;
        AvgStep(_avgDir, 5);
        // Stops any timer still running, so a second press never leaves two timers stepping at the
        // same time.
        _avgTimer?.Stop();
        _avgTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _avgTimer.Tick += (_, _) =>
        {
            // The first tick fires after 450 ms, and each tick after that fires every 90 ms. The
            // 16th tick, about 1.8 s into the hold, is the first to use the 30 s step.
            _avgTimer.Interval = TimeSpan.FromMilliseconds(90);
            _avgRepeats++;
            // After 15 repeats, the step grows from 5 seconds to 30, so a long hold moves faster.
            AvgStep(_avgDir, _avgRepeats > 15 ? 30 : 5);
        };
        _avgTimer.Start();
        e.Handled = true; // don't also grab keyboard focus
    }

    private void AvgArrow_Up(object sender, MouseEventArgs e)
    {
        if (_avgTimer is null) return; // a click (no hold): the first step already applied
        _avgTimer.Stop();
        // Setting the timer to null makes a repeated Up event return early, without a second
        // message.
        _avgTimer = null;
        // The m:ss format shows, for example, 185 s as "3:05".
        Say("Fixed: each singer is counted at " + TimeSpan.FromSeconds(_svc.Engine.AverageSongSeconds).ToString(@"m\:ss") + ".");
    }

    private void AvgDynamic_Click(object sender, RoutedEventArgs e)
    {
        // Flipping the mode changes every singer's allowance, so the controls and the singer list
        // are refreshed at once.
        _svc.Engine.DynamicAverage = !_svc.Engine.DynamicAverage;
        SyncAvgControls();
        RefreshSingers(SelectedSinger?.SingerId);
        Say(_svc.Engine.DynamicAverage
            ? "Dynamic: the average is learned from tonight's songs."
            : "Fixed: using the starting average only.");
    }

    /// <summary>The starting per-singer allowance in seconds, for the settings window to read.</summary>
    public int StartingAverageSeconds => _svc.Engine.AverageSongSeconds;

    /// <summary>Apply a starting average (clamped to the 30s-60m range); optionally throw away what the host has learned so far.</summary>
    public void ApplyTiming(int seconds, bool resetLearned)
    {
        // Clamps to 30 s - 60 min, the same floor as the arrows.
        _svc.Engine.AverageSongSeconds = Math.Clamp(seconds, 30, 3_600);
        // Reset happens after the new starting value is set, so the learned average begins again
        // from that value.
        if (resetLearned) _svc.Engine.ResetLearnedAverage();
        SyncAvgControls();
        RefreshSingers(SelectedSinger?.SingerId);
    }

    /// <summary>
    /// Searches the visual tree depth first, d itself included, and returns the first ScrollViewer
    /// found. It returns null if there is none, for example before the list's template has been
    /// applied.
    /// </summary>
    private static ScrollViewer? FindScroller(DependencyObject d)
    {
        if (d is ScrollViewer v) return v;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var s = FindScroller(VisualTreeHelper.GetChild(d, i));
            if (s is not null) return s;
        }
        return null;
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is "Group|Action". Singer and Queue groups move the selected item, and any other
        // group scrolls the queue list. A Tag that is missing or malformed does nothing.
        var tag = (sender as FrameworkElement)?.Tag as string ?? "";
        var parts = tag.Split('|');
        if (parts.Length != 2) return;
        if (parts[0] == "Singer") { MoveSelectedTo(parts[1]); return; }
        if (parts[0] == "Queue") { MoveSongTo(parts[1]); return; }
        var sv = FindScroller(QueueList);
        if (sv is null) return;
        switch (parts[1])
        {
            case "Top": sv.ScrollToTop(); break;
            case "Up": sv.LineUp(); break;
            case "Down": sv.LineDown(); break;
            case "Bottom": sv.ScrollToBottom(); break;
        }
    }

    private void FocusSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        // Re-runs the search on the current text, then selects it all so that new typing replaces
        // the old query.
        if (SearchBox.Text.Trim().Length > 0) RunSearch(SearchMode.Contains);
        SearchBox.SelectAll();
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWin is null) FloatSearch(); else _floatWin.Close();
    }

    private void FloatSearch()
    {
        // The default size is 61% x 49% of this window, but never smaller than 640 x 360.
        // The panel's rows and buttons take their font sizes and styles from this window's
        // resources, so the floating window shares them.
        var w = new FloatingSearchWindow { Owner = this, Resources = Resources };
        w.Width = Math.Max(640, ActualWidth * 0.61);
        w.Height = Math.Max(360, ActualHeight * 0.49);
        // Saved bounds are "left,top,width,height" in invariant-culture numbers. They are used
        // only when there are exactly four parseable values; otherwise the default size is kept.
        var b = _svc.Settings.SearchWinBounds.Split(',');
        if (b.Length == 4 && b.All(p => double.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
        {
            var v = b.Select(p => double.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // Accepts the saved spot only when at least 80 px of the window stays inside the
            // virtual screen horizontally and its top is more than 80 px above the bottom.
            // Example: a screen from 0 to 1920 wide with a saved left of 1900 fails 1900 < 1840,
            // so the window opens at its default place.
            bool onScreen = v[0] < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80 && v[1] < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80
                         && v[0] + v[2] > SystemParameters.VirtualScreenLeft + 80 && v[1] + v[3] > SystemParameters.VirtualScreenTop;
            if (onScreen)
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = v[0]; w.Top = v[1]; w.Width = v[2]; w.Height = v[3];
            }
        }
        // Puts a placeholder on the tab first, which releases SearchPanel so it can become the
        // floating window's content.
        SearchTab.Content = new TextBlock { Text = "The search is floating in its own window.\nClick the pin, or close that window, to bring it back here.",
            Style = (Style)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(20, 40, 20, 0) };
        w.Content = SearchPanel;
        w.Closing += (_, _) =>
        {
            // If _floatWin no longer points at this window, the panel was already handed back, so
            // the handler does nothing.
            if (!ReferenceEquals(_floatWin, w)) return; // our own dock-back close; nothing to restore
            var s = _svc.Settings;
            // Bounds are stored only in the Normal state, so a maximized or minimized window does
            // not overwrite the last normal size and place.
            if (w.WindowState == WindowState.Normal) s.SearchWinBounds = string.Join(",", new[] { w.Left, w.Top, w.Width, w.Height }.Select(d => d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
            _floatWin = null;
            // Detaches the panel from the closing window before the tab takes it back, because the
            // panel can have only one parent.
            w.Content = null;
            SearchTab.Content = SearchPanel; // dock the panel back on the card
            if (!_exiting) s.SearchFloating = false; // an X-close means dock back on next start; a session end leaves it floating
            SavePrefs();
            UpdatePinLook();
        };
        // Every resize and move goes through the debounce, so a drag writes the settings once
        // instead of on each event.
        w.SizeChanged += (_, _) => QueueSearchBoundsSave(w);
        w.LocationChanged += (_, _) => QueueSearchBoundsSave(w);
        _floatWin = w;
        _svc.Settings.SearchFloating = true;
        SavePrefs();
        UpdatePinLook();
        w.Show();
    }

    /// <summary>Save the floating window's size/position after the user stops resizing or moving it (debounced).</summary>
    private void QueueSearchBoundsSave(FloatingSearchWindow w)
    {
        // Events raised before the window has loaded, such as its first sizing, are not saved.
        if (!w.IsLoaded) return;
        _boundsTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Removes the handler and adds it again, so however many events arrive, BoundsTick is
        // subscribed only once.
        _boundsTimer.Tick -= BoundsTick;
        _boundsTimer.Tick += BoundsTick;
        // Restarting the timer pushes the save back to 600 ms after the last move or resize.
        _boundsTimer.Stop();
        _boundsTimer.Start();
    }

    private void BoundsTick(object? s, EventArgs e)
    {
        _boundsTimer?.Stop();
        // Reads the current floating window, so a tick that arrives after the window has closed
        // saves nothing.
        var w = _floatWin;
        if (w is null || w.WindowState != WindowState.Normal) return;
        // Values are rounded to whole pixels with invariant culture, in the same format that
        // FloatSearch parses.
        _svc.Settings.SearchWinBounds = string.Join(",", new[] { w.Left, w.Top, w.Width, w.Height }.Select(d => d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
        SavePrefs();
    }

    private void UpdatePinLook()
    {
        bool floating = _floatWin is not null;
        PinBtn.Opacity = floating ? 0.55 : 1.0;
        PinBtn.ToolTip = floating ? "Floating. Click to dock the search back on the card." : "Pinned. Click to float the search in its own window.";
    }

    private void Dice_Click(object sender, RoutedEventArgs e)
    {
        var c = _svc.Catalog;
        if (c is null || c.Songs.Count == 0) { Say("Load the library first."); return; }
        // Random.Shared picks one catalog index, with every song equally likely.
        var song = c.Songs[Random.Shared.Next(c.Songs.Count)];
        ShowSongs(new[] { song }, "random pick");
        Say($"Random pick: {song.Artist} - {song.Title}");
    }

    private static string DictationLog => Path.Combine(HostSettings.DataFolder, "dictation-log.txt");
    /// <summary>
    /// Any write error is swallowed, so logging can never interrupt dictation. Each line starts
    /// with a millisecond timestamp.
    /// </summary>
    private static void DLog(string s) { try { File.AppendAllText(DictationLog, DateTime.Now.ToString("HH:mm:ss.fff ") + s + "\n"); } catch { } }

    /// <summary>
    /// A hint that nudges the model toward artists known to this library (the forty artists
    /// with the most songs) - poor-man's domain grammar.
    /// </summary>
    private string DictationPrompt()
    {
        var songs = _svc.Catalog?.Songs;
        if (songs is null) return "Karaoke song request: artist and song title.";
        // Artists are grouped without regard to case, and each group keeps the spelling seen
        // first. Since OrderByDescending is stable, artists with the same count keep their catalog
        // order.
        var artists = songs.GroupBy(s => s.Artist, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Take(40).Select(g => g.Key);
        return "Karaoke song request: artist and song title. " + string.Join(", ", artists) + ".";
    }

    // Dictation state: the speech model loads in the BACKGROUND when the model file is already
    // on disk, so a held mic button still records. If the model file is missing, the first tap
    // explains and downloads it once (with progress), then dictation works without the internet.

    /// <summary>Load the speech model on a background thread when the file is there (no download).</summary>
    private void PrepareDictation()
    {
        // With no model file, nothing happens here. The download is offered on the first mic press
        // instead.
        if (WhisperDictation.HasModel) LoadDictation();
    }

    private void LoadDictation()
    {
        // The guard stops a second load while one is running or after the model is ready.
        if (_dictation is not null || _dictBusy) return;
        _dictBusy = true;
        // The prompt is built here, on the UI thread, before the background load starts.
        var prompt = DictationPrompt();
        Say("Dictation is getting ready...");
        Task.Run(() =>
        {
            try
            {
                var d = new WhisperDictation(prompt);
                // Level events are moved to the UI thread. While the button is held and the box is
                // empty, they draw a meter of 1 to 40 blocks, for example 20 blocks for a level of
                // 0.5.
                d.Level += lv => Dispatcher.InvokeAsync(() =>
                {
                    if (_held && SearchBox.Text.Length == 0) Say("Listening   " + new string('█', Math.Max(1, (int)(lv * 40))));
                });
                // _dictation is published on the UI thread, the same thread that reads it in Mic_Down.
                Dispatcher.InvokeAsync(() => { _dictation = d; _dictBusy = false; DLog("ready"); Say("Dictation is ready: hold the mic button and say an artist or song."); });
            }
            catch (Exception ex)
            {
                DLog("load failed: " + ex);
                Dispatcher.InvokeAsync(() =>
                {
                    _dictBusy = false; Say("Dictation could not start: " + ex.Message);
                    BrandBox.Show(this, "Dictation could not start:\n\n" + ex.Message + "\n\n(Details are saved in " + DictationLog + ")", "Headliner Karaoke - Dictation");
                });
            }
        });
    }

    /// <summary>
    /// With no loaded model, a press either reports progress, offers the download, or starts the
    /// load, and it never records. Only a press after loading has finished starts recording.
    /// </summary>
    private async void Mic_Down(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_dictation is null)
        {
            if (_dictBusy)
            {
                Say(_modelDownloadProgress.Length > 0 && !WhisperDictation.HasModel ? $"The speech model is still downloading ({_modelDownloadProgress}). Dictation works when it finishes." : "Dictation is still getting ready. Try again in a few seconds.");
                return;
            }
            if (!WhisperDictation.HasModel)
            {
                if (BrandBox.Show(this, "Dictation needs a speech model file (about 150 MB). It is downloaded once, then dictation works without the internet.\n\nDownload it now?",
                        "Headliner Karaoke - Dictation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Setting _dictBusy during the download makes further presses report progress
                // instead of starting a second download.
                _dictBusy = true; _modelDownloadProgress = "starting";
                var cts = new CancellationTokenSource();
                var win = new DownloadProgressWindow(cts) { Owner = this };
                win.Show();
                try
                {
                    await WhisperDictation.DownloadModelAsync((got, total) => Dispatcher.InvokeAsync(() =>
                    {
                        // Worked: 52,428,800 of 157,286,400 bytes shows "33%". When the total is
                        // unknown, the same count shows as "50 MB", since 52,428,800 / 1,048,576 =
                        // 50.
                        _modelDownloadProgress = total > 0 ? (got * 100 / total).ToString() + "%" : (got / 1_048_576).ToString() + " MB";
                        Say("Downloading the dictation speech model... " + _modelDownloadProgress);
                        if (win.IsLoaded) win.Set(got, total);
                    }), cts.Token);
                    DLog("model downloaded");
                }
                catch (OperationCanceledException)
                {
                    _dictBusy = false; Say("The speech model download was cancelled."); return;
                }
                catch (Exception ex)
                {
                    DLog("download failed: " + ex.Message); _dictBusy = false;
                    if (win.IsLoaded) win.Close();
                    Say("The speech model could not be downloaded: " + ex.Message);
                    BrandBox.Show(this, "The speech model could not be downloaded:\n\n" + ex.Message + "\n\nHold the mic button to try again.", "Headliner Karaoke - Dictation");
                    return;
                }
                if (win.IsLoaded) win.Close();
                _dictBusy = false;
            }
            // This also runs right after a download completes, so the user must press again to
            // record once the model is ready.
            LoadDictation(); // load proceeds on a background thread; the next press records
            return;
        }
        // Ignores a second Down event while a recording is already running.
        if (_held) return;
        try
        {
            SearchBox.Clear();
            _held = true;
            // Capturing the mouse makes the Up event reach the button even if the pointer leaves
            // it during the hold.
            MicBtn.CaptureMouse();
            MicBtn.Background = new SolidColorBrush(Color.FromArgb(210, 200, 30, 40));
            Say("Listening... keep holding while you speak, let go when done.");
            _dictation.Start();
            DLog("recording");
        }
        catch (Exception ex)
        {
            // A failed start undoes the held state, the capture and the red background, so the
            // next press starts fresh.
            DLog("start failed: " + ex.Message); _held = false;
            MicBtn.ReleaseMouseCapture(); MicBtn.ClearValue(Control.BackgroundProperty);
            Say("Could not use the microphone: " + ex.Message);
        }
    }

    private async void Mic_Up(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Acts only on a release that matches a recording started in Mic_Down.
        if (!_held || _dictation is null) return;
        _held = false;
        MicBtn.ReleaseMouseCapture();
        MicBtn.ClearValue(Control.BackgroundProperty);
        Say("Working out what you said...");
        await Task.Delay(250); // let the last buffered audio land
        try
        {
            var t0 = DateTime.Now;
            // StopAsync ends the recording and returns the transcription. The time it took is
            // written to the dictation log.
            var text = await _dictation.StopAsync();
            DLog($"heard \"{text}\" in {(DateTime.Now - t0).TotalSeconds:0.0}s");
            if (text.Length == 0) { Say("Did not catch anything. Hold the mic button, speak, then let go."); return; }
            Heard(text);
        }
        catch (Exception ex) { DLog("transcribe failed: " + ex); Say("Dictation error: " + ex.Message); }
    }

    private void Heard(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        SearchBox.Text = text;
        SearchBox.CaretIndex = text.Length;
        // The heard text is searched in Contains mode whatever the search-as-you-type setting is.
        RunSearch(SearchMode.Contains);
        Say($"Heard: \"{text}\". Check the list, then press Enter to add.");
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // When the Sayt setting is on, every edit runs a Contains search, and that includes text
        // set by dictation.
        if (_svc.Settings.Sayt) RunSearch(SearchMode.Contains);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter runs an Exact search and Ctrl+Enter a Begins search. These are checked
        // before plain Enter, which would otherwise catch both.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { RunSearch(SearchMode.Exact); e.Handled = true; return; }
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { RunSearch(SearchMode.Begins); e.Handled = true; return; }
        if (e.Key == Key.Enter)
        {
            // With Sayt on, the results are already current, so Enter adds the selected song. With
            // it off, Enter runs the search.
            if (_svc.Settings.Sayt) AddSong_Click(sender, e); else RunSearch();
        }
        else if (e.Key == Key.Down && ResultList.Items.Count > 0)
        {
            // Down moves the selection one row down, and from no selection (-1) it goes to the
            // first row.
            ResultList.SelectedIndex = Math.Max(0, ResultList.SelectedIndex + 1);
        }
    }

    private void RunSearch(SearchMode mode = SearchMode.Contains)
    {
        var catalog = _svc.Catalog;
        var q = SearchBox.Text.Trim();
        // An empty query or an unloaded catalog clears the results instead of showing the whole
        // catalog.
        if (catalog is null || q.Length == 0)
        {
            ResultList.ItemsSource = null;
            ResultInfo.Text = catalog is null ? "Load the library first." : "";
            return;
        }
        // Don't let a huge match set freeze the UI: cap candidates, render a sane number.
        var candidates = mode switch
        {
            SearchMode.Exact => catalog.Songs.Where(s => s.Title.Equals(q, StringComparison.OrdinalIgnoreCase)
                                                      || s.Artist.Equals(q, StringComparison.OrdinalIgnoreCase)),
            SearchMode.Begins => catalog.Songs.Where(s => s.Title.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                                                       || s.Artist.StartsWith(q, StringComparison.OrdinalIgnoreCase)),
            _ => catalog.Search(q, 200).Select(h => h.Song),
        };
        // Contains takes at most 200 ranked hits. Exact and Begins scan the catalog and keep the
        // first 500 matches. Sorting happens after the cap, so it orders only the rows that were
        // kept.
        var list = Sorted(candidates.Take(mode == SearchMode.Contains ? 200 : 500)).ToList();
        // LastSearchBrands is read after the ToList above has forced catalog.Search to run, so it
        // belongs to this query. Other modes apply no brand filter.
        var brandOnly = mode == SearchMode.Contains ? catalog.LastSearchBrands : Array.Empty<string>();
        var items = list.SelectMany(s => Results(s, brandOnly)).ToList();
        ResultList.ItemsSource = items;
        if (items.Count > 0) ResultList.SelectedIndex = 0;
        // The count is of songs, not rows. "+" marks a Contains search that reached its 200 cap,
        // meaning there may be more matches.
        ResultInfo.Text = items.Count == 0 ? "Nothing found." : $"{list.Count}{(list.Count >= 200 && mode == SearchMode.Contains ? "+" : "")} found";
    }

    /// <summary>
    /// Sorts by artist then title when SortBy is "Artist", and by title then artist for any other
    /// value, all without regard to case.
    /// </summary>
    private IEnumerable<CatalogSong> Sorted(IEnumerable<CatalogSong> songs) =>
        _svc.Settings.SortBy == "Artist"
            ? songs.OrderBy(s => s.Artist, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
            : songs.OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Artist, StringComparer.OrdinalIgnoreCase);

    private IEnumerable<ResultItem> Results(CatalogSong s) => Results(s, Array.Empty<string>());

    /// <summary>
    /// One or many result rows for a song. The preset Brands control picks the preferred copy; a
    /// brand-filtered search shows only the requested disc when that disc has a copy at all.
    /// </summary>
    private IEnumerable<ResultItem> Results(CatalogSong s, IReadOnlyList<string> brandOnly)
    {
        // The flag is looked up by artist and title, so every row for this song carries the same
        // flag.
        var flag = _svc.SongFlags.Get(s.Artist, s.Title);
        var copies = _svc.PreferredOrder(s);
        if (brandOnly.Count > 0)
        {
            var chosen = copies.Where(v => brandOnly.Any(b => SongCatalog.DiscMatches(v.DiscId, b))).ToList();
            // If no copy matches the requested brands, all copies are kept, so the song still
            // shows instead of disappearing.
            if (chosen.Count > 0) copies = chosen;
        }
        if (_svc.Settings.CollapseDups)
        {
            // In collapsed mode, only the most preferred copy is shown, as a single row.
            yield return new ResultItem(s, flag, copies[0], false);
            yield break;
        }
        foreach (var v in copies)
            yield return new ResultItem(s, flag, v, true);
    }

    private void SortBy_Click(object sender, MouseButtonEventArgs e)
    {
        // Any Tag other than "Artist" sorts by title. A failed save is ignored, and the new order
        // still applies for this session.
        _svc.Settings.SortBy = (sender as FrameworkElement)?.Tag as string == "Artist" ? "Artist" : "Title";
        try { _svc.Settings.Save(); } catch { }
        UpdateSortLabels();
        if (SearchBox.Text.Trim().Length > 0) RunSearch(SearchMode.Contains);
    }

    private void UpdateSortLabels()
    {
        var byArtist = _svc.Settings.SortBy == "Artist";
        // The active sort label is drawn in WarnBrush and the other in TextBrush. Resource
        // references follow later theme changes.
        SortTitle.SetResourceReference(TextBlock.ForegroundProperty, byArtist ? "TextBrush" : "WarnBrush");
        SortArtist.SetResourceReference(TextBlock.ForegroundProperty, byArtist ? "WarnBrush" : "TextBrush");
    }

    /// <summary>Called when the duplicate setting changes: refresh the list.</summary>
    public void CollapsedDupsChanged()
    {
        UpdateDupHeader();
        if (SearchBox.Text.Trim().Length > 0) RunSearch(SearchMode.Contains);
    }

    public bool CollapseDups
    {
        get => _svc.Settings.CollapseDups;
        set
        {
            _svc.Settings.CollapseDups = value;
            // Each change is saved straight away, and save errors are ignored, so the in-memory
            // value still applies.
            try { _svc.Settings.Save(); } catch { }
        }
    }

    public string BrandPrefs
    {
        get => _svc.Settings.BrandPrefs;
        // Saves the value trimmed, so leading or trailing spaces are never stored.
        set { _svc.Settings.BrandPrefs = value.Trim(); try { _svc.Settings.Save(); } catch { } }
    }

    private void DupToggle_Click(object sender, RoutedEventArgs e)
    {
        // The property setter saves the setting, and CollapsedDupsChanged then redraws the current
        // results in the new layout.
        CollapseDups = !CollapseDups;
        CollapsedDupsChanged();
        Say(CollapseDups ? "Each song is listed once; its other copies show as \"n copies\"." : "Every copy of a song is listed on its own row.");
    }

    private void UpdateDupHeader() { }

    /// <summary>
    /// Write the in-memory flags back to disk, so the next session knows which songs are good.
    /// </summary>
    private void SaveFlags()
    {
        // Save errors are ignored, so the in-memory flags stay in use for this session.
        try { _svc.SongFlags.Save(HostServices.SongFlagsFile); } catch { }
    }
}
