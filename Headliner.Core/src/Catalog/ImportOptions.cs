namespace Headliner.Core.Catalog;

/// <summary>What to do when several files turn out to be the same recording.</summary>
public enum DuplicateMode
{
    /// <summary>Keep one copy and skip the others.</summary>
    Skip,
    /// <summary>Copy every file in, even if the same song appears more than once.</summary>
    KeepAll,
}

/// <summary>Choices on the first Import window.</summary>
public sealed class ImportOptions
{
    /// <summary>The folder that holds the song files.</summary>
    public string SourceFolder { get; set; } = "";
    public string PlanPath { get; set; } = "";
    /// <summary>Also look inside the folders inside it.</summary>
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>Merge with the song list already open. If off, this starts a whole new one.</summary>
    public bool Append { get; set; } = true;
    public string PreviousRoot { get; set; } = "";
    /// <summary>Include .zip song files.</summary>
    public bool Zip { get; set; } = true;
    /// <summary>Include .cdg song files.</summary>
    public bool Cdg { get; set; } = true;
    /// <summary>Include video files.</summary>
    public bool Video { get; set; } = true;
    /// <summary>Read artist and title from each name and its folder's order instead of by Pattern.</summary>
    public bool SmartDetect { get; set; } = true;
    /// <summary>
    /// How a file name is written: letters stand for whatever goes there, everything else is
    /// copied as it is. A = artist, T = song title, D = disc number, N = song number.
    /// The default is the house style, for example: 11-03 - Hannah Montana - One In a Million.mp4
    /// </summary>
    public string Pattern { get; set; } = "D-N - A - T";
    /// <summary>What to do when two files are really the same recording.</summary>
    public DuplicateMode Duplicates { get; set; } = DuplicateMode.Skip;
}

/// <summary>What one import did, to show when it is finished.</summary>
public sealed class ImportResult
{
    /// <summary>
    /// Holds the file names counted by NotRecognized.
    /// </summary>
    public List<string> NotRecognizedFiles { get; } = new();

    public int Scanned;
    public int Added;
    public int DuplicatesSkipped;
    public int AlreadyInList;
    public int NotRecognized;

    /// <summary>
    /// Before and after counts frame the whole list, not just this import; FilesBefore and
    /// SongsBefore are not used by Summary.
    /// </summary>
    public int SongsBefore, FilesBefore;
    public int FilesAfter, SongsAfter;

    /// <summary>True when the person clicked Cancel part way.</summary>
    public bool Cancelled;

    /// <summary>
    /// Where the list from before this import was backed up, or null if no backup was made.
    /// </summary>
    public string? BackupPath;

    /// <summary>The sentence to show at the end, up to but not including the Backup line.</summary>
    public string Summary(bool append)
    {
        // Zero counts for duplicates, existing songs and unread names are left out, while files
        // looked at, added and the totals always show. The append flag does not change the text.
        return
            (Cancelled ? "Stopped before finishing. Nothing was changed.\n" : "") +
            $"Files looked at: {Scanned:N0}\n" +
            $"New songs added: {Added:N0}\n" +
            (DuplicatesSkipped > 0 ? $"Duplicates skipped: {DuplicatesSkipped:N0}\n" : "") +
            (AlreadyInList > 0 ? $"Already in your list: {AlreadyInList:N0}\n" : "") +
            (NotRecognized > 0 ? $"Could not read the name of: {NotRecognized:N0}\n" : "") +
            $"Total in your list now: {FilesAfter:N0} files, {SongsAfter:N0} different songs";
    }
}
