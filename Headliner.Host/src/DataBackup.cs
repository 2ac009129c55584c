using System.IO.Compression;

namespace Headliner.Host;

/// <summary>
/// Backups of the data folder (settings, the singer database, the rotation, edits) as one zip.
/// A restore is not done while the program runs: the zip is left as the pending restore, and the
/// next start unpacks it before anything loads.
/// </summary>
public static class DataBackup
{
    /// <summary>Where backups go unless the host picks another folder.</summary>
    public static string DefaultBackupFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Headliner Karaoke", "Backups");

    /// <summary>A backup zip placed here is restored at the next start.</summary>
    public static string PendingRestoreFile => Path.Combine(HostSettings.DataFolder, "restore-pending.zip");

    /// <summary>Zip every file in the data folder, the database included while it is open.</summary>
    public static void Backup(string zipPath)
    {
        var full = Path.GetFullPath(zipPath);
        var tmp = full + ".tmp";
        File.Delete(tmp);
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(HostSettings.DataFolder, "*", SearchOption.AllDirectories))
            {
                var f = Path.GetFullPath(file);
                // The zip itself (when saved inside the data folder) and a waiting restore stay out.
                if (f == full || f == tmp || f == Path.GetFullPath(PendingRestoreFile)) continue;
                // Shared read and write, so files the program holds open (the database) can still be read.
                using var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = zip.CreateEntry(Path.GetRelativePath(HostSettings.DataFolder, f).Replace('\\', '/')).Open();
                src.CopyTo(dst);
            }
        }
        // Written aside first, so a failed backup never leaves a half zip under the real name.
        File.Move(tmp, full, true);
    }

    /// <summary>Unpack a pending restore over the data folder, then remove it. Runs at start, before anything loads.</summary>
    public static void ApplyPending()
    {
        if (!File.Exists(PendingRestoreFile)) return;
        // A journal left from the database being replaced would be played onto the restored one.
        foreach (var j in Directory.EnumerateFiles(HostSettings.DataFolder, "*.db-journal"))
            File.Delete(j);
        // Removed even when unpacking fails, so a bad zip cannot stop every later start too.
        try { ZipFile.ExtractToDirectory(PendingRestoreFile, HostSettings.DataFolder, overwriteFiles: true); }
        finally { File.Delete(PendingRestoreFile); }
    }
}
