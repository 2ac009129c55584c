/*
 * The rotation engine's answer when a song ends, kept by StagePlayer as LastFinish.
 */
namespace Headliner.Core.Rotation;

public record FinishResult(bool Saved, bool NeedsAfterSongChoice, IReadOnlyList<long> SingerIds);
