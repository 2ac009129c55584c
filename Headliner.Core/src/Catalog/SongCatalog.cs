namespace Headliner.Core.Catalog;

/// <summary>
/// The built catalog: deduplicated songs, each with every disc that carries it. Tokens are resolved at build
/// time to integer song ids so the hundreds of thousands of postings stay small and searchable fast. Prefix
/// queries hang off a sorted token array, so "rol o" finds "Rolling"/"Rollins" without scanning everything.
/// </summary>
public sealed class SongCatalog
{
    private readonly List<CatalogSong> _songs = new();
    private readonly Dictionary<string, List<int>> _bySongNumber = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<int>> _byDiscDigits = new(StringComparer.OrdinalIgnoreCase);

    // Brand codes that actually appear in the catalog — used to recognise a brand search
    // rather than a song request.
    private readonly HashSet<string> _allBrands = new(StringComparer.OrdinalIgnoreCase);
    private readonly string[][] _songBrands;
    private readonly HashSet<string> _letterPrefixes = new(StringComparer.OrdinalIgnoreCase); // "cb", "uke"…
    // Disc numbers, for narrowing by a disc prefix ("bd007" → every BD007… track): the key you'd type,
    // then that disc's track ids. Sorted by key so a prefix's matches form one contiguous run.
    private List<(string disc, int id)> _discIndex = new();

    public int SongCount => _songs.Count;
    public int FileCount { get; }
    public IReadOnlyList<CatalogSong> Songs => _songs;

    /// <summary>
    /// The disc brands the words that narrowed the last <see cref="Search"/> resolved to ("CB", "BD"…) —
    /// empty when the query didn't name a brand or a disc prefix. Lets the UI say what it's doing
    /// instead of looking inert. The catalog itself stays UI-free.
    /// </summary>
    public IReadOnlyList<string> LastSearchBrands { get; private set; } = Array.Empty<string>();

    private readonly Dictionary<string, string> _artistDisplay = new();

