using System.Text.Json;

namespace Headliner.Host;

/// <summary>
/// A pack of song facts.
/// </summary>
public sealed class FactsPack
{
    /// <summary>The on-disk format.</summary>
    public int Format { get; set; } = 1;

    /// <summary>A label for the pack as a whole.</summary>
    public string PackVersion { get; set; } = "";

    /// <summary>
    /// Facts are kept in file order. Nothing in this class checks that ids are unique.
    /// </summary>
    public List<FactEntry> Facts { get; set; } = [];
}

/// <summary>One fact, by its id.</summary>
public sealed class FactEntry
{
    /// <summary>
    /// Empty by default, so a fact missing any field still loads with blank strings rather than
    /// null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Short { get; set; } = "";
    public string Source { get; set; } = "";
}
