/*
 * Scans a song folder for karaoke files, reads an artist and title from each file name, and writes
 * the result as a CSV library list. Run can load the existing list to append to, repoints its
 * entries when the folder has moved, and skips files already listed by full path. When duplicates
 * are set to Skip, it also skips songs whose artist-title key is already present. Names are read
 * either by NameReader.Smart, with a per-folder order decided over the whole collection, or by a
 * user template. Write then replaces the list through a temporary file.
 */
using System.IO.Compression;
using System.Text;

namespace Headliner.Core.Catalog;

public static class CatalogImporter
{
    /// <summary>
    /// Extensions are compared after lowercasing, so entries here must stay lowercase.
    /// </summary>
    private static readonly string[] VideoExt = [".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".mpg", ".mpeg", ".webm"];
    private static readonly string[] AudioExt = [".mp3", ".wav", ".ogg", ".flac", ".m4a", ".wma", ".aac"];

    public static ImportResult Run(ImportOptions options, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var res = new ImportResult();
        if (!Directory.Exists(options.SourceFolder))
            throw new DirectoryNotFoundException("The song folder was not found: " + options.SourceFolder);
        if (string.IsNullOrWhiteSpace(options.PlanPath))
            throw new InvalidOperationException("Choose where to keep the library list first.");

        List<CatalogEntry> entries = [];
        // Without Append the old list is ignored, so the written file holds only this scan's
        // files; the old one is backed up further down.
        if (options.Append && File.Exists(options.PlanPath))
            entries = [.. CatalogCsv.Load(options.PlanPath)];

        res.FilesBefore = entries.Count;
        res.SongsBefore = new SongCatalog(entries).SongCount;

        var newRoot = Path.GetFullPath(options.SourceFolder);

        // If this list was built against a different folder, repoint its entries first. Paths
        // may be recorded as Windows ("Karaoke\x.cdg") or POSIX relative ("Karaoke/x.cdg"),
        // and may already be absolute from a previously moved folder; normalise them all.
        string prev = string.IsNullOrWhiteSpace(options.PreviousRoot) ? newRoot : options.PreviousRoot;
        // For example, with prev "C:\Songs" on Windows, "./Karaoke/x.cdg" becomes
        // "C:\Songs\Karaoke\x.cdg"; rooted paths come back unchanged.
        string ToAbsolute(string p)
        {
            var w = p.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (w.StartsWith("." + Path.DirectorySeparatorChar)) w = w[2..];
            return Path.IsPathRooted(w) ? w : Path.Combine(prev, w);
        }
        // Trailing separators are trimmed and case is ignored, so "C:\Songs\" and "c:\songs" count
        // as one root. An empty PreviousRoot makes prev equal newRoot, which leaves entries
        // untouched.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(prev)), Path.TrimEndingDirectorySeparator(newRoot), StringComparison.OrdinalIgnoreCase))
            entries = [.. entries.Select(e =>
            {
                var p = ToAbsolute(e.Path);
                // Only entries whose path actually changes get a new record.
                return Path.IsPathRooted(p) && p == e.Path ? e : e with { Path = p };
            })];
        // A path that GetFullPath rejects is kept raw, so the entry still counts as present.
        var existingPaths = entries.Select(e =>
        {
            try { return Path.GetFullPath(ToAbsolute(e.Path)); }
            catch { return e.Path; }
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingKeys = entries.Select(e => TextNorm.SongKey(e.Artist, e.Title)).ToHashSet(StringComparer.Ordinal);

        progress?.Report("Looking for karaoke files...");
        List<(string File, string Fmt)> found = [];
        var fsOpts = new EnumerationOptions { RecurseSubdirectories = options.IncludeSubfolders, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        // Files with the System attribute and unreadable folders are left out.
        var present = Directory.EnumerateFiles(options.SourceFolder, "*", fsOpts).ToList();
        foreach (var f in present)
        {
            ct.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".zip" && options.Zip) found.Add((f, "zip"));
            else if (ext == ".cdg" && options.Cdg && AudioExt.Any(a => File.Exists(f[..^4] + a))) found.Add((f, "cdg"));
            else if (VideoExt.Contains(ext) && options.Video) found.Add((f, ext.TrimStart('.')));
        }
        res.Scanned = found.Count;

        progress?.Report($"Reading {found.Count:N0} file names...");
        var parsed = new List<(string File, string Fmt, NameParts? P)>();
        foreach (var (file, fmt) in found)
        {
            ct.ThrowIfCancellationRequested();
            var stem = Path.GetFileNameWithoutExtension(file);
            parsed.Add((file, fmt, options.SmartDetect ? NameReader.Smart(stem) : NameReader.Template(stem, options.Pattern)));
        }

        // Read the whole collection once: which folders follow "Artist - Title" and which
        // "Title - Artist", judged from the names alone, backing off where both appear.
        var order = options.SmartDetect
            ? NameReader.DecideOrder(parsed.Where(x => x.P is not null).Select(x => (Path.GetDirectoryName(x.File) ?? "", x.P!)))
            : null;

        List<CatalogEntry> added = [];
        int sorted = 0;
        foreach (var (file, fmt, p) in parsed)
        {
            ct.ThrowIfCancellationRequested();
            if (++sorted % 500 == 0) progress?.Report($"Sorting {sorted:N0} of {parsed.Count:N0}...");
            // Gives the path relative to the song folder, with forward slashes; it is what gets
            // stored and reported.
            var rel = Norm(Path.GetRelativePath(newRoot, file));

            // Every failure is counted, but only the first 200 names are kept for display.
            if (p is null || (p.First.Length == 0 && p.Second.Length == 0))
            {
                res.NotRecognized++;
                if (res.NotRecognizedFiles.Count < 200) res.NotRecognizedFiles.Add(rel);
                continue;
            }

            (string Artist, string Title) pick;
            if (!options.SmartDetect)
            {
                // With a template, group A is taken as the artist and group T as the title, with
                // no reordering.
                pick = (p.First, p.Second);
            }
            else pick = NameReader.Resolve(p, order!.For(Path.GetDirectoryName(file) ?? ""));

            var artist = pick.Artist; var title = pick.Title;

            // A title is always required; an empty artist is accepted only when the name carried a
            // disc code.
            if (title.Length == 0 || (artist.Length == 0 && p.Disc.Length == 0))
            {
                res.NotRecognized++;
                if (res.NotRecognizedFiles.Count < 200) res.NotRecognizedFiles.Add(rel);
                continue;
            }
            // Checked after parsing, so a listed file whose name cannot be read counts as
            // NotRecognized rather than AlreadyInList.
            if (existingPaths.Contains(Path.GetFullPath(file)))
            {
                res.AlreadyInList++; continue;
            }

            var key = TextNorm.SongKey(artist, title);
            // In any other duplicate mode the file is added even when its key is already present.
            if (options.Duplicates == DuplicateMode.Skip && existingKeys.Contains(key)) { res.DuplicatesSkipped++; continue; }

            // Recording the path and key here also catches repeats within this same scan.
            existingPaths.Add(Path.GetFullPath(file));
            existingKeys.Add(key);

            // The brand is the disc code's leading letters in upper case, e.g. "zc-001" gives
            // "ZC"; it is empty when the code starts with a digit.
            var brand = new string([.. p.Disc.TakeWhile(char.IsLetter)]).ToUpperInvariant();
            added.Add(new CatalogEntry(brand, p.Disc, p.Track, artist, title, "", fmt, rel, p.Confident ? 90 : 60));
        }
        res.Added = added.Count;

        // What we will publish: the files already there plus the new ones.
        var all = entries.Concat(added).ToList();
        res.FilesAfter = all.Count;
        res.SongsAfter = new SongCatalog(all).SongCount;

        ct.ThrowIfCancellationRequested();
        progress?.Report("Saving the library list...");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.PlanPath))!);
        // Keep the last copy as a backup before the refreshed one is written.
        if (!options.Append && File.Exists(options.PlanPath))
        {
            // The year-first, fixed-width stamp sorts by time when the names are compared as text.
            res.BackupPath = options.PlanPath + ".before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(options.PlanPath, res.BackupPath, overwrite: true);
            PruneBackups(options.PlanPath, keep: 5);
        }
        Write(options.PlanPath, all);
        return res;
    }

