using Headliner.Core.Catalog;
using Headliner.Core.Rotation;

namespace Headliner.Host;

/// <summary>What a song row carries while dragged: a search result (Song, and Entry for a
/// one-copy row), or a queued song (Q) with the singer it came from (0 for none).</summary>
public sealed class DragSong
{
    public CatalogSong? Song { get; init; }
    public CatalogEntry? Entry { get; init; }
    public QueuedSong? Q { get; init; }
    public long FromSinger { get; init; }
    /// <summary>Dragged from the history view, so it is always copied.</summary>
    public bool FromHistory { get; init; }
    public string Title { get; init; } = "";
}
