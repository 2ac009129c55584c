using System.Text.Json;
using System.Text.Json.Serialization;
using Headliner.Core.Catalog;

namespace Headliner.Host;

/// <summary>
/// The program's settings, kept as one JSON file in the data folder. The Setup pages' values
/// live apart from it, in a setup file (.cfg) that can be saved and opened under another name.
/// </summary>
public sealed class HostSettings
{
    /// <summary>Where the program keeps its own files: settings, the singer database, the rotation.</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Headliner Karaoke");

    /// <summary>The folder the program runs from.</summary>
    public static string InstallFolder { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>The standard song folder, inside the program's folder.</summary>
    public static string DefaultKaraokeFolder => Path.Combine(InstallFolder, "Karaoke");

    /// <summary>The standard song list, kept in the standard song folder, so making its folder makes both.</summary>
    public static string DefaultCatalogFile => Path.Combine(DefaultKaraokeFolder, "catalog.csv");

    /// <summary>The setup file in use; "Save Current Setup" also writes it.</summary>
    public static string DefaultSetupFile => Path.Combine(DataFolder, "Setups", "default.cfg");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The saved settings and the default setup file, or defaults for whatever cannot be read.</summary>
    public static HostSettings Load()
    {
        var s = new HostSettings();
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(FilePath), Json) ?? s;
        }
        catch { /* an unreadable settings file starts the program on its defaults */ }
        try
        {
            if (File.Exists(DefaultSetupFile)) s.LoadSetup(DefaultSetupFile);
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Saves a path inside InstallFolder relative to it, so it keeps working if the program is
    /// moved, and reads it back absolute. Other paths are saved as they are.
    /// </summary>
    private sealed class InstallRelative : JsonConverter<string?>
    {
        public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => reader.GetString() is { Length: > 0 } p ? Path.GetFullPath(p, InstallFolder) : reader.GetString();

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            var rel = string.IsNullOrEmpty(value) ? "" : Path.GetRelativePath(InstallFolder, value);
            writer.WriteStringValue(rel.Length == 0 || rel.StartsWith("..") || Path.IsPathRooted(rel) ? value : rel);
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Write the Setup values to a setup file; the default one when no path is given.</summary>
    public void SaveSetup(string? path = null)
    {
        path ??= DefaultSetupFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Setup, Json));
    }

    /// <summary>Take the Setup values from a setup file.</summary>
    public void LoadSetup(string path)
        => Setup = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();

    /// <summary>The Setup pages' values, keyed "P&lt;page&gt;|label"; saved in the setup file, not here.</summary>
    [JsonIgnore]
    public Dictionary<string, string> Setup { get; set; } = new();

    // ---- library, playback and outputs
    [JsonConverter(typeof(InstallRelative))]
    public string? PlanPath { get; set; }
    [JsonConverter(typeof(InstallRelative))]
    public string? LibraryRoot { get; set; }
    public ImportOptions? ImportPrefs { get; set; }
    /// <summary>Sound output names; null or "" is the Windows default.</summary>
    public string? KaraokeOutput { get; set; }
    public string? DjOutput { get; set; }
    /// <summary>0 to 100.</summary>
    public int PlayerVolume { get; set; } = 100;
    public int OpenSilenceMs { get; set; } = 4000;
    public int CloseSilenceMs { get; set; } = 4000;
    public bool SilenceDetect { get; set; }
    public bool VolumeNorm { get; set; }
    public bool AutoFadeStop { get; set; }
    public bool DemoMode { get; set; }

    // ---- the Options menu, the lists and the search
    public bool QuickLaunch { get; set; }
    public bool DoubleStop { get; set; }
    public bool HistoryAtRequest { get; set; }
    public bool AutoDeactIfEmpty { get; set; }
    public bool AutoDeactAlways { get; set; }
    public bool AutoDeleteIfEmpty { get; set; }
    public bool NoConfirmPerformer { get; set; }
    public bool NoConfirmHistory { get; set; }
    public bool MidDeferHighlight { get; set; }
    public bool LockRows { get; set; } = true;
    public bool QueueCompact { get; set; }
    /// <summary>Search As You Type.</summary>
    public bool Sayt { get; set; } = true;
    public bool CollapseDups { get; set; }
    /// <summary>"Title" or "Artist".</summary>
    public string SortBy { get; set; } = "Title";
    /// <summary>Brands to prefer among a song's copies, best first, separated by commas.</summary>
    public string BrandPrefs { get; set; } = "";
    /// <summary>List prefix to font size level (0 to 4).</summary>
    public Dictionary<string, int> ListFonts { get; set; } = new();
    /// <summary>List prefix to font face.</summary>
    public Dictionary<string, string> ListFaces { get; set; } = new();
    public bool SearchFloating { get; set; }
    /// <summary>The floating search's "left,top,width,height"; "" for its default place.</summary>
    public string SearchWinBounds { get; set; } = "";

