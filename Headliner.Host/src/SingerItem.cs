using Headliner.Core.Rotation;

namespace Headliner.Host;

/// <summary>One row of the singer rotation: the singer, their seat number, their celebration
/// icon (empty when none), whether their highlight waits while they are on stage, and how far
/// the song on stage has played.</summary>
public sealed record SingerItem(RotationSinger Singer, int Position, string Icon, bool DeferHighlight, int ElapsedSeconds)
{
    /// <summary>The estimated wait before this singer's turn, from the rotation's average song time.</summary>
    public string Wait { get; init; } = "";
}
