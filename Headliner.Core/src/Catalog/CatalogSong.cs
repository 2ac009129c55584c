using System;
using System.Collections.Generic;

namespace Headliner.Core.Catalog;

/// <summary>One song, possibly copied on several discs or in several formats.</summary>
public sealed class CatalogSong
{
    public int Id { get; init; }
    public string Artist { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>Copies, best first.</summary>
    public IReadOnlyList<CatalogEntry> Versions { get; init; } = Array.Empty<CatalogEntry>();
    /// <summary>
    /// Throws on an empty Versions, so every song needs at least one copy.
    /// </summary>
    public CatalogEntry Best => Versions[0];
}

public sealed record SearchHit(CatalogSong Song, int Score);
