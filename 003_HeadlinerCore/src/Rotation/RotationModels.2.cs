namespace Headliner.Core.Rotation;

/// <summary>How a performer's entry may appear more than once in this list (PARITY §7.3 — the owner's rule).</summary>
public enum AfterSongRule
{
    /// <summary>No rule — blocking falls back to the venue's legacy global setting.</summary>
    Select = 0,
    /// <summary>Stays in place waiting for their turn; never blocked; played songs are marked.</summary>
    Rotate = 1,
    /// <summary>Unlimited picks in place; never blocked.</summary>
    Stay = 2,
    /// <summary>Leaves the list the moment they finish — the manual form of done-on-completion.</summary>
    Delete = 3,
    /// <summary>Nominal picks (default one): only the latest one is active; picking into the free slot
    /// blocks new picks, and the next unchosen song demotes them to history.</summary>
    Auto = 4,
}

/// <summary>How a performance ended.</summary>
public enum FinishKind { Completed, Stopped, Cancelled }

/// <summary>The marker on a newly added singer (PARITY DJ-05) — the info-card badges.</summary>
public enum NewSingerMarker { HasSungTonight, NewTonight, FirstTimeEver }
