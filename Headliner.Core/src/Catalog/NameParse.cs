using System.Text.RegularExpressions;

namespace Headliner.Core.Catalog;

/// <summary>What one file name yields before it is made sense of as artist and title.</summary>
public sealed record NameParts(string Disc, string Track, string First, string Second, bool Confident);

/// <summary>Which way a folder's names run, decided once from the collection taken as a whole.</summary>
/// <remarks>Judging order one file at a time stumbles the moment a title happens to read the other
/// way ("U2 - One" exists). Read together, the files in a folder show which way round that
/// folder's titles run; where a folder has no lean, the overall lean is used, and with none
/// at all the artist is taken to come first.</remarks>
public sealed class OrderVotes
{
    private readonly Dictionary<string, int> _folder = new(StringComparer.OrdinalIgnoreCase);
    private int _global;

    public void Add(string folder, int vote)
    {
        // Votes add up per folder and overall alike; one folder can cancel its own lean to zero.
        _folder[folder] = _folder.GetValueOrDefault(folder) + vote;
        _global += vote;
    }

    /// <summary>True if this folder's first part is the artist. Unvoted folders take the global lean.</summary>
    public bool For(string folder)
    {
        // A folder whose votes sum to zero falls back to the global total, and a zero total reads
        // as artist first.
        int v = _folder.TryGetValue(folder, out var x) && x != 0 ? x : _global;
        return v >= 0; // "Artist - Title" is the near-universal shape of these file names
    }
}

public static class NameReader
{
    /// <summary>
    /// D is a disc code of letters then a digit, such as "ZC-001" or "SF 123"; N is an optional
    /// track of up to three digits after a dash; R is everything left.
    /// </summary>
    static readonly Regex Lead = new(
        @"^(?<D>[A-Za-z]{1,10}[- ]?\d[A-Za-z0-9]*)(?:\s*-\s*(?<N>\d{1,3}[A-Za-z]?))?\s*(?:-|\s)\s*(?<R>\S.*)$",
        RegexOptions.Compiled);

