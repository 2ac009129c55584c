using System.Text.Json;

namespace Headliner.Host;

/// <summary>The saved slideshows, kept as JSON in the data folder.</summary>
public static class SlideshowStore
{
    private static string FilePath => Path.Combine(HostSettings.DataFolder, "slideshows.json");

    public static List<SlideshowDef> Load()
    {
        // An unreadable file costs the slideshows, not the DJ window.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<SlideshowDef>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch { }
        return [];
    }

    public static void Save(List<SlideshowDef> shows)
    {
        try
        {
            Directory.CreateDirectory(HostSettings.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(shows, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
