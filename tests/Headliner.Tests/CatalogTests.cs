/*
 * Tests the song-list pipeline: CatalogImporter scans a temporary "songs" folder into a CSV plan,
 * CatalogCsv reads plans back, and SongCatalog groups rows into songs and searches them. Other
 * tests cover how NameReader splits file names, how SongFlags are saved and toggled, and how
 * HistoryRelinker ties sung history rows to catalog entries, including rows stored in SQLite. Each
 * test makes its own TempDir, so no files are shared between tests. Options builds import settings
 * and E builds catalog rows, so each test only spells out the fields it checks.
 */
using Headliner.Core.Catalog;
using Headliner.Core.Singers;
using Headliner.Storage.Sqlite;

namespace Headliner.Tests;

public class CatalogTests
{
    /// <summary>
    /// Only the source folder, plan path and SmartDetect are set; Append and Duplicates keep their
    /// defaults, which the second test relies on when it runs the import twice and expects the
    /// second run to append.
    /// </summary>
    static ImportOptions Options(TempDir t, string plan) => new()
    { SourceFolder = System.IO.Path.Combine(t.Path, "songs"), PlanPath = plan, SmartDetect = false };

    /// <summary>
    /// The brand is the disc's leading letters, so "SC001" gives "SC" and an empty disc gives an
    /// empty brand. Path defaults to disc + ".cdg" (E("SC001", ...) gives "SC001.cdg"), and
    /// confidence defaults to 90.
    /// </summary>
    static CatalogEntry E(string disc, string track, string artist, string title, string fmt = "cdg", int conf = 90, string path = "")
        => new(new string([.. disc.TakeWhile(char.IsLetter)]), disc, track, artist, title, "", fmt, path == "" ? disc + ".cdg" : path, conf);

    [Fact]
    public void Import_WritesPlanSkippingDuplicateAndCountingUnreadableName()
    {
        using var t = new TempDir();
        // By the expected counts, this cdg and the mp3 beside it are scanned as one song, and
        // NoAudio.cdg is not counted at all: Scanned 4 is this pair, the PI002 copy, the SF010
        // file and "holiday video".
        t.File("songs/SC001-01 - Queen - Bohemian Rhapsody.cdg");
        t.File("songs/SC001-01 - Queen - Bohemian Rhapsody.mp3");
        t.File("songs/sub/PI002-03 - Queen - Bohemian Rhapsody.mp4");
        t.File("songs/sub/SF010-02 - Abba - Waterloo.mkv");
        t.File("songs/holiday video.mp4");
        t.File("songs/NoAudio.cdg");
        // The "lists" folder does not exist yet; the later Load of this path only works if Run
        // creates it.
        var plan = System.IO.Path.Combine(t.Path, "lists", "plan.csv");

        var r = CatalogImporter.Run(Options(t, plan));

        // Added 2 is Queen from SC001 and Abba; the PI002 file has the same artist and title, so
        // the default duplicate mode skips it. "holiday video" has no " - " split and is counted
        // as not recognized.
        Assert.Equal((4, 2, 1, 1), (r.Scanned, r.Added, r.DuplicatesSkipped, r.NotRecognized));
        Assert.Equal("holiday video.mp4", Assert.Single(r.NotRecognizedFiles));
        var rows = CatalogCsv.Load(plan).ToList();
        Assert.Equal(2, rows.Count);
        var abba = rows.Single(e => e.Artist == "Abba");
        // The stored path is relative to the source folder and uses a forward slash, even for a
        // file in a subfolder.
        Assert.Equal(("SF", "SF010", "02", "Waterloo", "mkv", "sub/SF010-02 - Abba - Waterloo.mkv"),
            (abba.Brand, abba.DiscId, abba.Track, abba.Title, abba.Format, abba.Path));
    }

    [Fact]
    public void Import_AppendCountsListedFiles_AndRebuildBacksUpTheOldList()
    {
        using var t = new TempDir();
        t.File("songs/SC001-01 - Queen - Bohemian Rhapsody.mp4");
        var plan = System.IO.Path.Combine(t.Path, "plan.csv");
        CatalogImporter.Run(Options(t, plan));

        // Run again in append mode over the same folder: the one file is already listed, so
        // nothing is added and no backup is written.
        var again = CatalogImporter.Run(Options(t, plan));
        Assert.Equal((1, 0, 0), (again.AlreadyInList, again.Added, again.DuplicatesSkipped));
        Assert.Null(again.BackupPath);

        // With Append off, the plan is rebuilt: the old file is backed up and the new list still
        // has one row, not two.
        var fresh = Options(t, plan); fresh.Append = false;
        var rebuilt = CatalogImporter.Run(fresh);
        Assert.Equal(1, rebuilt.Added);
        Assert.True(File.Exists(rebuilt.BackupPath));
        Assert.Single(CatalogCsv.Load(plan));

        // A source folder that does not exist throws DirectoryNotFoundException; options with no
        // PlanPath throw InvalidOperationException.
        Assert.Throws<DirectoryNotFoundException>(() => CatalogImporter.Run(new ImportOptions { SourceFolder = plan + "-none", PlanPath = plan }));
        Assert.Throws<InvalidOperationException>(() => CatalogImporter.Run(new ImportOptions { SourceFolder = t.Path }));
    }

