/*
 * Outcome of StagePlayer.Begin: Started, or false with the load failure's message.
 */
namespace Headliner.Core.Playback;

public record BeginResult(bool Started, string? Error);
