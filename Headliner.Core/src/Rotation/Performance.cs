using Headliner.Core.Singers;

namespace Headliner.Core.Rotation;

/// <summary>The song currently on stage and who is singing it.</summary>
public sealed class Performance
{
    /// <summary>
    /// Can list more than one singer for a shared song.
    /// </summary>
    public required IReadOnlyList<long> SingerIds { get; init; }
    public required SongRef Song { get; init; }
    /// <summary>
    /// Null when the song on stage was not taken from a queue.
    /// </summary>
    public Guid? QueuedSongId { get; init; }
    /// <summary>Semitones played now; can differ from the queued value if changed on stage.</summary>
    public int KeyShift { get; set; }
    /// <summary>Tempo as 50-150 percent: 100 is normal.</summary>
    public int TempoPercent { get; set; } = 100;

    /// <summary>
    /// Set once when the song goes on stage.
    /// </summary>
    public DateTime StartedUtc { get; init; }
}
