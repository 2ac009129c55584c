using System;
using System.Collections.Generic;
using System.Linq;
using Headliner.Core.Singers;

namespace Headliner.Core.Rotation;

public sealed class QueuedSong
{
    /// <summary>
    /// Each queued item gets a fresh id, which Go, RemoveQueued and Finish use to find it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public SongRef Song { get; set; } = null!;
    public int KeyShift { get; set; }
    public int TempoPercent { get; set; } = 100;
    public bool Sung { get; set; }
}

public sealed class RotationSinger
{
    public long SingerId { get; set; }
    public string Name { get; set; } = "";
    public List<QueuedSong> Queue { get; } = new();
    public bool SungTonight { get; set; }
    public int SongsTonight { get; set; }
    public BreakType Marker { get; set; } = BreakType.None;
    public bool NeverSungBefore { get; set; }
    public DateTime AddedUtc { get; set; }
    public bool Active { get; set; } = true;
    public bool LockQueue { get; set; }
    /// <summary>
    /// Sung items stay in a locked queue but are not counted as pending, which decides Rotate
    /// versus Delete under Auto.
    /// </summary>
    public int PendingCount => Queue.Count(q => !q.Sung);
}

/// <summary>
/// An in-flight performance. Duets and group songs put several singers
/// on one song. One Performance covers them all.
/// </summary>
public sealed class Performance
{
    /// <summary>
    /// The first id is the singer whose queue supplied the song.
    /// </summary>
    public List<long> SingerIds { get; set; } = new();
    public SongRef Song { get; set; } = null!;
    public Guid? QueuedSongId { get; set; }
    public int KeyShift { get; set; }
    public int TempoPercent { get; set; } = 100;
    public DateTime StartedUtc { get; set; }
}
