/*
 * Tests the CompuHost import. Tps, Rle, Rec, Definition and Row build TopSpeed file bytes by hand:
 * a history table definition, rows that cover cleanup and skip cases, and an optional
 * run-length-coded form. TpsReader reads these bytes back into tables; CompuHostImporter.Load
 * builds a preview from them, and Import writes singers and performances into the SQLite
 * repositories. The other tests cover error messages for unusable folders and files, and the
 * search for installs.
 */
using System.Text;
using Headliner.Core.Import;
using Headliner.Storage.Sqlite;

namespace Headliner.Tests;

public class ImportTests
{
    /// <summary>Writes a TopSpeed file: the 512-byte header, then 256-byte pages of records.</summary>
    static byte[] Tps(IEnumerable<byte[]> records, bool rle = false)
    {
        // The header is 512 zero bytes except for the "tOpS" signature at offsets 14 to 17.
        var file = new List<byte>(new byte[512]);
        for (int i = 0; i < 4; i++) file[14 + i] = (byte)"tOpS"[i];
        var pending = new List<byte[]>(records);
        while (pending.Count > 0)
        {
            var body = new List<byte>(); int cnt = 0;
            while (pending.Count > 0)
            {
                // Each record is written as 0x80, its length as a ushort, then its bytes.
                List<byte> more = [.. body, 0x80, .. BitConverter.GetBytes((ushort)pending[0].Length), .. pending[0]];
                // A page holds at most 243 body bytes after its 13-byte header, measured after
                // coding when rle is on; the first record always goes in, so a page never comes
                // out empty.
                if (cnt > 0 && (rle ? Rle(more) : more).Count > 243) break;
                body = more; pending.RemoveAt(0); cnt++;
            }
            var stored = rle ? Rle(body) : body;
            var page = new byte[256];
            // The page header holds the page's own file offset, then the stored size and the
            // unpacked size (both plus 13), and the record count at offset 10.
            BitConverter.GetBytes(file.Count).CopyTo(page, 0);
            BitConverter.GetBytes((ushort)(13 + stored.Count)).CopyTo(page, 4);
            BitConverter.GetBytes((ushort)(13 + body.Count)).CopyTo(page, 6);
            BitConverter.GetBytes((ushort)cnt).CopyTo(page, 10);
            stored.CopyTo(page, 13);
            file.AddRange(page);
        }
        return [.. file];
    }

    /// <summary>TopSpeed run-length coding: a literal count and bytes, then how often the last byte repeats.</summary>
    static List<byte> Rle(List<byte> b)
    {
        var o = new List<byte>();
        for (int i = 0; i < b.Count;)
        {
            int lit = 1;
            while (i + lit < b.Count && lit < 127 && !(i + lit + 1 < b.Count && b[i + lit] == b[i + lit - 1] && b[i + lit + 1] == b[i + lit - 1])) lit++;
            o.Add((byte)lit); o.AddRange(b.GetRange(i, lit)); i += lit;
            int run = 0;
            // Then the number of times the last literal byte repeats, up to 127 and possibly 0.
            // For example, [5, 5, 5, 5] codes as [1, 5, 3].
            while (i < b.Count && run < 127 && b[i] == b[i - 1]) { run++; i++; }
            o.Add((byte)run);
        }
        return o;
    }

    /// <summary>
    /// Three zero bytes, the table number, then the record type: 0xFA for a definition, 0xF3 for a
    /// data row.
    /// </summary>
    static byte[] Rec(int table, byte type, byte[] rest) => [0, 0, 0, (byte)table, type, .. rest];

    /// <summary>
    /// The field types are used as follows: 0x12 a space-padded string, 4 a date, 0x14 a string
    /// with a length byte, and 2 a 16-bit number. Together they fill the 79-byte record.
    /// </summary>
    static readonly (string Name, int Type, int Offset, int Length)[] HistoryFields =
        [("HIS:NAME", 0x12, 0, 20), ("HIS:DATE", 4, 20, 4), ("HIS:TITLE", 0x14, 24, 31), ("HIS:ARTIST", 0x12, 55, 20),
         ("HIS:KEYCHANGE", 2, 75, 2), ("HIS:TEMPOCHANGE", 2, 77, 2)];

