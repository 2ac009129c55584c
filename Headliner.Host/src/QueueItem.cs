using Headliner.Core.Rotation;

namespace Headliner.Host;

/// <summary>One row of the queue or history list. HistId is the history row (0 in the queue
/// view), and When is when it was sung, in local time (null in the queue view).</summary>
public sealed record QueueItem(QueuedSong Q, long HistId, DateTime? WhenUtc)
{
    public DateTime? When => WhenUtc?.ToLocalTime();
    public string Title => Q.Song.Title;
}
