/*
 * Keeps singers, aliases, song history entries and individual performance rows in plain lists on
 * one InMemoryStore, so every repository built on the same store sees the same changes. Records
 * are immutable, so each edit swaps a `with` copy into the list at the same index. Singer lookups
 * match names ordinally and case-insensitively, checking the name first and then aliases.
 * RecordCompleted folds a singer's entries for the same song key into the newest one, and each
 * performance row added or moved triggers a recount on its entry. Nothing locks the lists.
 */
using Headliner.Core.Catalog;

namespace Headliner.Core.Singers;

/// <summary>
/// A held Singer reference keeps its old values after an edit, because edits put a new copy into
/// the store.
/// </summary>
public sealed record Singer(long Id, string Name, string? ShortLabel, string? Notes, string? Tags,
                            DateTime CreatedUtc, DateTime? LastShowedUpUtc);

/// <summary>Shared state so separate repository instances (and test fixtures) see the same data.</summary>
public sealed class InMemoryStore
{
    internal readonly List<Singer> Singers = [];
    internal readonly List<HistoryEntry> History = [];
    internal readonly List<PerformanceEntry> Perf = [];
    /// <summary>
    /// The lookup in FindByNameOrAlias treats the default tuple as "no match". AddAlias never
    /// stores an empty alias, so a real match cannot equal that default.
    /// </summary>
    internal readonly List<(string Alias, long SingerId)> Aliases = [];
    /// <summary>
    /// Each insert takes the current value and then increments it, so ids start at 1 and these
    /// repositories do not hand out a deleted id again.
    /// </summary>
    internal long NextPerfId = 1, NextSingerId = 1, NextHistoryId = 1;
}

public sealed class InMemorySingerRepository : ISingerRepository
{
    private readonly InMemoryStore _store;
    public InMemorySingerRepository(InMemoryStore store) => _store = store;