    static byte[] Definition(int table, (string Name, int Type, int Offset, int Length)[] fields)
    {
        var r = new List<byte> { 0, 0, 0, 0 };
        // The header gives the record length (79), the field count, then four zero bytes.
        r.AddRange(BitConverter.GetBytes((ushort)79)); r.AddRange(BitConverter.GetBytes((ushort)fields.Length)); r.AddRange(new byte[4]);
        foreach (var f in fields)
        {
            r.Add((byte)f.Type); r.AddRange(BitConverter.GetBytes((ushort)f.Offset));
            r.AddRange(Encoding.Latin1.GetBytes(f.Name)); r.Add(0);
            r.AddRange([0, 0, .. BitConverter.GetBytes((ushort)f.Length), 0, 0, 0, 0]);
            // String fields carry four more bytes after the common part.
            if (f.Type is 0x12 or 0x14) r.AddRange(new byte[4]);
        }
        return Rec(table, 0xFA, [.. r]);
    }

    static byte[] Row(int id, string singer, (int D, int M, int Y) date, string title, string artist, short key, short tempo)
    {
        var d = new byte[79];
        Encoding.Latin1.GetBytes(singer.PadRight(20)).CopyTo(d, 0);
        // The date is stored as day, month and a two-byte year.
        d[20] = (byte)date.D; d[21] = (byte)date.M; BitConverter.GetBytes((ushort)date.Y).CopyTo(d, 22);
        d[24] = (byte)title.Length; Encoding.Latin1.GetBytes(title).CopyTo(d, 25);
        Encoding.Latin1.GetBytes(artist.PadRight(20)).CopyTo(d, 55);
        BitConverter.GetBytes(key).CopyTo(d, 75); BitConverter.GetBytes(tempo).CopyTo(d, 77);
        // Four id bytes come before the 79 field bytes.
        return Rec(1, 0xF3, [0, 0, 0, (byte)id, .. d]);
    }

    static byte[][] History() =>
    [
        Definition(1, HistoryFields),
        Row(1, "  Amy   Lee ", (8, 3, 2019), "Lola", "Kinks", 2, 10),
        Row(2, "AMY LEE", (9, 3, 2019), "Waterloo", "Abba", 15, 80),
        Row(3, "", (9, 3, 2019), "Lola", "Kinks", 0, 0),
        Row(4, "Bob", (31, 2, 2019), "Lola", "Kinks", 0, 0),
        Row(5, "Bob", (1, 1, 2020), "", "Kinks", 0, 0),
        Row(6, "Bob", (1, 1, 2020), "Lola", "Kinks", -1, -5),
        Row(7, "Amy-Lee", (2, 2, 2020), "Lola", "Kinks", 0, 0),
        Rec(9, 0xF3, [0, 0, 0, 1, 1, 2, 3]),                     // a row of a table with no definition
    ];

