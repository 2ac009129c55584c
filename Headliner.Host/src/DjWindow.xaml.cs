/*
 * Runs a two-deck DJ window: an All Files browser and a song queue feed deck A and deck B, and a
 * mixer crossfades between them on a 33 ms timer. Songs reach the queue by double-click, the ADD
 * buttons, drags from either list, Explorer drops and .m3u/.m3u8 playlists, and every queue change
 * is written to a remembered playlist in one batched write per UI pass. Each tick eases the Talk
 * Over and singer-hold gains, applies pause, starts a requested song, preloads the next queue song
 * onto the idle deck, advances the mixer, then redraws the video transition and the readouts.
 * SetHold and TalkOver are called from outside; the gain changes they cause happen on later ticks.
 * The X button only hides the window unless ForceClose was called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Headliner.Core.Dj;

namespace Headliner.Host
{
    public partial class DjWindow : Window
    {
        /// <summary>
        /// _browseDir is the folder the All Files box shows, or null while it lists the drives;
        /// BrowseUp and the folder dialog's starting folder read it. VideoExts backs IsVideoExt.
        /// </summary>
        private string? _browseDir; private static readonly string[] VideoExts = { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg", ".webm" };
        /// <summary>
        /// Every extension the browser, drop expansion, ADD filter and folder scans accept,
        /// compared in lower case; the video extensions are repeated here so a video counts as
        /// playable media too.
        /// </summary>
        private static readonly string[] Exts = { ".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac", ".ogg", ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg", ".webm" };
        /// <summary>
        /// The extension is lower-cased first, so "CLIP.MP4" counts as video; a path with no
        /// extension gives an empty string, which never matches.
        /// </summary>
        public static bool IsVideoExt(string p) => VideoExts.Contains(Path.GetExtension(p).ToLowerInvariant());
        private readonly ObservableCollection<BrowseItem> _browse = new();
        /// <summary>
        /// LoadA and LoadB read this to decide whether the browser's selection or the queue's
        /// selection is loaded.
        /// </summary>
        private char _lastPick = 'Q';   // 'B' = the all-files box, 'Q' = the song queue
        /// <summary>
        /// Hooks up the All Files box and the queue once, from the constructor: both lists share
        /// the same drag handlers, and whichever list last gained a selection sets _lastPick.
        /// </summary>
        private void WireFiles()
        {
            BrowseList.ItemsSource = _browse;
            BrowseList.MouseDoubleClick += BrowseList_Double;
            // Only a non-empty selection counts, so clearing one list's selection does not flip
            // the choice back to the other list.
            BrowseList.SelectionChanged += (_, _) => { if (BrowseList.SelectedItems.Count > 0) _lastPick = 'B'; };
            ListBoxFiles.SelectionChanged += (_, _) => { if (ListBoxFiles.SelectedItems.Count > 0) _lastPick = 'Q'; };
            foreach (var lb in new[] { BrowseList, ListBoxFiles })
            {
                lb.PreviewMouseLeftButtonDown += Drag_Down;
                lb.PreviewMouseMove += Drag_Move;
                // Releasing the button before moving far enough drops the armed item, so a plain
                // click can never start a drag later.
                lb.PreviewMouseLeftButtonUp += (_, _) => _dragData = null;
            }
            // Runs once the window is loaded, so Prefs, which is set after construction, can be
            // read; the last browsed folder is reopened, or the drive list shown when none was
            // saved.
            Loaded += (_, _) =>
            {
                var saved = Prefs?.DjBrowseFolder;
                if (!string.IsNullOrEmpty(saved)) SetBrowse(saved); else ShowDrives();
            };
        }
        /// <summary>
        /// ShowDrives bumps it too, so a drive list chosen during a slow read wins. Example: read 3
        /// starts, the user opens another folder (read 4); when read 3 finishes it sees 4 is newer
        /// and drops its result.
        /// </summary>
        private int _browseRead;   // counts the reads, so only the newest one is shown
        /// <summary>
        /// Reads the folder on a worker thread and only swaps the list in if the read finishes and
        /// no other folder or the drive list was asked for meanwhile. On a timeout or an error, the
        /// previous listing and _browseDir stay as they were.
        /// </summary>
        private async void SetBrowse(string dir)
        {
            // The path text changes at once; if this read turns out stale, the text is left as the
            // newer request set it.
            BrowsePath.Text = "Reading " + dir + "...";
            int read = ++_browseRead;
            // ReadDir runs on the thread pool so a slow disk or share cannot freeze the window.
            var task = System.Threading.Tasks.Task.Run(() => ReadDir(dir));
            // A network share can stop answering; never leave this dead forever.
            var first = await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(8000));
            // A folder or the drive list asked for since then wins over this older read.
            if (read != _browseRead) return;
            // On the timeout the read task keeps running in the background, but nothing awaits it
            // again, so its result is simply dropped.
            if (first != task)
            { BrowsePath.Text = "That folder is not answering: " + dir; return; }
            List<BrowseItem> items;
            // Awaiting a finished task rethrows what ReadDir threw, such as an access or
            // missing-folder error, which is caught here.
            try { items = await task; }
            catch (Exception ex) { BrowsePath.Text = "Could not open that folder: " + ex.Message; return; }
            // The listing is swapped only now, so any earlier return leaves the old listing and
            // folder in place.
            _browseDir = dir; _browse.Clear();
            foreach (var it in items) _browse.Add(it);
            BrowsePath.Text = dir;
            // Prefs is written only when the folder changed, so reopening the saved folder at load
            // does not trigger a save.
            if (Prefs is not null && Prefs.DjBrowseFolder != dir) { Prefs.DjBrowseFolder = dir; PrefsSaved?.Invoke(); }
        }
        /// <summary>
        /// Builds the listing: folders first, then playable files, each group sorted
        /// case-insensitively by full path. Folders marked hidden or system, or whose attributes
        /// cannot be read, are left out. Errors from the enumeration itself are not caught here and
        /// reach SetBrowse.
        /// </summary>
        private static List<BrowseItem> ReadDir(string dir)
        {
            var items = new List<BrowseItem>();
            foreach (var d in Directory.EnumerateDirectories(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try { if ((File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                catch { continue; }
                items.Add(new BrowseItem(Path.GetFileName(d), d, true));
            }
            // Files are filtered only by extension; unlike folders, hidden files are not skipped.
            foreach (var f in Directory.EnumerateFiles(dir).Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                items.Add(new BrowseItem(Path.GetFileName(f), f, false));
            return items;
        }
        /// <summary>
        /// Lists every drive root, with its volume label when the drive is ready. Bumping
        /// _browseRead makes any folder read still running discard its result. IsReady or
        /// VolumeLabel can throw for some drives, so a failure just leaves the plain root name,
        /// e.g. D:\ instead of D:\  (Music).
        /// </summary>
        private void ShowDrives()
        {
            _browseDir = null; _browse.Clear(); _browseRead++;
            foreach (var d in DriveInfo.GetDrives())
            {
                string label = "";
                try { if (d.IsReady) label = d.VolumeLabel; } catch { }
                // Each drive is a folder entry whose path is the root, so double-clicking it opens
                // the root through SetBrowse.
                _browse.Add(new BrowseItem(string.IsNullOrEmpty(label) ? d.Name : d.Name + "  (" + label + ")", d.Name, true));
            }
            BrowsePath.Text = "All drives on this computer";
        }
        private void BrowseChoose_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder of songs or videos to browse" };
            // The dialog starts in the folder shown; from the drive list no start folder is set.
            if (_browseDir != null) dlg.InitialDirectory = _browseDir;
            if (dlg.ShowDialog(this) == true) SetBrowse(dlg.FolderName);
        }
        private void BrowseDrives_Click(object sender, RoutedEventArgs e) => ShowDrives();
        private void BrowseUp_Click(object sender, RoutedEventArgs e)
        {
            if (_browseDir is null) return;
            // GetParent returns null at a drive root, so Up from C:\ shows the drive list; from
            // the drive list itself (_browseDir null) Up does nothing.
            var up = Directory.GetParent(_browseDir)?.FullName;
            if (up != null) SetBrowse(up); else ShowDrives();
        }
        private void BrowseList_Double(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Maps the clicked element to its row; a double-click on empty space or the scrollbar
            // finds no row and is ignored.
            if (ItemsControl.ContainerFromElement(BrowseList, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: BrowseItem it }) return;
            // A folder opens in place; a file is appended to the end of the queue straight through
            // AddToList.
            if (it.IsDir) SetBrowse(it.Path);                  // double-click a folder to open it
            else { AddToList(it.Path); StatusText.Text = "Added \"" + Path.GetFileNameWithoutExtension(it.Path) + "\" to the queue."; }
        }
        private async void BrowseAdd_Click(object sender, RoutedEventArgs e)
        {
            // Selected folders and files go in together; folders expand to the songs inside them
            // in AddPathsToQueue.
            var paths = BrowseList.SelectedItems.Cast<BrowseItem>().Select(i => i.Path).ToList();
            if (paths.Count == 0) { StatusText.Text = "Select songs (or a folder) in All Files first."; return; }
            await AddPathsToQueue(paths);
        }
        /// <summary>
        /// Loads from whichever list was used last: from the browser, the first selected file,
        /// passing over folders; if the browser selection holds only folders, it falls back to the
        /// queue's selection.
        /// </summary>
        private void LoadFromSelection(VlcDeck deck, string name)
        {
            if (_lastPick == 'B')
            {
                var f = BrowseList.SelectedItems.Cast<BrowseItem>().FirstOrDefault(i => !i.IsDir);
                if (f != null) { LoadPathInto(f.Path, deck, name); return; }
            }
            LoadSelectedInto(deck, name);
        }
        /// <summary>
        /// Turns a path into a queue entry so the deck always plays a PlItem the queue rows can
        /// mark as playing; the case-insensitive match reuses an existing entry, so loading the
        /// same file twice does not add it twice.
        /// </summary>
        private void LoadPathInto(string path, VlcDeck deck, string name)
        {
            // Put it in the queue (unless it is there already), then load that very entry.
            var item = _list.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) ?? AddToList(path);
            // LoadItemInto then checks the file, moves the entry to the bottom and marks it
            // played.
            LoadItemInto(deck, name, item);
        }
        /// <summary>Finds every song or video inside the dropped items, and keeps what was dropped in ORDER.</summary>
        private async System.Threading.Tasks.Task<List<string>> ExpandAsync(IEnumerable<string> paths)
        {
            // The input is copied to a list before the worker starts, so a lazy sequence is
            // enumerated here on the UI thread, not on the worker.
            var src = paths.ToList();
            StatusText.Text = "Reading what you dropped...";
            // The whole walk runs on the thread pool; only the StatusText writes before and after
            // it touch the UI.
            var (found, skipped) = await System.Threading.Tasks.Task.Run(() =>
            {
                var media = new List<string>();
                int skip = 0;
                // Each dropped item is handled by kind: folder, playlist, single media file, or
                // anything else, which is counted as skipped.
                foreach (var p in src)
                {
                    try
                    {
                        // The 5000 limit keeps a drop of a whole drive from filling the queue and
                        // taking minutes. A subfolder that cannot be read is passed over.
                        if (Directory.Exists(p))
                            media.AddRange(Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
                                .Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                .Take(5000));
                        else if (Path.GetExtension(p).ToLowerInvariant() is ".m3u" or ".m3u8")
                            // Relative entries are read from the playlist's own folder.
                            foreach (var l in File.ReadAllLines(p))
                            { if (l.Length > 0 && !l.StartsWith('#')) media.Add(Path.GetFullPath(l, Path.GetDirectoryName(Path.GetFullPath(p))!)); }
                        else if (Exts.Contains(Path.GetExtension(p).ToLowerInvariant()))
                            media.Add(p);
                        else skip++;
                    }
                    catch { skip++; }   // a file along the way would throw and lose the whole drop
                }
                // found keeps the drop order: folder contents are sorted within each folder,
                // playlist lines stay in file order without an extension check, and the skip count
                // includes items that threw.
                return (media, skip);
            });
            // Clears the "Reading" message when nothing was skipped; AddPathsToQueue relies on
            // that empty text to decide whether to show its own message.
            StatusText.Text = skipped > 0 ? $"{skipped} dropped item(s) were not songs or videos and were skipped." : "";
            return found;
        }
        /// <summary>
        /// Puts dropped files/folders into the queue. Folders expand to the songs inside them.
        /// insertAt = -1 appends; otherwise songs go in at that row, in the order they were dropped.
        /// </summary>
        private async System.Threading.Tasks.Task AddPathsToQueue(IEnumerable<string> paths, int insertAt = -1)
        {
            // The whole drop is expanded first, so nothing enters the queue until every item has
            // been read.
            var found = await ExpandAsync(paths);
            // If ExpandAsync already reported skipped items, that message is kept instead of the
            // generic one.
            if (found.Count == 0) { if (StatusText.Text == "") StatusText.Text = "No songs or videos found there."; return; }
            foreach (var f in found)
            {
                AddToList(f);
                // Each song is appended, then moved back to the insertion row, and the row
                // advances so the songs keep their order. Example: a queue of 5, insertAt 2, two
                // songs: the first goes to row 2 (Count 6), the second to row 3 (Count 7). When
                // insertAt is already the last row the song simply stays appended.
                if (insertAt >= 0 && insertAt < _list.Count - 1)
                { _list.Move(_list.Count - 1, insertAt); insertAt++; }
            }
            // Counts every song found, including any the background check later marks as missing.
            StatusText.Text = $"Added {found.Count} song{(found.Count == 1 ? "" : "s")} to the queue.";
        }
        /// <summary>
        /// _dragStart is in window coordinates (GetPosition with null); _dragData holds the pressed
        /// row's item from the press until the first move far enough to start a drag.
        /// </summary>
        private System.Windows.Point _dragStart; private object? _dragData;
        private void Drag_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _dragData = null;
            // A second click has ClickCount 2, which leaves _dragData null, so a double-click
            // never arms a drag; a press outside any row does not either.
            if (e.ClickCount != 1 || sender is not ListBox lb) return;
            if (ItemsControl.ContainerFromElement(lb, e.OriginalSource as DependencyObject) is not ListBoxItem lbi) return;
            _dragData = lbi.DataContext; _dragStart = e.GetPosition(null);
        }
        private void Drag_Move(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Without a pressed left button and an armed item nothing happens, so merely hovering
            // never starts a drag.
            if (_dragData is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || sender is not ListBox lb) return;
            var diff = e.GetPosition(null) - _dragStart;
            // The drag starts only after the system's minimum drag distance on either axis, so a
            // small jitter during a click stays a click.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The armed item is cleared before DoDragDrop so mouse moves during the drag cannot
            // start a second one.
            var dragged = _dragData; _dragData = null;
            var sel = lb.SelectedItems.Cast<object>().ToList();
            // Dragging a selected row carries the whole selection; dragging an unselected row
            // carries just that row and leaves the selection alone.
            if (!sel.Contains(dragged)) sel = new List<object> { dragged };
            // FromQueue tells the drop targets that a drop on the queue is a reorder, not an add.
            var data = new DjDrag { FromQueue = ReferenceEquals(lb, ListBoxFiles) };
            // Queue rows carry their PlItem objects so a reorder moves the same entries; browser
            // rows carry only paths. Both kinds fill Paths.
            foreach (var it in sel) { if (it is PlItem p) { data.Items.Add(p); data.Paths.Add(p.Path); } else if (it is BrowseItem b) data.Paths.Add(b.Path); }
            if (data.Paths.Count == 0) return;
            StatusText.Text = data.FromQueue
                ? "Drop in the queue to reorder, or onto Deck A or B to load it."
                : "Drop in the queue to add, or onto Deck A or B to load it.";
            // DoDragDrop blocks until the drop ends; the finally removes the highlight whether the
            // drop succeeded, was cancelled or threw.
            try { System.Windows.DragDrop.DoDragDrop(lb, new DataObject(DragFormat, data), System.Windows.DragDropEffects.Copy | System.Windows.DragDropEffects.Move); }
            finally { HideDrop(); }
        }
        /// <summary>
        /// A private data format name, so only drags started by this window are read as DjDrag;
        /// Explorer drops arrive as FileDrop instead.
        /// </summary>
        private const string DragFormat = "Headliner.DjDrag";
        /// <summary>
        /// The highlighted element and its adorner are kept together so HideDrop removes the
        /// adorner from the layer it was added to.
        /// </summary>
        private System.Windows.UIElement? _dropEl;
        private DropAdorner? _dropAdorner;
        /// <summary>
        /// A drag is accepted if it carries either this window's own data or files from the shell.
        /// </summary>
        private static bool Accepts(System.Windows.DragEventArgs e)
            => e.Data.GetDataPresent(DragFormat) || e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
        // ---- the queue, drag & drop ----------------------------
        private void Queue_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Handled keeps the list's own drag handling from overriding the effects set here.
            e.Handled = true;
            if (!Accepts(e)) { e.Effects = System.Windows.DragDropEffects.None; HideDrop(); return; }
            // A queue row shows a move cursor and anything else a copy cursor; Queue_Drop decides
            // what actually happens.
            e.Effects = e.Data.GetData(DragFormat) is DjDrag d && d.FromQueue ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.Copy;
            // Highlights the row under the pointer, or the whole list when the pointer is below
            // the last row.
            ShowDrop(ItemsControl.ContainerFromElement(ListBoxFiles, e.OriginalSource as DependencyObject) as System.Windows.UIElement ?? ListBoxFiles);
        }
        private async void Queue_Drop(object sender, System.Windows.DragEventArgs e)
        {
            e.Handled = true;
            HideDrop();
            if (!Accepts(e)) return;
            // -1 means no row was hit, which appends at the end.
            int at = -1;
            // The drop row is looked up before any change, so at is an index into the unchanged
            // queue.
            if (ItemsControl.ContainerFromElement(ListBoxFiles, e.OriginalSource as DependencyObject) is ListBoxItem lbi && lbi.DataContext is PlItem hit)
                at = _list.IndexOf(hit);
            if (e.Data.GetData(DragFormat) is DjDrag d)
            {
                if (d.FromQueue)
                {
                    // Items no longer in the queue are dropped and the rest are ordered by current
                    // position, so a moved block keeps its order even when it was selected out of
                    // order.
                    var moving = d.Items.Where(_list.Contains).OrderBy(_list.IndexOf).ToList();
                    if (moving.Count == 0) return;
                    // The target is the drop row minus the moved items above it, because removing
                    // them shifts that row up. Example: [a,b,c,d,e], moving b onto row 3 (d): one
                    // moved item lies above row 3, so target 2; after removing b the list is
                    // [a,c,d,e] and b goes in at 2, just before d. With no row hit, the block goes
                    // to the end.
                    int target = at < 0 ? _list.Count - moving.Count : at - moving.Count(m => _list.IndexOf(m) < at);
                    foreach (var m in moving) _list.Remove(m);
                    // Clamp keeps the index within the shortened list.
                    target = Math.Clamp(target, 0, _list.Count);
                    // Inserting at a rising index keeps the block together in its original order;
                    // each insert fires CollectionChanged, which still ends in one batched save.
                    foreach (var m in moving) _list.Insert(target++, m);
                    ListBoxFiles.SelectedItem = moving[0];
                    StatusText.Text = "Moved in the queue.";
                }
                else await AddPathsToQueue(d.Paths, at);          // from the browser
            }
            else if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
                await AddPathsToQueue(files, at);                  // from Windows Explorer
        }
        // ---- the decks, drag & drop ----------------------------
        private void Deck_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            e.Handled = true;
            // Any UIElement can be a deck target; only such a sender can be highlighted and
            // accepted.
            if (!Accepts(e) || sender is not System.Windows.UIElement el) { e.Effects = System.Windows.DragDropEffects.None; HideDrop(); return; }
            // Decks always copy: dropping a queue row onto a deck loads it but keeps the song in
            // the queue.
            e.Effects = System.Windows.DragDropEffects.Copy;
            ShowDrop(el);
        }
        private async void Deck_Drop(object sender, System.Windows.DragEventArgs e)
        {
            e.Handled = true;
            HideDrop();
            if (sender is not FrameworkElement fe || !Accepts(e)) return;
            // The deck is picked by the target's Tag: "A" means deck A, any other tag means deck
            // B.
            var deck = (string)fe.Tag == "A" ? _a : _b;
            var name = (string)fe.Tag;
            if (e.Data.GetData(DragFormat) is DjDrag d)
            {
                // A queue row loads its own entry; browser items are expanded first and the first
                // song found is loaded, so a folder loads its first song by sorted path. Only the
                // first of several dragged items is used.
                if (d.Items.Count > 0) LoadItemInto(deck, name, d.Items[0]);
                else { var f = await ExpandAsync(d.Paths); if (f.Count > 0) LoadPathInto(f[0], deck, name); }
            }
            else if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
            {
                var f = await ExpandAsync(files);
                // Shell drops expand the same way; only the first song is loaded and the status
                // tells the DJ the rest were not added.
                if (f.Count > 0) { LoadPathInto(f[0], deck, name); if (f.Count > 1) StatusText.Text = "Loaded the first song into Deck " + name + ". Drop the rest on the queue to add them."; }
            }
        }
        /// <summary>
        /// Leaving a target removes the highlight; the next target's DragOver draws it again.
        /// </summary>
        private void Drop_Leave(object sender, System.Windows.DragEventArgs e) => HideDrop();
        private void ShowDrop(System.Windows.UIElement el)
        {
            // DragOver fires many times a second, so showing the same element again is skipped
            // instead of stacking adorners.
            if (ReferenceEquals(_dropEl, el)) return;
            HideDrop();
            // An element with no adorner layer above it gets no highlight; the drop itself still
            // works.
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(el);
            if (layer is null) return;
            _dropAdorner = new DropAdorner(el); layer.Add(_dropAdorner); _dropEl = el;
        }
        private void HideDrop()
        {
            // GetAdornerLayer returns null for an element with no layer, and the null-conditional
            // then skips the removal; the fields are cleared either way.
            if (_dropAdorner != null && _dropEl != null) System.Windows.Documents.AdornerLayer.GetAdornerLayer(_dropEl)?.Remove(_dropAdorner);
            _dropAdorner = null; _dropEl = null;
        }
        /// <summary>
        /// Carries a drag from either list: FromQueue marks a reorder, Items holds queue entries,
        /// and Paths holds the path of every dragged row.
        /// </summary>
        private sealed class DjDrag { public bool FromQueue; public List<string> Paths = new(); public List<PlItem> Items = new(); }

        // Adds a song to the queue at once; whether the file is there and how long it runs
        // are found out in the background, two files at a time.
        private readonly System.Threading.SemaphoreSlim _probe = new(2);
        /// <summary>
        /// Returns the new entry at once with only its path known; the background probe later fills
        /// Missing and Length. The semaphore lets two probes run together, so adding 500 songs
        /// queues 500 tasks but opens at most two files at a time. Any probe error is swallowed and
        /// the entry keeps its defaults.
        /// </summary>
        private PlItem AddToList(string f, bool enabled = true)
        {
            var item = new PlItem(f) { Enabled = enabled };
            _list.Add(item);
            // The discard marks that nothing awaits this task.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await _probe.WaitAsync();
                try
                {
                    bool there = File.Exists(f);
                    TimeSpan? len = null;
                    if (there)
                    {
                        // A MediaFoundationReader gives the running time; a file it cannot open
                        // leaves Length unknown but does not mark the song missing.
                        try { using var reader = new NAudio.Wave.MediaFoundationReader(f); len = reader.TotalTime; }
                        catch { }
                    }
                    // The entry is shown in the queue rows, so its fields are set on the UI
                    // thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.Missing = !there;
                        if (len.HasValue) item.Length = len;
                        item.RefreshTitle();
                    });
                }
                catch { }
                finally { _probe.Release(); }
            });
            return item;
        }

        /// <summary>
        /// Prefs is set by the owner after construction and may be null, in which case each
        /// Prefs-based setting here falls back to the default written beside it; PrefsSaved asks
        /// the owner to persist it.
        /// </summary>
        public HostSettings? Prefs { get; set; }
        public Action? PrefsSaved { get; set; }
        /// <summary>
        /// Deck A and deck B, each drawing into its own element on the stage.
        /// </summary>
        private readonly VlcDeck _a, _b;
        /// <summary>
        /// The mixer holds the live deck and the crossfade slider, which runs from 0 for deck A to
        /// 1 for deck B, as StopForNext and ApplyTransition use it.
        /// </summary>
        private readonly DjMixer _mixer;
        /// <summary>
        /// The queue; its CollectionChanged drives the auto-save and the edited mark on a named
        /// playlist.
        /// </summary>
        private readonly ObservableCollection<PlItem> _list = new();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };  // ~30 fps fine transport
        /// <summary>
        /// The queue entries currently on each deck, so the rows can show which deck plays them.
        /// </summary>
        private PlItem? _aItem, _bItem;
        /// <summary>
        /// Set while UpdateDisplay writes the mixer's slider into the fader, so Fader_Changed does
        /// not feed that value back into the mixer.
        /// </summary>
        private bool _updating;
        private bool _startRequested;   // the user pressed Play: start as soon as a deck has the file
        private bool _userPaused;       // PAUSE button state
        /// <summary>
        /// Tick compares it with the wanted pause, so PauseHold or ResumeHold is called once per
        /// change rather than every tick.
        /// </summary>
        private bool _appliedPause;     // what the decks are actually doing
        /// <summary>
        /// _lastTick gives Tick its real elapsed time; _lastRows throttles the queue row refresh.
        /// </summary>
        private DateTime _lastTick = DateTime.UtcNow;
        private DateTime _lastRows = DateTime.MinValue;
        /// <summary>
        /// The live deck last traced; a change triggers a trace and a volume kick in Tick.
        /// </summary>
        private DeckSide _tracedLive;
        private SlideshowSurface? _surface;

        public DjWindow()
        {
            InitializeComponent();
            // Never taller or wider than the screen.
            var area = SystemParameters.WorkArea;
            // Example: on a work area 1080 pixels high the window is held to about 1037.
            Width = Math.Min(Width, area.Width * 0.96);
            Height = Math.Min(Height, area.Height * 0.96);
            // The decks must exist before the mixer, the queue binding and RestoreSaved, because
            // restored songs go through AddToList.
            _a = new VlcDeck(ElA); _b = new VlcDeck(ElB);
            _mixer = new DjMixer(_a, _b, new DjSettings());
            ListBoxFiles.ItemsSource = _list;
            // RestoreSaved runs before the CollectionChanged hook is added, so reloading the saved
            // queue does not write it straight back or mark a playlist as edited.
            RestoreSaved();
            WireFiles();
            // Every change to the queue, from any route, is saved at once:
            // double-click, drag and drop, ADD, REMOVE, CLEAR, UP and DOWN.
            // A named playlist that was changed is marked as edited.
            _list.CollectionChanged += (_, _) =>
            {
                SaveCurrent();
                // _plLoading is set around the queue moves the code makes itself and around
                // loading a named playlist, so those do not count as edits.
                if (!_plLoading && !string.IsNullOrEmpty(_lastPlaylist)) { _plEdited = true; UpdatePlName(); }
            };
            // Preset crossfade lengths; SetFade can add others, kept in number order.
            foreach (int v in new[] { 1, 2, 3, 5, 8, 10, 15, 20 }) XfadeBox.Items.Add($"{v} s");
            foreach (var t in Enum.GetValues<VideoTransition>()) TransBox.Items.Add(t.ToString());
            foreach (int v in new[] { 0, 1, 2, 3 }) { FadeInBox.Items.Add($"{v} s"); FadeOutBox.Items.Add($"{v} s"); }
            // These must match the labels just added exactly, because Secs parses the number
            // before the space.
            XfadeBox.SelectedItem = "3 s"; TransBox.SelectedItem = "Random"; FadeInBox.SelectedItem = "2 s"; FadeOutBox.SelectedItem = "2 s";
            // Applies the starting choices to the mixer's settings straight away.
            Settings_Changed(null, new RoutedEventArgs());
            // Minimize and X only hide the window and the timer keeps ticking, so music and
            // crossfades go on while it is hidden.
            _timer.Tick += Tick; _timer.Start();
            _shows = SlideshowStore.Load();
            // The surface sits above ElA and ElB (ZIndex 1 and 2, set by ApplyTransition), so it draws over both deck pictures.
            _surface = new SlideshowSurface(SlideshowEngine.Shared) { Visibility = Visibility.Collapsed };   // hidden until a slideshow should show
            Stage.Children.Add(_surface); Panel.SetZIndex(_surface, 3);
            // The slideshow combo is filled once the window has loaded.
            Loaded += (_, _) => FillSlideCombo();
            // Talk Over, entirely inside the window: KeyDown/KeyUp only ever arrive here while
            // it is open and focused, so there is nothing to register and nothing global.
            PreviewKeyDown += (_, e) =>
            {
                // Autorepeat presses are ignored, and TalkOver also returns early when the state
                // is unchanged.
                if (!e.IsRepeat && Prefs != null && RealKey(e) == TalkKeyOf(Prefs)) TalkOver(true);
            };
            // A key-up of the talk key always ends Talk Over.
            PreviewKeyUp += (_, e) => { if (Prefs != null && RealKey(e) == TalkKeyOf(Prefs)) TalkOver(false); };
            // Alt-Tabbing away never sends a key-up, so without this the flag could stay on.
            if (Application.Current != null)
                Application.Current.Deactivated += AppDeactivated;
            Closed += (_, _) =>
            {
                // A real close stops both decks before shutting them down, detaches the slideshow
                // surface and stops the shared slideshow engine, then unhooks the application
                // event so it no longer refers to the closed window.
                _timer.Stop(); _a.Stop(); _b.Stop(); _a.Shutdown(); _b.Shutdown(); _surface?.Detach(); SlideshowEngine.Shared.Stop();
                if (Application.Current != null)
                    Application.Current.Deactivated -= AppDeactivated;
            };
        }

        /// <summary>
        /// The Talk Over state; ApplyGains eases the music toward DjTalkLevel while it is on.
        /// </summary>
        private bool _talking;
        // Hold while a singer is on the karaoke stage.
        private bool _onStage, _heldNow, _wasPlaying, _pendingResume;
        /// <summary>
        /// null means the time left is unknown, which keeps the hold on for as long as the singer
        /// is on stage.
        /// </summary>
        private double? _remaining;     // seconds of the current song still to play
        /// <summary>
        /// Only stores the values; the next Tick turns them into a hold or a release. The hold
        /// lifts DjStartBeforeMs before the song ends: with the default 5000 ms, a remaining 4.8 s
        /// releases it.
        /// </summary>
        public void SetHold(bool onStage, double? remainingSeconds = null)
        {
            _onStage = onStage;
            _remaining = remainingSeconds;
        }

        /// <summary>The talk-over key chosen in settings; Right Ctrl when none of the listed keys is set.</summary>
        public static System.Windows.Input.Key TalkKeyOf(HostSettings s) => s.DjTalkKey switch
        {
            "F9" => System.Windows.Input.Key.F9, "F10" => System.Windows.Input.Key.F10,
            "F11" => System.Windows.Input.Key.F11, "F12" => System.Windows.Input.Key.F12,
            "Pause" => System.Windows.Input.Key.Pause, "Scroll" => System.Windows.Input.Key.Scroll,
            _ => System.Windows.Input.Key.RightCtrl,
        };

        /// <summary>
        /// The real key behind an event. A key pressed with Alt arrives as Key.System, with the
        /// key itself in SystemKey.
        /// </summary>
        public static System.Windows.Input.Key RealKey(System.Windows.Input.KeyEventArgs e)
            => e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        /// <summary>
        /// Stores the state and updates the button and status; the music level itself is eased in
        /// ApplyGains on each tick. An unchanged state returns early, so keys, mouse and
        /// deactivation can each call it freely.
        /// </summary>
        public void TalkOver(bool on)
        {
            if (_talking == on) return;
            _talking = on;
            TalkBtn.Content = on ? "TALKING..." : "TALK OVER";
            StatusText.Text = on ? "Talk Over: the music is lowered while you hold the key." : "";
        }

        /// <summary>Leaving the app ends Talk Over.</summary>
        private void AppDeactivated(object? sender, EventArgs e) => TalkOver(false);

        private void Talk_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Capturing the mouse means the release reaches the button even if the pointer slid
            // off it; losing the capture, in Talk_Lost, also ends Talk Over.
            TalkBtn.CaptureMouse();
            TalkOver(true);
        }

        private void Talk_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TalkBtn.ReleaseMouseCapture();
            TalkOver(false);
        }

        private void Talk_Lost(object sender, System.Windows.Input.MouseEventArgs e) => TalkOver(false);

        /// <summary>
        /// Re-applies the saved crossfade length to the fade box; SetFade adds it to the list when
        /// it is not a preset.
        /// </summary>
        public void ApplyPrefs()
        {
            if (Prefs != null)
                SetFade(Prefs.DjFadeSeconds);
        }

        private double _holdGain = 1;   // how much music is still on during a hold, 0 to 1
        private double _duck = 1;       // the Talk Over level, 0 to 1

        /// <summary>
        /// Eases two multipliers toward their targets by at most rate times dt per tick, _duck for
        /// Talk Over and _holdGain for a singer's hold, then sets each deck's gain to its level/10
        /// times main/10 times both. Example: levels 10 and main 10 give gain 1; talking at
        /// DjTalkLevel 20 brings _duck to 0.2, so each deck plays at 0.2.
        /// </summary>
        private void ApplyGains(double dt)
        {
            var s = Prefs;
            // Talk Over lowers the music quickly and brings it back more slowly.
            double talkLevel = Math.Clamp((s?.DjTalkLevel ?? 20) / 100.0, 0, 1);
            double duckTarget = _talking ? talkLevel : 1;
            // Down at 6 per second, up at 2: from 1 to 0.2 takes about 0.13 s and back about 0.4
            // s. The Min keeps the step from overshooting the target.
            _duck += Math.Sign(duckTarget - _duck) * Math.Min(Math.Abs(duckTarget - _duck), dt * (duckTarget < _duck ? 6 : 2));
            // A singer on stage fades the music out in half a second; it returns over DjReturnFadeMs.
            double holdTarget = _heldNow ? 0 : 1;
            double returnSecs = Math.Max(0, (s?.DjReturnFadeMs ?? 1000) / 1000.0);
            // Fading out runs at 2 per second, half a second from full; fading back takes
            // returnSecs, so 1000 ms gives rate 1. A zero return time comes back within one tick.
            double rate = holdTarget < _holdGain ? 2 : returnSecs <= 0 ? 1000 : 1 / returnSecs;
            _holdGain += Math.Sign(holdTarget - _holdGain) * Math.Min(Math.Abs(holdTarget - _holdGain), dt * rate);

            // Like the deck levels, the main fader value is divided by 10 to make a factor.
            double main = VolMain.Value / 10.0;
            double gain = _duck * _holdGain;
            // Uses _lvlA, the DJ's own level, rather than VolA.Value, because during a crossfade
            // VolA is moved by MoveMotorFaders.
            _a.Gain = _lvlA / 10.0 * main * gain;
            _b.Gain = _lvlB / 10.0 * main * gain;
        }


        /// <summary>A singer went on stage (held) or came off it.</summary>
        private void HoldChanged(bool held)
        {
            // "Silent" is the default; here only "Next" stops the music for a following song,
            // while "Pause" is handled in Tick and the other modes just fade out through
            // _holdGain.
            string mode = Prefs?.DjDuringKaraoke ?? "Silent";
            if (held)
            {
                // Remembers whether anything was playing when the singer went on, so Next mode
                // only stops and resumes music that was actually on.
                _wasPlaying = _a.IsPlaying || _b.IsPlaying;
                Splash.Trace($"DJ hold ON (singer on stage): mode {mode}, music playing={_wasPlaying}");
                // In Next mode Tick stops both decks once the hold fade is nearly silent, and the
                // next song starts when the hold ends.
                if (mode == "Next" && _wasPlaying) { _stopWhenSilent = true; _pendingResume = true; }
            }
            else
            {
                Splash.Trace($"DJ hold OFF (music returns): mode {mode}, pending next song={_pendingResume}");
                // If the hold ends before the fade reached silence, the decks are stopped now so
                // the next song starts fresh.
                if (_stopWhenSilent) StopForNext();
                if (_pendingResume)
                {
                    _pendingResume = false;
                    // Start the next song now that the singer is done.
                    if (!LiveDeck.HasMedia && !LiveDeck.Loading && TryLoadNext(LiveDeck))
                        _startRequested = true;
                }
            }
        }

        /// <summary>
        /// Stops both decks and snaps the slider fully to the live deck, so no half-finished
        /// crossfade is left; the flag is cleared so Tick does not call it again.
        /// </summary>
        private void StopForNext()
        {
            _stopWhenSilent = false;
            _a.Stop(); _b.Stop();
            _mixer.SetSlider(_mixer.Live == DeckSide.A ? 0 : 1);
        }

        /// <summary>
        /// Slideshow definitions, loaded from SlideshowStore in the constructor; the combo lists
        /// them after its first entry.
        /// </summary>
        private List<SlideshowDef> _shows = new();

        /// <summary>
        /// Also restores the remembered playlist name, since it needs Prefs, which is only read
        /// once the window has loaded. Entry 0 is the create-new entry, so show i sits at combo
        /// index i + 1; the saved show is reselected, else the first show, else the create-new
        /// entry.
        /// </summary>
        private void FillSlideCombo()
        {
            // The playlist name remembered from last time.
            if ((_lastPlaylist == null) && Prefs != null && !string.IsNullOrEmpty(Prefs.DjPlaylistName))
            { _lastPlaylist = Prefs.DjPlaylistName; _plEdited = false; }
            UpdatePlName();
            string keep = Prefs?.DjSlideshow ?? "";
            SlideCombo.Items.Clear();
            SlideCombo.Items.Add("+ Create New Slideshow...");
            foreach (var d in _shows) SlideCombo.Items.Add(d.Name);
            var i = _shows.FindIndex(d => d.Name == keep);
            // Example: shows [Party, Calm] with Calm saved: FindIndex gives 1, so index 2 is
            // selected.
            SlideCombo.SelectedIndex = i >= 0 ? i + 1 : _shows.Count > 0 ? 1 : 0;
        }
        /// <summary>
        /// Maps the combo back to a show; null for the create-new entry or an index past the list.
        /// </summary>
        private SlideshowDef? SelectedShow => SlideCombo.SelectedIndex > 0 && SlideCombo.SelectedIndex - 1 < _shows.Count ? _shows[SlideCombo.SelectedIndex - 1] : null;
        private void SlideCombo_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // Picking the create-new entry leaves the remembered slideshow unchanged.
            if (Prefs is not null && SelectedShow is { } show) { Prefs.DjSlideshow = show.Name; PrefsSaved?.Invoke(); }
        }
        /// <summary>
        /// Opens the settings dialog on the selected show, or null to create one, with the other
        /// names, then applies a delete or a save, writes all shows, and rebuilds the combo. A
        /// running show under the edited or deleted name is stopped, and the button is reset to
        /// START.
        /// </summary>
        private void ConfigSlide_Click(object? sender, RoutedEventArgs e)
        {
            var cur = SelectedShow;
            var dlg = new SlideshowSettingsWindow(cur, _shows.Where(s => s != cur).Select(s => s.Name)) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The running show is matched by name, not by object.
            bool wasRunning = SlideshowEngine.Shared.Running && SlideshowEngine.Shared.Def?.Name == cur?.Name;
            if (dlg.Deleted && cur != null)
            {
                if (wasRunning) SlideshowEngine.Shared.Stop();
                _shows.Remove(cur);
                if (Prefs != null && Prefs.DjSlideshow == cur.Name) Prefs.DjSlideshow = "";
            }
            else if (dlg.Saved)
            {
                // A save replaces the edited show in place, keeping its position, or appends a new
                // one.
                if (cur != null) _shows[_shows.IndexOf(cur)] = dlg.Result; else _shows.Add(dlg.Result);
                if (Prefs != null) Prefs.DjSlideshow = dlg.Result.Name;
                if (wasRunning) SlideshowEngine.Shared.Stop();   // picks up the new settings next press
            }
            SlideshowStore.Save(_shows);
            PrefsSaved?.Invoke();
            FillSlideCombo();
            SlideBtn.Content = "START SLIDESHOW";
            if (dlg.Saved) StatusText.Text = "Saved the slideshow \"" + dlg.Result.Name + "\". Press START SLIDESHOW.";
        }
        /// <summary>
        /// One button toggles: a running engine is stopped, otherwise the selected show is started;
        /// Start returns an error message, or null on success.
        /// </summary>
        private async void StartSlide_Click(object? sender, RoutedEventArgs e)
        {
            var eng = SlideshowEngine.Shared;
            if (eng.Running)
            {
                eng.Stop(); SlideBtn.Content = "START SLIDESHOW";
                StatusText.Text = "Slideshow stopped."; return;
            }
            var def = SelectedShow;
            if (def == null) { StatusText.Text = "Pick a slideshow, or choose CONFIGURE SLIDESHOW to create one."; return; }
            StatusText.Text = "Starting the slideshow...";
            var err = await eng.Start(def);
            if (err != null) { StatusText.Text = err; return; }
            SlideBtn.Content = "STOP SLIDESHOW";
            StatusText.Text = "Slideshow running. Pictures show while audio-only music plays" + (def.OverVideo ? " (and over video)." : ".");
        }

        /// <summary>Whether the slideshow should currently be showing pictures: it is running, no singer is on stage and music is playing.</summary>
        public bool SlideshowWanted
        {
            // Unlike the picture surface in UpdateDisplay, this also needs music playing and no
            // singer on stage.
            get { return SlideshowEngine.Shared.Running && !_onStage && (_a.IsPlaying || _b.IsPlaying) && SlideshowRule(); }
        }

        /// <summary>
        /// The slideshow shows while no video is playing, or over video too when the slideshow is set to.
        /// </summary>
        private bool SlideshowRule()
        {
            var def = SlideshowEngine.Shared.Def;
            // A deck counts as playing video only when it has media, is a video and is playing, so
            // a paused video lets the slideshow back.
            bool playingVideo = (_a.HasMedia && _a.IsVideo && _a.IsPlaying) || (_b.HasMedia && _b.IsVideo && _b.IsPlaying);
            return def != null && (def.OverVideo || !playingVideo);
        }

        /// <summary>
        /// FadeChanged fires only when the crossfade length actually changes; VolumesChanged
        /// reports deck A, main and deck B after a change the DJ made.
        /// </summary>
        public event Action<double>? FadeChanged;
        public event Action<double, double, double>? VolumesChanged;   // deck A, main, deck B
        private double _lvlA = 10, _lvlB = 10;   // the deck levels the DJ set, 0 to 10
        private bool _motorSet;                  // the faders are being moved by the crossfade, not the DJ
        /// <summary>Sets the faders and the deck levels from outside.</summary>
        public void SetVolumes(double a, double main, double b)
        { VolA.Value = a; VolMain.Value = main; VolB.Value = b; _lvlA = a; _lvlB = b; }
        /// <summary>
        /// The null checks return while InitializeComponent is still building the sliders and the
        /// decks do not exist yet.
        /// </summary>
        private void Vol_Changed(object? sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Only a move by the DJ outside a crossfade sets a deck's level; during a crossfade
            // the deck faders follow the fade.
            if (_a == null || _b == null || VolB == null) return;
            // A move made by SetMotor is not the DJ's.
            if (_motorSet) return;
            // A slider strictly between the ends, e.g. 0.5, means a crossfade is running; only at
            // 0 or 1 does the DJ's move set a level.
            if (_mixer.Slider > 0.001 && _mixer.Slider < 0.999) return;
            // The main fader changes no deck level but still reports all three values.
            if (sender == VolA) _lvlA = VolA.Value; else if (sender == VolB) _lvlB = VolB.Value;
            VolumesChanged?.Invoke(_lvlA, VolMain.Value, _lvlB);
        }
        /// <summary>Moves a fader to follow the crossfade, unless the DJ is holding it.</summary>
        private void SetMotor(System.Windows.Controls.Slider f, double v)
        {
            if (f.IsMouseCaptureWithin) return;     // the DJ's hand is on this fader
            // The flag lets Vol_Changed tell this move apart; the finally clears it even if
            // setting the value throws.
            _motorSet = true;
            try { f.Value = v; }
            finally { _motorSet = false; }
        }
        /// <summary>
        /// Each deck fader shows the DJ's level times that deck's crossfade gain. Example: level 8
        /// and gains (0.25, 0.75) put VolA at 2 and VolB at 6.
        /// </summary>
        private void MoveMotorFaders()
        {
            var (a, b) = _mixer.AudioGains();
            SetMotor(VolA, _lvlA * a);
            SetMotor(VolB, _lvlB * b);
        }
        /// <summary>
        /// Rounds to two decimals and formats like the presets, so 3 becomes "3 s" and matches the
        /// existing entry while 2.5 becomes "2.5 s". A new value is inserted after every entry
        /// smaller than it, keeping the list sorted: 4 goes after 1, 2 and 3, before 5.
        /// </summary>
        public void SetFade(double seconds)
        {
            var label = $"{Math.Round(seconds, 2):0.##} s";
            if (!XfadeBox.Items.Contains(label))
            {
                int i = 0;
                foreach (string item in XfadeBox.Items)
                    if (double.Parse(item.Split(' ')[0]) < seconds) i++;
                XfadeBox.Items.Insert(i, label);
            }
            XfadeBox.SelectedItem = label;
        }
        /// <summary>
        /// Copies the four boxes and the Auto checkbox into the mixer's settings object on any
        /// change; it returns early while the mixer or the box selections do not exist yet.
        /// </summary>
        private void Settings_Changed(object? sender, RoutedEventArgs e)
        {
            if (_mixer == null || XfadeBox.SelectedItem == null || TransBox.SelectedItem == null
                || FadeInBox.SelectedItem == null || FadeOutBox.SelectedItem == null) return;
            var s = _mixer.Settings;
            s.AutoCrossfade = AutoCheck.IsChecked == true;
            // Compared before assigning, so FadeChanged fires only for a real change in crossfade
            // seconds, not for a transition or fade-in change.
            bool changedFade = s.CrossfadeSeconds != Secs(XfadeBox);
            s.CrossfadeSeconds = Secs(XfadeBox);
            s.VideoFadeInSeconds = Secs(FadeInBox);
            s.VideoFadeOutSeconds = Secs(FadeOutBox);
            // TransBox entries are the enum names themselves, so this parse maps them straight
            // back.
            s.Transition = Enum.Parse<VideoTransition>((string)TransBox.SelectedItem);
            if (changedFade) FadeChanged?.Invoke(s.CrossfadeSeconds);
        }
        private void Selection_Changed(object? sender, SelectionChangedEventArgs e) => Settings_Changed(sender, e);
        /// <summary>
        /// Reads the number before the space, so "8 s" gives 8.
        /// </summary>
        private static double Secs(ComboBox b) => double.Parse(((string)b.SelectedItem).Split(' ')[0]);
        private void Soon_Click(object? sender, RoutedEventArgs e) => StatusText.Text = "That control is coming in a future update.";
        /// <summary>The DJ Settings window.</summary>
        private void Settings_Click(object? sender, RoutedEventArgs e)
        {
            if (Prefs is null) return;
            // On OK the fade box picks up Prefs.DjFadeSeconds and the owner is asked to persist
            // the settings.
            if (new DjSettingsWindow(Prefs) { Owner = this }.ShowDialog() == true)
            {
                SetFade(Prefs.DjFadeSeconds);
                PrefsSaved?.Invoke();
                StatusText.Text = "DJ settings saved.";
            }
        }
        /// <summary>
        /// Minimize hides the window outright; the timer keeps the music and mixing running.
        /// </summary>
        private void Minimize_Click(object? sender, RoutedEventArgs e) => Hide();
        public bool IsPlayingAnything => _a.IsPlaying || _b.IsPlaying;
        private bool _reallyClose;
        /// <summary>
        /// The only route past the hide in OnClosing: the flag lets the next Close go through.
        /// </summary>
        public void ForceClose() { _reallyClose = true; Close(); }
        // X only hides the window and brings the main window forward; ForceClose really closes it.
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_reallyClose)
            {
                // Cancelling the close keeps the decks, queue and timer alive.
                e.Cancel = true; Owner?.Activate(); Hide();
                var main = Owner;
                if (main != null)
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Run at idle priority, after the hide has settled; switching Topmost on
                        // and off brings the main window in front without leaving it pinned on
                        // top.
                        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                        main.Activate();
                        main.Topmost = true; main.Topmost = false;
                        main.Focus();
                    }), DispatcherPriority.ApplicationIdle);
            }
            else base.OnClosing(e);
        }

        // The live DJ video frame, or the other deck's when the live deck has no video.
        public System.Windows.Media.ImageSource? PreviewFrame
        {
            get
            {
                var live = _mixer.Live == DeckSide.A ? _a : _b;
                if (live is not { IsVideo: true })
                {
                    var next = _mixer.Live == DeckSide.A ? _b : _a;
                    if (next is not { IsVideo: true }) return null;
                    return next.Frame;
                }
                return live.Frame;
            }
        }

        // ---- the music box ---------------------------------------------------------
        private void Add_Click(object? sender, RoutedEventArgs e)
        {
            // The filter lists every extension in Exts plus the two playlist types, e.g.
            // *.mp3;*.wav;...;*.m3u;*.m3u8.
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Add songs or videos",
                Filter = "Audio, video and playlists|" + string.Join(";", Exts.Select(x => "*" + x)) + ";*.m3u;*.m3u8|All files|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            foreach (var f in dlg.FileNames)
            {
                // Playlist lines are added without an extension check or a file test; the
                // background probe marks missing ones.
                if (Path.GetExtension(f).ToLowerInvariant() is ".m3u" or ".m3u8")
                {
                    // A playlist file: its lines are the songs, in order; relative ones from its folder.
                    try { foreach (var l in File.ReadAllLines(f)) if (l.Length > 0 && !l.StartsWith('#')) AddToList(Path.GetFullPath(l, Path.GetDirectoryName(f)!)); }
                    catch (Exception ex) { StatusText.Text = "Could not read the playlist: " + ex.Message; }
                    // A playlist that fails part-way keeps the songs already added from it.
                    continue;
                }
                // Any other picked file is added as is, including one let through by the All files
                // filter.
                AddToList(f);
            }
        }
        // A folder of songs, with its subfolders, sorted by path.
        private void AddFolder_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Add a folder of songs or videos" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The sort reads the whole folder tree before the first song is added, so an error
                // anywhere in the scan adds nothing and shows the message. This scan has no 5000
                // limit, unlike a dropped folder.
                foreach (var f in Directory.EnumerateFiles(dlg.FolderName, "*", SearchOption.AllDirectories)
                    .Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    AddToList(f);
            }
            catch (Exception ex) { StatusText.Text = "Could not read that folder: " + ex.Message; }
        }
        /// <summary>
        /// A snapshot list, so callers can move items in the queue while walking the selection.
        /// </summary>
        private IEnumerable<PlItem> Picked => ListBoxFiles.SelectedItems.Cast<PlItem>().ToList();
        // Move the selected song(s) TO THE TOP (plays next).
        private void Top_Click(object? sender, RoutedEventArgs e)
        {
            var sel = Picked.ToList();
            if (sel.Count == 0) { StatusText.Text = "Select a song first."; return; }
            // Walking the selection backwards and moving each song to row 0 leaves them on top in
            // selection order. Example: selecting c then e in [a,b,c,d,e] moves e first, then c,
            // giving [c,e,a,b,d]. Clearing Played lets TryLoadNext pick the first of them next.
            foreach (var f in sel.AsEnumerable().Reverse()) { int i = _list.IndexOf(f); if (i > 0) _list.Move(i, 0); f.Played = false; }
            ListBoxFiles.SelectedItem = sel[0]; ListBoxFiles.ScrollIntoView(sel[0]);
            StatusText.Text = "Moved to the top. It plays next.";
        }
        // Move the selected song(s) TO THE BOTTOM.
        private void Bottom_Click(object? sender, RoutedEventArgs e)
        {
            var sel = Picked.ToList();
            if (sel.Count == 0) { StatusText.Text = "Select a song first."; return; }
            // Each selected song in turn goes to the end, so they finish last in selection order;
            // Played is left as it was.
            foreach (var f in sel) { int i = _list.IndexOf(f); if (i >= 0 && i < _list.Count - 1) _list.Move(i, _list.Count - 1); }
            ListBoxFiles.SelectedItem = sel[^1]; ListBoxFiles.ScrollIntoView(sel[^1]);
        }
        private void LoadA_Click(object? sender, RoutedEventArgs e) => LoadFromSelection(_a, "A");
        private void LoadB_Click(object? sender, RoutedEventArgs e) => LoadFromSelection(_b, "B");
        private void LoadSelectedInto(VlcDeck deck, string name)
        {
            // Only the queue's own selection counts here; LoadFromSelection handles the browser.
            if (ListBoxFiles.SelectedItem is not PlItem f) { StatusText.Text = "Select a song first (in All Files or the queue)."; return; }
            LoadItemInto(deck, name, f);
        }
        /// <summary>
        /// Checks the file with a 3-second limit so a dead network path cannot hang the window,
        /// then moves the entry to the bottom, marks it played and records it as that deck's item
        /// before loading. The move runs under _plLoading so it does not mark a named playlist as
        /// edited; the new order is still saved.
        /// </summary>
        private void LoadItemInto(VlcDeck deck, string name, PlItem f)
        {
            if (!QuickIO.FileExists(f.Path, 3000))
            { f.Missing = true; f.RefreshTitle(); StatusText.Text = "That file is not available: " + Path.GetFileName(f.Path); return; }
            // A loaded song moves to the bottom of the list and counts as played.
            int here = _list.IndexOf(f);
            if (here >= 0 && here < _list.Count - 1) { _plLoading = true; _list.Move(here, _list.Count - 1); _plLoading = false; }
            f.Played = true; if (deck == _a) _aItem = f; else _bItem = f;
            deck.Load(f.Path);
            StatusText.Text = "Loaded into Deck " + name + ". Press PLAY, or FADE NOW if it is the other deck.";
        }
        /// <summary>
        /// A Fisher-Yates shuffle on a copy: each position from the end swaps with a random
        /// position at or before it. Refilling the queue fires one change per item but ends in one
        /// batched save.
        /// </summary>
        private void Shuffle_Click(object? sender, RoutedEventArgs e)
        {
            var items = _list.ToList();
            var rnd = new Random();
            for (int i = items.Count - 1; i > 0; i--)
            { int j = rnd.Next(i + 1); (items[i], items[j]) = (items[j], items[i]); }
            _list.Clear();
            foreach (var it in items) _list.Add(it);
            StatusText.Text = "Playlist shuffled.";
        }
        /// <summary>
        /// A song is often named "“Title” with artist…", so a plain sort puts it under the quote mark.
        /// Sort on the title with the quotes and surrounding spaces set aside, so it lands where you would look for it.
        /// </summary>
        private static string TitleKey(PlItem f) => f.Title.Trim('“', '”', '"', ' ');
        /// <summary>
        /// The button's Tag picks the sort as key|direction: "Title|A" sorts titles A to Z; any
        /// other key means file name and any other direction means Z to A. A Tag without exactly
        /// one bar does nothing.
        /// </summary>
        private void Sort_Click(object? sender, RoutedEventArgs e)
        {
            var tag = (sender as FrameworkElement)?.Tag as string ?? "";
            var parts = tag.Split('|');
            if (parts.Length != 2) return;
            Func<PlItem, string> key = parts[0] == "Title" ? TitleKey : (f => Path.GetFileName(f.Path));
            // OrderBy is stable, so songs with equal keys keep their current order.
            var sorted = (parts[1] == "A" ? _list.OrderBy(key, StringComparer.OrdinalIgnoreCase) : _list.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)).ToList();
            _list.Clear(); foreach (var f in sorted) _list.Add(f);
            StatusText.Text = "Sorted by " + (parts[0] == "Title" ? "title" : "file name") + (parts[1] == "A" ? " (A to Z)." : " (Z to A).");
        }
        /// <summary>
        /// Keeps the first entry of each path, compared case-insensitively, and removes the later
        /// ones; it walks a copy so removing does not disturb the loop.
        /// </summary>
        private void RemoveDupes_Click(object? sender, RoutedEventArgs e)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int removed = 0;
            foreach (var f in _list.ToList())
            { if (!seen.Add(f.Path)) { _list.Remove(f); removed++; } }
            StatusText.Text = removed > 0 ? $"Removed {removed} duplicate{(removed == 1 ? "" : "s")}." : "No duplicates found.";
        }
        private async void RemoveMissing_Click(object? sender, RoutedEventArgs e)
        {
            StatusText.Text = "Checking the files...";
            var all = _list.ToList();
            // The existence checks run on the thread pool over a snapshot, so a slow share does
            // not freeze the window; songs added meanwhile are not checked.
            var missing = await System.Threading.Tasks.Task.Run(() => all.Where(f => !File.Exists(f.Path)).ToList());
            foreach (var f in missing) _list.Remove(f);
            StatusText.Text = missing.Count > 0 ? $"Removed {missing.Count} unavailable file{(missing.Count == 1 ? "" : "s")}." : "Every file is available.";
        }
        // Clicking the box empties the grey hint and lets you type.
        private const string SearchHint = "Search playlist...";
        /// <summary>
        /// Focus clears the hint text; real text is selected so typing replaces it.
        /// </summary>
        private void PlSearch_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        { if (PlSearch.Text == SearchHint) PlSearch.Clear(); else PlSearch.SelectAll(); }
        private void PlSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        { if (e.Key == System.Windows.Input.Key.Enter) PlSearch_Click(sender, e); }
        // Select the next matching song in the QUEUE (it does not add, reorder or load).
        // Pressing SEARCH again moves to the next match.
        private void PlSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var q = PlSearch.Text.Trim();
            if (q.Length == 0 || q == SearchHint) { StatusText.Text = "Type part of a song name first."; return; }
            // Matches the file name, not the displayed title, case-insensitively, and keeps the
            // row numbers of the matches.
            var matches = _list.Select((f, i) => (f, i)).Where(t => Path.GetFileName(t.f.Path).Contains(q, StringComparison.OrdinalIgnoreCase)).Select(t => t.i).ToList();
            if (matches.Count == 0) { StatusText.Text = "No song matches \"" + q + "\"."; return; }
            int cur = ListBoxFiles.SelectedIndex;
            // Picks the first match after the selected row, wrapping to the first match. Example:
            // matches at rows 2, 5 and 9 with row 5 selected select row 9; with row 9 selected,
            // row 2. With nothing selected SelectedIndex is -1, so the first match wins.
            int next = matches.FirstOrDefault(i => i > cur, matches[0]);
            ListBoxFiles.SelectedIndex = next;
            ListBoxFiles.ScrollIntoView(_list[next]);
            StatusText.Text = $"{matches.Count} match{(matches.Count == 1 ? "" : "es")}. Press Enter or SEARCH for the next one."; }
        // The list is remembered between launches so it need not be rebuilt every time.
        private static string PlaylistFile => System.IO.Path.Combine(HostSettings.DataFolder, "dj-playlist.m3u8");
        // Save the playlist we're using and restore the last one, so you don't rebuild it.
        private void SaveCurrent()
        {
            if (_noSave || _saveQueued) return;  // one write per UI pass at most (a big OPEN fired hundreds)
            // Background priority runs SaveNow after the pending UI work, so a burst of changes in
            // one pass ends in one write; _saveQueued blocks further queueing until it runs.
            _saveQueued = true; Dispatcher.InvokeAsync(SaveNow, System.Windows.Threading.DispatcherPriority.Background);  // batches a whole OPEN into ONE write
        }
        // Writes the remembered queue.
        private void SaveNow()
        {
            // Cleared first, so a change made after this point queues a new write.
            _saveQueued = false;
            if (_noSave) return;
            // Write errors are ignored; the next queue change tries again.
            try { Directory.CreateDirectory(HostSettings.DataFolder); File.WriteAllLines(PlaylistFile, Lines()); } catch { }
        }
        private bool _noSave, _saveQueued;
        /// <summary>
        /// An off song is written as two lines, the marker "#HK-OFF" and then its path; M3U readers
        /// take lines starting with # as comments, so the file still lists every song. Example: [a
        /// on, b off] gives a, #HK-OFF, b.
        /// </summary>
        private IEnumerable<string> Lines() => _list.SelectMany(i => i.Enabled ? new[] { i.Path } : new[] { "#HK-OFF", i.Path });
        /// <summary>
        /// Reads the marker back: it switches off only the next path line, while blank lines and
        /// other # lines such as #EXTM3U are skipped. A read error leaves the queue as far as it
        /// got.
        /// </summary>
        private void RestoreSaved()
        {
            try
            {
                if (!File.Exists(PlaylistFile)) return;
                bool off = false;
                foreach (var l in File.ReadAllLines(PlaylistFile))
                {
                    if (l == "#HK-OFF") { off = true; continue; }
                    if (l.Length == 0 || l.StartsWith('#')) continue;
                    AddToList(l, !off); off = false;
                }
            }
            catch { }
        }
        private void Save_Click(object? sender, RoutedEventArgs e)
        {
            // Exports the queue, headed by #EXTM3U and with the off markers, to a file the DJ
            // picks; it does not change the playlist name shown.
            if (_list.Count == 0) { StatusText.Text = "The playlist is empty."; return; }
            // Save into My Documents > Headliner Playlists, where reopening always looks first.
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Headliner Playlists");
            // If the folder cannot be made, the error is ignored and the dialog still opens.
            try { Directory.CreateDirectory(folder); } catch { }
            // Use Windows' own save dialog with the standard title bar and FOLDER
            // NAVIGATION, not a plain box: you can still see and change where it goes.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save playlist",
                InitialDirectory = folder,
                FileName = "DJ playlist",
                DefaultExt = ".m3u8",
                Filter = "Playlist (*.m3u8)|*.m3u8",
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllLines(dlg.FileName, new[] { "#EXTM3U" }.Concat(Lines()));
                StatusText.Text = $"Saved {_list.Count} songs. (Use ADD to load a saved playlist.) The current list is also remembered automatically.";
            }
            catch (Exception ex) { StatusText.Text = "Could not save: " + ex.Message; }
        }

        // Named playlists: the ones the DJ keeps, in a folder of their own.
        private static string PlaylistDir => System.IO.Path.Combine(HostSettings.DataFolder, "DjPlaylists");
        /// <summary>
        /// The named playlist the queue came from or was saved as; _plEdited marks changes since
        /// then, and _plLoading suppresses that mark during the code's own changes.
        /// </summary>
        private string? _lastPlaylist;
        private bool _plLoading, _plEdited;
        /// <summary>
        /// Replaces each character Windows forbids in a file name with a dash, then trims spaces
        /// and trailing dots, which Windows drops. Example: "Party: 90s?" becomes "Party- 90s-".
        /// </summary>
        private static string SafeName(string n) { foreach (var c in System.IO.Path.GetInvalidFileNameChars()) n = n.Replace(c, '-'); return n.Trim().TrimEnd('.'); }
        private List<string> SavedNames()
        {
            // Names only, sorted case-insensitively; a missing or unreadable folder gives an empty
            // list.
            try { return Directory.Exists(PlaylistDir) ? Directory.EnumerateFiles(PlaylistDir, "*.m3u8").Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }
        /// <summary>
        /// Shows the playlist name with an edited mark, or a dimmed placeholder when there is none.
        /// </summary>
        private void UpdatePlName() { var on = !string.IsNullOrEmpty(_lastPlaylist); PlName.Text = on ? _lastPlaylist + (_plEdited ? "  (edited)" : "") : "Not saved yet"; PlName.Opacity = on ? 1 : 0.6; }
        /// <summary>
        /// Resets the edited mark; with remember on, the name goes into Prefs so FillSlideCombo can
        /// show it after a restart.
        /// </summary>
        private void SetPlaylistName(string name, bool remember = true) { _lastPlaylist = name; _plEdited = false; UpdatePlName(); if (remember && Prefs != null) { Prefs.DjPlaylistName = name ?? ""; PrefsSaved?.Invoke(); } }

        /// <summary>
        /// Saves into the app's playlist folder under the cleaned name, replacing a file of that
        /// name, and makes it the current playlist name. A name empty after cleaning is dropped
        /// without a message.
        /// </summary>
        private void SavePlaylistAs_Click(object? sender, RoutedEventArgs e)
        {
            if (_list.Count == 0) { StatusText.Text = "The playlist is empty: add some songs first."; return; }
            var dlg = new PlaylistNameDialog(_lastPlaylist ?? "", SavedNames()) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result is null) return;
            var name = SafeName(dlg.Result);
            if (name.Length == 0) return;
            try
            {
                Directory.CreateDirectory(PlaylistDir);
                File.WriteAllLines(System.IO.Path.Combine(PlaylistDir, name + ".m3u8"), new[] { "#EXTM3U" }.Concat(Lines()));
                SetPlaylistName(name); StatusText.Text = $"Saved \"{name}\" ({_list.Count} songs). Use OPEN to bring it back any time.";
            }
            catch (Exception ex) { StatusText.Text = "Could not save the playlist: " + ex.Message; }
        }
        private void OpenPlaylist_Click(object? sender, RoutedEventArgs e)
        {
            var names = SavedNames();
            if (names.Count == 0) { StatusText.Text = "No saved playlists yet. Build a list, then press SAVE and give it a name."; return; }
            // The picker is handed DeleteNamedPlaylist; its bool result reports whether the file
            // was actually deleted.
            var dlg = new PlaylistPickerWindow(names, DeleteNamedPlaylist) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null) LoadNamedPlaylist(dlg.Result);
        }
        /// <summary>Delete a saved playlist, after asking.</summary>
        private bool DeleteNamedPlaylist(string name)
        {
            if (BrandBox.Show(this, "Delete the saved playlist \"" + name + "\"?\n\nThe songs themselves are not touched.", "Delete playlist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            try { File.Delete(System.IO.Path.Combine(PlaylistDir, name + ".m3u8")); StatusText.Text = "Deleted \"" + name + "\"."; return true; }
            catch (Exception ex) { StatusText.Text = "Could not delete: " + ex.Message; return false; }
        }
        /// <summary>
        /// Replaces the queue with the file's songs, honouring off markers like RestoreSaved. The
        /// deck items are forgotten so no row shows as playing, though the decks keep playing.
        /// _plLoading stays set for the whole refill so it is not an edit; the remembered list is
        /// still saved.
        /// </summary>
        private void LoadNamedPlaylist(string name)
        {
            var file = System.IO.Path.Combine(PlaylistDir, name + ".m3u8");
            if (!File.Exists(file)) { StatusText.Text = "That playlist is no longer there."; return; }
            try
            {
                var lines = File.ReadAllLines(file);
                bool off = false; int n = 0;
                _plLoading = true; _list.Clear(); _aItem = _bItem = null;
                foreach (var l in lines)
                {
                    if (l == "#HK-OFF") { off = true; continue; }
                    if (l.Length == 0 || l.StartsWith('#')) continue;
                    AddToList(l, !off); off = false; n++;
                }
                _plLoading = false;
                SetPlaylistName(name);
                StatusText.Text = $"Loaded \"{name}\": {n} songs. Songs now playing on a deck keep playing.";
            }
            catch (Exception ex) { _plLoading = false; StatusText.Text = "Could not load the playlist: " + ex.Message; }
        }
        /// <summary>
        /// Removing or clearing never touches the decks, so a loaded song keeps playing.
        /// </summary>
        private void Remove_Click(object? sender, RoutedEventArgs e)
        { foreach (var f in ListBoxFiles.SelectedItems.Cast<PlItem>().ToList()) _list.Remove(f); }
        private void Clear_Click(object? sender, RoutedEventArgs e) => _list.Clear();
        // ON/OFF applies to everything selected, or switches back ON if any of them are off:
        // a song switched off stays in the list but autoplay skips it.
        private void Enable_Click(object? sender, RoutedEventArgs e)
        {
            var sel = Picked.ToList();
            if (sel.Count == 0) { StatusText.Text = "Select a song first."; return; }
            // If every selected song is on, they all go off; if any is off, they all go on.
            // Example: one on and one off selected both end on.
            bool on = !sel.All(i => i.Enabled);
            foreach (var i in sel) { i.Enabled = on; i.RefreshTitle(); }
            // Enabled is not a change to the collection, so CollectionChanged does not fire and
            // the save is requested here.
            SaveCurrent();
            StatusText.Text = on ? "Switched on: autoplay will play it." : "Switched off: it stays in the list but autoplay skips it.";
        }
        /// <summary>
        /// Moves the row at SelectedIndex and keeps it selected; with several selected, only that
        /// row moves.
        /// </summary>
        private void Up_Click(object? sender, RoutedEventArgs e)
        { int i = ListBoxFiles.SelectedIndex; if (i > 0) { _list.Move(i, i - 1); ListBoxFiles.SelectedIndex = i - 1; } }
        private void Down_Click(object? sender, RoutedEventArgs e)
        { int i = ListBoxFiles.SelectedIndex; if (i >= 0 && i < _list.Count - 1) { _list.Move(i, i + 1); ListBoxFiles.SelectedIndex = i + 1; } }

        /// <summary>
        /// LiveDeck is the deck the mixer treats as live; NextDeck is the other one, which Tick
        /// fills with the next queue song.
        /// </summary>
        private VlcDeck LiveDeck => _mixer.Live == DeckSide.A ? _a : _b;
        private VlcDeck NextDeck => _mixer.Live == DeckSide.A ? _b : _a;

        /// <summary>
        /// Clears a user pause, then: an empty live deck gets the next queue song and is started by
        /// Tick; a loaded but stopped live deck plays at once; with nothing to load the DJ is told
        /// to add songs. A live deck already playing or still loading is left alone.
        /// </summary>
        private void Play_Click(object? sender, RoutedEventArgs e)
        {
            _userPaused = false; PauseBtn.Content = "Pause all";
            Splash.Trace($"DJ start autoplay: live={_mixer.Live}, A has media={_a.HasMedia}, B has media={_b.HasMedia}");
            // _startRequested hands the start to Tick, which calls Play once the live deck reports
            // media or loading and then clears it.
            if (!LiveDeck.HasMedia && !LiveDeck.Loading && TryLoadNext(LiveDeck)) { _startRequested = true; return; }   // starts when VLC has it
            if (LiveDeck.HasMedia && !LiveDeck.IsPlaying) { LiveDeck.Play(); return; }
            if (!LiveDeck.HasMedia && !LiveDeck.Loading)
                StatusText.Text = "Add songs or videos to the playlist first.";
        }
        /// <summary>Set while a singer's hold is fading the music out, to stop both decks once it is silent.</summary>
        private bool _stopWhenSilent;
        /// <summary>
        /// CPU time and the slowest tick are sampled during crossfades only, for the trace.
        /// </summary>
        private DateTime _cpuAt; private TimeSpan _cpuLast;
        private double _gapMax;

        /// <summary>
        /// Only flips the wanted state; Tick combines it with a Pause-mode hold and applies
        /// PauseHold or ResumeHold to both decks.
        /// </summary>
        private void Pause_Click(object? sender, RoutedEventArgs e)
        {
            _userPaused = !_userPaused;
            PauseBtn.Content = _userPaused ? "Resume all" : "Pause all";
        }
        private void FadeNow_Click(object? sender, RoutedEventArgs e)
        {
            if (!_mixer.FadeNow()) StatusText.Text = "Nothing is loaded on the other deck yet.";
        }
        private void Stop_Click(object? sender, RoutedEventArgs e)
        {
            _startRequested = false;
            // Cancels a pending start, stops both decks and snaps the slider fully to the live
            // deck; played marks in the queue stay as they are.
            _a.Stop(); _b.Stop(); _mixer.SetSlider(_mixer.Live == DeckSide.A ? 0 : 1);
        }
        private void Fader_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores the value UpdateDisplay writes each tick, so only the DJ's own drags move
            // the mixer.
            if (!_updating) _mixer.SetSlider(Fader.Value);
        }

        /// <summary>
        /// Load the next enabled, not-yet-played song onto a deck: the top of the queue.
        /// With Repeat on, once every song has played the pass starts again.
        /// </summary>
        private bool TryLoadNext(VlcDeck deck)
        {
            bool repeat = RepeatCheck.IsChecked == true;
            // Caps the walk at Count + 1 tries, so a queue of missing files cannot loop forever;
            // each try loads a song, skips one unavailable song, or resets the played marks.
            for (int guard = 0; guard < _list.Count + 1; guard++)
            {
                // The first song that is on, not known missing and not yet played, which is the
                // top of the queue because played songs move to the bottom.
                var f = _list.FirstOrDefault(i => i.Enabled && !i.Missing && !i.Played);
                if (f is null)
                {
                    // Without Repeat, or with no playable entry at all, there is nothing to load.
                    if (!repeat || !_list.Any(i => i.Enabled && !i.Missing)) return false;
                    // Repeats on and every song played: start the pass again.
                    foreach (var i in _list) i.Played = false;
                    continue;
                }
                // The song moves to the BOTTOM of the list as it is loaded,
                // so the list stays in a rolling order.
                int at = _list.IndexOf(f);
                // Moved under _plLoading so autoplay does not mark a named playlist as edited.
                // Example: [a,b,c] loading a gives [b,c,a].
                if (at < _list.Count - 1) { _plLoading = true; _list.Move(at, _list.Count - 1); _plLoading = false; }
                // Marked played before the file check, so a missing song is not tried again in
                // this pass.
                f.Played = true;
                // A quick check, so a song on a network share that has vanished cannot stall the walk.
                if (!QuickIO.FileExists(f.Path, 3000)) { f.Missing = true; f.RefreshTitle(); StatusText.Text = "Skipped (not found): " + Path.GetFileName(f.Path); continue; }
                if (deck == _a) _aItem = f; else _bItem = f;
                Splash.Trace("DJ autoload: " + System.IO.Path.GetFileName(f.Path) + " -> deck " + (deck == _a ? "A" : "B"));
                deck.Load(f.Path);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs about 30 times a second in this order: hold state, gains, silence stop, crossfade
        /// trace, pause, stall checks, then start, preload and mix (skipped while paused), then the
        /// picture and readouts. Gains come before the pause test so a hold fade keeps moving while
        /// paused.
        /// </summary>
        private void Tick(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // dt is the real time since the last tick, capped at 0.25 s, so after a long stall the
            // fades and the mixer advance at most a quarter second in one step.
            double dt = Math.Min(0.25, (now - _lastTick).TotalSeconds);
            _lastTick = now;
            // The slowest tick since the last crossfade trace.
            if (dt > _gapMax) _gapMax = dt;
            // Runs once per change of the mixer's live deck.
            if (_tracedLive != _mixer.Live)
            {
                _tracedLive = _mixer.Live;
                Splash.Trace($"DJ mixer: live deck is now {_tracedLive} (slider {_mixer.Slider:0.00})");
                LiveDeck.KickVolume();
            }

            // The music comes back this long before the singer's song ends.
            double before = (Prefs?.DjStartBeforeMs ?? 5000) / 1000.0;
            // Held while on stage except in the last DjStartBeforeMs of the singer's song.
            // Example: with 5 s before, 12 s remaining is held; at 4 s remaining the hold lifts
            // and the music fades back in.
            bool held = _onStage && !(_remaining.HasValue && _remaining.Value <= before);
            // HoldChanged runs only when the held state changes, not every tick.
            if (held != _heldNow) { _heldNow = held; HoldChanged(held); }
            string mode = Prefs?.DjDuringKaraoke ?? "Silent";
            // Only Pause mode pauses the decks during a hold; the other modes fade the music
            // through _holdGain.
            bool pauseByHold = held && mode == "Pause";
            bool pause = pauseByHold || _userPaused;

            ApplyGains(dt);
            // In Next mode both decks stop once the hold has faded the music to 2% or less.
            if (_stopWhenSilent && _holdGain <= 0.02) StopForNext();

            // While a crossfade runs, trace the app's CPU use and the slowest tick about once a second.
            if (_mixer.Slider > 0.001 && _mixer.Slider < 0.999)
            {
                // Traces about once a second during a crossfade. The first sample only sets the
                // baseline, and a gap of 3 s or more is not traced. Example: 0.5 s of CPU over 1 s
                // on 8 threads reads 6% of the PC and 50% of one thread.
                if ((DateTime.UtcNow - _cpuAt).TotalSeconds >= 1)
                {
                    var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
                    double span = (DateTime.UtcNow - _cpuAt).TotalSeconds;
                    if (_cpuAt != default && span < 3)
                        Splash.Trace($"DJ crossfade {_mixer.Slider:0.00}: app CPU {(cpu - _cpuLast).TotalSeconds / span / Environment.ProcessorCount * 100:0}% of this PC ({Environment.ProcessorCount} threads; {(cpu - _cpuLast).TotalSeconds / span * 100:0}% of one thread), slowest screen update {_gapMax * 1000:0} ms (33 is normal), A at {_a.Position.TotalSeconds:0.00}s, B at {_b.Position.TotalSeconds:0.00}s");
                    _gapMax = 0; _cpuAt = DateTime.UtcNow; _cpuLast = cpu;
                }
            }
            // PauseHold and ResumeHold are called only when the wanted pause changes.
            if (pause != _appliedPause)
            {
                _appliedPause = pause;
                foreach (var d in new[] { _a, _b })
                { if (pause) d.PauseHold(); else d.ResumeHold(); }
            }
            // Both decks are checked for stalled playback every tick; an error from either is
            // shown.
            _a.CheckStalled(); _b.CheckStalled();
            if (_a.Error != null || _b.Error != null)
                StatusText.Text = "Skipped a file that could not be played: " + (_a.Error ?? _b.Error);
            // A pause freezes the mix.
            if (!pause)
            {
                if (_startRequested)
                {
                    // The pending start waits until the live deck has media or is loading, then
                    // Play is called once and the request cleared.
                    if (LiveDeck.HasMedia || LiveDeck.Loading)
                    {
                        LiveDeck.Play();
                        _startRequested = false;
                    }
                }
                // Preloads the next queue song onto the idle deck as soon as the live deck has
                // something, so it is ready for the crossfade.
                if (!NextDeck.HasMedia && !NextDeck.Loading && (LiveDeck.HasMedia || LiveDeck.Loading))
                    TryLoadNext(NextDeck);
                // The mixer advances by the real elapsed time; AutoCrossfade and the fade lengths
                // come from Settings_Changed.
                _mixer.Tick(dt);
                // Nothing was playing: bring up what was loaded without a fade.
                if (!LiveDeck.HasMedia && !LiveDeck.Loading && NextDeck.HasMedia && !_mixer.AutoFading)
                    _mixer.FadeNow();
            }
            // Runs even while paused, so the picture holds its current transition state.
            RenderTransitions();
            UpdateDisplay();
        }

        private void RenderTransitions() => ApplyTransition(_mixer, ElA, ElB, Stage.ActualWidth, Stage.ActualHeight);

        // The animated video crossfade between the two deck pictures.
        private static void ApplyTransition(DjMixer mixer, FrameworkElement elA, FrameworkElement elB, double w, double h)
        {
            // Each call first resets both elements, putting the incoming deck on top with no clip
            // or transform, then draws one transition frame for progress p. Example: live A,
            // slider 0.25, WipeLeft clips deck B to the left quarter of the stage. At either end
            // of the fade, or with no stage width, only the reset applies; kinds without a case
            // stay untransformed.
            var vm = mixer.CurrentVideoMix();
            var topEl = mixer.Live == DeckSide.A ? elB : elA;        // incoming sits on top
            var botEl = mixer.Live == DeckSide.A ? elA : elB;
            Panel.SetZIndex(topEl, 2); Panel.SetZIndex(botEl, 1);
            topEl.Clip = null; botEl.Clip = null;
            topEl.RenderTransform = Transform.Identity; botEl.RenderTransform = Transform.Identity;
            // From live A the slider itself is the progress; from live B it counts down, so a
            // slider of 0.25 means the fade to A is 75% done.
            double p = mixer.Live == DeckSide.A ? mixer.Slider : 1 - mixer.Slider;   // incoming progress 0 to 1
            if (p <= 0.001 || p >= 0.999 || w <= 0) return;
            switch (vm.Kind)
            {
                case VideoTransition.WipeLeft:
                    topEl.Clip = new RectangleGeometry(new Rect(0, 0, w * p, h)); break;
                case VideoTransition.WipeRight:
                    // WipeRight reveals from the right edge: at p 0.25 on an 800-wide stage the
                    // visible strip runs from x 600 to 800.
                    topEl.Clip = new RectangleGeometry(new Rect(w * (1 - p), 0, w * p, h)); break;
                case VideoTransition.PushLeft:
                    // The incoming picture slides in from the right while the outgoing one moves
                    // off to the left by the same distance.
                    topEl.RenderTransform = new TranslateTransform(w * (1 - p), 0);
                    botEl.RenderTransform = new TranslateTransform(-w * p, 0);
                    break;
                case VideoTransition.ZoomIn:
                    // Grows the incoming picture from 30% to full size, e.g. p 0.5 gives scale
                    // 0.65, about its top-left corner since no centre is given.
                    double s = 0.3 + 0.7 * p;
                    topEl.RenderTransform = new ScaleTransform(s, s);
                    topEl.Opacity = Math.Min(topEl.Opacity, p); break;
            }
        }

        // True while a video is playing and should be shown: no singer on stage and no slideshow over it.
        public bool VideoWanted
        {
            get
            {
                // A singer on stage hides video outright; otherwise a playing video deck shows
                // unless the slideshow is wanted over it.
                if (_onStage) return false;
                return ((_a.HasMedia && _a.IsVideo && _a.IsPlaying) || (_b.HasMedia && _b.IsVideo && _b.IsPlaying)) && !SlideshowWanted;
            }
        }
        // Lets a video mirror follow both decks and the current transition.
        internal void MirrorTo(DjVideoMirror m)
        {
            // Points the mirror's two elements at deck A and deck B, then copies the current
            // transition onto them at the mirror's own size.
            m.Follow(true, _a);
            m.Follow(false, _b);

            ApplyTransition(_mixer, m.ElA, m.ElB, m.ActualWidth, m.ActualHeight);
        }

        /// <summary>
        /// Runs every tick: writes the mixer's slider into the fader under _updating, moves the
        /// deck faders, writes each deck's name, progress and time, refreshes the queue rows four
        /// times a second, and shows or hides the slideshow surface and the stage hint.
        /// </summary>
        private void UpdateDisplay()
        {
            _updating = true; Fader.Value = _mixer.Slider; _updating = false;
            MoveMotorFaders();
            void ShowDeck(VlcDeck deck, TextBlock name, System.Windows.Controls.ProgressBar bar, TextBlock time, string label)
            {
                name.Text = deck.Path == null ? label + ": empty" : label + ": " + Path.GetFileNameWithoutExtension(deck.Path);
                double d = deck.Duration.TotalSeconds;
                // Progress is position over duration, capped at 1, and 0 while the length is
                // unknown.
                bar.Value = d > 0 ? Math.Min(1, deck.Position.TotalSeconds / d) : 0;
                time.Text = deck.HasMedia ? Fmt(deck.Position) + " / " + Fmt(deck.Duration) + (deck.IsVideo ? "  video" : "  audio") : (deck.Loading ? "loading..." : "");
            }
            ShowDeck(_a, NameA, BarA, TimeA, "Deck A"); ShowDeck(_b, NameB, BarB, TimeB, "Deck B");
            // The queue rows are refreshed four times a second.
            if ((DateTime.UtcNow - _lastRows).TotalMilliseconds >= 250)
            {
                _lastRows = DateTime.UtcNow;
                var nextUp = _list.FirstOrDefault(i => i.Enabled && !i.Missing && !i.Played);
                foreach (var f in _list)
                {
                    // A row shows as on a deck only when it is that deck's item and the deck still
                    // holds its path; the row TryLoadNext would pick gets the next-up mark.
                    if (ReferenceEquals(f, _aItem) && _a.Path == f.Path) f.Update("A", _a.IsPlaying, _a.Position, _a.Duration, false);
                    else if (ReferenceEquals(f, _bItem) && _b.Path == f.Path) f.Update("B", _b.IsPlaying, _b.Position, _b.Duration, false);
                    else f.Update(null, false, TimeSpan.Zero, TimeSpan.Zero, ReferenceEquals(f, nextUp));
                }
            }
            // The title shows the live deck if it plays, else the other deck if it plays, else
            // "Nothing playing".
            var live = LiveDeck.IsPlaying && LiveDeck.Path != null ? LiveDeck : (NextDeck.IsPlaying && NextDeck.Path != null ? NextDeck : null);
            NowTitle.Text = live?.Path == null ? "Nothing playing" : Path.GetFileNameWithoutExtension(live.Path);
            // The surface shows whenever the engine runs and no playing video blocks it, even when
            // no music is playing.
            bool showSlides = SlideshowEngine.Shared.Running && SlideshowRule();
            if (_surface != null) _surface.Visibility = showSlides ? Visibility.Visible : Visibility.Collapsed;
            // The hint shows only while the stage has neither pictures nor video.
            StageHint.Visibility = showSlides || _a.HasMedia && _a.IsVideo || _b.HasMedia && _b.IsVideo
                ? Visibility.Collapsed : Visibility.Visible;
            // Only Pause mode gets a status message here, rewritten every tick while the hold
            // lasts.
            if (_heldNow)
            {
                string mode = Prefs?.DjDuringKaraoke ?? "Silent";
                if (mode == "Pause") StatusText.Text = "Paused while a singer is on stage.";
            }
        }
        /// <summary>
        /// Minutes are total minutes with no hour field, so 3 min 7 s shows 3:07 and 75 min 5 s
        /// shows 75:05.
        /// </summary>
        private static string Fmt(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }
}
