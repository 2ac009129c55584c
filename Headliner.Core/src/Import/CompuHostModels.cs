using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Headliner.Core.Import
{
    /// <summary>
    /// One CompuHost data file BY NAME, with its verdict, the one thing a KJ needs to see before
    /// trusting the import: "did it find the right file, and how much is in it?"
    /// </summary>
    public sealed record CompuHostFile(string Name, string Path, long Bytes, string Meaning, bool Imported);

    /// <summary>
    /// What a CompuHost folder holds, BEFORE anything is imported.
    /// </summary>
    public sealed class CompuHostPreview
    {
        /// <summary>Whether a singer history was found.</summary>
        public bool HasHistory { get; init; }
        public string Folder { get; init; } = "";
        public List<CompuHostFile> Files { get; init; } = new();

        /// <summary>What would be imported.</summary>
        public int Rows { get; init; }
        public int Singers { get; init; }
        public int Performances { get; init; }
        public DateTime? FirstDate { get; init; }
        public DateTime? LastDate { get; init; }
        /// <summary>
        /// Rows dropped for lacking a singer, a title or a readable date are counted separately so
        /// the preview can say why they were left out.
        /// </summary>
        public int SkippedNoSinger { get; init; }
        public int SkippedNoTitle { get; init; }
        public int SkippedBadDate { get; init; }
        /// <summary>
        /// Singers paired with their row counts, for showing who dominates the history.
        /// </summary>
        public List<(string Singer, int Rows)> TopSingers { get; init; } = new();

        /// <summary>Singer names that are the same once spaces and punctuation are dropped, one group each.</summary>
        public List<string[]> PossibleDuplicates { get; init; } = new();

        /// <summary>Why the folder couldn't be read well enough to preview, if it couldn't.</summary>
        public string? Error { get; init; }
    }

    /// <summary>
    /// One singer-history entry as read from CompuHost files.
    /// </summary>
    public sealed class CompuHostRow
    {
        public string Singer { get; init; } = "";
        public string Artist { get; init; } = "";
        public string Title { get; init; } = "";
        public DateTime Date { get; init; }
        /// <summary>
        /// Tempo is a percentage, so 100 means unchanged speed.
        /// </summary>
        public int TempoPercent { get; init; } = 100;
        /// <summary>
        /// Semitone-style shift where 0 means the original key.
        /// </summary>
        public int KeyShift { get; init; }
    }

    /// <summary>
    /// Parsed rows together with the preview describing them, so an import can use what the preview
    /// showed.
    /// </summary>
    public sealed class CompuHostData
    {
        public List<CompuHostRow> Rows { get; init; } = new();
        public CompuHostPreview Preview { get; init; } = new();
    }

    /// <summary>
    /// Counts of what an import did, with a summary sentence for display.
    /// </summary>
    public sealed record CompuHostImportResult(int SingersAdded, int SingersMatched, int RowsImported, int RowsSkipped, string Summary);
}
