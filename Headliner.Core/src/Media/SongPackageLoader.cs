/*
 * Opens a karaoke file and sorts it by extension into a CD+G plus audio package or a video
 * package. A zip is searched for a .cdg and an audio entry, which are read into memory; a loose
 * .cdg or audio file is paired with a same-named partner in its folder. A video file is kept as a
 * path only. Every unusable input ends in a SongPackageException with a readable message.
 */
using System.IO.Compression;

namespace Headliner.Core.Media;

/// <summary>Opens a file and works out what kind of karaoke track it is.</summary>
public static class SongPackageLoader
{
    static readonly string[] AudioExt = { ".mp3", ".wav", ".ogg", ".flac", ".m4a", ".wma" };
    static readonly string[] VideoExt = { ".mp4", ".mkv", ".avi", ".wmv", ".mpg", ".mov" };
    /// <summary>
    /// Checked against each zip entry's stated size before any bytes are read.
    /// </summary>
    const long MaxEntryBytes = 200 * 1024 * 1024; // a zip bomb guard - tracks are not 200 MB

    public static SongPackage Open(string path)
    {
        if (!File.Exists(path)) throw new SongPackageException("File not found: " + path);
        // Lowercased, so ".ZIP" and ".Mp3" match the lists.
        string ext = Path.GetExtension(path).ToLowerInvariant();

        if (ext == ".zip") return FromZip(path);
        if (ext == ".cdg" || AudioExt.Contains(ext)) return FromPair(path);
        if (VideoExt.Contains(ext))
            return new SongPackage { Kind = PackageKind.Video, SourcePath = path, VideoPath = path, AudioName = Path.GetFileName(path) };

        throw new SongPackageException("Not a playable karaoke file type: " + ext);
    }

    /// <summary>The common layout is one audio file and one .cdg picture file with the same name.</summary>
    static SongPackage FromZip(string path)
    {
        using var z = ZipFile.OpenRead(path);
        // Drops folder entries, which have an empty Name or a FullName ending in '/'.
        var entries = z.Entries.Where(e => e.Name.Length > 0 && !e.FullName.EndsWith('/')).ToList();

        var cdg = entries.Where(e => Has(e.Name, ".cdg")).ToList();
        var audio = entries.Where(e => AudioExt.Any(x => Has(e.Name, x))).ToList();
        var video = entries.Where(e => VideoExt.Any(x => Has(e.Name, x))).ToList();

        // When a zip has both, pair by name so BGM.mp3 does not get glued to the wrong song.
        if (audio.Count > 0 && cdg.Count > 0)
        {
            ZipArchiveEntry? cdgEntry = null, audioEntry = null;
            // Takes the first .cdg, in archive order, whose name without extension matches an
            // audio entry ignoring case, so Song.CDG pairs with song.mp3 rather than BGM.mp3.
            foreach (var c in cdg)
            {
                var match = audio.FirstOrDefault(x =>
                    string.Equals(Path.GetFileNameWithoutExtension(x.Name), Path.GetFileNameWithoutExtension(c.Name),
                        StringComparison.OrdinalIgnoreCase));
                if (match != null) { audioEntry = match; cdgEntry = c; break; }
            }
            // When no names match, the first audio and first .cdg entries are used together.
            audioEntry ??= audio[0];
            cdgEntry ??= cdg[0];

            return new SongPackage { Kind = PackageKind.CdgAudio, SourcePath = path,
                                     AudioName = audioEntry.Name, Audio = Read(audioEntry), Cdg = Read(cdgEntry) };
        }

        // Video is only considered once an audio plus .cdg pair is ruled out.
        if (video.Count > 0)
            throw new SongPackageException("This zip holds a video file; unpack support for video zips is not built yet.");

        if (audio.Count > 0)
            throw new SongPackageException("This zip has audio but no .cdg graphics file.");

        throw new SongPackageException("This zip has no karaoke audio or .cdg file inside.");
    }

    /// <summary>An audio file picked on its own. The .cdg is looked for next to it by name.</summary>
    static SongPackage FromPair(string path)
    {
        // A path with no folder part searches the current directory.
        string dir = Path.GetDirectoryName(path) is { Length: > 0 } d ? d : ".";
        string stem = Path.GetFileNameWithoutExtension(path);

        // The picked file fills its own role and only the other half is searched for.
        string? cdgPath = Path.GetExtension(path).Equals(".cdg", StringComparison.OrdinalIgnoreCase)
            ? path : FindSibling(dir, stem, new[] { ".cdg" });
        string? audioPath = AudioExt.Contains(Path.GetExtension(path).ToLowerInvariant())
            ? path : FindSibling(dir, stem, AudioExt);

        if (cdgPath == null) throw new SongPackageException("No matching .cdg file next to the audio file.");
        if (audioPath == null) throw new SongPackageException("No matching audio file next to the .cdg file.");

        return new SongPackage { Kind = PackageKind.CdgAudio, SourcePath = path,
                                 AudioName = Path.GetFileName(audioPath),
                                 Audio = File.ReadAllBytes(audioPath), Cdg = File.ReadAllBytes(cdgPath) };
    }

    static string? FindSibling(string dir, string stem, string[] exts)
    {
        // The order of the extension list decides preference: with song.mp3 and song.wav both
        // present, .mp3 wins because it comes first in AudioExt.
        foreach (var ext in exts)
            foreach (var f in Directory.EnumerateFiles(dir, stem + ".*"))
                if (string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }

    static bool Has(string name, string ext) => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase);

    static byte[] Read(ZipArchiveEntry e)
    {
        // Stops before reading any entry that states a size over the 200 MB limit.
        if (e.Length > MaxEntryBytes)
            throw new SongPackageException(e.Name + " is too large to be a karaoke track.");
        using var s = e.Open();
        // The stream starts at the entry's size, which the limit above keeps within int range.
        using var ms = new MemoryStream((int)e.Length);
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
