using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Headliner.Storage.Sqlite;

/// <summary>
/// The local singer database: singer name, their show-night history, an alias table for name
/// matching, and a per-show performance log.
/// </summary>
public sealed class HeadlinerDb : IDisposable
{
    public const int SchemaVersion = 3;
    public SqliteConnection Connection { get; }

    public HeadlinerDb(string path)
    {
        // Back up BEFORE the first write if this is an older database being upgraded — the
        // migration rewrites it, and a late crash would otherwise leave it half-migrated.
        BackupIfUpgrading(path);

        Connection = new SqliteConnection($"Data Source={path}");
        Connection.Open();
        try
        {
            Exec("PRAGMA foreign_keys = ON;");
            // These statements create only the version 1 layout. A new file still has user_version 0,
            // so Migrate then runs every step on it.
            Exec("""
            CREATE TABLE IF NOT EXISTS singers (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              name TEXT NOT NULL,
              short_label TEXT,
              notes TEXT,
              tags TEXT,
              created_utc TEXT NOT NULL,
              last_showed_up_utc TEXT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS ix_singers_name ON singers(name COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS history (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              singer_id INTEGER NOT NULL REFERENCES singers(id) ON DELETE CASCADE,
              night_id TEXT NOT NULL,
              venue TEXT,
              performed_utc TEXT NOT NULL,
              artist TEXT NOT NULL,
              title TEXT NOT NULL,
              catalog_ref TEXT,
              file_path TEXT,
              key_shift INTEGER NOT NULL DEFAULT 0,
              tempo_percent INTEGER NOT NULL DEFAULT 100,
              seconds_played INTEGER NOT NULL DEFAULT 0,
              is_guest INTEGER NOT NULL DEFAULT 0,
              duet_group TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_history_singer ON history(singer_id, performed_utc DESC);
            """);
            // This must run after the base tables exist, because the migration steps alter and read
            // history.
            Migrate();
        }
        catch
        {
            // A failed schema step must not leave the file open behind a half-built object.
            Connection.Dispose();
            SqliteConnection.ClearPool(Connection);
            throw;
        }
    }

    static void BackupIfUpgrading(string path)
    {
        try
        {
            // Nothing is backed up for an empty path, a name starting with a colon such as
            // ":memory:", a missing file or a zero-length file, since none of these hold data
            // worth keeping.
            if (path.Length == 0 || path.StartsWith(":", StringComparison.Ordinal)
                || !File.Exists(path) || new FileInfo(path).Length == 0) return;

            int version;
            using (var probe = new SqliteConnection($"Data Source={path};Mode=ReadOnly"))
            {
                probe.Open();
                using var cmd = probe.CreateCommand(); cmd.CommandText = "PRAGMA user_version";
                version = Convert.ToInt32(cmd.ExecuteScalar());
            }
            SqliteConnection.ClearAllPools();   // release the read-only handle so the copy isn't locked

            // The backup is named after the version the file is about to be upgraded to.
            if (version < SchemaVersion)
            {
                // The suffix names the target version. For example, user_version 0 or 1 gives
                // ".before-v2.bak" and 2 gives ".before-v3.bak".
                string bak = path + ".before-v" + (Math.Max(version, 1) + 1) + ".bak";
                // An existing backup is never overwritten, so repeated failed upgrades keep the
                // copy taken before the first attempt.
                if (!File.Exists(bak)) File.Copy(path, bak, overwrite: false);
            }
        }
        catch { /* a failed backup must never block startup */ }
    }

    void Migrate()
    {
        int version = Convert.ToInt32(Scalar("PRAGMA user_version"));
        if (version >= SchemaVersion) return;

        // A migration statement that fails rolls everything back, so the version is never
        // bumped over a half-built schema.
        Exec("BEGIN IMMEDIATE");
        try
        {
            // The steps are cumulative and must stay in ascending order. A version 0 or 1 database
            // runs both.
            if (version < 2) MigrateToV2();
            if (version < 3) MigrateToV3();
            // The version is written inside the transaction, so a rollback also leaves
            // user_version unchanged.
            Exec($"PRAGMA user_version = {SchemaVersion}");
            Exec("COMMIT");
        }
        catch
        {
            try { Exec("ROLLBACK"); } catch { /* ignore */ }
            // Rethrowing makes the constructor fail instead of leaving the application on a partly
            // migrated schema.
            throw;
        }
    }

