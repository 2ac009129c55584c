namespace Headliner.Core.Media;

/// <summary>A song loaded from disk: either a CDG + audio pair, or a single video file.</summary>
public sealed class SongPackage
{
    /// <summary>Where the song came from.</summary>
    public string SourcePath { get; init; } = "";
    /// <summary>Which kind of song this is.</summary>
    public PackageKind Kind { get; init; }
    /// <summary>The audio file's name, used for its extension.</summary>
    public string AudioName { get; init; } = "";
    /// <summary>Lower-case extension of AudioName.</summary>
    public string AudioExtension => Path.GetExtension(AudioName).ToLowerInvariant();

    /// <summary>The accompaniment track's bytes.</summary>
    public byte[] Audio { get; init; } = [];
    /// <summary>The CDG subcode stream's bytes.</summary>
    public byte[] Cdg { get; init; } = [];

    /// <summary>Path of the video file for a video song.</summary>
    public string VideoPath { get; init; } = "";
}
