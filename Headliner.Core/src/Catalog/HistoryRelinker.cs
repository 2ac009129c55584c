using System;
using System.Collections.Generic;
using Headliner.Core.Singers;

namespace Headliner.Core.Catalog;

/// <summary>Finds the catalog song behind a history row.</summary>
public sealed class HistoryRelinker
{
    /// <summary>The matcher's normalisation, so changing it changes matching.</summary>
    public static string Key(string artist, string title) => TextNorm.SongKey(artist, title);

    readonly Dictionary<string, CatalogSong> _byKey = new();
    readonly Dictionary<string, CatalogSong> _byNumber = new(StringComparer.OrdinalIgnoreCase);

    public HistoryRelinker(SongCatalog catalog)
    {
        foreach (var s in catalog.Songs)
        {
            // TryAdd keeps the first song per key, so catalogue order decides between songs with
            // identical text.
            _byKey.TryAdd(Key(s.Artist, s.Title), s);
            var alt = SwapArtist(s.Artist);
            // Indexing the swapped name lets "KENNY ROGERS" history find a "ROGERS, KENNY" song.
            if (alt != null) _byKey.TryAdd(Key(alt, s.Title), s);
            foreach (var v in s.Versions)
            {
                var n = v.SongNumber;
                // Copies without a disc give "" and are skipped; the first song claiming a number
                // keeps it, ignoring case.
                if (n.Length > 0) _byNumber.TryAdd(n, s);
            }
        }
    }

    /// <summary>By text alone; what the app falls back to when the copy has gone.</summary>
    public CatalogSong? FindByText(string artist, string title)
        => _byKey.TryGetValue(Key(artist, title), out var s) ? s
            : SwapArtist(artist) is { } alt && _byKey.TryGetValue(Key(alt, title), out s) ? s
            : null;

    /// <summary>"ROGERS, KENNY" -> "KENNY ROGERS". Null unless the name has exactly one
    /// comma with text on both sides, and null when the part after the comma is an article.</summary>
    public static string? SwapArtist(string artist)
    {
        if (string.IsNullOrWhiteSpace(artist)) return null;
        var comma = artist.IndexOf(',');
        // Rejects no comma, a leading comma, or a second comma.
        if (comma <= 0 || artist.IndexOf(',', comma + 1) >= 0) return null;
        var beforeComma = artist.Substring(0, comma).Trim();
        var afterComma = artist.Substring(comma + 1).Trim();
        if (beforeComma.Length == 0 || afterComma.Length == 0) return null;
        // "BEATLES, THE" stays as written rather than becoming "THE BEATLES".
        if (afterComma.Equals("the", StringComparison.OrdinalIgnoreCase) || afterComma.Equals("a", StringComparison.OrdinalIgnoreCase)
            || afterComma.Equals("an", StringComparison.OrdinalIgnoreCase))
            return null;
        return afterComma + " " + beforeComma;
    }

    /// <summary>Ref first, checked against its own song's text; text as the fallback.</summary>
    public CatalogSong? Find(HistoryEntry h)
    {
        var byText = FindByText(h.Artist, h.Title);
        // A number hit counts only when that song's text key equals the row's, so a number reused
        // for another song falls back to text.
        if (!string.IsNullOrWhiteSpace(h.CatalogRef) && _byNumber.TryGetValue(h.CatalogRef, out var s)
            && Key(s.Artist, s.Title) == Key(h.Artist, h.Title))
            return s;
        return byText;
    }

    /// <summary>The copy a history row should point at: the found song's copy with the row's
    /// number or file, else its best copy. Null when no song matches.</summary>
    public SongRef? Resolve(HistoryEntry h)
    {
        if (Find(h) is not { } s) return null;
        var v = s.Versions.FirstOrDefault(v =>
                    (v.SongNumber.Length > 0 && string.Equals(v.SongNumber, h.CatalogRef, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(h.FilePath) && string.Equals(v.Path, h.FilePath, StringComparison.OrdinalIgnoreCase)))
                ?? s.Best;
        return new SongRef(s.Artist, s.Title, v.SongNumber.Length > 0 ? v.SongNumber : null, v.Path);
    }

    /// <summary>The copy a history row points at now.</summary>
    public SongRef FromEntry(HistoryEntry h) => new(h.Artist, h.Title, h.CatalogRef, h.FilePath, h.IsGuest);

    /// <summary>Same number and same file, ignoring case; a missing value equals an empty one.</summary>
    public static bool SameTarget(SongRef a, SongRef b)
        => string.Equals(a.CatalogRef ?? "", b.CatalogRef ?? "", StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.FilePath ?? "", b.FilePath ?? "", StringComparison.OrdinalIgnoreCase);
}
