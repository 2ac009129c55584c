using Headliner.Core.Catalog;
using Headliner.Core.Rotation;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;

namespace Headliner.Tests;

/// <summary>What the host asks of the libraries beyond their own jobs: re-linking history to the
/// song list, the request-time history placeholder, and plain scroller text.</summary>
public class LibraryAdditionsTests
{
    static CatalogEntry E(string disc, string track, string artist, string title, string path)
        => new(new string([.. disc.TakeWhile(char.IsLetter)]), disc, track, artist, title, "", "cdg", path, 90);

    [Fact]
    public void Reassociate_RelinksOnlyRowsOffTheirCopy_AndASecondCheckFindsNothing()
    {
        using var t = new TempDir();
        using var db = t.Db();
        var history = new SqliteHistoryRepository(db);
        long ann = new SqliteSingerRepository(db).GetOrCreate("Ann").Singer.Id;
        void Sang(string artist, string title, string? number, string file)
            => history.RecordCompleted([ann], "n", null, DateTime.UtcNow, new SongRef(artist, title, number, file), 0, 100, 200);
        Sang("Queen", "Bohemian Rhapsody", "pi002-03", "b.cdg");   // its own copy, though not the best
        Sang("Kinks", "Lola", null, "lola.cdg");                   // a copy with no number, known by its file
        Sang("Abba", "Waterloo", "SC999-01", "gone.cdg");          // its copy has left the list
        Sang("Nobody", "Nothing", null, "x.cdg");                  // not in the list at all
        var rel = new HistoryRelinker(new SongCatalog([
            E("SC001", "01", "Queen", "Bohemian Rhapsody", "a.cdg"), E("PI002", "03", "Queen", "Bohemian Rhapsody", "b.cdg"),
            E("", "", "Kinks", "Lola", "l.cdg"), E("", "", "Kinks", "Lola", "lola.cdg"),
            E("SC002", "05", "Abba", "Waterloo", "w.cdg")]));

        // The check MainWindow runs before re-linking.
        List<(long Id, SongRef To)> Check() => [.. history.All()
            .Select(h => (h, To: rel.Resolve(h)))
            .Where(x => x.To != null && !HistoryRelinker.SameTarget(rel.FromEntry(x.h), x.To))
            .Select(x => (x.h.Id, x.To!))];

        var (id, to) = Assert.Single(Check());
        Assert.Equal(("Waterloo", "SC002-05", "w.cdg"), (to.Title, to.CatalogRef, to.FilePath));
        Assert.Null(rel.Resolve(history.All().Single(h => h.Artist == "Nobody")));
        history.Relink(id, to.CatalogRef!, to.FilePath);
        Assert.Empty(Check());
    }

    [Fact]
    public void RequestPlaceholder_CountsNoPerformanceUntilTheRealPlayFillsIt()
    {
        using var t = new TempDir();
        using var db = t.Db();
        var history = new SqliteHistoryRepository(db);
        long ann = new SqliteSingerRepository(db).GetOrCreate("Ann").Singer.Id;
        var song = new SongRef("Abba", "Waterloo", "SC002-05", "w.cdg");

        long placeholder = history.RecordCompleted([ann], "n", null, DateTime.UtcNow, song, 0, 100, 0)[0];
        Assert.Equal(0, history.ForSinger(ann).Single().SecondsPlayed);
        Assert.Empty(history.Performances(placeholder));

        Assert.Equal(placeholder, history.RecordCompleted([ann], "n", null, DateTime.UtcNow, song, 0, 100, 180)[0]);
        Assert.Equal(180, history.ForSinger(ann).Single().SecondsPlayed);
        Assert.Single(history.Performances(placeholder));
    }

    [Fact]
    public void ScrollSeg_PlainTextTakesTheTemplatesStartingColour()
        => Assert.Equal(new ScrollSeg(" Ann "), Assert.Single(ScrollerText.Parse(" Ann ")));
}