    [Fact]
    public void Import_KeepAllKeepsEverySameSongCopy()
    {
        using var t = new TempDir();
        t.File("songs/SC001-01 - Queen - Bohemian Rhapsody.mp4");
        t.File("songs/PI002-03 - Queen - Bohemian Rhapsody.mp4");
        // KeepAll adds both copies of the same song, so the catalog after the import has 2 files
        // but only 1 song.
        var o = Options(t, System.IO.Path.Combine(t.Path, "plan.csv")); o.Duplicates = DuplicateMode.KeepAll;
        var r = CatalogImporter.Run(o);
        Assert.Equal((2, 0, 2, 1), (r.Added, r.DuplicatesSkipped, r.FilesAfter, r.SongsAfter));
    }

    [Fact]
    public void NameReader_SmartAndTemplateRules()
    {
        // The hyphen inside "Jay-Z" survives, because splitting happens on " - " and on the
        // disc-track hyphen.
        var p = NameReader.Smart("SC001-07 - Jay-Z - Empire State of Mind")!;
        Assert.Equal(("SC001", "07", "Jay-Z", "Empire State of Mind", true), (p.Disc, p.Track, p.First, p.Second, p.Confident));
        // A title with its own " - " keeps it; a short first word reads as a letter brand; an unsplit name is not trusted.
        Assert.Equal("Part 1 - Live", NameReader.Smart("Beatles - Part 1 - Live")!.Second);
        // Compare "Beatles" above: there the first part stays the artist, while here "EKO" is
        // taken as a brand, leaving an empty disc and shifting "Part 1" into the first part.
        var eko = NameReader.Smart("EKO - Part 1 - Live")!;
        Assert.Equal(("", "Part 1", "Live"), (eko.Disc, eko.First, eko.Second));
        Assert.False(NameReader.Smart("Just A Title")!.Confident);
        // With true, the first part is read as the artist, and the "Last, First" and "Title, The"
        // forms are turned around: "Houston, Whitney" becomes "Whitney Houston".
        Assert.Equal(("Whitney Houston", "The Greatest Love"), NameReader.Resolve(new NameParts("", "", "Houston, Whitney", "Greatest Love, The", true), true));
        // A name that does not split stays a title in a folder whose titles come first.
        Assert.Equal(("", "Just A Title"), NameReader.Resolve(NameReader.Smart("Just A Title")!, false));
        // With false, the two parts swap, so "Waterloo - Abba" comes out as artist Abba, title
        // Waterloo.
        Assert.Equal(("Abba", "Waterloo"), NameReader.Resolve(new NameParts("", "", "Waterloo", "Abba", true), false));
        // Folder votes: a "Last, First" second part means titles come first in that folder.
        var votes = NameReader.DecideOrder([("x", new NameParts("", "", "Song", "Rogers, Kenny", true))]);
        Assert.False(votes.For("x"));
        Assert.False(votes.For("other"));
        Assert.Null(NameReader.Template("A - A - T", "A - A - T"));
        Assert.Null(NameReader.Template("Abba - Waterloo", "A - N"));
    }

    [Fact]
    public void LoadAndSearch()
    {
        using var t = new TempDir();
        // Thirteen columns; the second row quotes a title that contains a comma.
        var plan = t.File("plan.csv", System.Text.Encoding.UTF8.GetBytes(
            "status,confidence,brand,disc,track,artist,title,markers,format,kmh,original,proposed,reasons\n" +
            "OK,90,SC,SC001,01,Queen,Bohemian Rhapsody,,cdg,,a.cdg,,\n" +
            "OK,90,PI,PI002,03,Abba,\"Waterloo, Live\",,mp4,,b.mp4,,\n"));
        var cat = new SongCatalog(CatalogCsv.Load(plan));

        // Search matches the start of each word, ignoring case: "bohem rhap" finds "Bohemian
        // Rhapsody".
        Assert.Equal("Bohemian Rhapsody", cat.Search("bohem rhap")[0].Song.Title);
        // FindBySongNumber takes "disc-track" in any case, so "pi002-03" finds PI002 track 03.
        Assert.Equal("Waterloo, Live", Assert.Single(cat.FindBySongNumber("pi002-03")).Title);
    }

