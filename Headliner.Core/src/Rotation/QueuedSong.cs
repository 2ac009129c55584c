using Headliner.Core.Singers;

namespace Headliner.Core.Rotation;

/// <summary>A song a singer queued.</summary>
public sealed class QueuedSong
{
    /// <summary>
    /// A fresh identity per instance unless set at creation; Performance.QueuedSongId refers back
    /// to it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required SongRef Song { get; init; }
    /// <summary>Semitones up (+) or down (-), set at the queue.</summary>
    public int KeyShift { get; set; }
    /// <summary>Tempo as 50-150 percent: 100 is normal.</summary>
    public int TempoPercent { get; set; } = 100;

    /// <summary>
    /// Set once sung; sung songs stay in the queue but are skipped.
    /// </summary>
    public bool Sung { get; set; }
}
