/*
 * Runs the night's flow around the shared rotation list: editing each singer's queue, starting and
 * finishing performances, applying the after-song rule, estimating wait times, reordering, and
 * saving or restoring state as JSON. A performance starts through Go or GoAdHoc and ends through
 * Finish. When Rule is Select, Finish parks the singers in _pendingChoice, and ResolveAfterSong
 * must be called before Begin will start another song. Current and _pendingChoice gate most
 * operations: only one song can be on stage, and nothing new starts while a choice is pending.
 * Begin advances the round counter each time the round-marker singer returns to the stage.
 */
using Headliner.Core.Singers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Headliner.Core.Rotation;

public sealed partial class RotationEngine
{
    /// <summary>
    /// Remove a singer from tonight's rotation. Their singer identity and
    /// history remain intact.
    /// </summary>
    public bool RemoveSinger(long singerId)
    {
        // A singer on stage cannot be removed. False is returned, the same as for an id not in the
        // rotation.
        if (Current?.SingerIds.Contains(singerId) == true) return false;
        var removed = _rotation.RemoveAll(s => s.SingerId == singerId) > 0;
        // If the removed singer held the round marker, it passes to whoever is now first, or
        // becomes null when the rotation is empty.
        if (removed && RoundBreakSingerId == singerId)
        {
            RoundBreakSingerId = _rotation.FirstOrDefault()?.SingerId;
        }
        return removed;
    }

    /// <summary>
    /// Most public methods use this lookup, so an id not in tonight's rotation fails with
    /// InvalidOperationException instead of giving null.
    /// </summary>
    public RotationSinger Require(long singerId)
        => _rotation.FirstOrDefault(s => s.SingerId == singerId)
           ?? throw new InvalidOperationException("Singer is not in tonight's rotation.");

    public QueuedSong Enqueue(long singerId, SongRef song, int keyShift = 0, int tempoPercent = 100)
    {
        // The new entry gets its own Id here; Go, RemoveQueued and Finish later find it by that
        // Id.
        var q = new QueuedSong { Song = song, KeyShift = keyShift, TempoPercent = tempoPercent };
        Require(singerId).Queue.Add(q);
        return q;
    }

    public void ClearQueue(long singerId) => Require(singerId).Queue.Clear();

    public bool ToggleLockQueue(long singerId)
    {
        var s = Require(singerId);
        s.LockQueue = !s.LockQueue;
        // While the queue is locked, finished songs stay listed with Sung set; unlocking drops
        // them all at once.
        if (!s.LockQueue) s.Queue.RemoveAll(q => q.Sung);
        return s.LockQueue;
    }

    public bool RemoveQueued(long singerId, Guid queuedId)
        => Require(singerId).Queue.RemoveAll(q => q.Id == queuedId) > 0;

    public void MoveQueued(long singerId, int from, int to)
    {
        var q = Require(singerId).Queue;
        // Only the target is clamped: with 4 songs, to = 9 becomes 3, the end of the list.
        to = Math.Clamp(to, 0, q.Count - 1);
        var item = q[from];
        q.RemoveAt(from);
        q.Insert(to, item);
    }

    /// <summary>
    /// Rebuilds the song reference, key and tempo from a past performance, so a repeat plays as it
    /// was sung before.
    /// </summary>
    public QueuedSong EnqueueFromHistory(long singerId, HistoryEntry h)
        => Enqueue(singerId, new SongRef(h.Artist, h.Title, h.CatalogRef, h.FilePath, h.IsGuest), h.KeyShift, h.TempoPercent);

    /// <summary>
    /// Start a performance from an item in the first singer's queue.
    /// </summary>
    public Performance Go(IReadOnlyList<long> singerIds, Guid queuedSongId)
    {
        // The song must come from the first listed singer's queue; the other ids only share the
        // performance.
        var first = Require(singerIds[0]);
        var q = first.Queue.FirstOrDefault(q => q.Id == queuedSongId)
                ?? throw new InvalidOperationException("Song is not in that singer's queue.");
        // Passing the queued Id lets Finish flag or remove that entry afterwards.
        return Begin(singerIds, q.Song, q.Id, q.KeyShift, q.TempoPercent);
    }

