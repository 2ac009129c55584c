/*
 * Keeps singers in SQLite through the shared connection from HeadlinerDb, matching names
 * case-insensitively against both the singers table and the singer_aliases table. Lookups resolve
 * an id first and then reload the whole row through Get, which maps columns with Read. Timestamps
 * are stored as UTC round-trip strings by Iso and parsed back with RoundtripKind, so SQL text
 * comparison of values written by Iso follows time order. Merge repoints history, performances and
 * aliases to the target inside one transaction before deleting the duplicate.
 */
using Headliner.Core.Singers;
using Microsoft.Data.Sqlite;

namespace Headliner.Storage.Sqlite;

public sealed class SqliteSingerRepository : ISingerRepository
{
    private readonly HeadlinerDb _db;

    public SqliteSingerRepository(HeadlinerDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Converting to UTC first gives every stored value the same fixed-width "O" layout ending in
    /// Z, which is what lets MIN and MAX in Merge compare these strings as times.
    /// </summary>
    private static string Iso(DateTime d) => d.ToUniversalTime().ToString("O");

    /// <summary>
    /// A SQL NULL arrives as DBNull and becomes null; anything else must be a string. RoundtripKind
    /// keeps a trailing Z as UTC instead of shifting to local time.
    /// </summary>
    private static DateTime? ParseNullable(object? v) =>
        v is DBNull ? null : DateTime.Parse((string)v!, null, System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Tries the exact name first and then aliases, so typing an alias returns the singer it points
    /// to with Created false. A row is inserted only when both lookups miss, stamped with nowUtc or
    /// the current UTC time.
    /// </summary>
    public (Singer Singer, bool Created) GetOrCreate(string name, DateTime? nowUtc = null)
    {
        name = name.Trim();
        // Whitespace-only input such as "   " trims to empty and throws here.
        if (name.Length == 0) throw new ArgumentException("Singer name is required.", nameof(name));
        var existing = FindByName(name) ?? FindByAlias(name);
        if (existing != null) return (existing, false);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "INSERT INTO singers(name, created_utc) VALUES($n,$c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$c", Iso(nowUtc ?? DateTime.UtcNow));
        // last_insert_rowid() comes back as a long. Rereading through Get returns the row exactly
        // as stored.
        var id = (long)cmd.ExecuteScalar()!;
        return (Get(id)!, true);
    }

    public Singer? FindByNameOrAlias(string name) => FindByName(name) ?? FindByAlias(name);

    /// <summary>
    /// A matching alias yields its singer_id, which is reloaded through Get. That gives null if no
    /// singer row has that id.
    /// </summary>
    private Singer? FindByAlias(string name)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT singer_id FROM singer_aliases WHERE alias = $n COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        return cmd.ExecuteScalar() is long id ? Get(id) : null;
    }

    /// <summary>
    /// Empty aliases and aliases equal to an existing singer name (case-insensitive) are dropped
    /// silently. INSERT OR IGNORE turns a constraint conflict, such as a repeated alias, into a
    /// no-op instead of an error.
    /// </summary>
    public void AddAlias(long singerId, string alias)
    {
        alias = alias.Trim();
        if (alias.Length == 0) return;
        if (FindByName(alias) != null) return; // already a real singer name — not an alias
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO singer_aliases(alias, singer_id) VALUES($a,$s)";
        cmd.Parameters.AddWithValue("$a", alias);
        cmd.Parameters.AddWithValue("$s", singerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an empty list when the singer has no aliases. Ordering is case-insensitive.
    /// </summary>
    public IReadOnlyList<string> Aliases(long singerId)
    {
        var list = new List<string>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT alias FROM singer_aliases WHERE singer_id=$s ORDER BY alias COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$s", singerId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Trims here as well, so callers may pass raw text. SQLite NOCASE folds only ASCII letters, so
    /// "ann" matches "Ann".
    /// </summary>
    public Singer? FindByName(string name)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id FROM singers WHERE name = $n COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        return cmd.ExecuteScalar() is long id ? Get(id) : null;
    }

    public Singer? Get(long id)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id,name,short_label,notes,tags,created_utc,last_showed_up_utc FROM singers WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>
    /// The column order must match the SELECT lists in Get and Autocomplete. created_utc is read as
    /// never null, while every other text column may be NULL.
    /// </summary>
    private static Singer Read(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1),
        r.IsDBNull(2) ? null : r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4),
        DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
        r.IsDBNull(6) ? null : DateTime.Parse(r.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind));

