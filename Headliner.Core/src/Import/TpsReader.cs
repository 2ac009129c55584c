using System.Text;

namespace Headliner.Core.Import;

/// <summary>
/// Reads CompuHost's .tps history files.
/// </summary>
/// <remarks>
/// The history file is a TopSpeed table: a 512-byte header carrying the signature 't','O','p','S', then 256-byte pages
/// whose records are table definitions (0xFA) and rows (0xF3). Pages whose stored size differs from their unpacked size
/// are run-length encoded. Every field is little-endian.
/// </remarks>
public sealed class TpsField
{
    /// <summary>
    /// Type codes as read by Int, Str and Date. Any other type reads as 0, or as raw text in Str.
    /// </summary>
    public int Type { get; init; }      // 1 byte, 2 short, 3 unsigned short, 4 date, 6 long, 7 unsigned long, 20 length-prefixed string
    public int Offset { get; init; }
    public int Length { get; init; }
    public string Name { get; init; } = "";
}

public sealed class TpsTable
{
    public int Number { get; init; }
    public int RecordSize { get; init; }
    public List<TpsField> Fields { get; } = new();
    public List<byte[]> Rows { get; } = new();

    public TpsField? Field(string name) => Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static readonly Encoding Win1252 = MakeWin1252();
    private static Encoding MakeWin1252()
    {
        // Code page 1252 is western Windows text, which is what CompuHost wrote
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252); }
        catch { return Encoding.Latin1; }
    }

    /// <summary>
    /// Guards every fixed-offset read so that a short or corrupt row gives a default value instead
    /// of an exception.
    /// </summary>
    private static bool InRange(byte[] row, TpsField f, int need) => f.Offset >= 0 && f.Offset + need <= row.Length;

    public string Str(byte[] row, TpsField? f)
    {
        if (f == null) return "";
        try
        {
            if (f.Type == 20) // TopSpeed string: a length byte, then that many characters
            {
                if (!InRange(row, f, 1)) return "";
                // The length byte is capped to what is left in the row. A length of 200 with only
                // 10 bytes left reads 10.
                int len = Math.Min(row[f.Offset], row.Length - f.Offset - 1);
                return Win1252.GetString(row, f.Offset + 1, len);
            }
            if (!InRange(row, f, 1)) return "";
            // Fixed-width fields keep their padding. Callers trim it with CleanText.
            int n = Math.Min(f.Length, row.Length - f.Offset);
            return Win1252.GetString(row, f.Offset, n);
        }
        catch { return ""; }
    }

    public int Int(byte[] row, TpsField? f)
    {
        if (f == null) return 0;
        switch (f.Type)
        {
            case 1: if (!InRange(row, f, 1)) return 0; return row[f.Offset];
            case 2: if (!InRange(row, f, 2)) return 0; return BitConverter.ToInt16(row, f.Offset);
            case 3: if (!InRange(row, f, 2)) return 0; return BitConverter.ToUInt16(row, f.Offset);
            case 6: if (!InRange(row, f, 4)) return 0; return BitConverter.ToInt32(row, f.Offset);
            // An unsigned value above int.MaxValue wraps to a negative number instead of throwing.
            case 7: if (!InRange(row, f, 4)) return 0; return unchecked((int)BitConverter.ToUInt32(row, f.Offset));
            default: return 0;
        }
    }

    /// <summary>TopSpeed date: day, month, year. They keep no time of day, so every show is 0:00.</summary>
    public DateTime? Date(byte[] row, TpsField? f)
    {
        if (f == null || f.Type != 4 || !InRange(row, f, 4)) return null;
        int day = row[f.Offset], month = row[f.Offset + 1];
        int year = BitConverter.ToUInt16(row, f.Offset + 2);
        // Bytes that do not form a real date between 1900 and 2200, such as 31 February, give
        // null, and the caller skips that row.
        if (year < 1900 || year > 2200 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
        return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
    }
}

public static class TpsReader
{
    /// <summary>The tables defined in a TopSpeed file, with their rows. Rows whose table has no definition are ignored.</summary>
    public static List<TpsTable> Read(string path)
    {
        byte[] d;
        // The file is shared for writing and deleting, so it can still be read while CompuHost has
        // it open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            d = new byte[fs.Length];
            int got = 0;
            // Read may return fewer bytes than asked, so reading loops until the buffer is full or
            // the stream ends.
            while (got < d.Length)
            {
                int n = fs.Read(d, got, d.Length - got);
                if (n <= 0) break;
                got += n;
            }
        }
        // The signature sits at bytes 14 to 17 of the header. Files shorter than the 512-byte
        // header are rejected here too.
        if (d.Length < 512 || d[14] != 't' || d[15] != 'O' || d[16] != 'p' || d[17] != 'S')
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a TopSpeed file.");

        var tables = new Dictionary<int, TpsTable>();
        var rowsByTable = new Dictionary<int, List<(uint Order, byte[] Data)>>();

