/*
 * Runs the SQLite singer and history repositories against a real database file in a temporary
 * folder. The constructor opens one HeadlinerDb and builds both repositories over it, so they
 * share that database. The helpers find or create singers by name and record one song per call,
 * returning the history row id; tests compare these ids to see whether a play joined an existing
 * row. The last test writes a version-1 schema by hand, then checks that opening it makes a backup
 * and migrates it.
 */
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace Headliner.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test starts from an empty database file.
/// </summary>
public sealed class StorageTests : IDisposable
{
    readonly TempDir _t = new();
    readonly HeadlinerDb _db;
    readonly SqliteSingerRepository _singers;
    readonly SqliteHistoryRepository _history;

    public StorageTests()
    {
        _db = _t.Db();
        _singers = new SqliteSingerRepository(_db);
        _history = new SqliteHistoryRepository(_db);
    }

    /// <summary>
    /// The database is disposed first, so it can close its connection before TempDir deletes the
    /// folder that holds the file.
    /// </summary>
    public void Dispose() { _db.Dispose(); _t.Dispose(); }

    /// <summary>
    /// Every date is fixed at 20:00 UTC, so Day(2024) is 2024-01-01 20:00 UTC.
    /// </summary>
    static DateTime Day(int y, int m = 1, int d = 1) => new(y, m, d, 20, 0, 0, DateTimeKind.Utc);
    long Id(string name) => _singers.GetOrCreate(name).Singer.Id;
    /// <summary>
    /// The night id comes from the date, so Day(2021) gives "n20210101" and plays on different days
    /// count as different nights; [0] is the only id, because one singer is passed.
    /// </summary>
    long Sing(long singer, string artist, string title, DateTime when, int secs = 180, string? catalogRef = null)
        => _history.RecordCompleted([singer], "n" + when.ToString("yyyyMMdd"), "Bar", when, new SongRef(artist, title, catalogRef), 0, 100, secs)[0];

    [Fact]
    public void NewDatabase_SingersAliasesAutocompleteAndHistory()
    {
        // A new database reports schema version 3.
        Assert.Equal(3L, _db.Scalar("PRAGMA user_version"));

        var (ann, created) = _singers.GetOrCreate(" Ann Lee ", Day(2020));
        Assert.True(created);
        _singers.AddAlias(ann.Id, "Annie");
        // The lookups by "ANNIE" and "ann lee" find the same singer, so names and aliases are
        // trimmed and matched without regard to case.
        Assert.Equal((ann.Id, false), (_singers.GetOrCreate("ANNIE").Singer.Id, _singers.GetOrCreate("ann lee").Created));
        Assert.Equal(["Annie"], _singers.Aliases(ann.Id));
        Id("Joanna"); Id("Dan");
        // The match is on a substring, since "Joanna" contains "an", and results come back ordered
        // by name.
        Assert.Equal(["Ann Lee", "Dan", "Joanna"], _singers.Autocomplete("an").Select(s => s.Name));

        var old = Sing(ann.Id, "Kinks", "Lola", Day(2019));
        var recent = Sing(ann.Id, "Abba", "Waterloo", Day(2024));
        Assert.True(_history.Relink(recent, "SC001-01", "/songs/w.zip"));
        var summary = _singers.GetSummary(ann.Id)!;
        // There are two nights because the two plays have different dates and so different night
        // ids.
        Assert.Equal((2, 2, Day(2024)), (summary.TotalSongs, summary.TotalNights, summary.LastOnStageUtc));

        // Only the 2019 row is older than the cutoff, so one row is removed.
        Assert.Equal(1, _history.PurgeOlderThan(Day(2020)));
        var h = Assert.Single(_history.ForSinger(ann.Id));
        Assert.Equal((recent, "SC001-01", "/songs/w.zip", 1), (h.Id, h.CatalogRef, h.FilePath, h.TimesSung));
        Assert.Empty(_history.Performances(old));
    }

    [Fact]
    public void RecordCompleted_FoldsRepeatsOfOneSongIntoOneRow()
    {
        var ann = Id("Ann");
        var first = Sing(ann, "The Kinks", "Lola", Day(2020), catalogRef: "SC1-01");
        // "Kinks, The" with "LOLA!" folds into the row first written as "The Kinks" with "Lola".
        Assert.Equal(first, Sing(ann, "Kinks, The", "LOLA!", Day(2021)));
        Assert.Equal(first, Sing(ann, "Kinks", "Lola", Day(2022), secs: 0));
        var h = Assert.Single(_history.ForSinger(ann, "lol"));
        // The zero-second play changed nothing: the count stays at 2, and the time and seconds
        // come from the 2021 play, while the catalog ref is kept from the first play.
        Assert.Equal((2, "SC1-01", Day(2021), 180), (h.TimesSung, h.CatalogRef, h.PerformedUtc, h.SecondsPlayed));
        Assert.Empty(_history.ForSinger(ann, "abba"));

        var bob = Id("Bob");
        // Bob is listed twice but gets only one row, so two ids come back.
        var ids = _history.RecordCompleted([ann, bob, bob], "n", null, Day(2023), new("Abba", "SOS"), 2, 110, 150);
        Assert.Equal(2, ids.Count);
        Assert.Equal(1, _history.DeleteForSinger(bob));
        Assert.True(_history.Delete(ids[0]));
        Assert.False(_history.Delete(ids[0]));
    }

    [Fact]
    public void RequestPlaceholder_CountsNoPerformanceUntilTheRealPlayFillsIt()
    {
        var ann = Id("Ann");
        // A zero-second play creates the row but records no performance, and a later real play on
        // the same row fills it.
        var row = Sing(ann, "Abba", "Waterloo", Day(2020), secs: 0);
        Assert.Empty(_history.Performances(row));
        Assert.Equal(row, Sing(ann, "Abba", "Waterloo", Day(2020), secs: 180));
        Assert.Equal(180, Assert.Single(_history.Performances(row)).SecondsPlayed);
    }