    // ---- the performer screen
    public bool SoloMode { get; set; }
    public bool FloatAudience { get; set; }
    /// <summary>Where the floating performer screen was: x, y, width, height.</summary>
    public double[]? AudienceBounds { get; set; }
    /// <summary>Heading label to font spec.</summary>
    public Dictionary<string, string> HeadingFonts { get; set; } = new();
    /// <summary>Line key to its offset (dx, dy).</summary>
    public Dictionary<string, double[]> LineOffsets { get; set; } = new();
    public HashSet<string> HiddenLines { get; set; } = new();
    public double WatermarkScale { get; set; } = 1;
    public int WatermarkLastMode { get; set; }
    /// <summary>Singer id to the celebration icon shown for them tonight.</summary>
    public Dictionary<long, string> Celebrations { get; set; } = new();
    /// <summary>Singers whose celebration is announced on the ticker.</summary>
    public HashSet<long> CelebrationAnnounce { get; set; } = new();

    // ---- the DJ player
    public string? DjBrowseFolder { get; set; }
    /// <summary>"Silent", "Pause" or "Next".</summary>
    public string DjDuringKaraoke { get; set; } = "Silent";
    public double DjFadeSeconds { get; set; } = 3;
    public string DjPlaylistName { get; set; } = "";
    public int DjReturnFadeMs { get; set; } = 1000;
    public int DjStartBeforeMs { get; set; } = 5000;
    public string DjSlideshow { get; set; } = "";
    /// <summary>"RightCtrl", "F9" to "F12", "Pause" or "Scroll".</summary>
    public string DjTalkKey { get; set; } = "RightCtrl";
    /// <summary>0 to 100.</summary>
    public int DjTalkLevel { get; set; } = 20;
    /// <summary>The DJ faders, 0 to 10.</summary>
    public double DjVolA { get; set; } = 10;
    public double DjVolMain { get; set; } = 10;
    public double DjVolB { get; set; } = 10;

    // ---- sound and video bits
    public List<BitSlot> AudioBits { get; set; } = new();
    public List<BitSlot> VideoBits { get; set; } = new();
    public int AudioBitSet { get; set; }
    public int VideoBitSet { get; set; }
    /// <summary>0 to 100.</summary>
    public int AudioBitVol { get; set; } = 75;
    /// <summary>The last built-in sound pack put into the slots; 0 for none yet.</summary>
    public int AudioBitsPack { get; set; }

    // ---- the EQ and InstaTune
    /// <summary>The ten EQ bands in dB, -12 to +12.</summary>
    public double[] EqGains { get; set; } = new double[10];
    public bool EqOn { get; set; } = true;
    /// <summary>Three sets of 15 InstaTune buttons.</summary>
    public List<InstaSlot> InstaSlots { get; set; } = new();
    public int InstaSet { get; set; }

    // ---- backups, Backstage Pass, USB drives, CompuHost
    public bool BackupRemind { get; set; } = true;
    public int BackupRemindDays { get; set; } = 7;
    public DateTime? BackupSnoozeUntilUtc { get; set; }
    public DateTime? LastBackupUtc { get; set; }
    public int SessionsSinceBackup { get; set; }
    /// <summary>Where Backstage Pass copies songs; "" for the standard folder.</summary>
    public string BackstageFolder { get; set; } = "";
    public bool BackstagePauseDuringShow { get; set; }
    public bool UsbAutoDetect { get; set; } = true;
    public bool CompuHostOffered { get; set; }

    // ---- AutoRecord
    public bool AutoRecordOn { get; set; }
    public bool RecAdvanced { get; set; }
    /// <summary>"Stereo" or "Mono".</summary>
    public string RecChannels { get; set; } = "Stereo";
    public bool RecConfirmed { get; set; }
    public string RecFolder { get; set; } = "";
    public string RecFormat { get; set; } = "MP3 - 192 kbps";
    /// <summary>The recording input; "" for the Windows default.</summary>
    public string RecInput { get; set; } = "";
    /// <summary>10 to 100.</summary>
    public int RecLevel { get; set; } = 50;
    public int RecMinSeconds { get; set; } = 20;
    /// <summary>0 to 2, the file naming choice.</summary>
    public int RecNaming { get; set; }
    public bool RecNormalize { get; set; } = true;
    /// <summary>Seconds kept after the song ends, 0 to 10.</summary>
    public int RecTail { get; set; } = 3;
}