    static string Clean(string s)
    {
        s = s.Replace('–', '-').Replace('—', '-').Replace('‒', '-').Trim();
        // Underscores become spaces only in names with no space and at least two underscores, e.g.
        // "Artist_-_Some_Title".
        if (!s.Contains(' ') && s.Count(c => c == '_') >= 2) s = s.Replace('_', ' ');
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    static (string First, string Second) Split(string rest)
    {
        // A dash splits only when a space sits on at least one side, so "Jay-Z" stays whole; a
        // name with no such dash falls through to a bare-hyphen split below.
        var parts = Regex.Split(rest, @"\s+-\s+|\s+-(?=\S)|(?<=\S)-\s+")
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (parts.Count == 0) return ("", "");
        if (parts.Count == 1)
        {
            var h = parts[0].Split('-');
            // A bare hyphen splits only when it gives exactly two non-empty halves; otherwise the
            // whole text is treated as the second part.
            return h.Length == 2 && h[0].Trim().Length > 0 && h[1].Trim().Length > 0
                ? (h[0].Trim(), h[1].Trim()) : ("", parts[0]);
        }
        // Extra dashed parts are joined back into the second part, so titles with " - " in them
        // survive.
        return (parts[0], string.Join(" - ", parts.Skip(1)));
    }

    /// <summary>Read a file name with no knowledge of the folder: "ZC-001 - Artist - Title",
    /// optionally with a track mark. Only the name is read.</summary>
    public static NameParts? Smart(string raw)
    {
        var name = Clean(raw);
        if (name.Length == 0) return null;

        var disc = ""; var track = ""; var rest = name; var confident = false;
        var m = Lead.Match(name);
        if (m.Success) { disc = m.Groups["D"].Value.Trim(); track = m.Groups["N"].Value; rest = m.Groups["R"].Value; confident = true; }
        else
        {
            // A letter brand with no number ("EKO - ..."): the bar for that is higher
            // because words do appear there, and "TV - Top Trending" is a real song.
            var b = Regex.Match(name, @"^[A-Za-z]{2,5}\s+-\s+(?<R>.+\s+-\s+.+)$");
            if (b.Success) rest = b.Groups["R"].Value;
        }

        var (first, second) = Split(rest);
        // With no disc code in front, a name that does not split is not trusted.
        if (first.Length == 0 && second.Length > 0 && !m.Success) confident = false;
        return new NameParts(disc, track, first, second, confident && first.Length > 0);
    }

    /// <summary>Read a file name with the user's own template, counted left to right.</summary>
    public static NameParts? Template(string raw, string pattern)
    {
        var re = BuildTemplate(pattern);
        if (re is null) return null;
        var name = Clean(raw);
        var m = re.Match(name);
        string G(string n) => m.Groups[n].Success ? m.Groups[n].Value.Trim() : "";

        return m.Success ? new NameParts(G("D"), G("N"), G("A"), G("T"), true) : null;
    }

    static readonly Dictionary<string, Regex?> _tcache = [];

    /// <summary>A template becomes a regex once per distinct pattern, not once per file.</summary>
    static Regex? BuildTemplate(string pattern)
    {
        lock (_tcache)
        {
        if (_tcache.TryGetValue(pattern, out var cached)) return cached;
        var sb = new System.Text.StringBuilder(@"^\s*");
        var lit = new System.Text.StringBuilder();
        void Flush() { if (lit.Length == 0) return; sb.Append(Regex.Escape(lit.ToString()).Replace(@"\ ", @"\s*")); lit.Clear(); }
        var seen = new HashSet<char>();
        foreach (var c in pattern)
        {
            var g = c switch { 'D' => "(?<D>[A-Za-z]{1,10}[- ]?\\d[A-Za-z0-9]*)", 'N' => @"(?<N>\d{1,3}[A-Za-z]?)", 'A' => "(?<A>.+?)", 'T' => "(?<T>.+?)", _ => null };
            if (g is null) { lit.Append(c); continue; }
            // A placeholder used twice makes the template unusable; that null result is cached as
            // well.
            if (!seen.Add(c)) { _tcache[pattern] = null; return null; }
            Flush(); sb.Append(g);
        }
        Flush();
        sb.Append(@"\s*$");
        Regex? re = null;
        // A template without T yields no regex, since a title is required.
        try { if (seen.Contains('T')) re = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
        catch { }
        return _tcache[pattern] = re;
        }
    }

    /// <summary>True if this part reads as "Last, First".</summary>
    static bool LooksLastFirst(string s)
    {
        var i = s.IndexOf(',');
        // Exactly one comma, not at the start, is needed for "Last, First".
        if (i <= 0 || s.IndexOf(',', i + 1) >= 0) return false;
        var tail = s[(i + 1)..].Trim();
        // a title legitimately ends with ", The" / "Part Two, The": that is an article, not a person
        if (tail.Length == 0 || tail.Equals("The", StringComparison.OrdinalIgnoreCase) ||
            tail.Equals("A", StringComparison.OrdinalIgnoreCase) || tail.Equals("An", StringComparison.OrdinalIgnoreCase)) return false;
        // Each side may hold at most two words, so a long title with a comma is not taken for a
        // name.
        return tail.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 2
            && s[..i].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 2;
    }

    static bool EndsWithArticle(string s)
        => Regex.IsMatch(s, @",\s*(The|A|An)$", RegexOptions.IgnoreCase);

    /// <summary>Both orders are common, and per file the two share a shape ("A - B" either way
    /// round is just artist dash title). Counted over a whole folder the verdict is clearer,
    /// because one collection tends to run the same way throughout.</summary>
    public static OrderVotes DecideOrder(IEnumerable<(string Folder, NameParts P)> items)
    {
        var votes = new OrderVotes();
        foreach (var (folder, p) in items)
        {
            if (p.Second.Length == 0) continue;
            int v = 0;
            // Each name casts at most one vote, its sign taken from the net of these four checks.
            if (LooksLastFirst(p.First)) v++; // "Houston, Whitney" first: names run artist first
            if (LooksLastFirst(p.Second)) v--;
            if (EndsWithArticle(p.Second)) v++; // "Low, A" second reads as a title, so the first part is the artist
            if (EndsWithArticle(p.First) && !LooksLastFirst(p.First)) v--;
            if (v != 0) votes.Add(folder, v > 0 ? 1 : -1);
        }
        return votes;
    }

    /// <summary>Read the two remaining parts given which way round this folder runs them.</summary>
    public static (string Artist, string Title) Resolve(NameParts p, bool artistFirst)
    {
        // A name with only one part, in either place, is read as a title with no artist.
        if (p.Second.Length == 0) return ("", FixTitle(p.First));
        var (a, t) = artistFirst || p.First.Length == 0 ? (p.First, p.Second) : (p.Second, p.First);
        return (FixArtist(a), FixTitle(t));
    }

    static string FixArtist(string a)
    {
        a = a.Trim();
        // "Houston, Whitney" reads "Whitney Houston"
        if (LooksLastFirst(a))
        {
            var i = a.IndexOf(',');
            var last = a[(i + 1)..].Trim();
            // "Houston, Whitney" becomes "Whitney Houston".
            return (last + " " + a[..i].Trim()).Trim();
        }
        return EndsWithArticle(a) ? MoveArticle(a) : a;
    }

    static string FixTitle(string t) { t = t.Trim(); return EndsWithArticle(t) ? MoveArticle(t) : t; }

    /// <summary>"Some Kind of Wonderful, The" reads "The Some Kind of Wonderful" in English.</summary>
    static string MoveArticle(string s)
    {
        var i = s.LastIndexOf(',');
        // Splits at the last comma, so "Wonderful, The" becomes "The Wonderful".
        return (s[(i + 1)..].Trim() + " " + s[..i].Trim()).Trim();
    }
}