    [Fact]
    public void SingerRules_RenameAliasLikeEscapesAndCascade()
    {
        var ann = Id("Ann"); var bob = Id("Bob"); Id("50% Off"); Id("500 Club");
        // Renaming Ann to another singer's name, even in different case, throws, while a case-only
        // rename of her own name succeeds.
        Assert.Throws<InvalidOperationException>(() => _singers.Rename(ann, "BOB"));
        _singers.Rename(ann, "ANN");
        _singers.AddAlias(ann, "bob");
        _singers.AddAlias(ann, "  ");
        // An alias equal to another singer's name, and a blank alias, are both left unstored.
        Assert.Empty(_singers.Aliases(ann));
        Assert.Throws<ArgumentException>(() => _singers.GetOrCreate(" "));
        // The "%" is matched as a literal character, so "500 Club" is left out.
        Assert.Equal(["50% Off"], _singers.Autocomplete("50%").Select(s => s.Name));
        Assert.Equal("ANN", _singers.Get(ann)!.Name);

        Sing(bob, "Abba", "SOS", Day(2020));
        _singers.Delete(bob);
        // Deleting a singer also removes that singer's history.
        Assert.Empty(_history.All());
        Assert.Null(_singers.Get(bob));
        // When the callback throws, the insert in the batch is rolled back and the exception is
        // passed on.
        Assert.Throws<InvalidOperationException>(() => _history.InBatch(() => { Sing(ann, "A", "B", Day(2020)); throw new InvalidOperationException(); }));
        Assert.Empty(_history.All());
    }

    [Fact]
    public void SingerMerge_FoldsTheDuplicatesHistoryAndNameIntoTheTarget()
    {
        long ann = Id("Ann"), annie = Id("Annie");
        _singers.MarkShowedUp(annie, Day(2022));
        Sing(ann, "Kinks", "Lola", Day(2020));
        var lola = Sing(annie, "Kinks", "Lola", Day(2021));
        Sing(annie, "Abba", "Waterloo", Day(2020, 6));

        // Preview gives the same result as Run but changes no rows, since all three rows are still
        // there.
        Assert.Equal(new MergeResult(2, 1), SingerMerge.Preview(_history, ann, annie));
        Assert.Equal(3, _history.All().Count);
        Assert.Equal(new MergeResult(2, 1), SingerMerge.Run(_singers, _history, ann, annie));

        Assert.Null(_singers.Get(annie));
        Assert.Equal(["Annie"], _singers.Aliases(ann));
        // The target takes the duplicate's later show-up time.
        Assert.Equal(Day(2022), _singers.Get(ann)!.LastShowedUpUtc);
        var rows = _history.ForSinger(ann);
        Assert.Equal([("Lola", 2), ("Waterloo", 1)], rows.Select(h => (h.Title, h.TimesSung)).Order());
        // The two Lola rows become one, and it keeps the duplicate's row id.
        Assert.Equal(lola, rows.Single(h => h.Title == "Lola").Id);
        Assert.Throws<ArgumentException>(() => SingerMerge.Run(_singers, _history, ann, ann));
    }

    [Fact]
    public void OldDatabase_IsBackedUpAndMigrated()
    {
        var path = Path.Combine(_t.Path, "old.db");
        // This builds the version-1 tables, which have no song_key column.
        using (var c = new SqliteConnection($"Data Source={path}"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE singers (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, short_label TEXT, notes TEXT, tags TEXT, created_utc TEXT NOT NULL, last_showed_up_utc TEXT);
                CREATE TABLE history (id INTEGER PRIMARY KEY AUTOINCREMENT, singer_id INTEGER NOT NULL, night_id TEXT NOT NULL, venue TEXT, performed_utc TEXT NOT NULL,
                  artist TEXT NOT NULL, title TEXT NOT NULL, catalog_ref TEXT, file_path TEXT, key_shift INTEGER NOT NULL DEFAULT 0, tempo_percent INTEGER NOT NULL DEFAULT 100,
                  seconds_played INTEGER NOT NULL DEFAULT 0, is_guest INTEGER NOT NULL DEFAULT 0, duet_group TEXT);
                INSERT INTO singers(name, created_utc) VALUES ('Ann', '2019-01-01T00:00:00.0000000Z');
                INSERT INTO history(singer_id, night_id, performed_utc, artist, title, seconds_played) VALUES (1, 'n', '2019-01-01T20:00:00.0000000Z', 'The Kinks', 'Lola', 200);
                PRAGMA user_version = 1;
                """;
            cmd.ExecuteNonQuery();
        }
        // Pooled connections are released so the file is not held open when HeadlinerDb reopens
        // and copies it.
        SqliteConnection.ClearAllPools();

        using var db = new HeadlinerDb(path);
        Assert.True(File.Exists(path + ".before-v2.bak"));
        Assert.Equal(3L, db.Scalar("PRAGMA user_version"));
        var history = new SqliteHistoryRepository(db);
        var h = Assert.Single(history.All());
        // Migration gives the old row the key "kinks|lola", dropping the leading "The" and
        // lowering the case.
        Assert.Equal((1, "kinks|lola"), (h.TimesSung, (string)db.Scalar("SELECT song_key FROM history")!));
        Assert.Equal(200, Assert.Single(history.Performances(h.Id)).SecondsPlayed);
        // A later live play of the same song joins the migrated row.
        history.RecordCompleted([1], "n2", null, Day(2020), new("Kinks", "Lola"), 0, 100, 100);
        Assert.Equal(2, Assert.Single(history.All()).TimesSung);
    }
}