    void MigrateToV2()
    {
        // v2 adds a repeat count per history row (times_sung) and keeps every performance in
        // its own table.
        //
        // `times_sung` is skipped if the column already exists, so a database whose
        // user_version was lost does not fail here with "duplicate column name".
        bool haveTimes = HasColumn("history", "times_sung");
        // The same flag also gates the seeding below, so a rerun on a database that already has
        // times_sung does not copy history into performances a second time.
        if (!haveTimes)
            Exec("ALTER TABLE history ADD COLUMN times_sung INTEGER NOT NULL DEFAULT 0;");
        Exec("""
        CREATE TABLE IF NOT EXISTS performances (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          history_id INTEGER NOT NULL REFERENCES history(id) ON DELETE CASCADE,
          singer_id INTEGER NOT NULL,
          night_id TEXT NOT NULL,
          venue TEXT,
          performed_utc TEXT NOT NULL,
          key_shift INTEGER NOT NULL DEFAULT 0,
          tempo_percent INTEGER NOT NULL DEFAULT 100,
          seconds_played INTEGER NOT NULL DEFAULT 0,
          source TEXT NOT NULL DEFAULT 'app'
        );
        CREATE INDEX IF NOT EXISTS ix_perf_history ON performances(history_id);
        CREATE INDEX IF NOT EXISTS ix_perf_singer ON performances(singer_id, performed_utc DESC);
        CREATE TABLE IF NOT EXISTS singer_aliases (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          alias TEXT NOT NULL,
          singer_id INTEGER NOT NULL REFERENCES singers(id) ON DELETE CASCADE
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ix_alias_name ON singer_aliases(alias COLLATE NOCASE);
        CREATE INDEX IF NOT EXISTS ix_alias_singer ON singer_aliases(singer_id);
        """);
        // Seed the new tables from what exists, so upgraded libraries keep all their history.
        if (!haveTimes)
            Exec("""
            INSERT INTO performances(history_id,singer_id,night_id,venue,performed_utc,key_shift,tempo_percent,seconds_played,source)
              SELECT id,singer_id,night_id,venue,performed_utc,key_shift,tempo_percent,seconds_played,'app' FROM history;
            UPDATE history SET times_sung=1;
            """);
    }

    void MigrateToV3()
    {
        // Adds song_key, a catalog-independent fingerprint of a song built from its artist and
        // title, and fills it in for every existing history row.
        if (!HasColumn("history", "song_key"))
            Exec("ALTER TABLE history ADD COLUMN song_key TEXT NOT NULL DEFAULT '';");
        // All keys are collected and the reader is closed before any row is updated, so history is
        // never changed while it is still being read.
        var updates = new List<(long Id, string Key)>();
        using (var cmd = Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, artist, title FROM history";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                updates.Add((reader.GetInt64(0), Headliner.Core.Catalog.TextNorm.SongKey(reader.GetString(1), reader.GetString(2))));
        }
        using (var cmd = Connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE history SET song_key=$k WHERE id=$i";
            // One command is reused and only the parameter values change per row. All of these
            // updates run inside the migration transaction.
            var kParam = cmd.Parameters.Add("$k", SqliteType.Text);
            var iParam = cmd.Parameters.Add("$i", SqliteType.Integer);
            foreach (var (id, key) in updates) { kParam.Value = key; iParam.Value = id; cmd.ExecuteNonQuery(); }
        }
        // Indexes for matching history rows on the song key.
        Exec("""
        CREATE INDEX IF NOT EXISTS ix_history_singer_key ON history(singer_id, song_key);
        CREATE INDEX IF NOT EXISTS ix_history_key ON history(song_key);
        """);
    }

    bool HasColumn(string table, string column)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public object? Scalar(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public void Exec(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs bulk work inside one transaction, so many per-row statements share a single
    /// commit instead of each being its own implicit transaction. COMMIT AFTER the
    /// statements: a mid-batch failure rolls back instead of leaving the update half applied.
    /// </summary>
    public void InBatch(Action work)
    {
        // SQLite refuses BEGIN inside an open transaction, so InBatch cannot be nested and cannot
        // run while a migration is in progress.
        Exec("BEGIN IMMEDIATE");
        try { work(); Exec("COMMIT"); }
        catch
        {
            try { Exec("ROLLBACK"); } catch { /* ignore */ }
            // The original exception is rethrown after the rollback. Any error from ROLLBACK
            // itself is dropped so it does not hide that exception.
            throw;
        }
    }

    public void Dispose() => Connection.Dispose();
}
