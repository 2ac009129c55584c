namespace Headliner.Host;

/// <summary>One InstaTune button: a song that plays at once, with no singer.</summary>
public sealed class InstaSlot
{
    public string Label { get; set; } = "";
    /// <summary>The song number in the song list.</summary>
    public string CatalogRef { get; set; } = "";
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string FilePath { get; set; } = "";
}
