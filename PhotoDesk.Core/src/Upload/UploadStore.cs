/*
 * Keeps a SQLite upload queue keyed by file path, where each row records the file's size and write
 * time at enqueue, its state, and whether it is confirmed for sending. Enqueue decides per file
 * whether to insert, reset or skip a row; Get reads rows back; the remaining methods move rows
 * between states by id or in bulk. Every method opens its own unpooled connection, so calls share
 * only the database file, whose WAL journal mode the constructor sets.
 */
using System.Globalization;

using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Upload;

/// <summary>
/// One row as returned by Get; Modified is parsed back from the stored round-trip string, and
/// Confirmed is true only when the stored flag is exactly 1.
/// </summary>
public sealed record UploadItem(long Id, string Path, long Size, DateTime Modified, string? Sha1, UploadState State,
    string? AssetId, string? Error, string? AlbumId, string Source, bool Confirmed);

/// <summary>Persistent upload queue. Manual adds are “intent” (confirmed); auto sources wait for the Desk.</summary>
public sealed class UploadStore
{
    /// <summary>
    /// Values for the source column; ClearFinished matches the manual value as a literal in its
    /// SQL.
    /// </summary>
    public const string SourceManual = "manual", SourceWatch = "watch", SourceScan = "scan",
        SourceFinder = "finder";

    private readonly string _connectionString;