    public SongCatalog(IEnumerable<CatalogEntry> entries)
    {
        // 1) collapse duplicates: same normalised artist+title is one song, however many discs carry it
        var groups = new Dictionary<string, List<CatalogEntry>>(StringComparer.Ordinal);
        int files = 0;
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Title)) continue;
            files++;
            var key = TextNorm.SongKey(e.Artist, e.Title);
            if (!groups.TryGetValue(key, out var bucket)) groups[key] = bucket = new List<CatalogEntry>();
            bucket.Add(e);
        }
        FileCount = files;

        // 2) build songs in a stable order; each song's versions: preferred pick first
        //    (higher confidence → karaoke-native format → shorter, tidier path → path)
        int nextId = 0;
        // Groups are processed in ordinal key order, so song ids stay the same for the same input.
        // The id also indexes the parallel token and brand arrays built below.
        foreach (var kv in groups.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var versions = kv.Value
                .OrderByDescending(v => v.Confidence)
                .ThenBy(v => FormatRank(v.Format))
                .ThenBy(v => v.Path.Length)
                .ThenBy(v => v.Path, StringComparer.Ordinal)
                .ToList();
            _songs.Add(new CatalogSong
            {
                Id = nextId++,
                Artist = Majority(versions, v => v.Artist),
                Title = Majority(versions, v => v.Title),
                Versions = versions
            });
        }

        // 3) index tokens → songs
        _titleTokens = new string[_songs.Count][];
        _artistTokens = new string[_songs.Count][];
        _songBrands = new string[_songs.Count][];
        var postings = new SortedDictionary<string, List<int>>(StringComparer.Ordinal);
        _byArtist = new SortedDictionary<string, List<int>>(StringComparer.Ordinal);
        foreach (var s in _songs)
        {
            var tt = TextNorm.Tokens(s.Title);
            var at = TextNorm.Tokens(s.Artist);
            _titleTokens[s.Id] = tt.ToArray();
            _artistTokens[s.Id] = at.ToArray();
            // Only two-letter brand codes are indexed. Search recognises a brand only by a
            // two-letter code.
            _songBrands[s.Id] = s.Versions.Select(v => v.BrandCode).Where(b => b.Length == 2).Distinct().ToArray();
            foreach (var b in _songBrands[s.Id]) _allBrands.Add(b);
            foreach (var tok in tt.Concat(at).Distinct())
            {
                if (!postings.TryGetValue(tok, out var list)) postings[tok] = list = new List<int>();
                list.Add(s.Id);
            }
            var akey = string.Join(' ', TextNorm.TokensNoArticle(s.Artist));
            if (akey.Length > 0)
            {
                // The first song's artist spelling becomes the display name for the whole
                // normalised artist key.
                if (!_byArtist.TryGetValue(akey, out var list)) { _byArtist[akey] = list = new List<int>(); _artistDisplay[akey] = s.Artist; }
                list.Add(s.Id);
            }
            foreach (var v in s.Versions)
                if (v.SongNumber.Length > 0)
                {
                    var sn = v.SongNumber;
                    if (!_bySongNumber.TryGetValue(sn, out var list)) _bySongNumber[sn] = list = new List<int>();
                    // A song can have several versions with the same song number, so duplicates
                    // are skipped.
                    if (!list.Contains(s.Id)) list.Add(s.Id);
                }
            // disc-number index, so searching just the number ("001") finds that disc's songs
            foreach (var v in s.Versions)
            {
                // Drops the leading letters and keeps everything from the first digit onward. For
                // example, "SC8123" becomes "8123", but "SC81-23" becomes "81-23", so the lookup
                // key can contain non-digits.
                var digits = new string(v.DiscId.SkipWhile(ch => !char.IsDigit(ch)).ToArray());
                // Fewer than three digits would match too many discs to be a useful disc-number
                // search.
                if (digits.Length < 3) continue;
                if (!_byDiscDigits.TryGetValue(digits, out var list)) _byDiscDigits[digits] = list = new List<int>();
                if (!list.Contains(s.Id)) list.Add(s.Id);
            }
        }
        // letter-prefix words that name a real disc family ("cb"→CB, "bd"→BD…) — if a word matches one,
        // it narrows to that disc; the rest of the words search within it.
        var discList = new List<(string disc, int id)>();
        foreach (var s in _songs)
            foreach (var v in s.Versions)
            {
                var discKey = DiscKey(v.DiscId);
                if (discKey.Length < 2) continue;
                discList.Add((discKey, s.Id));
                var letterPrefix = new string(discKey.TakeWhile(char.IsLetter).ToArray());
                // Only all-letter prefixes of 2 to 8 letters are stored, for example "CB" from
                // "CB4396". These are what IsDiscWord accepts as a bare brand word.
                if (letterPrefix.Length >= 2 && letterPrefix.Length <= 8) _letterPrefixes.Add(letterPrefix);
            }
        // Ordinal sorting here must match the ordinal comparisons in SongsOnDisc's binary search
        // and prefix scan.
        discList.Sort((a, b) => string.CompareOrdinal(a.disc, b.disc));
        _discIndex = discList;

        _tokens = postings.Keys.ToArray();
        // This stays parallel to _tokens because both come from the same SortedDictionary
        // enumeration.
        _postings = postings.Values.Select(l => l.ToArray()).ToArray();
    }

    private readonly string[][] _titleTokens;
    private readonly string[][] _artistTokens;
    private readonly SortedDictionary<string, List<int>> _byArtist;
    private readonly string[] _tokens;    // sorted unique tokens
    private readonly int[][] _postings;   // parallel to _tokens → song ids

    private static int FormatRank(string f) => f.ToLowerInvariant() switch
    {
        "zip" or "cdg" => 0,
        "mp3" => 1,
        "mp4" or "mkv" or "avi" => 2,
        "wmv" => 3,
        _ => 4
    };

    /// <summary>
    /// A song's karaoke-catalog key, the way you'd type it: BOTH letters and digits, case-insensitive ("MK1771",
    /// "cb4396", "QCR5023", "UKES9551").
    /// </summary>
    private static string DiscKey(string disc)
        => new string(disc.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Whether a song/file disc id belongs to the brand/prefix the user typed ("cbd" → CBD…, "cb4396" → CB4396…, "007" → 007…).</summary>
    public static bool DiscMatches(string discId, string prefix)
        => DiscKey(discId).StartsWith(DiscKey(prefix), StringComparison.Ordinal);

    /// <summary>Tracks whose disc key begins with the key ("CB001" → disc CB001 and CB0014 and CB0015): a
    /// binary search over the sorted disc index, gathering that contiguous run.</summary>
    private HashSet<int> SongsOnDisc(string key)
    {
        var ids = new HashSet<int>();
        int lo = 0, hi = _discIndex.Count;
        while (lo < hi)
        {
            // Unsigned right shift keeps the midpoint non-negative even if lo + hi passes
            // int.MaxValue. The loop leaves lo at the first entry that is not ordinally below the
            // key, which is where any run starting with that key begins.
            int mid = (lo + hi) >>> 1;
            if (string.CompareOrdinal(_discIndex[mid].disc, key) < 0) lo = mid + 1; else hi = mid;
        }
        // Stops at the first entry that doesn't start with the key. Ordinal sorting puts every key
        // with that prefix in one block, so nothing past it can match.
        for (int i = lo; i < _discIndex.Count && _discIndex[i].disc.StartsWith(key, StringComparison.Ordinal); i++)
            ids.Add(_discIndex[i].id);
        return ids;
    }

    /// <summary>Whether a word names a disc — a known brand prefix or an actual disc key with letters
    /// ("cb4396") — so it narrows by disc instead of meaning a song title.</summary>
    private bool IsDiscWord(string w, out string key)
    {
        key = DiscKey(w);
        if (key.Length < 2 || !key.Any(char.IsLetter)) return false;
        // An all-letter word counts only if it is a known disc family. A mixed word like "cb4396"
        // counts only if some disc key actually starts with it. Pure digits never reach here, so
        // they stay search terms.
        return key.All(char.IsLetter) ? _letterPrefixes.Contains(key) : SongsOnDisc(key).Count > 0;
    }

    /// <summary>
    /// Search with certainty ranking:
    ///  1. whole-term product brands narrow discs
    ///  2. broad words score songs
    ///  3. only broad-word misses get fuzzy recovery
    /// </summary>
    public IReadOnlyList<SearchHit> Search(string query, int limit = 50)
    {
        LastSearchBrands = Array.Empty<string>();
        var q = TextNorm.Tokens(query);
        if (q.Count == 0) return Array.Empty<SearchHit>();
        var brandCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var terms = new List<string>();
        var discSets = new List<(string key, HashSet<int> ids)>();
        foreach (var w in q)
        {
            // A two-letter word counts as a brand only if the catalog actually carries that brand.
            // Otherwise the word is looked up as a brand name, for example a spelled-out brand,
            // through KaraokeBrands.
            var brand = w.Length == 2 && _allBrands.Contains(w) ? w.ToUpperInvariant() : KaraokeBrands.CodeOfName(w);
            // Brands are checked before disc words, so a word that is both a known brand code and
            // a letter prefix narrows by brand.
            if (brand.Length == 2 && _allBrands.Contains(brand)) brandCodes.Add(brand);
            else if (IsDiscWord(w, out var key)) discSets.Add((key, SongsOnDisc(key)));
            else terms.Add(w);
        }

        var hits = new List<SearchHit>();
        if (brandCodes.Count > 0 || discSets.Count > 0)
        {
            hits = terms.Count == 0
                ? _songs.Where(s => BrandSongMatches(s)).Select(s => new SearchHit(s, 1)).ToList()
                : SearchWords(terms).Where(h => BrandSongMatches(h.Song)).ToList();
        }
        // Brands are reported only when the narrowed search found something. If it found nothing,
        // the whole query is retried as plain words below, and the UI must not claim a brand
        // filter was applied.
        if (hits.Count > 0) LastSearchBrands = brandCodes.Select(b => b.ToUpperInvariant())
            .Concat(discSets.Select(d => d.key)).ToArray();
        // The fallback searches every word, brand words included, so a title that happens to
        // contain a brand-like word can still be found.
        if (hits.Count == 0) hits = SearchWords(q);
        return hits.OrderByDescending(h => h.Score)
                   .ThenBy(h => h.Song.Artist, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(h => h.Song.Title, StringComparer.OrdinalIgnoreCase)
                   .Take(limit).ToList();

        // Every disc word must match (intersection), while a song needs just one of the named
        // brands (union).
        bool BrandSongMatches(CatalogSong s)
            => (brandCodes.Count == 0 || _songBrands[s.Id].Any(brandCodes.Contains))
               && discSets.All(d => d.ids.Contains(s.Id));
    }

    private List<SearchHit> SearchWords(List<string> q)
    {
        // 1) certainty pass first, no crossing over to the next word:
        //    a song with all typed words wins before fuzzy/recovered ranking gets a say.
        var hits = Run(q, fuzzy: false);

        // a lone run of digits is a disc number/key prefix ("001", "9026") — songs on that disc
        if (hits.Count == 0 && q.Count == 1 && q[0].All(char.IsDigit) && _byDiscDigits.TryGetValue(q[0], out var discHits))
            hits = discHits.Select(i => new SearchHit(_songs[i], 1)).ToList();

        // 2) certainty fallback: typos/garbled text only
        if (hits.Count == 0) hits = Run(q, fuzzy: true);

        // 3) partial success: if at least two words still match, drop only no-match words.
        if (hits.Count == 0 && q.Count >= 3)
        {
            // A word is kept if it matches anything by itself, even if it matches none of the
            // songs the other words matched.
            var kept = q.Where(w => MatchPrefix(w).Count > 0 || MatchFuzzy(w).Count > 0).ToList();
            // Runs only when some words were dropped and at least two remain. Re-running the same
            // word list would just repeat the failed fuzzy pass.
            if (kept.Count >= 2 && kept.Count < q.Count) hits = Run(kept, fuzzy: true);
        }
        return hits;
    }

    private List<SearchHit> Run(List<string> q, bool fuzzy)
    {
        Dictionary<int, int>? acc = null; // songId → score
        foreach (var w in q)
        {
            var cands = MatchPrefix(w);
            if (cands.Count == 0 && fuzzy) cands = MatchFuzzy(w);
            // One word with no candidates fails the whole query, because every word must match.
            if (cands.Count == 0) return new List<SearchHit>();
            var next = new Dictionary<int, int>();
            foreach (var (id, whole) in cands)
                if (acc == null || acc.ContainsKey(id))
                {
                    int prev = acc?[id] ?? 0;
                    next[id] = prev + WordScore(id, w, whole);
                }
            acc = next;
            // Once the intersection is empty, no later word can bring songs back, so the loop
            // stops early.
            if (acc.Count == 0) break;
        }
        if (acc == null) return new List<SearchHit>();
        var list = new List<SearchHit>(acc.Count);
        var qJoined = string.Join(' ', q);
        foreach (var (id, baseScore) in acc)
        {
            int score = baseScore;
            var t = string.Join(' ', _titleTokens[id]);
            var a = string.Join(' ', _artistTokens[id]);
            // Bonuses apply to the whole joined query. For example, typing "let it be" for title
            // tokens "let it be" adds 60 on top of the per-word scores, and a title merely
            // starting with it adds 25.
            if (t == qJoined) score += 60; else if (t.StartsWith(qJoined, StringComparison.Ordinal)) score += 25;
            if (a == qJoined) score += 40; else if (a.StartsWith(qJoined, StringComparison.Ordinal)) score += 15;
            // Capped at 5, so disc count breaks ties but cannot outweigh a single word-position
            // difference.
            score += Math.Min(_songs[id].Versions.Count, 5); // songs that live on many discs are well-known
            list.Add(new SearchHit(_songs[id], score));
        }
        return list;
    }

    private int WordScore(int id, string w, bool whole)
    {
        int best = 0;
        var tt = _titleTokens[id];
        var at = _artistTokens[id];
        for (int i = 0; i < tt.Length; i++)
            if (tt[i].StartsWith(w, StringComparison.Ordinal))
                best = Math.Max(best, (tt[i].Length == w.Length ? 12 : 8) + (i == 0 ? 4 : 0));
        for (int i = 0; i < at.Length; i++)
            if (at[i].StartsWith(w, StringComparison.Ordinal))
                best = Math.Max(best, (at[i].Length == w.Length ? 10 : 6) + (i == 0 ? 3 : 0));
        // a word that matched no title/artist token prefix: usable, but low
        return best > 0 ? best : (whole ? 5 : 2);
    }

    /// <summary>Every song that lives on this exact disc + track number (e.g. "SC001-07").</summary>
    public IReadOnlyList<CatalogSong> FindBySongNumber(string number)
    {
        number = number.Trim();
        if (_bySongNumber.TryGetValue(number, out var ids))
            return ids.Select(i => _songs[i]).ToList();
        // fallback: songs whose disc id equals the number
        var list = new List<CatalogSong>();
        foreach (var s in _songs)
            if (s.Versions.Any(v => string.Equals(v.DiscId, number, StringComparison.OrdinalIgnoreCase)))
                list.Add(s);
        return list;
    }

    public IReadOnlyList<string> AutocompleteArtists(string text, int limit = 10)
    {
        var prefix = string.Join(' ', TextNorm.TokensNoArticle(text));
        if (prefix.Length == 0) return Array.Empty<string>();
        var starts = new List<string>();
        var contains = new List<string>();
        foreach (var (k, _) in _byArtist)
        {
            // Artists whose key starts with the prefix come first, then those where the prefix
            // begins a later word. Within each group, artists with more songs come first.
            if (k.StartsWith(prefix, StringComparison.Ordinal)) starts.Add(k);
            else if (k.Contains(" " + prefix, StringComparison.Ordinal)) contains.Add(k);
        }
        return starts.OrderByDescending(k => _byArtist[k].Count).Concat(contains.OrderByDescending(k => _byArtist[k].Count))
                     .Take(limit).Select(k => _artistDisplay[k]).ToList();
    }

    public IReadOnlyList<CatalogSong> SongsByArtist(string artist)
    {
        var key = string.Join(' ', TextNorm.TokensNoArticle(artist));
        if (!_byArtist.TryGetValue(key, out var ids)) return Array.Empty<CatalogSong>();
        return ids.Select(i => _songs[i]).OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private Dictionary<int, bool> MatchPrefix(string prefix)
    {
        var set = new Dictionary<int, bool>(); // songId → matched the token exactly
        for (int i = LowerBound(prefix); i < _tokens.Length && _tokens[i].StartsWith(prefix, StringComparison.Ordinal); i++)
        {
            bool whole = _tokens[i].Length == prefix.Length;
            foreach (var id in _postings[i])
                if (!set.TryGetValue(id, out var was) || (whole && !was)) set[id] = whole;
        }
        return set;
    }

    // typo recovery: tokens within edit distance 1 that share the word's first letter and differ in length
    // by at most one; words shorter than 4 letters are not recovered.
    private Dictionary<int, bool> MatchFuzzy(string word)
    {
        var set = new Dictionary<int, bool>();
        if (word.Length < 4) return set;
        for (int i = 0; i < _tokens.Length; i++)
        {
            var tk = _tokens[i];
            // Filtering by length and first letter first is cheap, so the edit-distance check runs
            // only on plausible tokens. The first-letter check also assumes every stored token is
            // non-empty.
            if (Math.Abs(tk.Length - word.Length) <= 1 && tk[0] == word[0] && TextNorm.WithinOneEdit(word, tk))
                foreach (var id in _postings[i]) set[id] = false;
        }
        return set;
    }

    private int LowerBound(string value)
    {
        int lo = 0, hi = _tokens.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (string.CompareOrdinal(_tokens[mid], value) < 0) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private static string Majority(List<CatalogEntry> versions, Func<CatalogEntry, string> field)
        => versions.GroupBy(field).OrderByDescending(g => g.Count())
                   .ThenBy(g => g.Key.Length > 0 && char.IsLetterOrDigit(g.Key[0]) ? 0 : 1)
                   .ThenBy(g => g.Key, StringComparer.Ordinal).First().Key
                   .TrimStart('=', ' ');
}

/// <summary>
/// Per-song personal flags (Never playing / Favorite) — keyed so they survive the catalog being rebuilt.
/// Stored as one JSON file so the app can restore the useful things about its previous state at startup
/// without depending on the whole catalog snapshot.
/// </summary>
public sealed class SongFlags
{
    private readonly Dictionary<string, int> _map = new();

    /// <summary>
    /// Keys use the raw trimmed, lowercased artist and title rather than the catalog's normalised
    /// key, so the caller must pass the same spelling to find a flag again.
    /// </summary>
    public static string Key(string artist, string title) => (artist.Trim() + "|" + title.Trim()).ToLowerInvariant();

    public int Count => _map.Count;

    public SongFlag Get(string artist, string title) => _map.TryGetValue(Key(artist, title), out var f) ? (SongFlag)f : SongFlag.None;

    /// <summary>Flip a flag on/off; true if it's now on.</summary>
    public bool Toggle(string artist, string title, SongFlag flag)
    {
        var k = Key(artist, title);
        int cur = _map.TryGetValue(k, out var c) ? c : 0;
        // XOR flips just this flag's bits. An entry that drops to zero is removed, so the map only
        // ever holds songs with at least one flag set.
        cur ^= (int)flag;
        if (cur == 0) _map.Remove(k); else _map[k] = cur;
        return (cur & (int)flag) != 0;
    }

    public bool HasAny(string artist, string title, SongFlag mask) => (Get(artist, title) & mask) != 0;

    public static SongFlags Load(string path)
    {
        var f = new SongFlags();
        try
        {
            if (File.Exists(path))
                foreach (var (k, v) in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path)) ?? new())
                    if (v != 0) f._map[k] = v;
        }
        catch { /* start empty */ }
        return f;
    }

    public void Save(string path)
    {
        // The path must include a directory part, otherwise GetDirectoryName returns null and the
        // null-forgiving operator lets that through.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(_map, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