    /// <summary>
    /// Blank or whitespace-only names throw. A name that already matches a singer or an alias
    /// returns that singer with Created false. A null nowUtc falls back to DateTime.UtcNow.
    /// </summary>
    public (Singer Singer, bool Created) GetOrCreate(string name, DateTime? nowUtc = null)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Singer name is required.", nameof(name));
        var existing = FindByNameOrAlias(name);
        if (existing is not null) return (existing, false);
        var s = new Singer(_store.NextSingerId++, name, null, null, null, (nowUtc ?? DateTime.UtcNow).ToUniversalTime(), null);
        _store.Singers.Add(s);
        return (s, true);
    }

    /// <summary>
    /// Only the argument is trimmed, so " bob " matches a stored "Bob".
    /// </summary>
    public Singer? FindByName(string name) =>
        _store.Singers.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public Singer? Get(long id) => _store.Singers.FirstOrDefault(x => x.Id == id);

    public Singer? FindByNameOrAlias(string name)
    {
        var direct = FindByName(name);
        if (direct is not null) return direct;
        var alias = _store.Aliases.FirstOrDefault(x => string.Equals(x.Alias, name.Trim(), StringComparison.OrdinalIgnoreCase));
        // An alias whose singer id is no longer in the list makes Get return null.
        return alias == default ? null : Get(alias.SingerId);
    }

    /// <summary>
    /// The method returns silently when the alias is blank, when it equals any singer's current
    /// name, or when any singer already holds it. It does not check that singerId exists.
    /// </summary>
    public void AddAlias(long singerId, string alias)
    {
        alias = alias.Trim();
        if (alias.Length == 0 || FindByName(alias) is not null) return;
        if (_store.Aliases.Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase))) return;
        _store.Aliases.Add((alias, singerId));
    }

    public IReadOnlyList<string> Aliases(long singerId) =>
        _store.Aliases.Where(x => x.SingerId == singerId).Select(x => x.Alias).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Any name containing the text matches, and empty text matches every singer. Prefix matches
    /// come first because true sorts after false, so the descending sort puts them ahead. For "an",
    /// "Anna" comes before "Dan", and ties sort by name.
    /// </summary>
    public IReadOnlyList<Singer> Autocomplete(string text, int limit = 10)
    {
        text = text.Trim();
        return _store.Singers
            .Where(x => x.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// An unknown id is a silent no-op, so MarkShowedUp, Rename and Update do nothing for a singer
    /// that does not exist.
    /// </summary>
    private void Replace(long id, Func<Singer, Singer> f)
    {
        int i = _store.Singers.FindIndex(x => x.Id == id);
        if (i >= 0) _store.Singers[i] = f(_store.Singers[i]);
    }

    public void MarkShowedUp(long singerId, DateTime nowUtc) => Replace(singerId, x => x with { LastShowedUpUtc = nowUtc.ToUniversalTime() });

    public void Rename(long singerId, string newName)
    {
        newName = newName.Trim();
        var clash = FindByName(newName);
        // The clash check skips the singer being renamed, so a change of case only, such as "bob"
        // to "Bob", goes through.
        if (clash is not null && clash.Id != singerId)
            throw new InvalidOperationException($"A singer named '{newName}' already exists. Merge them instead.");
        Replace(singerId, x => x with { Name = newName });
    }

    public void Update(long singerId, string? shortLabel, string? notes, string? tags) =>
        Replace(singerId, x => x with { ShortLabel = shortLabel, Notes = notes, Tags = tags });

    public void Merge(long targetId, long duplicateId)
    {
        if (targetId == duplicateId) throw new ArgumentException("Cannot merge a singer into itself.");
        var target = Get(targetId) ?? throw new InvalidOperationException("Target not found.");
        var dup = Get(duplicateId) ?? throw new InvalidOperationException("Duplicate not found.");
        // History, performance and alias rows owned by the duplicate are repointed to the target
        // before the duplicate is removed.
        for (int i = 0; i < _store.History.Count; i++) if (_store.History[i].SingerId == duplicateId) _store.History[i] = _store.History[i] with { SingerId = targetId };
        for (int i = 0; i < _store.Perf.Count; i++) if (_store.Perf[i].SingerId == duplicateId) _store.Perf[i] = _store.Perf[i] with { SingerId = targetId };
        for (int i = 0; i < _store.Aliases.Count; i++) if (_store.Aliases[i].SingerId == duplicateId) _store.Aliases[i] = (_store.Aliases[i].Alias, targetId);

        // The explicit null checks are needed because a lifted > comparison with a null side
        // returns false. When both values are set the later one wins. For example, 20:00 against
        // 21:00 keeps 21:00, and a null on one side keeps the other side's value.
        var showed = target.LastShowedUpUtc is null ? dup.LastShowedUpUtc
                   : dup.LastShowedUpUtc is null ? target.LastShowedUpUtc
                   : (target.LastShowedUpUtc > dup.LastShowedUpUtc ? target.LastShowedUpUtc : dup.LastShowedUpUtc);
        // The merged singer keeps the earlier of the two creation times.
        Replace(targetId, x => x with { CreatedUtc = x.CreatedUtc < dup.CreatedUtc ? x.CreatedUtc : dup.CreatedUtc, LastShowedUpUtc = showed });
        _store.Singers.RemoveAll(x => x.Id == duplicateId);
        // This must run after the removal, because AddAlias refuses a name that still belongs to a
        // singer, so the duplicate's name would otherwise be dropped.
        AddAlias(targetId, dup.Name);
    }

    /// <summary>
    /// The delete cascades by singer id to history, performance rows and aliases.
    /// </summary>
    public void Delete(long singerId)
    {
        _store.Singers.RemoveAll(x => x.Id == singerId);
        _store.History.RemoveAll(h => h.SingerId == singerId);
        _store.Perf.RemoveAll(p => p.SingerId == singerId);
        _store.Aliases.RemoveAll(a => a.SingerId == singerId);
    }

    public SingerSummary? GetSummary(long singerId)
    {
        var s = Get(singerId);
        if (s is null) return null;
        var hist = _store.History.Where(x => x.SingerId == singerId).ToList();
        // The summary counts history entries, not individual sings. Entries on nights A, A and B
        // give a count of 3 and 2 distinct nights. The last-performed time is null when the singer
        // has no entries.
        return new SingerSummary(s, hist.Count == 0 ? (DateTime?)null : hist.Max(x => x.PerformedUtc), hist.Count, hist.Select(x => x.NightId).Distinct().Count());
    }

    public IReadOnlyList<SingerSummary> BrowseAll() =>
        _store.Singers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => GetSummary(x.Id)!).ToList();
}

public sealed class InMemoryHistoryRepository : IHistoryRepository
{
    private readonly InMemoryStore _store;
    public InMemoryHistoryRepository(InMemoryStore store) => _store = store;

