namespace Headliner.Core.Catalog;

/// <summary>
/// Per-song exclusion flags — combinable so a song that's both offensive and damaged
/// can carry both.
/// </summary>
[Flags]
public enum SongFlag
{
    /// <summary>
    /// Zero means no exclusion; HasFlag(None) is always true, so test specific bits.
    /// </summary>
    None = 0,
    Offensive = 1 << 0,   // 1
    Damaged = 1 << 1,     // 2
    Omit = 1 << 2,        // 4
}
