namespace Headliner.Host;

/// <summary>
/// One button of a sound or video bit board. Path is a file, or "builtin:&lt;name&gt;" for a bit
/// that comes with the program; an empty Path is an empty button.
/// </summary>
public sealed class BitSlot
{
    public string Label { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>"audio", "image" or "video".</summary>
    public string Kind { get; set; } = "audio";
    /// <summary>How long a video bit stays on the performer screen.</summary>
    public int Seconds { get; set; } = 5;
}
