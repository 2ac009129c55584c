using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Headliner.Host;

/// <summary>A zip file found on a USB drive.</summary>
public sealed class UsbFile : INotifyPropertyChanged
{
    public string Path  { get; init; } = "";
    public long   Size  { get; init; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string SizeText =>
        Size < 1024 * 1024 ? $"{Math.Max(1, Size / 1024)} KB" : $"{Size / (1024.0 * 1024):0.0} MB";

    public bool ExactDuplicate { get; set; }   // identical bytes - can't be imported
    public bool SameSong       { get; set; }   // a song already in our library

    private string _artist = "", _title = "", _status = "Checking...";
    private bool   _selected = true;
    public string Artist { get => _artist; set { _artist = value;  Changed(nameof(Artist)); } }
    public string Title  { get => _title;  set { _title  = value;  Changed(nameof(Title));  } }
    public string Status { get => _status; set { _status = value;  Changed(nameof(Status)); } }
    public bool   Selected { get => _selected; set { _selected = value; Changed(nameof(Selected)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public static class BackstagePass
{
    // background work is handed over to the show guard, so a USB import can't stutter a song
    public static bool PauseDuringShow { get => ShowGuard.PauseDuringShow; set => ShowGuard.PauseDuringShow = value; }
    public static Action<bool>? Waiting { get => ShowGuard.Waiting; set => ShowGuard.Waiting = value; }
    public static void Pace(CancellationToken ct) => ShowGuard.Pace(ct);
    public static Task RunLow(Action work) => ShowGuard.RunLow(work);
    public static Task<T> RunLow<T>(Func<T> work) => ShowGuard.RunLow(work);
    // ---- removable drives ---------------------------------------------------

    public static List<string> RemovableDrives()
    {
        var result = new List<string>();
        try
        {
            // Errors from listing drives or from a drive that is not ready are swallowed, so an
            // empty list means no usable removable drive.
            foreach (var d in DriveInfo.GetDrives())
                if (d.DriveType == DriveType.Removable)
                    try { if (d.IsReady) result.Add(d.RootDirectory.FullName); } catch { }
        }
        catch { }
        return result;
    }

    /// <summary>Walk every folder on a drive looking for zips. Calls progress as it goes.</summary>
    public static List<UsbFile> FindZips(string root, Action<int> progress, CancellationToken ct)
    {
        var found = new List<UsbFile>();
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            // Checked once per folder; the walk uses an explicit stack so deep trees cannot
            // overflow the call stack.
            ct.ThrowIfCancellationRequested();
            Pace(ct);
            var dir = stack.Pop();
            try
            {
                var di = new DirectoryInfo(dir);
                foreach (var fi in di.EnumerateFiles("*.zip"))
                    found.Add(new UsbFile { Path = fi.FullName, Size = fi.Length });

                // Reports the running total of zips found after each folder, not the number of
                // folders visited.
                progress?.Invoke(found.Count);

                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!SkipDirs.Contains(System.IO.Path.GetFileName(sub)))
                        stack.Push(sub);
            }
            catch { }   // no access, gone, whatever
        }

        // Sorted by file name alone, ignoring case, so identical names in different folders sit
        // next to each other.
        return found.OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---- guessing artist and title from a filename -------------------------

    /// <summary>"Queen - Bohemian Rhapsody.zip" -> artist "Queen", title "Bohemian Rhapsody".
    /// SAT/SAM style names get their catalogue code stripped first.</summary>
    public static (string artist, string title) ParseName(string path)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Trim();

        // SAT032-930 - Title   /   SAT-012 - Title   /   SAM_987 Artist - Title
        name = System.Text.RegularExpressions.Regex.Replace(
            name, @"^[A-Za-z]{1,4}-?\d{2,}[A-Za-z]?[-\s]*\d{0,3}\s*[-–]\s*", "");

        // Only a spaced " - " splits, so hyphenated words stay whole; "A - B - C" gives artist "A"
        // and title "B - C".
        var parts = name.Split(new[] { " - " }, StringSplitOptions.None);
        if (parts.Length >= 2)
            return (parts[0].Trim(), string.Join(" - ", parts.Skip(1)).Trim());

        // With no separator the artist is empty and the whole cleaned name becomes the title.
        return ("", name.Trim());
    }

    // ---- safe import ---------------------------------------------------------

    /// <summary>SHA-256 of a file, read in chunks.</summary>
    public static string Sha256(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                                            FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            Pace(ct);
            sha.TransformBlock(buffer, 0, read, null, 0);
        }
        // An empty final block closes the hash after all chunks were fed through TransformBlock.
        sha.TransformFinalBlock(buffer, 0, 0);
        return Convert.ToHexString(sha.Hash!);
    }

    /// <summary>
    /// Copy a file into the library, then read the copy back and check it against
    /// the original's hash and that it opens as a non-empty zip.
    /// </summary>
    public static string? CopyAndVerify(UsbFile f, string destFolder, out string? error, CancellationToken ct = default)
    {
        error = null;
        string? dest = null;
        try
        {
            Directory.CreateDirectory(destFolder);
            // never overwrite: someone's library file is not ours to clobber
            var wanted = System.IO.Path.GetFileName(f.Path);
            dest = System.IO.Path.Combine(destFolder, wanted);
            int n = 1;
            // The loop starts at n = 1 but pre-increments, so the first alternative is "Name
            // (2).zip", then "(3)", and so on; the extension is always forced to .zip.
            while (File.Exists(dest))
                dest = System.IO.Path.Combine(destFolder,
                    $"{System.IO.Path.GetFileNameWithoutExtension(wanted)} ({++n}).zip");

            string sourceHash;
            using (var src = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                                             FileOptions.SequentialScan))
            using (var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Pace(ct);   // a USB stick is slow - never starve the show while copying
                    dst.Write(buffer, 0, read);
                    // The hash is taken from the same buffer that was written, so sourceHash
                    // reflects the bytes sent to the copy rather than a second read of the stick.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                sourceHash = Convert.ToHexString(sha.Hash!);
            }

            // read the copy back and prove it is the same bytes
            if (Sha256(dest, ct) != sourceHash)
            {
                error = "the copy did not match the original";
                File.Delete(dest);
                return null;
            }

            // OpenRead throws InvalidDataException for a file that is not a zip, which lands in
            // the catch below and removes the copy.
            using (var zip = ZipFile.OpenRead(dest))
                if (zip.Entries.Count == 0) { error = "the zip file is empty"; zip.Dispose(); File.Delete(dest); return null; }

            return dest;   // the verified copy - hand THIS to Backstage, never the original
        }
        catch (OperationCanceledException)
        {
            try { if (dest != null && File.Exists(dest)) File.Delete(dest); } catch { }
            error = "cancelled";
            return null;
        }
        catch (InvalidDataException)
        {
            error = "it is not a valid zip file";
            try { if (dest != null) File.Delete(dest); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure also removes dest when it exists; a failing delete is swallowed so
            // the original error message is kept.
            error = ex.Message;
            try { if (dest != null && File.Exists(dest)) File.Delete(dest); } catch { }
            return null;
        }
    }

    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN", "System Volume Information", "Windows", "Program Files", "Program Files (x86)"
    };
}