    public Performance GoAdHoc(IReadOnlyList<long> singerIds, SongRef song, int keyShift = 0, int tempoPercent = 100)
        => Begin(singerIds, song, null, keyShift, tempoPercent);

    private Performance Begin(IReadOnlyList<long> singerIds, SongRef song, Guid? queuedId, int key, int tempo)
    {
        if (Current is not null) throw new InvalidOperationException("A song is already playing.");
        if (_pendingChoice is not null) throw new InvalidOperationException("Choose what happens to the last singer first.");
        // Every singer is checked before any state changes, so a bad id leaves Round and Current
        // untouched.
        foreach (var id in singerIds) Require(id);

        // The first time the marker singer starts a song, only _roundSingerSeen is set; each later
        // time, Round goes up. With marker A, A's first song leaves Round at 1 and A's next song
        // makes it 2.
        if (RoundBreakSingerId is { } marker && singerIds.Contains(marker))
        {
            if (_roundSingerSeen) Round++;
            _roundSingerSeen = true;
        }

        Current = new Performance
        {
            SingerIds = singerIds.ToList(), Song = song, QueuedSongId = queuedId,
            KeyShift = key, TempoPercent = tempo, StartedUtc = _clock()
        };
        return Current;
    }

    /// <summary>Adjust the key of the song on stage.</summary>
    public void SetKey(int keyShift)
    {
        // With nothing on stage the change is ignored, not rejected.
        if (Current is not null) Current.KeyShift = keyShift;
    }

    public void SetTempo(int tempoPercent)
    {
        if (Current is not null) Current.TempoPercent = tempoPercent;
    }

    /// <summary>
    /// Called when the song completes, is stopped or is cancelled. A stopped
    /// song counts and writes history only once it has played for at least
    /// MinimumPlaySeconds.
    /// </summary>
    public FinishResult Finish(FinishKind kind, int secondsPlayed)
    {
        var p = Current ?? throw new InvalidOperationException("No song is playing.");
        var ids = p.SingerIds;
        // Completed is always saved, Stopped only once secondsPlayed reaches MinimumPlaySeconds,
        // and Cancelled never. With MinimumPlaySeconds 30, a stop at 29 seconds is not saved and a
        // stop at 30 is.
        bool saved = kind switch
        {
            FinishKind.Completed => true,
            FinishKind.Stopped => secondsPlayed >= MinimumPlaySeconds,
            _ => false
        };
        // Current is cleared before the rotation moves below, so they happen with nobody on stage.
        Current = null;
        // An empty singer list ends here with nothing recorded or moved.
        if (ids.Count == 0) return new FinishResult(false, false, ids);

        if (!saved)
        {
            // An unsaved stop leaves everyone in place. A cancel puts the singers back at the
            // front when CancelKeepsTurn is set. Otherwise the cancel goes through the after-song
            // rule like a finished song, but with saved false.
            if (kind == FinishKind.Cancelled && CancelKeepsTurn) MoveToFront(ids);
            else if (kind == FinishKind.Cancelled) return Apply(ids, false);
            return new FinishResult(false, false, ids);
        }

        // Only saved songs reach history and the samples behind EffectiveAverageSeconds.
        _history.RecordCompleted(ids, NightId, Venue, _clock(), p.Song, p.KeyShift, p.TempoPercent, secondsPlayed);
        _countedSeconds.Add(secondsPlayed);
        foreach (var id in ids)
        {
            var s = Require(id);
            s.SungTonight = true;
            s.SongsTonight++;
            // An ad hoc song has no queued Id, so queues are left alone. Otherwise each singer's
            // own queue is checked: the entry is flagged Sung where the queue is locked and
            // removed where it is not.
            if (p.QueuedSongId is { } qid)
            {
                if (s.LockQueue)
                {
                    var q = s.Queue.FirstOrDefault(q => q.Id == qid);
                    if (q is not null) q.Sung = true;
                }
                else
                    s.Queue.RemoveAll(q => q.Id == qid);
            }
        }
        return Apply(ids, true);
    }

    private FinishResult Apply(IReadOnlyList<long> ids, bool savedFlag)
    {
        // Select leaves the choice to the host, which answers through ResolveAfterSong.
        if (Rule == AfterSongRule.Select) { _pendingChoice = ids; return new FinishResult(savedFlag, true, ids); }
        ApplyRule(ids, Rule);
        return new FinishResult(savedFlag, false, ids);
    }

