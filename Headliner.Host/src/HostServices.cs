using Headliner.Audio;
using Headliner.Core.Catalog;
using Headliner.Core.Licensing;
using Headliner.Core.Playback;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;

namespace Headliner.Host;

/// <summary>
/// The one place that makes the program's parts and joins them: settings, the singer database,
/// the rotation, the players, the song list, the song flags and the licences.
/// </summary>
public sealed class HostServices : IDisposable
{
    /// <summary>The Offensive / Damaged / Omit marks on songs.</summary>
    public static string SongFlagsFile => Path.Combine(HostSettings.DataFolder, "songflags.json");

    public HostSettings Settings { get; }
    public HeadlinerDb Db { get; }
    public ISingerRepository Singers { get; }
    public IHistoryRepository History { get; }
    public RotationEngine Engine { get; }
    public NaudioPlayer Audio { get; }
    public VlcKaraoke VideoSong { get; }
    public StagePlayer Stage { get; }
    public SongFlags SongFlags { get; }
    public LicenseState Licence { get; }
    public LicenseState Facts { get; }
    public PeopleStore People { get; }

    /// <summary>The song list; null until one loads. A reload puts a new object here.</summary>
    public SongCatalog? Catalog { get; private set; }

    public HostServices()
    {
        Directory.CreateDirectory(HostSettings.DataFolder);
        Settings = HostSettings.Load();
        Db = new HeadlinerDb(Path.Combine(HostSettings.DataFolder, "headliner.db"));
        Singers = new SqliteSingerRepository(Db);
        History = new SqliteHistoryRepository(Db);
        // Tonight's history rows are filed under today's date.
        Engine = new RotationEngine(Singers, History, DateTime.Now.ToString("yyyy-MM-dd"));
        Audio = new NaudioPlayer();
        VideoSong = new VlcKaraoke();
        Stage = new StagePlayer(Engine, Audio, ResolvePath, VideoSong);
        SongFlags = SongFlags.Load(SongFlagsFile);
        // Each product keeps its key and receipt in its own folder; SongFactsStore looks in the
        // Backstage Facts one.
        Licence = new LicenseState(LicenseProduct.HeadlinerKaraoke, LicenceFolder(LicenseProduct.HeadlinerKaraoke));
        Facts = new LicenseState(LicenseProduct.BackstageFacts, LicenceFolder(LicenseProduct.BackstageFacts));
        People = new PeopleStore(Path.Combine(HostSettings.DataFolder, "people.json"));
    }

    /// <summary>The folder that keeps a product's key and receipt.</summary>
    public static string LicenceFolder(LicenseProduct product)
        => Path.Combine(HostSettings.DataFolder, "License", product.Slug);

    /// <summary>
    /// Read the song list at PlanPath off the UI thread, fold in the hand edits, and put it in
    /// Catalog. Returns the song count. With no list chosen yet, only songs added by hand are in it.
    /// </summary>
    public async Task<int> LoadCatalogAsync()
    {
        var plan = Settings.PlanPath;
        var catalog = await Task.Run(() =>
        {
            var entries = string.IsNullOrWhiteSpace(plan) ? Enumerable.Empty<CatalogEntry>() : CatalogCsv.Load(plan);
            return new SongCatalog(SongEdits.Load().Apply(entries));
        });
        Catalog = catalog;
        return catalog.SongCount;
    }

    /// <summary>
    /// A song's copies, the brands listed in BrandPrefs first (in that order), the rest after in
    /// the catalog's own best-first order.
    /// </summary>
    public IReadOnlyList<CatalogEntry> PreferredOrder(CatalogSong song)
    {
        var prefs = Settings.BrandPrefs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (prefs.Length == 0) return song.Versions;
        int Rank(CatalogEntry v)
        {
            int i = Array.FindIndex(prefs, p => p.Equals(v.BrandCode, StringComparison.OrdinalIgnoreCase)
                                             || p.Equals(v.Brand, StringComparison.OrdinalIgnoreCase)
                                             || (v.BrandCode.Length > 0 && KaraokeBrands.CodeOfName(p) == v.BrandCode));
            return i < 0 ? prefs.Length : i;
        }
        return song.Versions.OrderBy(Rank).ToList();
    }

    /// <summary>What goes in a singer's queue for a song: the given copy, or the preferred one.</summary>
    public SongRef MakeSongRef(CatalogSong song, CatalogEntry? entry = null)
    {
        var e = entry ?? PreferredOrder(song)[0];
        return new SongRef(song.Artist, song.Title, e.SongNumber.Length > 0 ? e.SongNumber : null, e.Path);
    }

    /// <summary>True when no song folder is set, or it answers within two seconds.</summary>
    public bool RootAvailable()
        => string.IsNullOrWhiteSpace(Settings.LibraryRoot) || QuickIO.DirExists(Settings.LibraryRoot, 2000);

    /// <summary>
    /// A stored song path as a file on this machine: song lists keep paths relative to the song
    /// folder, with either slash, or absolute.
    /// </summary>
    public string ResolvePath(string stored)
    {
        var p = stored.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (p.StartsWith("." + Path.DirectorySeparatorChar)) p = p[2..];
        return Path.IsPathRooted(p) ? p : Path.Combine(Settings.LibraryRoot ?? "", p);
    }

    public void Dispose()
    {
        Audio.Dispose();
        VideoSong.Dispose();
        Db.Dispose();
    }
}