    [Fact]
    public void LoadAndImport_HistoryTpsIntoSqlite()
    {
        using var t = new TempDir();
        var folder = Path.Combine(t.Path, "CompuHost");
        t.File("CompuHost/History.tps", Tps(History()));
        t.File("CompuHost/Promo.tps");
        using var db = t.Db();
        var singers = new SqliteSingerRepository(db);
        var history = new SqliteHistoryRepository(db);
        var bob = singers.GetOrCreate("bob").Singer;
        // Bob already exists, with a show-up date later than anything in the file.
        singers.MarkShowedUp(bob.Id, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        var data = CompuHostImporter.Load(folder);
        var p = data.Preview;
        Assert.Null(p.Error);
        Assert.Equal((true, 7, 3, 4, 1, 1, 1), (p.HasHistory, p.Rows, p.Singers, p.Performances, p.SkippedNoSinger, p.SkippedNoTitle, p.SkippedBadDate));
        Assert.Equal((new DateTime(2019, 3, 8), new DateTime(2020, 2, 2)), (p.FirstDate, p.LastDate));
        // Rows 1 and 2 count as one singer, "Amy Lee", with 2 songs.
        Assert.Equal(("Amy Lee", 2), p.TopSingers[0]);
        Assert.Equal(["Amy Lee", "Amy-Lee"], Assert.Single(p.PossibleDuplicates));
        Assert.Equal([("History.tps", true, "Singers and every song they sang (imported)"), ("Promo.tps", false, "Promo messages (not imported yet)")],
            p.Files.Select(f => (f.Name, f.Imported, f.Meaning)));

        var r = CompuHostImporter.Import(data, singers, history);
        // Amy Lee and Amy-Lee are added, and Bob is matched; the 4 rows are those the preview
        // counted as performances.
        Assert.Equal((2, 1, 4, 0), (r.SingersAdded, r.SingersMatched, r.RowsImported, r.RowsSkipped));
        var amy = singers.FindByName("amy lee")!;
        // Imported times are set to noon on the row's date; the first night becomes CreatedUtc and
        // the last becomes LastShowedUpUtc.
        Assert.Equal((new DateTime(2019, 3, 8, 12, 0, 0), new DateTime(2019, 3, 9, 12, 0, 0)), (amy.CreatedUtc, amy.LastShowedUpUtc));
        // Bob's later existing date is kept, not replaced by 2020.
        Assert.Equal(new DateTime(2025, 1, 1), singers.Get(bob.Id)!.LastShowedUpUtc);
        var rows = history.ForSinger(amy.Id).OrderBy(h => h.PerformedUtc).ToList();
        // By the expected values, the tempo change is added to 100 (10 gives 110), a key change of
        // 15 comes out as 12, and a tempo change of 80 gives plain 100.
        Assert.Equal([("Lola", "Kinks", "ch-2019-03-08", 2, 110), ("Waterloo", "Abba", "ch-2019-03-09", 12, 100)],
            rows.Select(h => (h.Title, h.Artist, h.NightId, h.KeyShift, h.TempoPercent)));
        // Negative changes come through: key −1, tempo −5 gives 95.
        Assert.Equal((-1, 95), history.ForSinger(bob.Id).Select(h => (h.KeyShift, h.TempoPercent)).Single());

        // Importing the same file again matches everyone and adds no performances.
        var again = CompuHostImporter.Import(CompuHostImporter.Load(folder), singers, history);
        // The second run adds no singers and matches all three.
        Assert.Equal((0, 3), (again.SingersAdded, again.SingersMatched));
        Assert.All(history.All(), h => Assert.Single(history.Performances(h.Id)));
        Assert.Equal(4, history.All().Count);
    }

    [Fact]
    public void TpsReader_ReadsRunLengthEncodedPages()
    {
        using var t = new TempDir();
        // Only table 1 comes back; the row of table 9, which has no definition, does not make a
        // table.
        var table = Assert.Single(TpsReader.Read(t.File("h.tps", Tps(History(), rle: true))));
        Assert.Equal(7, table.Rows.Count);
        // Field lookup ignores case.
        Assert.Equal("Waterloo", table.Str(table.Rows[1], table.Field("his:title")));
        Assert.Equal(15, table.Int(table.Rows[1], table.Field("HIS:KEYCHANGE")));
        // Row index 3 is dated 31 February and reads as null.
        Assert.Null(table.Date(table.Rows[3], table.Field("HIS:DATE")));
        // A length-prefixed string is Windows text as well: 0x93 and 0x94 are curly quotes.
        Assert.Equal("\u201CHi\u201D", table.Str([4, 0x93, (byte)'H', (byte)'i', 0x94], new TpsField { Type = 20 }));
    }

    [Fact]
    public void Load_ReportsFoldersAndFilesItCannotUse()
    {
        using var t = new TempDir();
        // A folder with no History.tps reports an error instead of throwing.
        Assert.StartsWith("No History.tps", CompuHostImporter.Load(t.Path).Preview.Error);
        // Six hundred zero bytes lack the signature.
        t.File("bad/History.tps", new byte[600]);
        Assert.Contains("could not be read: History.tps is not a TopSpeed file", CompuHostImporter.Load(Path.Combine(t.Path, "bad")).Preview.Error);
        // A table that lacks HIS:NAME is reported as not looking like history.
        t.File("other/History.tps", Tps([Definition(1, HistoryFields[1..])]));
        Assert.Contains("does not look like", CompuHostImporter.Load(Path.Combine(t.Path, "other")).Preview.Error);
    }

    [Fact]
    public void FindInstallsAndResolveFolder_LookOneLevelDown()
    {
        using var t = new TempDir();
        t.File("Programs/CompuHost KJ/History.tps");
        t.File("Programs/CompuHost KJ/Data/History.tps");
        t.File("Programs/Other/History.tps");
        var kj = Path.Combine(t.Path, "Programs", "CompuHost KJ");
        // Each root is given twice, but each folder is listed once; the KJ folder and its Data
        // subfolder are found, and "Other" is not listed.
        Assert.Equal([kj, Path.Combine(kj, "Data")], CompuHostImporter.FindInstalls([t.Path, t.Path]).Order());
        t.File("Install/Data/History.tps");
        Assert.Equal(kj, CompuHostImporter.ResolveFolder(kj));
        // A folder without History.tps resolves to its Data subfolder if that holds one; a folder
        // with neither gives null.
        Assert.Equal(Path.Combine(t.Path, "Install", "Data"), CompuHostImporter.ResolveFolder(Path.Combine(t.Path, "Install")));
        Assert.Null(CompuHostImporter.ResolveFolder(t.Path));
        // Whitespace runs become one space, and NUL characters and outer spaces are removed.
        Assert.Equal("Jo Ann", CompuHostImporter.CleanText("  Jo \t Ann\0 "));
    }
}
