/*
 * Finds CompuHost data folders by scanning well-known system folders and the roots of fixed drives
 * for folders whose names contain "compuhost" and that directly hold History.tps. Load then reads
 * that file through TpsReader and turns its history table into cleaned, validated rows, along with
 * a preview of counts, skip reasons, date range, top singers and near-duplicate names. Import must
 * run after Load because it takes the rows Load produced. It writes them in three ordered batches:
 * singers first to get their ids, then performances in chunks keyed by those ids, then
 * last-showed-up dates.
 */
using System.Globalization;
using System.Text;
using Headliner.Core.Singers;

namespace Headliner.Core.Import;

public static class CompuHostImporter
{
    public const string HistoryFile = "History.tps";

    public static List<string> FindInstalls()
    {
        var roots = new List<string>();
        // Null, blank or nonexistent folder paths are dropped here, so the overload only ever
        // scans folders that existed when the list was built.
        void Add(string? p) { if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p)) roots.Add(p); }

        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
        try
        {
            // Only fixed drives that report ready are added, because reading the root of a drive
            // that isn't ready throws.
            foreach (var d in DriveInfo.GetDrives())
                if (d.DriveType == DriveType.Fixed && d.IsReady) Add(d.RootDirectory.FullName);
        }
        catch { /* drive enumeration can be finicky; the known folders above still apply */ }

        // The same folder can come in twice, for example a drive root and a known folder on it, so
        // the overload removes duplicate roots case-insensitively.
        return FindInstalls(roots);
    }

    /// <summary>Look in these folders (and one level below each, for "a drive full of folders") for folders holding a CompuHost history.</summary>
    public static List<string> FindInstalls(IEnumerable<string> roots)
    {
        var found = new List<string>();
        void Consider(string dir)
        {
            // A folder can be reached from two roots, such as C:\Program Files\CompuHost from both
            // C:\ and C:\Program Files, so a case-insensitive check keeps each folder once.
            if (HistoryIn(dir) != null && !found.Contains(dir, StringComparer.OrdinalIgnoreCase)) found.Add(dir);
        }
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var child in SubfoldersOf(root))
            {
                // Two search shapes: root\CompuHost* and its children, or root\any\CompuHost* and
                // its children; a history folder deeper than that, such as C:\a\b\CompuHost, is
                // not reached.
                if (IsCompuHostName(child)) { Consider(child); foreach (var g in SubfoldersOf(child)) Consider(g); }
                else foreach (var grand in SubfoldersOf(child))
                        if (IsCompuHostName(grand)) { Consider(grand); foreach (var g in SubfoldersOf(grand)) Consider(g); }
            }
        }
        return found;
    }

    /// <summary>
    /// The trailing separator is trimmed first, otherwise GetFileName of "X\CompuHost\" would
    /// return an empty name and never match.
    /// </summary>
    private static bool IsCompuHostName(string dir) =>
        Path.GetFileName(dir.TrimEnd('\\', '/')).Contains("compuhost", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> SubfoldersOf(string dir)
    {
        // A folder that can't be listed yields no subfolders, so one denied folder doesn't stop
        // the whole scan.
        try { return Directory.GetDirectories(dir); } catch { return Array.Empty<string>(); }
    }

    private static string? HistoryIn(string dir)
    {
        // Returns the full path of History.tps matched case-insensitively, or null when the folder
        // has none or can't be read.
        try { return Directory.GetFiles(dir, "*.tps").FirstOrDefault(f => Path.GetFileName(f).Equals(HistoryFile, StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    // ---------- Every .tps file ----------

    private static readonly Dictionary<string, string> Meanings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["History.tps"] = "Singers and every song they sang (imported)",
        ["SongList.tps"] = "Song list (not imported: use Index Song List for your library)",
        ["Log.tps"] = "Show log (not imported yet)",
        ["SessionHistory.tps"] = "Show sessions (not imported yet)",
        ["EasyAutoEntry.tps"] = "Easy auto-entry settings (not imported)",
        ["Promo.tps"] = "Promo messages (not imported yet)",
        ["Modules.tps"] = "Program modules (not imported)",
        ["RSFolders.tps"] = "Folder settings (not imported)",
        ["Reference2.tps"] = "Reference data (not imported)",
        ["Remote.tps"] = "Remote settings (not imported)",
        ["Tips.tps"] = "Tips (not imported)",
        ["Tools.tps"] = "Button layouts (not imported)",
        ["kjm.tps"] = "Karaoke jukebox data (not imported)",
    };

    /// <summary>
    /// Lists only the top level, sorted by name ignoring case; names not in Meanings get the
    /// generic label, and only History.tps is flagged as the imported one.
    /// </summary>
    public static List<CompuHostFile> ListTpsFiles(string folder)
    {
        var list = new List<CompuHostFile>();
        try
        {
            foreach (var p in Directory.GetFiles(folder, "*.tps", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(p);
                Meanings.TryGetValue(name, out var meaning);
                list.Add(new CompuHostFile(name, p, new FileInfo(p).Length, meaning ?? "Other data (not imported)",
                    string.Equals(name, HistoryFile, StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch { /* unreadable folder */ }
        return list;
    }

    /// <summary>If this isn't itself a CompuHost folder, look one level down for one that is (covers pointing at the program folder).</summary>
    public static string? ResolveFolder(string folder)
    {
        if (HistoryIn(folder) != null) return folder;
        // Only the first child in enumeration order that holds a history is returned;
        // grandchildren are not searched.
        foreach (var child in SubfoldersOf(folder)) if (HistoryIn(child) != null) return child;
        return null;
    }

    // ---------- History ----------

    public static CompuHostData Load(string folder)
    {
        // Files are listed before any check so that even an error preview can show what the folder
        // contains.
        var files = ListTpsFiles(folder);
        var hist = HistoryIn(folder);
        if (hist == null)
            return new CompuHostData { Preview = new CompuHostPreview { Folder = folder, Files = files, Error = $"No {HistoryFile} was found in that folder." } };

        List<TpsTable> tables;
        try { tables = TpsReader.Read(hist); }
        catch (Exception e) { return new CompuHostData { Preview = new CompuHostPreview { Folder = folder, Files = files, Error = $"{HistoryFile} could not be read: {e.Message}" } }; }

        // The history table is recognised by its NAME and TITLE fields; the first table having
        // both is used.
        var t = tables.FirstOrDefault(x => x.Field("HIS:NAME") != null && x.Field("HIS:TITLE") != null);
        if (t == null)
            return new CompuHostData { Preview = new CompuHostPreview { Folder = folder, Files = files, Error = $"{HistoryFile} does not look like CompuHost's history file." } };

        var name = t.Field("HIS:NAME")!;
        var date = t.Field("HIS:DATE")!;
        var title = t.Field("HIS:TITLE")!;
        var artist = t.Field("HIS:ARTIST");
        var key = t.Field("HIS:KEYCHANGE");
        var tempo = t.Field("HIS:TEMPOCHANGE");

        var rows = new List<CompuHostRow>(t.Rows.Count);
        int noSinger = 0, noTitle = 0, badDate = 0;
        DateTime? first = null, last = null;

        foreach (var r in t.Rows)
        {
            // Values are cleaned before the emptiness checks, so a name made only of spaces counts
            // as missing. A row is counted under the first check it fails only: a row with neither
            // singer nor title adds to noSinger alone.
            var singer = CleanName(t.Str(r, name));
            var song = CleanText(t.Str(r, title));
            var art = CleanText(t.Str(r, artist));
            var when = t.Date(r, date);
            if (singer.Length == 0) { noSinger++; continue; }
            if (song.Length == 0) { noTitle++; continue; }
            if (when == null) { badDate++; continue; }

            // Key shifts are clamped to one octave, so 15 becomes 12 and -20 becomes -12. A tempo
            // change of -50..50 becomes a percentage, for example -10 gives 90; anything outside
            // that range falls back to 100.
            int k = t.Int(r, key);
            int pct = t.Int(r, tempo);
            rows.Add(new CompuHostRow
            {
                Singer = singer,
                Artist = art,
                Title = song,
                Date = when.Value,
                KeyShift = Math.Clamp(k, -12, 12),
                TempoPercent = pct is >= -50 and <= 50 ? 100 + pct : 100,
            });
            // The date range covers kept rows only, so skipped rows never widen it.
            if (first == null || when < first) first = when;
            if (last == null || when > last) last = when;
        }

        // Grouping ignores case, so "JO ANN" and "Jo Ann" are one singer, keyed by whichever
        // spelling came first.
        var bySinger = rows.GroupBy(r => r.Singer, StringComparer.OrdinalIgnoreCase).ToList();
        // Names the person might have meant twice: the same letters and digits with different spacing or punctuation.
        var possibleDupes = bySinger
            .GroupBy(g => LettersOnly(g.Key))
            .Where(g => g.Key.Length > 0 && g.Count() > 1)
            .Select(g => g.Select(x => x.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())
            .ToList();

        // Rows is the raw table size including skipped rows, while Performances counts only kept
        // rows. TopSingers is the ten largest groups, with ties left in grouping order.
        var preview = new CompuHostPreview
        {
            Folder = folder,
            Files = files,
            HasHistory = true,
            Rows = t.Rows.Count,
            Singers = bySinger.Count,
            Performances = rows.Count,
            SkippedNoSinger = noSinger,
            SkippedNoTitle = noTitle,
            SkippedBadDate = badDate,
            FirstDate = first,
            LastDate = last,
            TopSingers = bySinger.OrderByDescending(g => g.Count()).Take(10).Select(g => (g.Key, g.Count())).ToList(),
            PossibleDuplicates = possibleDupes,
        };
        return new CompuHostData { Preview = preview, Rows = rows };
    }

    /// <summary>Trim and squeeze spaces, which CompuHost's fixed-width names are full of.</summary>
    public static string CleanName(string? s) => CleanText(s);

    /// <summary>
    /// Control characters are dropped, runs of whitespace (tabs and line breaks too) become one
    /// space, and leading and trailing spaces vanish. For example, "  Jo \t Ann  " and "Jo\tAnn"
    /// become "Jo Ann", and null gives "".
    /// </summary>
    public static string CleanText(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch)) { pendingSpace = sb.Length > 0; continue; }
            if (char.IsControl(ch)) continue;
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lowercases letters and digits and drops everything else, so "Jo-Ann" and "jo ann" both give
    /// "joann" and get flagged. A name with no letters or digits gives an empty key, which is left
    /// out.
    /// </summary>
    private static string LettersOnly(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    // ---------- Import ----------

    /// <summary>
    /// Brings the file's history into Headliner. Singers match by name: a name already in
    /// Headliner is the same person, and a person imported here is there when they next turn up.
    /// </summary>
    public static CompuHostImportResult Import(CompuHostData data, ISingerRepository singers, IHistoryRepository history,
                                               IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var rows = data.Rows;
        int added = 0, matched = 0, done = 0, skipped = 0;

        // Singers map: name -> id
        var ids = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Both maps use the same case-insensitive key as the ids map below: the earliest date
        // becomes a new singer's creation date, and the latest feeds the showed-up update.
        var firstSeen = rows.GroupBy(r => r.Singer, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Min(r => r.Date), StringComparer.OrdinalIgnoreCase);
        var lastSeen = rows.GroupBy(r => r.Singer, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Max(r => r.Date), StringComparer.OrdinalIgnoreCase);

        history.InBatch(() =>
        {
            // One GetOrCreate per distinct name; isNew decides whether the name counts as added or
            // matched.
            foreach (var name in firstSeen.Keys)
            {
                ct.ThrowIfCancellationRequested();
                var (s, isNew) = singers.GetOrCreate(name, AtNoon(firstSeen[name]));
                ids[name] = s.Id;
                if (isNew) added++; else matched++;
            }
        });

        // Performances, a thousand at a time, each tagged with a source key built from its date
        const int chunk = 1000;
        // With 2,500 rows the batches cover 0–999, 1000–1999 and 2000–2499, and progress reports
        // 1000, 2000 and 2500 out of 2500.
        for (int start = 0; start < rows.Count; start += chunk)
        {
            ct.ThrowIfCancellationRequested();
            // from and to are fresh locals on each pass, so every batch lambda works on its own
            // range.
            int from = start, to = Math.Min(start + chunk, rows.Count);
            history.InBatch(() =>
            {
                for (int i = from; i < to; i++)
                {
                    var r = rows[i];
                    // A row whose singer got no id in the first batch is counted as skipped
                    // instead of recorded.
                    if (!ids.TryGetValue(r.Singer, out var sid)) { skipped++; continue; }
                    // The source key is the night's date in invariant culture, so 8 March 2019
                    // always gives "ch-2019-03-08" whatever the machine's locale.
                    history.RecordImported(sid, "ch-" + r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null, AtNoon(r.Date), new SongRef(r.Artist, r.Title, null, null, false), r.KeyShift, r.TempoPercent);
                    done++;
                }
            });
            progress?.Report((Math.Min(to, rows.Count), rows.Count));
        }

        // Showed-up dates: only move a singer's last-seen date forward, and only when the import actually came after it
        history.InBatch(() =>
        {
            foreach (var (name, sid) in ids)
            {
                // A singer who can't be read back is passed over. The date only moves forward: a
                // stored 2021 visit beats a 2019 CompuHost night and is left as it is.
                var s = singers.Get(sid);
                if (s == null) continue;
                var seen = AtNoon(lastSeen[name]);
                if (s.LastShowedUpUtc == null || s.LastShowedUpUtc < seen) singers.MarkShowedUp(sid, seen);
            }
        });

        // The N0 format uses the current culture's thousands separators in the summary text.
        return new CompuHostImportResult(added, matched, done, skipped, $"{done:N0} performances read from CompuHost for {ids.Count:N0} singers ({added:N0} new singers, {matched:N0} already in Headliner).");
    }

    /// <summary>CompuHost keeps a night's date, not a time. Noon UTC so it lands on the same day in most time zones.</summary>
    private static DateTime AtNoon(DateTime d) => new(d.Year, d.Month, d.Day, 12, 0, 0, DateTimeKind.Utc);
}
