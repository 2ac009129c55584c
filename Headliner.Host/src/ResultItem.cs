using Headliner.Core.Catalog;

namespace Headliner.Host;

/// <summary>One row of the search results: a song, its flag, and the copy the row stands for.
/// OneCopy is false when duplicates are collapsed and the row stands for every copy.</summary>
public sealed record ResultItem(CatalogSong Song, SongFlag Flag, CatalogEntry Entry, bool OneCopy)
{
    public string Artist => Song.Artist;
    public string Title => Song.Title;
    /// <summary>True when the info mark has something to open: facts, or locked facts to unlock.</summary>
    public bool HasFacts => SongFactsStore.Has(Artist, Title) || SongFactsStore.HasLocked(Artist, Title);
}
