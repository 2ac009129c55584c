/*
 * Immutable record types for singer data: a per-singer summary with last stage time and totals, a
 * song reference, a sung-history row, and a performance row that points back to a history row
 * through HistoryId.
 */
namespace Headliner.Core.Singers;

public sealed record SingerSummary(Singer Singer, DateTime? LastOnStageUtc, int TotalSongs, int TotalNights);
public sealed record SongRef(string Artist, string Title, string? CatalogRef = null, string? FilePath = null, bool IsGuest = false);
/// <summary>
/// Records compare by value across all fields, so two entries differing only in TimesSung, which
/// defaults to 0 when omitted, are unequal.
/// </summary>
public sealed record HistoryEntry(
    long Id, long SingerId, string NightId, string Venue, DateTime PerformedUtc,
    string Artist, string Title, string? CatalogRef, string? FilePath, int KeyShift, int TempoPercent, int SecondsPlayed,
    bool IsGuest, string? DuetGroup, int TimesSung = 0);
public sealed record PerformanceEntry(long Id, long HistoryId, long SingerId, string NightId, string Venue, DateTime PerformedUtc, int KeyShift, int TempoPercent, int SecondsPlayed, string? Source);