    /// <summary>
    /// Matches names that contain the text anywhere, ranks names starting with it first, then sorts
    /// alphabetically, capped at limit. For "an", "Ann" sorts before "Dan". Empty text gives the
    /// pattern "%%", which matches every singer up to the limit.
    /// </summary>
    public IReadOnlyList<Singer> Autocomplete(string text, int limit = 10)
    {
        text = text.Trim();
        var list = new List<Singer>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT id,name,short_label,notes,tags,created_utc,last_showed_up_utc FROM singers
            WHERE name LIKE $any ESCAPE '\' COLLATE NOCASE
            ORDER BY (name LIKE $pre ESCAPE '\' COLLATE NOCASE) DESC, name COLLATE NOCASE LIMIT $lim
            """;
        // Backslash is escaped first so the backslashes added for % and _ are not doubled. For
        // example "5%_x" becomes "5\%\_x", so both characters match literally under ESCAPE '\'.
        var esc = text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
        cmd.Parameters.AddWithValue("$any", "%" + esc + "%");
        cmd.Parameters.AddWithValue("$pre", esc + "%");
        cmd.Parameters.AddWithValue("$lim", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    /// <summary>
    /// Overwrites any earlier value. An unknown id updates no row.
    /// </summary>
    public void MarkShowedUp(long singerId, DateTime nowUtc)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE singers SET last_showed_up_utc=$t WHERE id=$i";
        cmd.Parameters.AddWithValue("$t", Iso(nowUtc));
        cmd.Parameters.AddWithValue("$i", singerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Changing only the case of a singer's own name passes, because the match has the same Id. A
    /// different singer with that name throws instead.
    /// </summary>
    public void Rename(long singerId, string newName)
    {
        newName = newName.Trim();
        var existing = FindByName(newName);
        if (existing != null && existing.Id != singerId)
            throw new InvalidOperationException($"A singer named '{newName}' already exists. Merge them instead.");
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE singers SET name=$n WHERE id=$i";
        cmd.Parameters.AddWithValue("$n", newName);
        cmd.Parameters.AddWithValue("$i", singerId);
        cmd.ExecuteNonQuery();
    }

    public void Update(long singerId, string? shortLabel, string? notes, string? tags)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE singers SET short_label=$s, notes=$n, tags=$t WHERE id=$i";
        // A null argument writes SQL NULL, clearing that column.
        cmd.Parameters.AddWithValue("$s", (object?)shortLabel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", (object?)tags ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$i", singerId);
        cmd.ExecuteNonQuery();
    }

    public void Merge(long targetId, long duplicateId)
    {
        if (targetId == duplicateId) throw new ArgumentException("Cannot merge a singer into itself.");
        using var tx = _db.Connection.BeginTransaction();
        // Every command must carry tx: Microsoft.Data.Sqlite rejects commands on a connection with
        // an open transaction unless they are enlisted in it. If any step throws, disposing tx
        // without Commit rolls everything back.
        void Exec(string sql, params (string, object)[] p)
        {
            using var c = _db.Connection.CreateCommand();
            c.Transaction = tx;
            c.CommandText = sql;
            foreach (var (k, v) in p) c.Parameters.AddWithValue(k, v);
            c.ExecuteNonQuery();
        }
        // Duplicate's name becomes an alias.
        Exec("UPDATE history SET singer_id=$t WHERE singer_id=$d", ("$t", targetId), ("$d", duplicateId));
        Exec("UPDATE performances SET singer_id=$t WHERE singer_id=$d", ("$t", targetId), ("$d", duplicateId));
        Exec("INSERT OR IGNORE INTO singer_aliases(alias, singer_id) SELECT name, $t FROM singers WHERE id=$d", ("$t", targetId), ("$d", duplicateId));
        // UPDATE OR IGNORE skips any alias whose move would break a constraint instead of aborting
        // the merge.
        Exec("UPDATE OR IGNORE singer_aliases SET singer_id=$t WHERE singer_id=$d", ("$t", targetId), ("$d", duplicateId));
        // SQLite's multi-argument MIN and MAX return NULL if either side is NULL, hence the CASE.
        // If the target never showed up and the duplicate did, the duplicate's time is taken.
        // created_utc needs no CASE because Read treats it as always present.
        Exec("""
            UPDATE singers SET
              created_utc = MIN(created_utc, (SELECT created_utc FROM singers WHERE id=$d)),
              last_showed_up_utc = CASE
                WHEN last_showed_up_utc IS NULL THEN (SELECT last_showed_up_utc FROM singers WHERE id=$d)
                WHEN (SELECT last_showed_up_utc FROM singers WHERE id=$d) IS NULL THEN last_showed_up_utc
                ELSE MAX(last_showed_up_utc, (SELECT last_showed_up_utc FROM singers WHERE id=$d)) END
            WHERE id=$t
            """, ("$t", targetId), ("$d", duplicateId));
        // Runs last, after everything referencing the duplicate has been moved.
        Exec("DELETE FROM singers WHERE id=$d", ("$d", duplicateId));
        tx.Commit();
    }

    public void Delete(long singerId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM singers WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", singerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Loading the singer first makes an unknown id return null instead of a zero-count summary.
    /// </summary>
    public SingerSummary? GetSummary(long singerId)
    {
        var s = Get(singerId);
        if (s == null) return null;
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT MAX(performed_utc), COUNT(*), COUNT(DISTINCT night_id) FROM history WHERE singer_id=$i";
        cmd.Parameters.AddWithValue("$i", singerId);
        using var r = cmd.ExecuteReader();
        // An aggregate query always yields one row, so Read is not checked. With no history, MAX
        // gives NULL (last performance null) and both counts are 0. Three history rows over two
        // nights give 3 and 2.
        r.Read();
        return new SingerSummary(s,
            ParseNullable(r.IsDBNull(0) ? DBNull.Value : (object)r.GetString(0)),
            r.GetInt32(1), r.GetInt32(2));
    }

    /// <summary>
    /// Ids are gathered and the reader closed before any summaries are built. Each summary then
    /// runs its own two queries, so N singers cost 2N+1 queries.
    /// </summary>
    public IReadOnlyList<SingerSummary> BrowseAll()
    {
        var ids = new List<long>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id FROM singers ORDER BY name COLLATE NOCASE";
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        return ids.Select(i => GetSummary(i)!).ToList();
    }
}