        // Pages are taken every 256 bytes. A page is accepted only if its first four bytes hold
        // its own file offset, its size fits in the file and its byte at 12 is 0. Any other page
        // is skipped.
        for (int pos = 512; pos + 13 <= d.Length; pos += 256)
        {
            uint id = BitConverter.ToUInt32(d, pos);
            int size = BitConverter.ToUInt16(d, pos + 4);
            int usize = BitConverter.ToUInt16(d, pos + 6);
            int cnt = BitConverter.ToUInt16(d, pos + 10);
            int cont = d[pos + 12];
            if ((int)id != pos || size < 13 || pos + size > d.Length || cont != 0) continue;

            foreach (var r in PageRecords(d, pos, size, usize, cnt))
            {
                if (r.Length < 5) continue;
                // The table number is big-endian, unlike the little-endian page fields.
                int tableNo = (r[0] << 24) | (r[1] << 16) | (r[2] << 8) | r[3];
                byte type = r[4];
                if (type == 0xFA && r.Length > 20)
                {
                    // The first valid definition of a table wins, and later copies are ignored.
                    if (!tables.ContainsKey(tableNo)) { var t = TryParseDefinition(tableNo, r); if (t != null) tables[tableNo] = t; }
                }
                else if (type == 0xF3 && r.Length >= 9)
                {
                    // The row id is read but never used for ordering. Rows keep the order of the
                    // pages they came from.
                    uint rid = ((uint)r[5] << 24) | ((uint)r[6] << 16) | ((uint)r[7] << 8) | r[8];
                    if (!rowsByTable.TryGetValue(tableNo, out var lst)) rowsByTable[tableNo] = lst = new();
                    // Row data starts after the 4-byte table number, the type byte and the 4-byte
                    // id.
                    lst.Add((rid, r[9..]));
                }
            }
        }

        foreach (var (no, lst) in rowsByTable)
        {
            if (!tables.TryGetValue(no, out var t)) continue; // rows with no definition are skipped
            foreach (var (_, row) in lst) t.Rows.Add(row);
        }
        return tables.Values.OrderBy(t => t.Number).ToList();
    }

    private static TpsTable? TryParseDefinition(int tableNo, byte[] r)
    {
        try
        {
            // Each field entry is laid out as type, a 2-byte offset, a zero-terminated name and 8
            // bytes holding the length, then any extra data for its type. Running off the end
            // throws and returns null.
            int p = 7;
            int recordSize = BitConverter.ToUInt16(r, p + 2);
            int count = BitConverter.ToUInt16(r, p + 4);
            p += 10;
            var t = new TpsTable { Number = tableNo, RecordSize = recordSize };
            for (int i = 0; i < count; i++)
            {
                int type = r[p];
                int offset = BitConverter.ToUInt16(r, p + 1);
                p += 3;
                int end = Array.IndexOf(r, (byte)0, p);
                if (end < 0) return null;
                string name = Encoding.Latin1.GetString(r, p, end - p);
                p = end + 1;
                int length = BitConverter.ToUInt16(r, p + 2);
                p += 8;
                if (type is 0x12 or 0x13 or 0x14) // string fields carry extra data of the size given here
                {
                    int elen = BitConverter.ToUInt16(r, p + 2);
                    p += 4 + elen;
                }
                else if (type == 0x0A) // this type carries two extra bytes
                    p += 2;
                t.Fields.Add(new TpsField { Type = type, Offset = offset, Length = length, Name = name });
            }
            // A definition with no fields is treated as unreadable.
            return t.Fields.Count > 0 ? t : null;
        }
        catch { return null; }
    }

    /// <summary>Records packed into a page's data, carrying the previous record's leading bytes forward.</summary>
    private static IEnumerable<byte[]> PageRecords(byte[] d, int pos, int size, int usize, int cnt)
    {
        // A page whose stored size equals its unpacked size is taken as stored. Both cases skip
        // the 13-byte page header.
        var body = size != usize ? UnRle(d, pos + 13, pos + size) : d[(pos + 13)..(pos + size)];
        int i = 0, n = body.Length, recLen = 0;
        byte[] prev = Array.Empty<byte>();
        for (int k = 0; k < cnt && i < n; k++)
        {
            // Bit 0x80 sets a new record length that carries over to later records, and bit 0x40
            // means a 2-byte record number follows.
            int header = body[i++];                          // record header: low 6 bits = bytes to inherit
            if ((header & 0x80) != 0) { if (i + 2 > n) yield break; recLen = BitConverter.ToUInt16(body, i); i += 2; }
            if ((header & 0x40) != 0) { if (i + 2 > n) yield break; i += 2; } // record number
            int repeat = header & 0x3F;
            // With a record length of 20 and 6 bytes inherited, 14 new bytes follow. Any
            // inconsistency ends the page instead of throwing.
            int literal = recLen - repeat;
            if (literal < 0 || i + literal > n) yield break;
            // The first record on a page has nothing to inherit, so keep is 0 and the record is
            // shorter than recLen.
            int keep = Math.Min(repeat, prev.Length);
            var record = new byte[keep + literal];
            Buffer.BlockCopy(prev, 0, record, 0, keep);
            Buffer.BlockCopy(body, i, record, keep, literal);
            i += literal;
            prev = record;
            yield return record;
        }
    }

    /// <summary>TopSpeed's run-length encoding: literal bytes announced by their count, then a run of the last one.</summary>
    private static byte[] UnRle(byte[] b, int start, int end)
    {
        var o = new List<byte>((end - start) * 2);
        int i = start;
        while (i < end)
        {
            int c = b[i++];
            // A count with its high bit set takes 7 more bits from the next byte. For example,
            // 0x81 0x02 means 1 + (2 << 7) = 257.
            if ((c & 0x80) != 0) { if (i >= end) break; c = (c & 0x7F) | (b[i++] << 7); }
            int take = Math.Min(c, end - i);
            for (int k = 0; k < take; k++) o.Add(b[i + k]);
            i += take;
            if (i >= end) break;
            int run = b[i++];
            if ((run & 0x80) != 0) { if (i >= end) break; run = (run & 0x7F) | (b[i++] << 7); }
            // A run before any literal has no byte to repeat and adds nothing. For example,
            // literals "AB" followed by a run of 3 give "ABBBB".
            if (o.Count > 0) { byte last = o[o.Count - 1]; for (int k = 0; k < run; k++) o.Add(last); }
        }
        return o.ToArray();
    }
}
