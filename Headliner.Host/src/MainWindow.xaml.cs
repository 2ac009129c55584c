/*
 * Watches for newly inserted removable drives and offers a Backstage Pass import, builds the audio
 * and video bit boards from saved settings, and runs drag and drop of songs between search
 * results, queues and singers. A timer tick scans drives off the UI thread and compares them with
 * the last-seen set, while a one-second ticker re-evaluates ShowGuard against the stage and DJ
 * state. InitBits must run before any bit is activated, because both boards stay null until it
 * assigns them. For a drag, Drag_Down records a row, Drag_Move builds a DragSong once the pointer
 * passes the system threshold, and the drop handlers pick copy or move through DropEffect before
 * DropOnSinger or AddSongTo changes the engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Headliner.Audio;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;

namespace Headliner.Host;

public partial class MainWindow
{
    /// <summary>
    /// The one Backstage Pass window in use; its Closed handler clears this only if it still holds
    /// that same instance.
    /// </summary>
    BackstagePassWindow? _backstage;
    /// <summary>
    /// Null until the first scan, then the drive set seen on the previous tick, compared
    /// case-insensitively.
    /// </summary>
    HashSet<string>? _knownDrives;
    /// <summary>
    /// The tick handler awaits, so this flag stops a second tick from scanning while one is still
    /// running.
    /// </summary>
    bool _usbBusy;
    /// <summary>
    /// Assigned in InitBits; until then it is null despite the non-nullable type.
    /// </summary>
    BitBoard _audioBoard = null!;
    BitBoard _videoBoard = null!;
    SongRef? _lastPlayed;
    TextBlock? _eqRead;
    CheckBox? _eqOn;
    const int InstaPerSet = 15;
    bool _instaCfg;
    DateTime _recStart;
    bool _recFailed;
    bool _recCancelled;
    bool? _wasOnBattery;
    AudienceWindow? _audience;
    DjWindow? _dj;
    bool _loadingRule;
    int _saveTick;
    DataTemplate? _queExpanded;
    const string PlaylistFormat = "headliner-playlist-1";
    int _promoIndex;
    bool _djPreview;
    bool _syncSel;
    DispatcherTimer? _avgTimer;
    int _avgDir;
    int _avgRepeats;
    FloatingSearchWindow? _floatWin;
    bool _exiting;
    DispatcherTimer? _boundsTimer;
    WhisperDictation? _dictation;
    bool _held;
    bool _dictBusy;
    bool _showHistory;
    bool _histWasShown;
    long _histKeepSinger;
    SongRef? _stageSong;
    IReadOnlyList<long>? _awaitIds;
    int _songsThisRun;
    bool _seeking;
    DateTime _idleNudge;
    const int DemoCardAfterSeconds = 30;

    // ---- USB import / backstage pass -----------------------------------------
    void StartUsbWatch()
    {
        // Advisory gate: a live performance or the DJ window playing means the show is running.
        ShowGuard.Busy = () =>
        {
            // Busy means a performance is not Idle or the DJ window is playing; any exception
            // counts as not busy.
            try { return _svc.Stage.State != Core.Playback.StageState.Idle || (_dj != null && _dj.IsPlayingAnything); }
            catch { return false; }
        };
        // The first scan only records what is present; drives that appear later are new.
        _usbTimer.Tick += async (_, _) =>
        {
            if (_usbBusy) return;
            // Set before the await so a tick during the scan returns early; the finally block
            // resets it even when the scan throws.
            _usbBusy = true;
            try
            {
                // The drive scan runs on a worker thread; the case-insensitive set makes the same
                // drive letter match whatever its case.
                var drives = new HashSet<string>(await Task.Run(BackstagePass.RemovableDrives), StringComparer.OrdinalIgnoreCase);
                if (_knownDrives == null) { _knownDrives = drives; return; }
                // Example: known {C:, E:} and now {C:, E:, F:} gives fresh [F:]. Replacing the
                // known set afterwards means a drive that is removed and reinserted counts as new
                // again.
                var fresh = drives.Where(d => !_knownDrives.Contains(d)).ToList();
                _knownDrives = drives;
                // Only the first new drive is acted on; the window opens unfocused when
                // auto-detect is on and no Backstage window is loaded, otherwise a message is
                // shown.
                if (fresh.Count > 0 && _svc.Settings.UsbAutoDetect
                    && !(_backstage != null && _backstage.IsLoaded))
                    OpenBackstage(fresh[0], false);
                else if (fresh.Count > 0)
                    Say($"USB drive {fresh[0]} detected. Open Backstage Pass to import songs from it.");
            }
            catch { /* drive removed mid-check; retry next tick */ }
            finally { _usbBusy = false; }
        };
        _usbTimer.Start();
        // Once a second, re-evaluate the gate.
        var ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The ticker is never stored, so it keeps running for the life of the dispatcher.
        ticker.Tick += (_, _) => ShowGuard.Update();
        ticker.Start();
    }

    /// <summary>
    /// With activate false (the USB path) the window opens without taking focus; the button passes
    /// true.
    /// </summary>
    void OpenBackstage(string? drive, bool activate)
    {
        // A loaded window is reused, and the drive argument is then ignored.
        if (_backstage != null && _backstage.IsLoaded)
        {
            if (activate) _backstage.Activate();
            return;
        }
        var w = new BackstagePassWindow(this, drive) { Owner = this, ShowActivated = activate };
        // The identity check keeps a late Closed from an old window from clearing a newer one.
        w.Closed += (_, _) => { if (_backstage == w) _backstage = null; };
        _backstage = w;
        w.Show();
        if (!activate) Say($"USB drive {drive} detected: Backstage Pass is ready.");
    }

    void Backstage_Click(object sender, MouseButtonEventArgs e)
        => OpenBackstage(null, true);

    public async Task ReloadLibraryForImport() => await LoadLibraryAsync();
    // ---- Audio and video bit boards ------------------------------------------

    static void Canned(List<BitSlot> slots, int i, string label, string path, string kind = "image")
    {
        while (slots.Count < 45) slots.Add(new BitSlot());
        // The list is first padded to 45 slots, so i must stay below 45; the previous slot at i is
        // replaced outright.
        slots[i] = new BitSlot { Label = label, Path = path, Kind = kind, Seconds = 3 };
    }

    void InitBits()
    {
        var st = _svc.Settings;

        // AudioBitsPack marks a one-time seeding of the essentials pack. If the save fails, the
        // marker is not persisted and the seeding runs again on the next start.
        if (st.AudioBitsPack < 1)
        {
            while (st.AudioBits.Count < 45) st.AudioBits.Add(new BitSlot());
            // Assumes EssentialsPack has no more than 45 entries; Item1 is the label and Item2 the
            // file name given the builtin: prefix.
            for (int i = 0; i < EssentialsPack.Length; i++)
            {
                var s = st.AudioBits[i];
                // Empty slots and the old applause / cheers clips take the pack's sound.
                bool oldClip = s.Path == "builtin:applause.wav" || s.Path == "builtin:cheers.wav";
                // Slots the user has set to any other sound keep it.
                if (string.IsNullOrEmpty(s.Path) || oldClip)
                    Canned(st.AudioBits, i, EssentialsPack[i].Item1, "builtin:" + EssentialsPack[i].Item2, "audio");
            }
            st.AudioBitsPack = 1;
            try { st.Save(); } catch { }
        }
        // Default video clips are seeded only into an empty list; the first Canned call pads it to
        // 45 slots.
        if (st.VideoBits.Count == 0)
        {
            Canned(st.VideoBits, 0, "Birthday", "builtin:birthday");
            Canned(st.VideoBits, 1, "Bomb", "builtin:bomb");
            Canned(st.VideoBits, 2, "Thumbs Up", "builtin:thumbsup");
            Canned(st.VideoBits, 3, "In Love", "builtin:love");
            Canned(st.VideoBits, 4, "Superstar", "builtin:star");
        }

        // The board reads and writes the selected set through these delegates and calls back to
        // save, configure or activate a slot.
        _audioBoard = new BitBoard(AudioGrid, new[] { AudioSetA, AudioSetB, AudioSetC }, AudioUse, AudioCfg, AudioHint,
            st.AudioBits, () => st.AudioBitSet, v => st.AudioBitSet = v, () => st.Save(),
            s => ConfigureBit(s, "audio"), ActivateAudioBit);
        _bits.Ended += key =>
        {
            // Marshalled to the dispatcher; the highlight is cleared only if the ended key is
            // still active, so a newer bit keeps its highlight.
            Dispatcher.Invoke(() => { if (_audioBoard.ActiveKey == key) { _audioBoard.ActiveKey = -1; _audioBoard.Refresh(); } });
        };
        // Reflect the saved volume and apply it, then follow the slider.
        AudioVolSlider.Value = st.AudioBitVol;
        // The setting is kept on a 0–100 scale and the player on 0–1, e.g. 75 becomes 0.75f.
        _bits.Volume = st.AudioBitVol / 100f;
        AudioVolSlider.ValueChanged += (_, e) =>
        {
            _bits.Volume = (float)e.NewValue / 100f;
            // Rounded for storage, e.g. 62.6 is saved as 63; saving happens on mouse release, not
            // here.
            st.AudioBitVol = (int)Math.Round(e.NewValue);
        };
        // Persist on release (covers a drag, which does not re-raise ValueChanged).
        AudioVolSlider.AddHandler(PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, _) => { try { st.Save(); } catch { } }), true);
        _videoBoard = new BitBoard(VideoGrid, new[] { VideoSetA, VideoSetB, VideoSetC }, VideoUse, VideoCfg, VideoHint,
            st.VideoBits, () => st.VideoBitSet, v => st.VideoBitSet = v, () => st.Save(),
            s => ConfigureBit(s, "video"), ActivateVideoBit);
    }

    void ActivateAudioBit(int key, BitSlot slot)
    {
        // Pressing a key that is already playing stops it instead of restarting.
        if (_bits.IsPlaying(key)) { _bits.Stop(key, true); return; }
        string? file = BitFiles.ResolveSound(slot.Path);
        if (file == null || !File.Exists(file))
        { Say($"That sound file is missing: {BitFiles.Show(slot.Path)}. Use Configure to choose it again."); return; }
        // Copied before each play so bits follow the main audio output device.
        _bits.OutputDevice = _svc.Audio.OutputDevice;
        if (!_bits.Play(key, file, out string? err)) { Say("That sound could not be played: " + err); return; }
        // The highlight is set only after Play succeeds.
        _audioBoard.ActiveKey = key;
        _audioBoard.Refresh();
    }

    void ActivateVideoBit(int key, BitSlot slot)
    {
        // Video bits need a visible audience window to show on.
        if (_audience == null || !_audience.IsVisible) { Say("The performer screen is not showing. Open it (Performer Screen button) to show a VideoBit."); return; }
        // A second press of the key that is showing hides the clip.
        if (_videoBoard.ActiveKey == key && _audience.BitShowing) { _audience.HideBit(); return; }
        // The callback clears the highlight when the clip ends.
        if (!_audience.ShowBit(slot, () =>
        {
            if (_videoBoard != null)
            {
                _videoBoard.ActiveKey = -1;
                _videoBoard.Refresh();
            }
        }, out string? err)) { Say("That clip could not be shown: " + err); return; }
        _videoBoard.ActiveKey = key;
        _videoBoard.Refresh();
    }

    void ImportCompuHost_Click(object sender, RoutedEventArgs e) => OpenCompuHostImport();

    void OpenCompuHostImport()
    {
        new CompuHostImportWindow(this, _svc.Singers, _svc.History) { Owner = this }.ShowDialog();
    }

    public async Task AfterHistoryImport()
    {
        // Any failure of the automatic reassociation is swallowed.
        try { await ReassociateHistory(auto: true); } catch { }
    }

    // On a fresh install with CompuHost found, never offered before and no singers yet,
    // the import window opens once. A few seconds in, so the room appears first.
    void OfferCompuHostOnFirstRun()
    {
        // Background priority lets pending work run first. The offered flag is checked again after
        // the 4-second delay because settings or singers may change meanwhile, and it is set
        // before the window opens so the offer is made once even if the dialog is dismissed.
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (_svc.Settings.CompuHostOffered) return;
                await Task.Delay(4000);
                if (_svc.Settings.CompuHostOffered || _svc.Singers.BrowseAll().Count > 0) return;
                var installs = await Task.Run(Headliner.Core.Import.CompuHostImporter.FindInstalls);
                if (installs.Count == 0) return;
                _svc.Settings.CompuHostOffered = true;
                try { _svc.Settings.Save(); } catch { }
                OpenCompuHostImport();
            }
            catch { }
        }, DispatcherPriority.Background);
    }

    #region Drag and drop

    // Song rows drag onto the singer lists and, from search results, onto the queue.
    const string DragFormat = "Headliner.Song";
    System.Windows.Point _dragStart;
    object? _dragItem;

    void WireDragDrop()
    {
        // QueueList is both a drag source and a drop target.
        foreach (var lb in new[] { ResultList, QueueList })
        {
            lb.PreviewMouseLeftButtonDown += Drag_Down;
            lb.PreviewMouseMove += Drag_Move;
            lb.PreviewMouseLeftButtonUp += (_, _) => _dragItem = null;
        }
        foreach (var lb in new[] { SingerList, PinList })
        {
            lb.AllowDrop = true;
            lb.DragOver += Singer_DragOver;
            lb.DragLeave += (_, _) => HideDrop();
            lb.Drop += Singer_Drop;
        }
        QueueList.AllowDrop = true;
        QueueList.DragOver += Queue_DragOver;
        QueueList.DragLeave += (_, _) => HideDrop();
        QueueList.Drop += Queue_Drop;
    }

    void Drag_Down(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press so a stale row cannot start a drag.
        _dragItem = null;
        // A click on a row's info area stays a click: a drag starts on the row itself.
        if (e.ClickCount != 1 || InInfo(e.OriginalSource as DependencyObject)) return;
        var lb = sender as ListBox;
        // ContainerFromElement finds the row under the press; a press outside any row leaves
        // _dragItem null.
        if (lb?.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem item) return;
        _dragItem = item.DataContext;
        _dragStart = e.GetPosition(null);
    }

    void Drag_Move(object sender, MouseEventArgs e)
    {
        if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed
            || sender is not ListBox lb) return;
        // Both points are relative to the window root, so their difference is the pointer travel.
        var delta = e.GetPosition(null) - _dragStart;
        // No drag starts until the pointer passes the system drag distance on at least one axis.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // A search result carries a Song, while a queued row carries Q, its source singer (0 with
        // none selected) and whether history was being shown.
        DragSong? drag = _dragItem switch
        {
            ResultItem r => new DragSong
            {
                Song = r.Song,
                // A one-copy result carries its entry along.
                Entry = r.OneCopy ? r.Entry : null,
                Title = r.Song.Title
            },
            QueueItem q => new DragSong
            {
                Q = q.Q,
                FromSinger = SelectedSinger?.SingerId ?? 0,
                FromHistory = _showHistory,
                Title = q.Title
            },
            _ => null
        };
        // Cleared before DoDragDrop, which blocks, so mouse moves during the drag cannot start
        // another.
        _dragItem = null;
        if (drag == null) return;
        Say(drag.Song != null ? $"Drag \"{drag.Title}\" onto a singer to add it to their queue."
                              : $"Drag \"{drag.Title}\" onto another singer (hold Ctrl to copy instead of move).");

        // The private format name means the drop handlers accept only this payload.
        var data = new DataObject(DragFormat, drag);
        try
        {
            // Copy, or Move for a queued song; the drop target decides which.
            DragDrop.DoDragDrop(lb, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        finally { HideDrop(); }
    }

    void Singer_DragOver(object sender, DragEventArgs e)
    {
        // Defaulting to None marks every rejected position as a no-drop target.
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (e.Data.GetData(DragFormat) is not DragSong drag
            || sender is not ListBox lb
            || lb.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem item
            || item.DataContext is not SingerItem)
        { HideDrop(); return; }
        if (drag.Q != null && drag.FromSinger == ((SingerItem)item.DataContext).Singer.SingerId)
        { HideDrop(); return; }                            // back onto the same singer: a no-op
        e.Effects = DropEffect(drag, e);
        ShowDrop(item);
    }

    void Singer_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        HideDrop();
        if (e.Data.GetData(DragFormat) is not DragSong drag
            || sender is not ListBox lb
            || lb.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem item
            || item.DataContext is not SingerItem si) return;
        // The effect is recomputed from the key state at the moment of the drop.
        DropOnSinger(drag, si.Singer, DropEffect(drag, e) == DragDropEffects.Move);
    }

    // A replayed (sung) song is copy only, and Ctrl always copies; a queued song
    // otherwise moves.
    static DragDropEffects DropEffect(DragSong drag, DragEventArgs e)
    {
        // Examples: an unsung song queued for singer 7 without Ctrl gives Move; with Ctrl gives
        // Copy; a search result has FromSinger 0 and a sung song is replayed, so both give Copy.
        bool copy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        bool replayed = drag.Q is { Sung: true } || drag.FromHistory;
        return replayed || copy || drag.FromSinger == 0 ? DragDropEffects.Copy : DragDropEffects.Move;
    }

    void DropOnSinger(DragSong drag, RotationSinger target, bool move)
    {
        try
        {
            // A search result goes through AddSongTo with its entry, if any.
            if (drag.Song != null) { AddSongTo(drag.Song, drag.Entry, target); return; }   // a search result
            if (drag.Q == null || drag.FromSinger == target.SingerId) return;           // a no-op drop
            // Captured before the engine changes so the refresh keeps the same singer selected.
            long? thisId = SelectedSinger?.SingerId;                              // the viewed singer
            // Enqueued before removal, so if Enqueue throws the source queue is left intact; key
            // shift and tempo travel with the song.
            _svc.Engine.Enqueue(target.SingerId, drag.Q.Song, drag.Q.KeyShift, drag.Q.TempoPercent);
            if (move) _svc.Engine.RemoveQueued(drag.FromSinger, drag.Q.Id);
            RefreshSingers(thisId);
            RefreshQueue();
            Say(move ? $"Moved \"{drag.Title}\" to {target.Name}'s queue."
                     : $"Added \"{drag.Title}\" to {target.Name}'s queue.");
        }
        catch (Exception ex) { Say("Could not drop that song: " + ex.Message); }
    }

    // A search result dropped on the queue is added, as a copy, to the viewed singer.
    void Queue_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        HideDrop();
        // Only search results are accepted here, and only while a singer is selected.
        if (e.Data.GetData(DragFormat) is DragSong drag && drag.Song != null && SelectedSinger != null)
        { e.Effects = DragDropEffects.Copy; ShowDrop(QueueList); }
    }

    void Queue_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        HideDrop();
        if (e.Data.GetData(DragFormat) is not DragSong drag || drag.Song == null
            || SelectedSinger is not { } target) return;
        _showHistory = false;                              // follow the singer, not the browse
        AddSongTo(drag.Song, drag.Entry, target);
    }

    void ShowDrop(UIElement el)
    {
        // Repeated DragOver calls on the same element keep the existing adorner instead of adding
        // another.
        if (_dropEl == el) return;
        HideDrop();
        var layer = AdornerLayer.GetAdornerLayer(el);
        // Without an adorner layer nothing is shown and _dropEl stays null.
        if (layer == null) return;
        _dropAdorner = new DropAdorner(el);
        layer.Add(_dropAdorner);
        _dropEl = el;
    }

    void HideDrop()
    {
        if (_dropAdorner != null && _dropEl != null)
            AdornerLayer.GetAdornerLayer(_dropEl)?.Remove(_dropAdorner);
        _dropAdorner = null;
        _dropEl = null;
    }

    DropAdorner? _dropAdorner;
    UIElement? _dropEl;

    #endregion

    public HostServices Services => _svc;

    public void RefreshAfterHistoryChange()
    {
        try { RefreshQueue(); } catch { }
    }

    /// <summary>
    /// Returns false, changing nothing, when the duplicate is in the current performance. Otherwise
    /// it creates a singer under the target name, copies its unsung songs, removes the duplicate
    /// and rewrites people records; true is also returned when the duplicate is already gone.
    /// </summary>
    public bool MoveRotationBeforeMerge(long dupId, string targetName)
    {
        var engine = _svc.Engine;
        var dup = engine.Singers.FirstOrDefault(s => s.SingerId == dupId);
        if (dup == null) return true;                      // rotation singer already gone
        if (engine.Current?.SingerIds.Contains(dupId) == true) return false;
        var target = engine.AddSinger(targetName);
        foreach (var q in dup.Queue.Where(q => !q.Sung).ToList())   // finished songs stay behind
            engine.Enqueue(target.SingerId, q.Song, q.KeyShift, q.TempoPercent);
        engine.RemoveSinger(dupId);
        // Example: MemberIds [3, 9], with duplicate 9 and new singer 12, becomes [3, 12]; Distinct
        // prevents a repeated id.
        var people = _svc.People.BrowseAll().Select(p => p with
        {
            MemberIds = p.MemberIds.Contains(dupId)
                ? p.MemberIds.Where(m => m != dupId).Append(target.SingerId).Distinct().ToArray()
                : p.MemberIds
        }).ToList();
        _svc.People.SaveAll(people);
        return true;
    }

    public void RefreshAfterMerge()
    {
        try { RefreshSingers(null); RefreshQueue(); } catch { }
    }

    static string AppVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Only major.minor.build are shown, e.g. 2.3.1, and "2.0" is used when the assembly
            // has no version.
            return v == null ? "2.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
