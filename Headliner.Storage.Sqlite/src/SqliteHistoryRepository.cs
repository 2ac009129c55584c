/*
 * Stores a per-singer song history in SQLite. The history table holds one row per singer and song
 * key, and the performances table logs each individual sing under that row. Both RecordCompleted
 * and RecordImported look up a singer's existing rows by the normalized key from TextNorm.SongKey.
 * They reuse and refresh the newest row if one exists, otherwise they insert a new row, then log
 * performances through AddPerformance. Whenever performances are added or moved, Recount keeps
 * history.times_sung equal to the number of performance rows. Timestamps are written as UTC
 * round-trip ("O") strings, so the string comparisons and ORDER BY clauses on performed_utc follow
 * chronological order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Headliner.Core.Catalog;
using Headliner.Core.Singers;
using Microsoft.Data.Sqlite;

namespace Headliner.Storage.Sqlite;

public sealed class SqliteHistoryRepository : IHistoryRepository
{
    /// <summary>
    /// Every command in this class is created on this shared connection; the class never opens or
    /// closes it.
    /// </summary>
    private readonly HeadlinerDb _db;

    public SqliteHistoryRepository(HeadlinerDb db) { _db = db; }

    /// <summary>
    /// Returns one history id per distinct singer, in the order the singers first appear in
    /// singerIds.
    /// </summary>
    public IReadOnlyList<long> RecordCompleted(
        IEnumerable<long> singerIds, string nightId, string? venue, DateTime performedUtc,
        SongRef song, int keyShift, int tempoPercent, int secondsPlayed)
    {
        // Duplicate singer ids are collapsed, so a singer listed twice is recorded once.
        var distinct = singerIds.Distinct().ToList();
        // Only a multi-singer performance gets a duet group, and every singer's row shares it. For
        // example, ids {5, 5, 9} reduce to {5, 9}, so both rows get the same 32-hex-digit value. A
        // single singer gets NULL.
        string? duetGroup = distinct.Count > 1 ? Guid.NewGuid().ToString("N") : null;
        var ids = new List<long>();
        var key = TextNorm.SongKey(song.Artist, song.Title);

        foreach (var singerId in distinct)
        {
            var mergeTargets = new List<(long Id, int Secs)>();
            using (var find = _db.Connection.CreateCommand())
            {
                // Fetches every existing row for this singer and song key, newest first, so index
                // 0 is the row to keep.
                find.CommandText = "SELECT id, seconds_played FROM history WHERE singer_id=$s AND song_key=$k " +
                                 "ORDER BY performed_utc DESC, id DESC";
                find.Parameters.AddWithValue("$s", singerId);
                find.Parameters.AddWithValue("$k", key);
                using var rd = find.ExecuteReader();
                while (rd.Read()) mergeTargets.Add((rd.GetInt64(0), rd.GetInt32(1)));
            }
            if (mergeTargets.Count > 0)
            {
                var keep = mergeTargets[0];
                // A zero-second completion never overwrites a row that already has real play time.
                // The existing id is returned, and nothing is updated or logged.
                if (secondsPlayed == 0 && keep.Secs > 0)
                {
                    ids.Add(keep.Id);
                    continue;
                }
                // Older rows for the same singer and key are folded into the kept row. Their
                // performances are moved before each row is deleted, so the performance log
                // survives the merge.
                foreach (var extra in mergeTargets.Skip(1))
                {
                    MovePerformances(extra.Id, keep.Id);
                    using var delete = _db.Connection.CreateCommand();
                    delete.CommandText = "DELETE FROM history WHERE id=$i";
                    delete.Parameters.AddWithValue("$i", extra.Id);
                    delete.ExecuteNonQuery();
                }
                using var update = _db.Connection.CreateCommand();
                // COALESCE keeps the stored catalog_ref and file_path when the song supplies null,
                // whereas the other columns are overwritten with this performance's values.
                update.CommandText = "UPDATE history SET night_id=$n, venue=$v, performed_utc=$p, " +
                                     "catalog_ref=COALESCE($c,catalog_ref), file_path=COALESCE($f,file_path), " +
                                     "key_shift=$k, tempo_percent=$tp, seconds_played=$sp, is_guest=$g, duet_group=$d WHERE id=$i";
                update.Parameters.AddWithValue("$n", nightId);
                update.Parameters.AddWithValue("$v", (object?)venue ?? System.DBNull.Value);
                // ToUniversalTime plus "O" yields a fixed-width string ending in Z, which keeps
                // lexical ordering on performed_utc chronological.
                update.Parameters.AddWithValue("$p", performedUtc.ToUniversalTime().ToString("O"));
                update.Parameters.AddWithValue("$c", (object?)song.CatalogRef ?? System.DBNull.Value);
                update.Parameters.AddWithValue("$f", (object?)song.FilePath ?? System.DBNull.Value);
                update.Parameters.AddWithValue("$k", keyShift);
                update.Parameters.AddWithValue("$tp", tempoPercent);
                update.Parameters.AddWithValue("$sp", secondsPlayed);
                update.Parameters.AddWithValue("$g", song.IsGuest ? 1 : 0);
                update.Parameters.AddWithValue("$d", (object?)duetGroup ?? System.DBNull.Value);
                update.Parameters.AddWithValue("$i", keep.Id);
                update.ExecuteNonQuery();
                // A performance is logged only when seconds were actually played. A zero-second
                // completion refreshes the row's fields but leaves times_sung unchanged.
                if (secondsPlayed > 0)
                    AddPerformance(keep.Id, singerId, nightId, venue, performedUtc, keyShift, tempoPercent,
                        secondsPlayed, "app");
                ids.Add(keep.Id);
                continue;
            }

            using var insert = _db.Connection.CreateCommand();
            insert.CommandText =
                "INSERT INTO history(singer_id,night_id,venue,performed_utc,artist,title,catalog_ref,file_path,key_shift,tempo_percent,seconds_played,is_guest,duet_group,song_key)\n" +
                "VALUES($s,$n,$v,$p,$a,$t,$c,$f,$k,$tp,$sp,$g,$d,$sk); SELECT last_insert_rowid();";
            insert.Parameters.AddWithValue("$sk", key);
            insert.Parameters.AddWithValue("$s", singerId);
            insert.Parameters.AddWithValue("$n", nightId);
            insert.Parameters.AddWithValue("$v", (object?)venue ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$p", performedUtc.ToUniversalTime().ToString("O"));
            insert.Parameters.AddWithValue("$a", song.Artist);
            insert.Parameters.AddWithValue("$t", song.Title);
            insert.Parameters.AddWithValue("$c", (object?)song.CatalogRef ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$f", (object?)song.FilePath ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$k", keyShift);
            insert.Parameters.AddWithValue("$tp", tempoPercent);
            insert.Parameters.AddWithValue("$sp", secondsPlayed);
            insert.Parameters.AddWithValue("$g", song.IsGuest ? 1 : 0);
            insert.Parameters.AddWithValue("$d", (object?)duetGroup ?? System.DBNull.Value);
            var historyId = (long)insert.ExecuteScalar()!;
            if (secondsPlayed > 0)
                AddPerformance(historyId, singerId, nightId, venue, performedUtc, keyShift, tempoPercent,
                    secondsPlayed, "app");
            ids.Add(historyId);
        }
        return ids;
    }

    /// <summary>
    /// Inserts one performance row and then recomputes times_sung for its history row, so callers
    /// never have to recount themselves.
    /// </summary>
    private void AddPerformance(long historyId, long singerId, string nightId, string? venue,
        DateTime whenUtc, int keyShift, int tempoPercent, int seconds, string source)
    {
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO performances(history_id,singer_id,night_id,venue,performed_utc,key_shift," +
                              "tempo_percent,seconds_played,source) VALUES($h,$s,$n,$v,$p,$k,$t,$sp,$src)";
            cmd.Parameters.AddWithValue("$h", historyId);
            cmd.Parameters.AddWithValue("$s", singerId);
            cmd.Parameters.AddWithValue("$n", nightId);
            cmd.Parameters.AddWithValue("$v", (object?)venue ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$p", whenUtc.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$k", keyShift);
            cmd.Parameters.AddWithValue("$t", tempoPercent);
            cmd.Parameters.AddWithValue("$sp", seconds);
            cmd.Parameters.AddWithValue("$src", source);
            cmd.ExecuteNonQuery();
        }
        Recount(historyId);
    }

    private void Recount(long historyId)
    {
        using var cmd = _db.Connection.CreateCommand();
        // times_sung is recomputed from scratch rather than incremented, so it stays correct after
        // moves as well as inserts. It is 0 when no performances remain.
        cmd.CommandText = "UPDATE history SET times_sung=(SELECT COUNT(*) FROM performances WHERE history_id=$h) WHERE id=$h";
        cmd.Parameters.AddWithValue("$h", historyId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Re-points all of one history row's performances to another. Only the target's times_sung is
    /// recomputed; the source row's count is left as it was.
    /// </summary>
    private void MovePerformances(long fromHistoryId, long toHistoryId)
    {
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE performances SET history_id=$to WHERE history_id=$from";
            cmd.Parameters.AddWithValue("$to", toHistoryId);
            cmd.Parameters.AddWithValue("$from", fromHistoryId);
            cmd.ExecuteNonQuery();
        }
        Recount(toHistoryId);
    }

    /// <summary>
    /// Records one imported performance with zero seconds played and returns the history id it was
    /// attached to. Only the newest matching row is looked up, and older duplicates are not merged
    /// here.
    /// </summary>
    public long RecordImported(long singerId, string nightId, string? venue, DateTime performedUtc,
        SongRef song, int keyShift, int tempoPercent)
    {
        var when = performedUtc.ToUniversalTime();
        var key = TextNorm.SongKey(song.Artist, song.Title);
        long id = 0;
        DateTime? keepWhen = null;
        using (var find = _db.Connection.CreateCommand())
        {
            find.CommandText = "SELECT id, performed_utc FROM history WHERE singer_id=$s AND song_key=$k " +
                               "ORDER BY performed_utc DESC, id DESC LIMIT 1";
            find.Parameters.AddWithValue("$s", singerId);
            find.Parameters.AddWithValue("$k", key);
            using var rd = find.ExecuteReader();
            if (rd.Read())
            {
                id = rd.GetInt64(0);
                // The stored string is parsed with RoundtripKind so that the trailing Z yields a
                // UTC value, which is then comparable with the normalized import time.
                keepWhen = DateTime.Parse(rd.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
            }
        }

        // An id of 0 means the reader returned no row, so a new history row is created.
        if (id == 0)
        {
            using var insert = _db.Connection.CreateCommand();
            insert.CommandText =
                "INSERT INTO history(singer_id,night_id,venue,performed_utc,artist,title,catalog_ref,file_path,key_shift,tempo_percent,seconds_played,is_guest,duet_group,song_key)\n" +
                "VALUES($s,$n,$v,$p,$a,$t,$c,$f,$k,$tp,0,$g,NULL,$sk); SELECT last_insert_rowid();";
            insert.Parameters.AddWithValue("$sk", key);
            insert.Parameters.AddWithValue("$s", singerId);
            insert.Parameters.AddWithValue("$n", nightId);
            insert.Parameters.AddWithValue("$v", (object?)venue ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$p", when.ToString("O"));
            insert.Parameters.AddWithValue("$a", song.Artist.Trim());
            insert.Parameters.AddWithValue("$t", song.Title.Trim());
            insert.Parameters.AddWithValue("$c", (object?)song.CatalogRef ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$f", (object?)song.FilePath ?? System.DBNull.Value);
            insert.Parameters.AddWithValue("$k", keyShift);
            insert.Parameters.AddWithValue("$tp", tempoPercent);
            insert.Parameters.AddWithValue("$g", song.IsGuest ? 1 : 0);
            id = (long)insert.ExecuteScalar()!;
        }
        else
        {
            using (var dup = _db.Connection.CreateCommand())
            {
                // The same import applied twice is a no-op: a performance with source 'import' and
                // this exact timestamp string is already on the row, so the id is returned without
                // logging again.
                dup.CommandText = "SELECT 1 FROM performances WHERE history_id=$h AND performed_utc=$p AND source='import' LIMIT 1";
                dup.Parameters.AddWithValue("$h", id);
                dup.Parameters.AddWithValue("$p", when.ToString("O"));
                if (dup.ExecuteScalar() is not null) return id;
            }
            // The row's night, venue, time, key and tempo advance only when the import is newer
            // than what is stored. An older import still adds a performance and so raises
            // times_sung. Catalog link, file path, seconds and guest flag are never touched here.
            if (keepWhen is null || when > keepWhen.Value)
            {
                using var upd = _db.Connection.CreateCommand();
                upd.CommandText = "UPDATE history SET night_id=$n, venue=$v, performed_utc=$p, key_shift=$k, tempo_percent=$tp WHERE id=$i";
                upd.Parameters.AddWithValue("$n", nightId);
                upd.Parameters.AddWithValue("$v", (object?)venue ?? System.DBNull.Value);
                upd.Parameters.AddWithValue("$p", when.ToString("O"));
                upd.Parameters.AddWithValue("$k", keyShift);
                upd.Parameters.AddWithValue("$tp", tempoPercent);
                upd.Parameters.AddWithValue("$i", id);
                upd.ExecuteNonQuery();
            }
        }
        AddPerformance(id, singerId, nightId, venue, when, keyShift, tempoPercent, 0, "import");
        return id;
    }

    /// <summary>
    /// Lists one history row's performances, newest first, with times parsed back as UTC values.
    /// </summary>
    public IReadOnlyList<PerformanceEntry> Performances(long historyId)
    {
        var list = new List<PerformanceEntry>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id,history_id,singer_id,night_id,venue,performed_utc,key_shift,tempo_percent,seconds_played,source " +
                          "FROM performances WHERE history_id=$h ORDER BY performed_utc DESC, id DESC";
        cmd.Parameters.AddWithValue("$h", historyId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new PerformanceEntry(rd.GetInt64(0), rd.GetInt64(1), rd.GetInt64(2), rd.GetString(3),
                rd.IsDBNull(4) ? null : rd.GetString(4), DateTime.Parse(rd.GetString(5), null, DateTimeStyles.RoundtripKind),
                rd.GetInt32(6), rd.GetInt32(7), rd.GetInt32(8), rd.GetString(9)));
        return list;
    }

    /// <summary>
    /// Delegates directly to the database's InBatch with the given work.
    /// </summary>
    public void InBatch(System.Action work) => _db.InBatch(work);

    /// <summary>
    /// Exposes the performance move to callers; the source history row itself is not deleted.
    /// </summary>
    public void AbsorbPerformances(long fromHistoryId, long toHistoryId) =>
        MovePerformances(fromHistoryId, toHistoryId);

    /// <summary>
    /// When search is null, $q IS NULL matches every row for the singer, and the bound "%%" pattern
    /// is never consulted. Otherwise, artist or title must contain the search text, ignoring case.
    /// </summary>
    public IReadOnlyList<HistoryEntry> ForSinger(long singerId, string? search = null)
    {
        var list = new List<HistoryEntry>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id,singer_id,night_id,venue,performed_utc,artist,title,catalog_ref,file_path,key_shift,tempo_percent,seconds_played,is_guest,duet_group,times_sung\n" +
                          "FROM history WHERE singer_id=$s AND ($q IS NULL OR artist LIKE $l COLLATE NOCASE OR title LIKE $l COLLATE NOCASE)\n" +
                          "ORDER BY performed_utc DESC, id DESC";
        cmd.Parameters.AddWithValue("$s", singerId);
        cmd.Parameters.AddWithValue("$q", (object?)search ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$l", "%" + search + "%");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new HistoryEntry(rd.GetInt64(0), rd.GetInt64(1), rd.GetString(2),
                rd.IsDBNull(3) ? null : rd.GetString(3), DateTime.Parse(rd.GetString(4), null, DateTimeStyles.RoundtripKind),
                rd.GetString(5), rd.GetString(6), rd.IsDBNull(7) ? null : rd.GetString(7),
                rd.IsDBNull(8) ? null : rd.GetString(8), rd.GetInt32(9), rd.GetInt32(10),
                rd.GetInt32(11), rd.GetInt32(12) == 1, rd.IsDBNull(13) ? null : rd.GetString(13),
                rd.GetInt32(14)));
        return list;
    }

    /// <summary>
    /// Returns true only when a row with that id existed and was removed.
    /// </summary>
    public bool Delete(long historyId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM history WHERE id = $i";
        cmd.Parameters.AddWithValue("$i", historyId);
        return cmd.ExecuteNonQuery() > 0;
    }

    public IReadOnlyList<HistoryEntry> All()
    {
        var list = new List<HistoryEntry>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText =
            "SELECT id,singer_id,night_id,venue,performed_utc,artist,title,catalog_ref,file_path,key_shift,tempo_percent,seconds_played,is_guest,duet_group,times_sung FROM history " +
            "ORDER BY performed_utc DESC, id DESC";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new HistoryEntry(rd.GetInt64(0), rd.GetInt64(1), rd.GetString(2),
                rd.IsDBNull(3) ? null : rd.GetString(3), DateTime.Parse(rd.GetString(4), null, DateTimeStyles.RoundtripKind), rd.GetString(5), rd.GetString(6),
                rd.IsDBNull(7) ? null : rd.GetString(7), rd.IsDBNull(8) ? null : rd.GetString(8),
                rd.GetInt32(9), rd.GetInt32(10), rd.GetInt32(11), rd.GetInt32(12) == 1,
                rd.IsDBNull(13) ? null : rd.GetString(13), rd.GetInt32(14)));
        return list;
    }

    /// <summary>
    /// Sets both link columns as given, so passing null clears a column, unlike the COALESCE used
    /// by RecordCompleted.
    /// </summary>
    public bool Relink(long historyId, string? catalogRef, string? filePath)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE history SET catalog_ref=$c, file_path=$f WHERE id=$i";
        cmd.Parameters.AddWithValue("$c", (object?)catalogRef ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$f", (object?)filePath ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$i", historyId);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns the number of history rows removed for the singer; 0 when there were none.
    /// </summary>
    public int DeleteForSinger(long singerId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM history WHERE singer_id = $s";
        cmd.Parameters.AddWithValue("$s", singerId);
        return cmd.ExecuteNonQuery();
    }

    public int PurgeOlderThan(DateTime cutoffUtc)
    {
        using var cmd = _db.Connection.CreateCommand();
        // This is a string comparison. It works because both sides use the same UTC "O" format, so
        // for example a cutoff string sorts after every earlier stored time.
        cmd.CommandText = "DELETE FROM history WHERE performed_utc < $c";
        cmd.Parameters.AddWithValue("$c", cutoffUtc.ToUniversalTime().ToString("O"));
        return cmd.ExecuteNonQuery();
    }
}