    public IReadOnlyList<long> RecordCompleted(IEnumerable<long> singerIds, string nightId, string? venue, DateTime performedUtc,
                                               SongRef song, int keyShift, int tempoPercent, int secondsPlayed)
    {
        // Repeated singer ids are collapsed first. With two or more distinct singers, every entry
        // written in this call gets the same new duet group string.
        var ids = singerIds.Distinct().ToList();
        string? duet = ids.Count > 1 ? Guid.NewGuid().ToString("N") : null;
        var result = new List<long>();
        foreach (var sid in ids)
        {
            // All of this singer's entries with the same song key are listed newest first, and
            // index 0 is the one kept.
            var dups = _store.History.Where(h => h.SingerId == sid && SameSong(h.Artist, h.Title, song)).OrderByDescending(h => h.PerformedUtc).ToList();
            if (dups.Count > 0)
            {
                var keep = dups[0];
                // With 0 seconds played, a newest entry that already has playtime is left
                // untouched and its id is still returned.
                if (secondsPlayed == 0 && keep.SecondsPlayed > 0) { result.Add(keep.Id); continue; } // safety rail
                // Older duplicates hand their performance rows to the kept entry before they are
                // removed.
                foreach (var d in dups.Skip(1)) { MovePerf(d.Id, keep.Id); _store.History.Remove(d); }
                int i = _store.History.FindIndex(h => h.Id == keep.Id);
                // The kept entry takes this night's details. A null catalog reference or file path
                // on the song keeps the old value.
                _store.History[i] = _store.History[i] with
                {
                    NightId = nightId, Venue = venue, PerformedUtc = performedUtc.ToUniversalTime(),
                    CatalogRef = song.CatalogRef ?? keep.CatalogRef, FilePath = song.FilePath ?? keep.FilePath,
                    KeyShift = keyShift, TempoPercent = tempoPercent, SecondsPlayed = secondsPlayed,
                    IsGuest = song.IsGuest, DuetGroup = duet,
                };
                // A performance row is added only when time was played, so a 0-second run updates
                // the entry without changing its count.
                if (secondsPlayed > 0) AddPerf(keep.Id, sid, nightId, venue, performedUtc, keyShift, tempoPercent, secondsPlayed, "app");
                result.Add(keep.Id);
            }
            else
            {
                long hid = _store.NextHistoryId++;
                _store.History.Add(new HistoryEntry(hid, sid, nightId, venue, performedUtc.ToUniversalTime(), song.Artist, song.Title,
                    song.CatalogRef, song.FilePath, keyShift, tempoPercent, secondsPlayed, song.IsGuest, duet, 0));
                if (secondsPlayed > 0) AddPerf(hid, sid, nightId, venue, performedUtc, keyShift, tempoPercent, secondsPlayed, "app");
                result.Add(hid);
            }
        }
        // The result holds one history id per distinct singer, in first-seen order.
        return result;
    }

    internal static bool SameSong(string artist, string title, SongRef song) =>
        TextNorm.SongKey(artist, title) == TextNorm.SongKey(song.Artist, song.Title);

    /// <summary>
    /// A null or empty search returns all of the singer's entries. Otherwise the text must appear
    /// in the artist or the title, ignoring case. Ties on time put the higher id first.
    /// </summary>
    public IReadOnlyList<HistoryEntry> ForSinger(long singerId, string? search = null) =>
        _store.History.Where(h => h.SingerId == singerId && (string.IsNullOrEmpty(search) || h.Artist.Contains(search, StringComparison.OrdinalIgnoreCase) || h.Title.Contains(search, StringComparison.OrdinalIgnoreCase)))
          .OrderByDescending(h => h.PerformedUtc).ThenByDescending(h => h.Id).ToList();

    public int PurgeOlderThan(DateTime cutoffUtc)
    {
        // Ids are gathered first so that performance rows of the purged entries go too. Only
        // entries strictly older than the cutoff are removed, and the return value counts history
        // entries only.
        var gone = _store.History.Where(h => h.PerformedUtc < cutoffUtc.ToUniversalTime()).Select(h => h.Id).ToHashSet();
        _store.Perf.RemoveAll(p => gone.Contains(p.HistoryId));
        return _store.History.RemoveAll(h => gone.Contains(h.Id));
    }

    public bool Delete(long historyId)
    {
        // Performance rows for the id are removed even when no history entry matched.
        var removed = _store.History.RemoveAll(h => h.Id == historyId) > 0;
        _store.Perf.RemoveAll(p => p.HistoryId == historyId);
        return removed;
    }

