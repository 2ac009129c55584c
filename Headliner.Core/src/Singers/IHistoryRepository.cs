using Headliner.Core.Catalog;

namespace Headliner.Core.Singers;

/// <summary>Per-singer history.</summary>
public interface IHistoryRepository
{
    /// <summary>Writes one history row per singer — the same performance credited everywhere.</summary>
    IReadOnlyList<long> RecordCompleted(
        IEnumerable<long> singerIds, string nightId, string? venue, DateTime performedUtc,
        SongRef song, int keyShift, int tempoPercent, int secondsPlayed);

    /// <summary>Lean per-singer query (no joins).</summary>
    IReadOnlyList<HistoryEntry> ForSinger(long singerId, string? search = null);

    int PurgeOlderThan(DateTime cutoffUtc);

    bool Delete(long historyId);

    /// <summary>Every history row.</summary>
    IReadOnlyList<HistoryEntry> All();

    bool Relink(long historyId, string catalogRef, string? filePath);

    /// <summary>Delete history: drops one singer's whole chart.</summary>
    int DeleteForSinger(long singerId);

    /// <summary>Writes one imported history row for a singer.</summary>
    long RecordImported(
        long singerId, string nightId, string? venue, DateTime performedUtc,
        SongRef song, int keyShift, int tempoPercent);

    /// <summary>The individual performances behind one history row.</summary>
    IReadOnlyList<PerformanceEntry> Performances(long historyId);

    /// <summary>Runs the work as one batch.</summary>
    void InBatch(Action work);

    /// <summary>Moves the performances of one history row onto another.</summary>
    void AbsorbPerformances(long fromHistoryId, long toHistoryId);
}
