using System;
using System.Collections.Generic;
using System.Linq;

namespace Headliner.Core.Catalog;

/// <summary>One (brand, song number) copy: a file in a folder the user pointed at.
/// Duplicate copies collapse into one <see cref="CatalogSong"/> with several versions.</summary>
public sealed record CatalogEntry(
    string Brand,
    string DiscId,                 // "PG504"
    string Track,                  // "07"
    string Artist,
    string Title,
    string Markers,                // "KVDGPB", may be ""
    string Format,                 // "CDG" / "MPG" / "MP4" / "WMV"
    string Path,
    int Confidence)
{
    /// <summary>
    /// "PG504" with "07" gives "PG504-07", with no track just "PG504", and with no disc "", which
    /// the relinker never indexes.
    /// </summary>
    public string SongNumber => DiscId.Length == 0 ? ""
        : Track.Length == 0 ? DiscId : DiscId + "-" + Track;

    /// <summary>"PG" from "PG504"; empty for pre-catalog files.</summary>
    public string BrandCode => new string(DiscId.TakeWhile(char.IsLetter).Take(2).ToArray()).ToUpperInvariant();
}

/// <summary>Brand record letters to brand names ("PI2001", "SC8125").
/// Case-insensitive, unknown codes pass through.</summary>
public static class KaraokeBrands
{
    /// <summary>
    /// Lookups ignore case, so "pi" finds Pioneer.
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PI"] = "Pioneer",
        ["SC"] = "Sound Choice",
        ["CB"] = "Chartbuster",
        ["SF"] = "Sunfly",
    };

    /// <summary>
    /// An unknown code comes back unchanged, so "XX" shows as "XX".
    /// </summary>
    public static string NameOf(string code) => Names.TryGetValue(code, out var n) ? n : code;

    /// <summary>Brand code for a brand name, singular or plural; empty when unknown.</summary>
    public static string CodeOfName(string word)
    {
        foreach (var kv in Names)
        {
            // The plural form also matches, so "Sunflys" or "Sound Choices" give a code.
            if (kv.Value.Equals(word, StringComparison.OrdinalIgnoreCase)
                || (kv.Value + "s").Equals(word, StringComparison.OrdinalIgnoreCase))
                return kv.Key;
        }
        // Empty when no brand name or plural matches.
        return "";
    }
}