    /// <summary>Answer a pending after-song choice.</summary>
    public void ResolveAfterSong(AfterSongRule choice)
    {
        if (_pendingChoice is null) throw new InvalidOperationException("Nothing is waiting for a choice.");
        // Select cannot answer itself; a concrete rule is required.
        if (choice == AfterSongRule.Select) throw new ArgumentException("Pick Rotate, Stay, Delete or Auto.");
        // The pending list is taken and cleared before the rule runs, so Begin accepts a new song
        // afterwards.
        var ids = _pendingChoice; _pendingChoice = null;
        ApplyRule(ids, choice);
    }

    // ---------- After a song, each singer individually ----------

    private void ApplyRule(IReadOnlyList<long> ids, AfterSongRule rule)
    {
        // Each singer is handled on their own, in list order. Singers already gone from the
        // rotation are skipped, and Stay matches no case, so the position is kept.
        foreach (var id in ids)
        {
            var s = _rotation.FirstOrDefault(x => x.SingerId == id);
            if (s is null) continue;
            // Auto: someone with more songs waiting rotates to the back.
            // Someone with no songs left leaves the rotation.
            var effective = rule == AfterSongRule.Auto
                ? (s.PendingCount > 0 ? AfterSongRule.Rotate : AfterSongRule.Delete)
                : rule;
            switch (effective)
            {
                // With several singers, Rotate puts them at the back in the order they were
                // listed.
                case AfterSongRule.Rotate: _rotation.Remove(s); _rotation.Add(s); break;
                case AfterSongRule.Delete: _rotation.Remove(s); break;
            }
        }
    }

    // ---------- Cancelled song: the turn is kept ----------

    private void MoveToFront(IReadOnlyList<long> ids)
    {
        // Walking the ids backwards while inserting at index 0 keeps their order: for A, B, B goes
        // to the front first, then A in front of it.
        foreach (var id in ids.Reverse())
        {
            var s = _rotation.FirstOrDefault(x => x.SingerId == id);
            if (s is null) continue;
            _rotation.Remove(s);
            _rotation.Insert(0, s);
        }
    }

    // ---------- Planning ----------

    /// <summary>Estimated seconds before this rotation position reaches the stage.</summary>
    public int EstimatedSecondsToStage(int rotationIndex, int currentElapsedSeconds)
    {
        int avg = EffectiveAverageSeconds;
        // Only active singers ahead of the index count, and singers on stage are left out because
        // their time is in nowRemaining.
        int singersAhead = _rotation.Take(rotationIndex).Count(s => s.Active && (Current is null || !Current.SingerIds.Contains(s.SingerId)));
        int nowRemaining = Current is null ? 0 : Math.Max(0, avg - currentElapsedSeconds);
        // With an average of 210, the song on stage at 60 seconds and two active singers ahead,
        // the result is 150 + 2 × 210 = 570. A singer on stage gets 0, and once the elapsed time
        // passes the average, the current song adds nothing.
        return Current is not null && Current.SingerIds.Contains(_rotation[rotationIndex].SingerId)
            ? 0
            : nowRemaining + singersAhead * avg;
    }

    public IReadOnlyList<RotationSinger> PreviewSpreadNewSingers(int returningPerNew)
    {
        var current = Current;
        // Singers on stage stay at the head of the preview and are not mixed in.
        var currentSingers = _rotation.Where(s => current is not null && current.SingerIds.Contains(s.SingerId)).ToList();
        var candidates = _rotation.Except(currentSingers).ToList();
        // A new singer is one not marked HasSungTonight, with no songs tonight and none before;
        // everyone else is returning. Each group keeps its rotation order.
        var newUnsung = candidates.Where(s => s.Marker != NewSingerMarker.HasSungTonight && s.SongsTonight == 0 && s.NeverSungBefore).ToList();
        var returning = candidates.Except(newUnsung).ToList();
        var list = new List<RotationSinger>(currentSingers);
        int r = 0, n = 0;
        // With returningPerNew 2, returning R1 R2 R3 and new N1 N2, the result is R1 R2 N1 R3 N2.
        // When the new singers run out, the else branch keeps adding returning singers, so a value
        // of 0 still ends the loop.
        while (r < returning.Count || n < newUnsung.Count)
        {
            for (int i = 0; i < returningPerNew && r < returning.Count; i++) list.Add(returning[r++]);
            if (n < newUnsung.Count) list.Add(newUnsung[n++]);
            else if (r < returning.Count) list.Add(returning[r++]);
        }
        // Nothing is changed here; ApplyOrder commits a chosen list.
        return list;
    }

