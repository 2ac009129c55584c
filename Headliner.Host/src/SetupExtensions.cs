namespace Headliner.Host;

/// <summary>Reads the Setup dictionary by a field's label alone. Keys are "P&lt;page&gt;|label", so a
/// label matches on any page.</summary>
public static class SetupExtensions
{
    /// <summary>The saved text of the field with this label; def when it was never saved.</summary>
    public static string ReadValue(this Dictionary<string, string> setup, string label, string def)
    {
        foreach (var (key, value) in setup)
            if (key.AsSpan(key.IndexOf('|') + 1).SequenceEqual(label)) return value;
        return def;
    }

    /// <summary>The saved number of the field with this label; def when it was never saved or is not a
    /// whole number.</summary>
    public static int ValueOrDefault(this Dictionary<string, string> setup, string label, int def)
        => int.TryParse(setup.ReadValue(label, ""), out int n) ? n : def;
}
