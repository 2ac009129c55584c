using System.Text.Json;
using Headliner.Core.Catalog;

namespace Headliner.Host;

/// <summary>
/// Your own fixes to the catalog. The official pack is rebuilt
/// every so often, and anything written to it would be gone on
/// the next update. So the edits you make live in a file of their
/// own, which no update reaches.
///
/// Two kinds, both optional:
///
///   Swaps  — point at an entry (by how its artist and title read
///            now) and it asks for the reverse. No stored boolean:
///            asking again takes it off again rather than stacking
///            up. It only swaps the two strings, never which file
///            plays.
///
///   Added  — songs the pack never had: a file on disk, with the
///            artist and title it should be shown under.
/// </summary>
public sealed class SongEdits
{
    public static string FilePath =>
        Path.Combine(HostSettings.DataFolder, "songedits.json");

    public List<Swap> Swaps { get; set; } = [];
    public List<Added> AddedSongs { get; set; } = [];

    public static SongEdits Load()
    {
        try
        {
            // A file holding only the JSON literal null deserializes to null, which also falls
            // back to an empty set of edits.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SongEdits>(File.ReadAllText(FilePath))
                    ?? new SongEdits();
        }
        catch { /* an unreadable edits file shouldn't cost the library */ return new SongEdits { _unread = true }; }
        return new SongEdits();
    }

    // Set when the file was there but could not be read; saving over it would erase every edit it holds.
    private bool _unread;

    public void Save()
    {
        if (_unread) return;
        try
        {
            // The data folder may not exist before the first save.
            Directory.CreateDirectory(HostSettings.DataFolder);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* same again: we lose a remembered edit, not the library */ }
    }

    /// <summary>Asks for an entry's artist and title back the other way round — the same ask again takes it off again.</summary>
    public bool ToggleSwap(string shownArtist, string shownTitle)
    {
        // Stored swaps hold the pack's own order, but the host points at the entry as it reads
        // now, already swapped. So the stored title is matched against the shown artist; that is
        // how a second ask finds and removes the first.
        var i = Swaps.FindIndex(s =>
            HistoryRelinker.Key(s.Title, s.Artist) ==
            HistoryRelinker.Key(shownArtist, shownTitle));
        // Returns false when the swap was taken off and true when it was added.
        if (i >= 0) { Swaps.RemoveAt(i); return false; }
        Swaps.Add(new Swap(shownArtist, shownTitle));
        return true;
    }

    /// <summary>The entries as the pipeline should see them — with the hand edits folded in.</summary>
    public IEnumerable<CatalogEntry> Apply(IEnumerable<CatalogEntry> entries)
    {
        // Swaps are keyed by the pack's artist and title, so each entry is matched before anything
        // is exchanged.
        var swapped = Swaps.Select(s => HistoryRelinker.Key(s.Artist, s.Title)).ToHashSet();
        foreach (var e in entries)
        {
            // With no swaps, no key is built for any entry.
            yield return swapped.Count > 0 &&
                         swapped.Contains(HistoryRelinker.Key(e.Artist, e.Title))
                ? e with { Artist = e.Title, Title = e.Artist }
                : e;
        }

        // Added songs always come after every pack entry, whether swapped or not. With an empty
        // brand they show under "Added by hand".
        foreach (var a in AddedSongs)
            yield return new CatalogEntry(
                a.Brand.Length > 0 ? a.Brand : "Added by hand", "", "",
                a.Artist, a.Title, "",
                Path.GetExtension(a.Path).TrimStart('.').ToLowerInvariant(),
                a.Path, 100);
    }

    public sealed record Swap(string Artist, string Title);
    /// <summary>A song added by hand that the pack doesn't have.</summary>
    public sealed record Added(string Artist, string Title, string Path, string Brand = "");
}