    public IReadOnlyList<HistoryEntry> All() => _store.History.ToList();

    public bool Relink(long historyId, string? catalogRef, string? filePath)
    {
        int i = _store.History.FindIndex(h => h.Id == historyId);
        if (i < 0) return false;
        // Null arguments clear the stored values, unlike RecordCompleted, which keeps old values
        // when given null.
        _store.History[i] = _store.History[i] with { CatalogRef = catalogRef, FilePath = filePath };
        return true;
    }

    /// <summary>
    /// The singer record itself stays. The return value counts removed history entries only.
    /// </summary>
    public int DeleteForSinger(long singerId)
    {
        _store.Perf.RemoveAll(p => p.SingerId == singerId);
        return _store.History.RemoveAll(h => h.SingerId == singerId);
    }

    /// <summary>
    /// The entry's TimesSung is set to its current number of performance rows, and a missing entry
    /// is ignored.
    /// </summary>
    private void Recount(long historyId)
    {
        int i = _store.History.FindIndex(h => h.Id == historyId);
        if (i < 0) return;
        _store.History[i] = _store.History[i] with { TimesSung = _store.Perf.Count(p => p.HistoryId == historyId) };
    }

    private void AddPerf(long historyId, long singerId, string nightId, string? venue, DateTime whenUtc, int key, int tempo, int secs, string source)
    {
        _store.Perf.Add(new PerformanceEntry(_store.NextPerfId++, historyId, singerId, nightId, venue, whenUtc.ToUniversalTime(), key, tempo, secs, source));
        Recount(historyId);
    }

    /// <summary>
    /// Only the receiving entry is recounted.
    /// </summary>
    private void MovePerf(long fromId, long toId)
    {
        for (int i = 0; i < _store.Perf.Count; i++) if (_store.Perf[i].HistoryId == fromId) _store.Perf[i] = _store.Perf[i] with { HistoryId = toId };
        Recount(toId);
    }

    /// <summary>
    /// Imported sings always add a performance row with 0 seconds and source "import". A new entry
    /// gets a trimmed artist and title and no duet group.
    /// </summary>
    public long RecordImported(long singerId, string nightId, string? venue, DateTime performedUtc, SongRef song, int keyShift, int tempoPercent)
    {
        var when = performedUtc.ToUniversalTime();
        var existing = _store.History.Where(h => h.SingerId == singerId && SameSong(h.Artist, h.Title, song))
                               .OrderByDescending(h => h.PerformedUtc).FirstOrDefault();
        long hid;
        if (existing is null)
        {
            hid = _store.NextHistoryId++;
            _store.History.Add(new HistoryEntry(hid, singerId, nightId, venue, when, song.Artist.Trim(), song.Title.Trim(),
                song.CatalogRef, song.FilePath, keyShift, tempoPercent, 0, song.IsGuest, null, 0));
        }
        else
        {
            hid = existing.Id;
            // De-dup / merge rule: if this (source,time) performance already exists, stop.
            if (_store.Perf.Any(p => p.HistoryId == hid && p.Source == "import" && p.PerformedUtc == when)) return hid;
            // Only a later time moves the entry forward. An entry at 22:00 given an import at
            // 21:00 stays as it is, and only the performance row and the recount are added.
            if (when > existing.PerformedUtc)
            {
                int i = _store.History.FindIndex(h => h.Id == hid);
                _store.History[i] = existing with { NightId = nightId, Venue = venue, PerformedUtc = when, KeyShift = keyShift, TempoPercent = tempoPercent };
            }
        }
        AddPerf(hid, singerId, nightId, venue, when, keyShift, tempoPercent, 0, "import");
        return hid;
    }

    public IReadOnlyList<PerformanceEntry> Performances(long historyId) =>
        _store.Perf.Where(p => p.HistoryId == historyId).OrderByDescending(p => p.PerformedUtc).ThenByDescending(p => p.Id).ToList();

    /// <summary>
    /// The work runs directly with no rollback, so changes made before an exception stay in the
    /// store.
    /// </summary>
    public void InBatch(Action work) => work();    // single-threaded store

    /// <summary>
    /// The source entry is not recounted or removed here.
    /// </summary>
    public void AbsorbPerformances(long fromHistoryId, long toHistoryId) => MovePerf(fromHistoryId, toHistoryId);
}
