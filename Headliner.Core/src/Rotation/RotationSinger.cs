namespace Headliner.Core.Rotation;

/// <summary>One singer's state in the rotation.</summary>
public sealed class RotationSinger
{
    /// <summary>
    /// Fixed for the night; Performance.SingerIds holds these values.
    /// </summary>
    public required long SingerId { get; init; }
    public required string Name { get; set; }

    /// <summary>False while away from the rotation.</summary>
    public bool Active { get; set; } = true;

    /// <summary>True once this singer has sung tonight.</summary>
    public bool SungTonight { get; set; }

    /// <summary>
    /// Read by the rotation engine when handling this singer's queue.
    /// </summary>
    public bool LockQueue { get; set; }

    /// <summary>Songs in the queue not yet sung.</summary>
    public int PendingCount => Queue.Count(q => !q.Sung);

    /// <summary>Songs sung tonight.</summary>
    public int SongsTonight { get; set; }

    /// <summary>True for a singer who has never sung before.</summary>
    public bool NeverSungBefore { get; init; }

    /// <summary>When this singer joined the rotation tonight.</summary>
    public DateTime AddedUtc { get; init; }

    /// <summary>
    /// Order matters: NextSong takes the first unsung entry in list order.
    /// </summary>
    public List<QueuedSong> Queue { get; } = [];

    /// <summary>
    /// Null when every queued song has been sung or the queue is empty.
    /// </summary>
    public QueuedSong? NextSong => Queue.FirstOrDefault(q => !q.Sung);

    /// <summary>Marker for the roster.</summary>
    public NewSingerMarker Marker => SungTonight
        ? NewSingerMarker.HasSungTonight
        : NeverSungBefore
            ? NewSingerMarker.FirstTimeEver
            : NewSingerMarker.NewTonight;
}
