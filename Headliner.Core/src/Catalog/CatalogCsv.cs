/*
 * Reads a plan CSV, gunzipping it first when the path ends in .gz, and turns each data row into a
 * CatalogEntry. The header row sets which column holds each field, so columns may come in any
 * order. Parse reads rows lazily and skips rows whose status is Support or Ignored. Split splits
 * one line on commas, allowing quoted fields.
 */
namespace Headliner.Core.Catalog;

/// <summary>Reads the plan CSV (optionally .gz).</summary>
public static class CatalogCsv
{
    public static IEnumerable<CatalogEntry> Load(string path)
    {
        using var fs = File.OpenRead(path);
        using Stream inner = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress)
            : fs;
        using var reader = new StreamReader(inner, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // ToList reads every row before the using declarations dispose the reader and streams,
        // since Parse only reads as it is enumerated.
        return Parse(reader).ToList();
    }

    public static IEnumerable<CatalogEntry> Parse(TextReader r)
    {
        string? line = r.ReadLine();
        if (line == null) yield break;
        // Header names are trimmed and lowercased, so "Artist " matches "artist"; any absent
        // column gets index -1.
        var cols = Split(line.TrimStart('\uFEFF')).Select(c => c.Trim().ToLowerInvariant()).ToList();
        int iStatus = cols.IndexOf("status"), iConf = cols.IndexOf("confidence");
        int iBrand = cols.IndexOf("brand"), iDisc = cols.IndexOf("disc"), iTrack = cols.IndexOf("track");
        int iArtist = cols.IndexOf("artist"), iTitle = cols.IndexOf("title");
        int iMarkers = cols.IndexOf("markers"), iFormat = cols.IndexOf("format"), iOrig = cols.IndexOf("original");
        if (iTitle < 0 || iArtist < 0)
            throw new InvalidDataException("Plan file needs artist and title columns.");

        string? row;
        while ((row = r.ReadLine()) != null)
        {
            if (row.Length == 0) continue;
            var f = Split(row);
            // An absent column or a short row gives an empty string instead of throwing.
            string Get(int i) => i >= 0 && i < f.Count ? f[i] : "";
            var status = Get(iStatus);
            // The match is case-sensitive, so "support" is kept.
            if (status == "Support" || status == "Ignored") continue;
            // A blank or non-numeric confidence leaves conf at 0.
            int.TryParse(Get(iConf), out int conf);
            yield return new CatalogEntry(Get(iBrand), Get(iDisc), Get(iTrack), Get(iArtist), Get(iTitle),
                Get(iMarkers), Get(iFormat), Get(iOrig), conf);
        }
    }

    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // Inside quotes a doubled quote is one literal quote, so "a""b" gives a"b.
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is added after the loop, so "a,,b" gives three fields and an empty line
        // gives one.
        fields.Add(sb.ToString());
        return fields;
    }
}
