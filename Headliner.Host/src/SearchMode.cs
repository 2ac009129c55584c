namespace Headliner.Host;

/// <summary>How the search box matches: anywhere in the text (the catalog's own search), the
/// whole title or artist, or the start of either.</summary>
public enum SearchMode { Contains, Exact, Begins }
