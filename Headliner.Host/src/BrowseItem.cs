namespace Headliner.Host;

/// <summary>A row of the DJ window's folder browser: a folder, drive or song file.</summary>
public sealed record BrowseItem(string Name, string Path, bool IsDir);