    [Fact]
    public void CatalogCsv_RulesAndGzipRoundTrip()
    {
        using var t = new TempDir();
        var gz = System.IO.Path.Combine(t.Path, "plan.csv.gz");
        // Written to a ".gz" path and read back, the title keeps its embedded quotes and comma.
        CatalogImporter.Write(gz, [E("SC001", "01", "Queen", "Say \"Hi\", Bye")]);
        Assert.Equal("Say \"Hi\", Bye", Assert.Single(CatalogCsv.Load(gz)).Title);

        // The input starts with a byte order mark and uses capitalised header names. The test
        // expects only Three and Four: the rows marked "Support" and "Ignored" and the blank line
        // give nothing, and Four, which has no status value, is kept.
        var rows = CatalogCsv.Parse(new StringReader("\uFEFFArtist,Title,Status\nA,One,Support\nB,Two,Ignored\nC,Three,support\n\nD,Four")).ToList();
        Assert.Equal(["Three", "Four"], rows.Select(r => r.Title));
        // A header with no title column throws InvalidDataException, raised once the rows are
        // enumerated by ToList.
        Assert.Throws<InvalidDataException>(() => CatalogCsv.Parse(new StringReader("artist,name\nA,B")).ToList());
    }

    [Fact]
    public void SongCatalog_CollapsesCopiesAndRanksBrandDiscAndTypoSearches()
    {
        var cat = new SongCatalog([
            E("PI002", "03", "Queen", "Bohemian Rhapsody", "mp4"),
            E("SC001", "01", "Queen", "Bohemian Rhapsody"),
            E("SC001", "02", "Kinks, The", "Lola"),
            E("ZZ001", "09", "The Kinks", "Lola", conf: 60),
            E("PI777", "01", "Abba", "Waterloo"),
        ]);
        // Five rows make three songs: the two Queen copies merge, and "Kinks, The" and "The Kinks"
        // merge despite their different confidence.
        Assert.Equal((3, 5), (cat.SongCount, cat.FileCount));
        var queen = cat.Search("queen")[0].Song;
        // The versions do not come back in input order: SC001 comes before PI002 even though PI002
        // was given first.
        Assert.Equal(["SC001", "PI002"], queen.Versions.Select(v => v.DiscId));
        Assert.Equal(2, cat.Search("lola")[0].Song.Versions.Count);

        // A two-letter brand the catalog carries narrows; a disc prefix narrows; a lone number finds its disc.
        Assert.Equal(["Waterloo", "Bohemian Rhapsody"], cat.Search("pi").Select(h => h.Song.Title).Order().Reverse());
        Assert.Equal(["PI"], cat.LastSearchBrands);
        Assert.Equal("Lola", Assert.Single(cat.Search("zz001")).Song.Title);
        // "777" matches the number part of disc PI777.
        Assert.Equal("Waterloo", Assert.Single(cat.Search("777")).Song.Title);
        // One-letter typos recover; a word matching nothing is dropped only when two others match.
        Assert.Equal("Waterloo", Assert.Single(cat.Search("waterlo0")).Song.Title);
        // "xyzzy" matches nothing; it is dropped here because "queen" and "bohemian" both match,
        // but in the next search only one word is left beside it, so the result is empty.
        Assert.Equal("Bohemian Rhapsody", Assert.Single(cat.Search("queen bohemian xyzzy")).Song.Title);
        Assert.Empty(cat.Search("queen xyzzy"));
        Assert.Empty(cat.FindBySongNumber("QQ1"));
        // A disc number without a track returns every track on that disc, here SC001-01 and
        // SC001-02.
        Assert.Equal(2, cat.FindBySongNumber("SC001").Count);
    }

    [Fact]
    public void SongFlags_SaveLoadCombineAndClear()
    {
        using var t = new TempDir();
        var file = System.IO.Path.Combine(t.Path, "flags", "songflags.json");
        var f = new SongFlags();
        // Toggle returns true when the flag is set as a result.
        Assert.True(f.Toggle("Queen", "Bohemian Rhapsody", SongFlag.Offensive));
        f.Save(file);
        // The flags are read back from the saved file, and Get ignores case and surrounding spaces
        // in artist and title.
        Assert.Equal(SongFlag.Offensive, SongFlags.Load(file).Get(" QUEEN ", "bohemian rhapsody"));
        // A missing file loads as an empty set, not an error.
        Assert.Equal(0, SongFlags.Load(file + "-none").Count);

        f.Toggle("A", "T", SongFlag.Damaged);
        f.Toggle("A", "T", SongFlag.Omit);
        Assert.True(f.HasAny("a", "t", SongFlag.Omit | SongFlag.Offensive));
        Assert.False(f.Toggle("A", "T", SongFlag.Damaged));
        Assert.False(f.Toggle("A", "T", SongFlag.Omit));
        // Both flags on A/T are toggled off and each call returns false; Count is 1 because only
        // the Queen entry is still counted.
        Assert.Equal(1, f.Count);
    }

