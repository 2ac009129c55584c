using System.Text.Json;

namespace Headliner.Host;

/// <summary>One stretch of promo text in one colour and style. Color is a palette index (0 = normal text),
/// the same as a ticker segment's.</summary>
public sealed class PromoRun
{
    public string Text { get; set; } = "";
    public int Color { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

/// <summary>One promo message: the runs that make it up, in order.</summary>
public sealed class PromoLine
{
    public List<PromoRun> Runs { get; set; } = [];
}

/// <summary>The promo messages the ticker cycles through, and saved promo lists (.promos files).</summary>
public static class PromoStore
{
    /// <summary>Palette index -> colour; the performer screen draws ticker colours from the same table.</summary>
    public static string[] Palette => AudienceWindow.CodeColors;

    /// <summary>Where promo lists are saved and loaded by default.</summary>
    public static string ListsFolder => Path.Combine(HostSettings.DataFolder, "PromoLists");

    private static string FilePath => Path.Combine(HostSettings.DataFolder, "promos.json");

    /// <summary>The current promo messages.</summary>
    public static List<PromoLine> Load() => Read(FilePath);

    /// <summary>Make these the current promo messages.</summary>
    public static void Save(List<PromoLine> lines)
    {
        Directory.CreateDirectory(HostSettings.DataFolder);
        Write(FilePath, lines);
    }

    /// <summary>A promo list file; empty when it is missing or unreadable.</summary>
    public static List<PromoLine> Read(string file)
    {
        try
        {
            if (File.Exists(file))
                return JsonSerializer.Deserialize<List<PromoLine>>(File.ReadAllText(file)) ?? [];
        }
        catch { /* a damaged list shows as no promos rather than stopping the program */ }
        return [];
    }

    public static void Write(string file, List<PromoLine> lines) =>
        File.WriteAllText(file, JsonSerializer.Serialize(lines, new JsonSerializerOptions { WriteIndented = true }));
}
