/*
 * Keeps a SQLite database named manifest.db in the backup root. It has a files table keyed by
 * asset id and a runs table that logs copy runs. The constructor creates the folder and both
 * tables. After that, each public method opens its own unpooled connection, does its work and
 * disposes of it, so no connection is shared between calls. GetAll loads every file row. Upsert
 * and Remove change rows in one transaction per call. StartRun returns an id that FinishRun later
 * fills with counters from a BackupProgress. Dates are stored as round-trip "o" strings and read
 * back through Date.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Backup;

/// <summary>
/// Манифест: база рядом с копией (manifest.db). Для каждого ассета хранит, куда он скопирован,
/// с контрольной суммой, метаданными и состоянием удаления и восстановления, и ведёт журнал
/// прогонов копирования.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>
    /// Pooling is off, so each Open makes a fresh physical connection and disposing of it closes
    /// that connection fully.
    /// </summary>
    readonly string _connectionString;

    public BackupManifest(string backupRoot)
    {
        // The folder must exist before SQLite can create manifest.db inside it. The call does
        // nothing if the folder is already there.
        Directory.CreateDirectory(backupRoot);
        var file = Path.Combine(backupRoot, "manifest.db");
        _connectionString = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();

        using var connection = Open();
        // WAL mode is stored in the database file, so it holds for later connections too. IF NOT
        // EXISTS makes reopening an existing manifest harmless.
        Exec(connection, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS files (
                asset_id TEXT PRIMARY KEY, rel_path TEXT, checksum TEXT, size INTEGER, file_name TEXT, taken TEXT,
                favorite INTEGER, rating INTEGER, description TEXT, albums TEXT,
                backed_up_at TEXT, deleted_at TEXT, deleted_path TEXT, restored_to TEXT);
            CREATE TABLE IF NOT EXISTS runs (
                id INTEGER PRIMARY KEY AUTOINCREMENT, started TEXT, finished TEXT, status TEXT,
                files_total INTEGER, files_new INTEGER, files_updated INTEGER, files_skipped INTEGER, files_errors INTEGER,
                bytes INTEGER, deleted_moved INTEGER, error TEXT);
            """);
    }

    /// <summary>
    /// Every caller takes the returned connection in a using declaration, so it is closed when the
    /// method ends.
    /// </summary>
    SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Все известные файлы по id ассета.</summary>
    public Dictionary<string, BackupFile> GetAll()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // The column order here fixes the ordinal indexes read below, so inserting a column means
        // shifting every later index.
        cmd.CommandText = "SELECT asset_id, rel_path, checksum, size, file_name, taken, favorite, rating, description, albums, deleted_at, deleted_path, restored_to FROM files";
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, BackupFile>();
        while (r.Read())
        {
            // A missing file_name becomes an empty string and missing albums become "[]". Favorite
            // is true only for the stored value 1. Rating, description, deleted path and restore
            // target stay null when NULL.
            result[r.GetString(0)] = new BackupFile(
                AssetId: r.GetString(0),
                RelPath: r.GetString(1),
                Checksum: r.GetString(2),
                Size: r.GetInt64(3),
                FileName: r.IsDBNull(4) ? "" : r.GetString(4),
                Taken: Date(r, 5),
                IsFavorite: r.GetInt64(6) == 1,
                Rating: r.IsDBNull(7) ? null : r.GetInt32(7),
                Description: r.IsDBNull(8) ? null : r.GetString(8),
                AlbumsJson: r.IsDBNull(9) ? "[]" : r.GetString(9),
                DeletedAt: Date(r, 10),
                DeletedPath: r.IsDBNull(11) ? null : r.GetString(11),
                RestoredTo: r.IsDBNull(12) ? null : r.GetString(12));
        }
        return result;
    }

    public void Upsert(IEnumerable<BackupFile> files)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        foreach (var f in files)
        {
            // On an existing asset every column is overwritten except backed_up_at. That column
            // keeps its old value when the checksum is unchanged, so it records when the current
            // content was first copied. For example, the same checksum twice keeps the first
            // timestamp, while a new checksum stamps now.
            Exec(connection, "INSERT INTO files (asset_id, rel_path, checksum, size, file_name, taken, favorite, rating, description, albums, backed_up_at, deleted_at, deleted_path, restored_to)\nVALUES ($id, $rel, $sum, $size, $name, $taken, $fav, $rating, $desc, $albums, $now, $del, $delpath, $restored)\nON CONFLICT(asset_id) DO UPDATE SET rel_path = excluded.rel_path, checksum = excluded.checksum, size = excluded.size,\n    file_name = excluded.file_name, taken = excluded.taken, favorite = excluded.favorite, rating = excluded.rating,\n    description = excluded.description, albums = excluded.albums, deleted_at = excluded.deleted_at,\n    deleted_path = excluded.deleted_path, restored_to = excluded.restored_to,\n    backed_up_at = CASE WHEN files.checksum = excluded.checksum THEN files.backed_up_at ELSE excluded.backed_up_at END",
                ("$id", f.AssetId), ("$rel", f.RelPath), ("$sum", f.Checksum), ("$size", f.Size), ("$name", f.FileName),
                ("$taken", f.Taken.HasValue ? f.Taken.GetValueOrDefault().ToString("o") : null),
                ("$fav", f.IsFavorite ? 1 : 0), ("$rating", f.Rating), ("$desc", f.Description), ("$albums", f.AlbumsJson),
                ("$now", DateTime.UtcNow.ToString("o")),
                ("$del", f.DeletedAt.HasValue ? f.DeletedAt.GetValueOrDefault().ToString("o") : null),
                ("$delpath", f.DeletedPath), ("$restored", f.RestoredTo));
        }
        // If anything throws before this line, the transaction is disposed uncommitted and none of
        // the batch is kept.
        tx.Commit();
    }

    public void Remove(IEnumerable<string> assetIds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // An id with no matching row deletes nothing and raises no error.
        foreach (var id in assetIds) Exec(connection, "DELETE FROM files WHERE asset_id = $id", ("$id", id));
        tx.Commit();
    }

    public long StartRun()
    {
        using var connection = Open();
        // Only started and status are set. The other columns stay NULL until FinishRun, and
        // GetRuns reads them as zero or null.
        Exec(connection, "INSERT INTO runs (started, status) VALUES ($s, 'running')", ("$s", DateTime.UtcNow.ToString("o")));
        using var cmd = connection.CreateCommand();
        // last_insert_rowid is tracked per connection, so it must run on the same connection as
        // the insert.
        cmd.CommandText = "SELECT last_insert_rowid()";
        return (long)cmd.ExecuteScalar()!;
    }

    public void FinishRun(long id, string status, BackupProgress p, string? error)
    {
        using var connection = Open();
        // Rows are matched by id, so an unknown id silently updates nothing.
        Exec(connection, "UPDATE runs SET finished = $f, status = $st, files_total = $t, files_new = $n, files_updated = $u, files_skipped = $s,\n    files_errors = $e, bytes = $b, deleted_moved = $d, error = $err WHERE id = $id", ("$f", DateTime.UtcNow.ToString("o")), ("$st", status), ("$t", p.TotalFiles),
            ("$n", p.NewFiles), ("$u", p.UpdatedFiles), ("$s", p.SkippedFiles), ("$e", p.ErrorFiles), ("$b", p.BytesCopied), ("$d", p.DeletedMoved), ("$err", error), ("$id", id));
    }

    public List<BackupRun> GetRuns(int limit)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Ids autoincrement, so this returns the newest runs first. A limit of 3 gives the three
        // highest ids, and in SQLite a negative limit returns all rows.
        cmd.CommandText = "SELECT id, started, finished, status, files_total, files_new, files_updated, files_skipped, files_errors, bytes, deleted_moved, error FROM runs ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var result = new List<BackupRun>();
        while (r.Read())
            result.Add(new BackupRun(r.GetInt64(0), Date(r, 1) ?? DateTime.MinValue, Date(r, 2), r.GetString(3),
                Int(r, 4), Int(r, 5), Int(r, 6), Int(r, 7), Int(r, 8), r.IsDBNull(9) ? 0L : r.GetInt64(9),
                Int(r, 10), r.IsDBNull(11) ? null : r.GetString(11)));
        return result;
    }

    static int Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt32(i);
    /// <summary>
    /// Unparsable text yields null instead of throwing. RoundtripKind keeps the UTC kind of the "o"
    /// strings this class writes.
    /// </summary>
    static DateTime? Date(SqliteDataReader r, int i) => r.IsDBNull(i) ? null
        : DateTime.TryParse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