    public UploadStore(string path)
    {
        // Creates the parent folder first, because SQLite creates a missing database file but not
        // missing directories.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // With pooling off, disposing a connection closes the file handle instead of returning it
        // to a pool.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        using var c = Open();
        // Idempotent schema setup: the UNIQUE path is what Enqueue's ON CONFLICT upsert relies on,
        // and the state index serves Get's filter and the bulk updates below.
        Exec(c, """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS items (
    id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT UNIQUE, size INTEGER, modified TEXT, sha1 TEXT,
    state TEXT, asset_id TEXT, error TEXT, album_id TEXT, source TEXT, confirmed INTEGER, added TEXT, finished TEXT);
CREATE INDEX IF NOT EXISTS ix_items_state ON items (state);
""");
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Add files; returns how many were taken (unchanged, already-synced files are skipped).
    /// <paramref name="confirmed"/> = the user wants this sent now (manual picks); auto sources wait for the Desk.</summary>
    public int Enqueue(IEnumerable<string> files, string? albumId, string source, bool confirmed)
    {
        var taken = 0;
        using var conn = Open();
        // One transaction for the batch: if an exception escapes mid-loop, Commit is never reached
        // and rows written earlier in the loop are discarded too.
        using var tx = conn.BeginTransaction();
        foreach (var path in files)
        {
            var info = new FileInfo(path);
            // Missing paths are neither stored nor counted.
            if (!info.Exists)
            {
                continue;
            }

            // Round-trip format, so comparing with the stored string matches write times to the
            // tick.
            var modified = info.LastWriteTimeUtc.ToString("o");

            using (var check = conn.CreateCommand())
            {
                // For example, an unchanged file stored as Done or Duplicate is skipped, while an
                // unchanged Pending row with confirmed 0 is reset when a confirmed add arrives, so
                // a manual pick takes over a waiting auto row.
                check.CommandText = "SELECT size, modified, state, confirmed FROM items WHERE path = $p";
                check.Parameters.AddWithValue("$p", path);
                using var reader = check.ExecuteReader();
                // A row is skipped only when size and write time match exactly and it has not
                // failed; a failed row with unchanged size and time is queued again, and so is a
                // row still waiting unconfirmed when this add is confirmed.
                if (reader.Read() && reader.GetInt64(0) == info.Length && reader.GetString(1) == modified
                    && reader.GetString(2) != nameof(UploadState.Failed)
                    && !(confirmed && reader.GetInt64(3) == 0
                         && reader.GetString(2) is nameof(UploadState.Pending) or nameof(UploadState.Ready)))
                {
                    continue; // unchanged and pending/done → never re-upload
                }
            }

            // Upsert: a new path is inserted; an existing one goes back to Pending with hash,
            // asset id, error and finish time cleared, and album, source, confirmed flag and added
            // time overwritten by this call's values.
            Exec(conn, """
INSERT INTO items (path, size, modified, sha1, state, asset_id, error, album_id, source, confirmed, added)
VALUES ($p, $s, $m, NULL, 'Pending', NULL, NULL, $a, $src, $conf, $now)
ON CONFLICT(path) DO UPDATE SET size = excluded.size, modified = excluded.modified, sha1 = NULL, state = 'Pending',
    asset_id = NULL, error = NULL, album_id = excluded.album_id, source = excluded.source, confirmed = excluded.confirmed,
    added = excluded.added, finished = NULL
""",
                ("$p", path), ("$s", info.Length), ("$m", modified), ("$a", albumId), ("$src", source),
                ("$conf", confirmed ? 1 : 0), ("$now", DateTime.UtcNow.ToString("o")));
            // Counts inserts and resets alike.
            taken++;
        }

        tx.Commit();
        return taken;
    }

    public List<UploadItem> Get(params UploadState[] states)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // State names come from the enum and are written into the SQL text; with no states every
        // row is returned. Rows come back in id order, and a reset row keeps its original id.
        cmd.CommandText = "SELECT id, path, size, modified, sha1, state, asset_id, error, album_id, source, confirmed FROM items"
            + (states.Length > 0 ? " WHERE state IN (" + string.Join(",", states.Select(s => $"'{s}'")) + ")" : "")
            + " ORDER BY id";
        using var reader = cmd.ExecuteReader();
        var rows = new List<UploadItem>();
        while (reader.Read())
        {
            // Column positions follow the SELECT list; a state text that is not an UploadState
            // name makes Enum.Parse throw.
            rows.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2),
                DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                Enum.Parse<UploadState>(reader.GetString(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9), reader.GetInt64(10) == 1));
        }

        return rows;
    }

    public void SetHash(long id, string sha1)
    {
        using var conn = Open();
        Exec(conn, "UPDATE items SET sha1 = $h WHERE id = $id", ("$h", sha1), ("$id", id));
    }

    public void SetState(long id, UploadState state, string? assetId = null, string? error = null)
    {
        using var conn = Open();
        // Done, Duplicate, Failed and Unsupported get a finish time; any other state sets it back
        // to NULL.
        var done = state is UploadState.Done or UploadState.Duplicate or UploadState.Failed or UploadState.Unsupported;
        // COALESCE keeps an existing asset id when none is passed, but error is always
        // overwritten, so a call without one clears an earlier message.
        Exec(conn, "UPDATE items SET state = $s, asset_id = COALESCE($a, asset_id), error = $e, finished = $f WHERE id = $id",
            ("$s", state.ToString()), ("$a", assetId), ("$e", error), ("$f", done ? DateTime.UtcNow.ToString("o") : null), ("$id", id));
    }

    /// <summary>Confirms everything still unconfirmed and waiting (Pending or Ready).</summary>
    public void Confirm(string? albumId)
    {
        using var conn = Open();
        // A null album leaves each row's album unchanged; rows that are unconfirmed but Uploading
        // or finished are not touched.
        Exec(conn, "UPDATE items SET confirmed = 1, album_id = COALESCE($a, album_id) WHERE confirmed = 0 AND state IN ('Pending', 'Ready')", ("$a", albumId));
    }

    public void CancelUnconfirmed()
    {
        using var conn = Open();
        // Only rows not yet started are deleted; unconfirmed rows in other states remain.
        Exec(conn, "DELETE FROM items WHERE confirmed = 0 AND state IN ('Pending', 'Ready')");
    }

    /// <summary>Queue failed items again.</summary>
    public void RetryFailed()
    {
        using var conn = Open();
        // The confirmed flag, hash and asset id are kept, so a retried row keeps its earlier
        // confirmation.
        Exec(conn, "UPDATE items SET state = 'Pending', error = NULL, finished = NULL WHERE state = 'Failed'");
    }

    public void ClearFinished()
    {
        using var conn = Open();
        // Only manual rows are removed; finished rows from other sources stay, which is what lets
        // Enqueue keep skipping those unchanged files.
        Exec(conn, "DELETE FROM items WHERE state IN ('Done', 'Duplicate', 'Unsupported') AND source = 'manual'");
    }

    /// <summary>After restart, an interrupted upload goes back to Ready.</summary>
    public void ResetInterrupted()
    {
        using var conn = Open();
        // Only the state changes; hash, album and confirmed flag are left as they were.
        Exec(conn, "UPDATE items SET state = 'Ready' WHERE state = 'Uploading'");
    }

    private static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // A null value is turned into DBNull.Value, since ADO.NET parameters take DBNull
            // rather than null for SQL NULL.
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        cmd.ExecuteNonQuery();
    }
}
