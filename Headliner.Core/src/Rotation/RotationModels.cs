namespace Headliner.Core.Rotation;

/// <summary>What happens to a singer in the rotation once their song ends.</summary>
public enum AfterSongRule
{
    /// <summary>The host chooses each time, answering through ResolveAfterSong.</summary>
    Select = 0,
    /// <summary>Moves to the back of the rotation.</summary>
    Rotate = 1,
    /// <summary>Keeps their place.</summary>
    Stay = 2,
    /// <summary>Leaves the rotation.</summary>
    Delete = 3,
    /// <summary>Moves to the back while songs are still waiting, otherwise leaves.</summary>
    Auto = 4,
}

/// <summary>How a performance ended.</summary>
public enum FinishKind { Completed, Stopped, Cancelled }

/// <summary>The marker on a newly added singer — the info-card badges.</summary>
public enum NewSingerMarker { HasSungTonight, NewTonight, FirstTimeEver }