    /// <summary>Keep the most recent backups only, so repeated Make-A-List presses do not pile up.</summary>
    static void PruneBackups(string planPath, int keep)
    {
        // Errors are swallowed so that pruning backups can never fail an import that has already
        // succeeded.
        try
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(planPath))!);
            // Newest names sort first, so Skip(keep) leaves the five most recent backups and
            // deletes the rest.
            foreach (var old in dir.GetFiles(Path.GetFileName(planPath) + ".before-*")
                                   .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                                   .Skip(keep))
                try { old.Delete(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// For example, "\Karaoke\x.cdg" becomes "Karaoke/x.cdg".
    /// </summary>
    static string Norm(string p) => p.Replace('\\', '/').TrimStart('/');

    /// <summary>Rewrite the whole list through a temporary file that then replaces it (a crash
    /// never leaves a half-written list), gzip-compressed when the target ends in ".gz".</summary>
    public static void Write(string path, IEnumerable<CatalogEntry> entries)
    {
        // The temporary file sits beside the target, so the final move is a rename within one
        // folder.
        var tmp = path + ".tmp";
        // The nested usings close the writer and the gzip stream, flushing them, before the file
        // is moved.
        using (var fileOut = File.Create(tmp))
        using (Stream stream = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                   ? new GZipStream(fileOut, CompressionLevel.Optimal)
                   : fileOut)
        using (var w = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            // Each row fills all 13 columns: the status is always "OK", the entry's path goes in
            // "original", and kmh, proposed and reasons stay empty.
            w.WriteLine("status,confidence,brand,disc,track,artist,title,markers,format,kmh,original,proposed,reasons");
            foreach (var e in entries)
                w.WriteLine(string.Join(',', new[] { "OK", e.Confidence.ToString(), e.Brand, e.DiscId, e.Track, e.Artist, e.Title, e.Markers, e.Format, "", e.Path, "", "" }.Select(Quote)));
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// A field containing a comma, a quote or a line break is wrapped in quotes with inner quotes
    /// doubled, e.g. a"b becomes "a""b".
    /// </summary>
    static string Quote(string s) => s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