    [Fact]
    public void HistoryRelinker_NumberMustAgreeWithTextAndSwapsSurnames()
    {
        var cat = new SongCatalog([E("SC001", "01", "Rogers, Kenny", "The Gambler"), E("SC002", "01", "Abba", "Waterloo")]);
        var rel = new HistoryRelinker(cat);
        // H builds a history row from just artist, title and an optional catalog number; the other
        // fields are fixed.
        HistoryEntry H(string a, string ti, string? r) => new(1, 1, "n", "", DateTime.UtcNow, a, ti, r, null, 0, 100, 0, false, null);
        // "Kenny Rogers" and "Gambler" still find "Rogers, Kenny" / "The Gambler": the artist is
        // swapped and the leading article does not block the match.
        Assert.Equal("The Gambler", rel.Find(H("Kenny Rogers", "Gambler", null))!.Title);
        // SC001-01 is the Gambler, which disagrees with the text, so the number is ignored and the
        // text finds Waterloo.
        Assert.Equal("Waterloo", rel.Find(H("Abba", "Waterloo", "SC001-01"))!.Title);
        // The number points at Waterloo but the text disagrees, and the text alone matches
        // nothing, so there is no result.
        Assert.Null(rel.Find(H("Nobody", "Nothing", "SC002-01")));
        // The test expects no swap when the part after the comma is "The".
        Assert.Null(HistoryRelinker.SwapArtist("Beatles, The"));
    }

    [Fact]
    public void Reassociate_RelinksOnlyRowsOffTheirCopy_AndASecondCheckFindsNothing()
    {
        using var t = new TempDir();
        // A SQLite database in the temp folder, shared by the singer and history repositories
        // below.
        using var db = t.Db();
        var history = new SqliteHistoryRepository(db);
        long ann = new SqliteSingerRepository(db).GetOrCreate("Ann").Singer.Id;
        void Sang(string artist, string title, string? number, string file)
            => history.RecordCompleted([ann], "n", null, DateTime.UtcNow, new SongRef(artist, title, number, file), 0, 100, 200);
        Sang("Queen", "Bohemian Rhapsody", "pi002-03", "b.cdg");   // its own copy, though not the best
        Sang("Kinks", "Lola", null, "lola.cdg");                   // a copy with no number, known by its file
        Sang("Abba", "Waterloo", "SC999-01", "gone.cdg");          // its copy has left the list
        Sang("Nobody", "Nothing", null, "x.cdg");                  // not in the list at all
        // Queen has two numbered copies and Lola two un-numbered ones, so the resolver has to
        // choose a copy instead of just a song.
        var rel = new HistoryRelinker(new SongCatalog([
            E("SC001", "01", "Queen", "Bohemian Rhapsody", path: "a.cdg"), E("PI002", "03", "Queen", "Bohemian Rhapsody", path: "b.cdg"),
            E("", "", "Kinks", "Lola", path: "l.cdg"), E("", "", "Kinks", "Lola", path: "lola.cdg"),
            E("SC002", "05", "Abba", "Waterloo", path: "w.cdg")]));

        // The check MainWindow runs before re-linking.
        List<(long Id, SongRef To)> Check() => [.. history.All()
            .Select(h => (h, To: rel.Resolve(h)))
            .Where(x => x.To != null && !HistoryRelinker.SameTarget(rel.FromEntry(x.h), x.To))
            .Select(x => (x.h.Id, x.To!))];

        // Only the Waterloo row moves: Queen is already on a copy of its own, Lola is known by its
        // file, and Nobody does not resolve.
        var (id, to) = Assert.Single(Check());
        Assert.Equal(("Waterloo", "SC002-05", "w.cdg"), (to.Title, to.CatalogRef, to.FilePath));
        Assert.Null(rel.Resolve(history.All().Single(h => h.Artist == "Nobody")));
        // After the row is relinked, running the check again finds nothing to change.
        history.Relink(id, to.CatalogRef!, to.FilePath);
        Assert.Empty(Check());
    }
}