    public void ApplyOrder(IReadOnlyList<RotationSinger> order)
    {
        // The order must have the rotation's length, and every entry must already be in the
        // rotation.
        if (order.Count != _rotation.Count || !order.All(_rotation.Contains))
            throw new ArgumentException("Order must contain the same singers.");
        _rotation.Clear(); _rotation.AddRange(order);
    }

    // ---------- State file ----------

    private sealed record StateDto(List<SingerDto> Singers, int Round, long? BreakId, List<int> Counted, int Avg, int MinPlay, string Rule, bool CancelKeepsTurn, int BreakPoint = 0, bool Dynamic = true, bool RoundSeen = false);
    private sealed record SingerDto(long Id, string Name, bool Sung, int Songs, bool NeverBefore, DateTime Added, List<SongDto> Queue, bool Active = true, bool LockQueue = false);
    private sealed record SongDto(string Artist, string Title, string? CatalogRef, string? FilePath, bool IsGuest, int Key, int Tempo, Guid Id, bool Sung = false);

    /// <summary>
    /// Rule is written by name and read back with Enum.Parse, so the stored text must match a
    /// member name.
    /// </summary>
    public string ExportState() => JsonSerializer.Serialize(new StateDto(
        _rotation.Select(s => new SingerDto(s.SingerId, s.Name, s.SungTonight, s.SongsTonight, s.NeverSungBefore, s.AddedUtc,
            s.Queue.Select(q => new SongDto(q.Song.Artist, q.Song.Title, q.Song.CatalogRef, q.Song.FilePath, q.Song.IsGuest, q.KeyShift, q.TempoPercent, q.Id, q.Sung)).ToList(), s.Active, s.LockQueue)).ToList(),
        Round, RoundBreakSingerId, _countedSeconds.ToList(), AverageSongSeconds, MinimumPlaySeconds, Rule.ToString(), CancelKeepsTurn, BreakPointNewSingers, DynamicAverage, _roundSingerSeen));

    public void ImportState(string json)
    {
        var dto = JsonSerializer.Deserialize<StateDto>(json) ?? throw new ArgumentException("Bad state.");
        // Import replaces everything, and it drops the on-stage performance and any pending
        // choice, since the state holds neither.
        _rotation.Clear(); _countedSeconds.Clear(); Current = null; _pendingChoice = null;
        foreach (var s in dto.Singers)
        {
            var row = new RotationSinger
            {
                SingerId = s.Id, Name = s.Name, NeverSungBefore = s.NeverBefore, AddedUtc = s.Added,
                SungTonight = s.Sung, SongsTonight = s.Songs, Active = s.Active, LockQueue = s.LockQueue
            };
            // Queued entries keep their saved Id, so later lookups by Id still match.
            foreach (var q in s.Queue) row.Queue.Add(new QueuedSong { Id = q.Id, Song = new SongRef(q.Artist, q.Title, q.CatalogRef, q.FilePath, q.IsGuest), KeyShift = q.Key, TempoPercent = q.Tempo, Sung = q.Sung });
            _rotation.Add(row);
        }
        Round = dto.Round; RoundBreakSingerId = dto.BreakId;
        _countedSeconds.AddRange(dto.Counted); AverageSongSeconds = dto.Avg; MinimumPlaySeconds = dto.MinPlay;
        // An unknown rule name makes Enum.Parse throw after the singers have already been
        // replaced.
        Rule = Enum.Parse<AfterSongRule>(dto.Rule); CancelKeepsTurn = dto.CancelKeepsTurn; BreakPointNewSingers = dto.BreakPoint;
        DynamicAverage = dto.Dynamic; _roundSingerSeen = dto.RoundSeen;
    }
}
