/*
 * Keeps Finder's memory in a SQLite file: every photo found, how far each picked place has been
 * searched, a modified-time and byte snapshot per folder, and the keep/remove decisions. Each
 * public method opens its own pooled connection, and writes that touch several rows run inside one
 * transaction so they land together or not at all. Paths are compared without regard to case, both
 * in SQL (COLLATE NOCASE) and in C# (OrdinalIgnoreCase). "Inside a root" always means starting
 * with the root plus a trailing backslash, as built by Prefix. SaveFolder and Prune both rewrite
 * the files table, one folder at a time and then across a whole root.
 */
using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Finder;

/// <summary>How far a searched place has got.</summary>
public sealed record PlaceState(
    string Path, bool Done, long DoneBytes, long TotalBytes, int Photos, DateTime? SearchedAt);

/// <summary>Finder's database. It remembers everything found under your picked places, with
/// the decisions you made — so things work instantly next time.</summary>
public sealed class FinderStore
{
    /// <summary>
    /// Built once in the constructor; every Open call makes a fresh connection from it, and pooling
    /// lets those short-lived connections be reused.
    /// </summary>
    private readonly string _connectionString;

    public FinderStore(string path)
    {
        // Makes sure the database's parent folder exists before SQLite tries to create the file
        // there.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path, Pooling = true, DefaultTimeout = 60
        }.ToString();

        using var c = Open();
        // Runs on every start and is safe to repeat: each table is created only if missing. Old
        // roots rows are copied into places marked done with zero counts, then roots is emptied,
        // so later runs copy nothing and INSERT OR IGNORE leaves existing places untouched.
        Exec(c, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS files (
                path TEXT PRIMARY KEY COLLATE NOCASE, size INTEGER, modified INTEGER, format TEXT, width INTEGER, height INTEGER,
                make TEXT, model TEXT, taken TEXT, kind INTEGER, status INTEGER, asset_id TEXT, sha1 TEXT);
            CREATE TABLE IF NOT EXISTS roots (path TEXT PRIMARY KEY COLLATE NOCASE, searched_at TEXT);
            CREATE TABLE IF NOT EXISTS decisions (path TEXT PRIMARY KEY COLLATE NOCASE, keep INTEGER);
            CREATE TABLE IF NOT EXISTS folders (path TEXT PRIMARY KEY COLLATE NOCASE, modified INTEGER, bytes INTEGER);
            CREATE TABLE IF NOT EXISTS places (
                path TEXT PRIMARY KEY COLLATE NOCASE, done INTEGER, done_bytes INTEGER, total_bytes INTEGER, photos INTEGER, searched_at TEXT);
            INSERT OR IGNORE INTO places (path, done, done_bytes, total_bytes, photos, searched_at)
                SELECT path, 1, 0, 0, 0, searched_at FROM roots;
            DELETE FROM roots;
            """);
    }

    /// <summary>Every place ever picked, with how far the search has reached in it.</summary>
    public List<PlaceState> Places()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT path, done, done_bytes, total_bytes, photos, searched_at FROM places";
        using var r = cmd.ExecuteReader();
        var places = new List<PlaceState>();
        // done is stored as 0/1. searched_at is the round-trip "o" string written by SavePlace,
        // parsed with RoundtripKind so a UTC time comes back as UTC.
        while (r.Read())
            places.Add(new PlaceState(
                r.GetString(0), r.GetInt64(1) == 1, r.GetInt64(2), r.GetInt64(3), r.GetInt32(4),
                r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind)));
        return places;
    }

    public void SavePlace(PlaceState place)
    {
        using var c = Open();
        // Upsert keyed on path, so saving the same place again overwrites its progress. A null
        // SearchedAt is stored as NULL through Exec.
        Exec(c,
            """
            INSERT INTO places (path, done, done_bytes, total_bytes, photos, searched_at) VALUES ($p, $d, $db, $tb, $n, $t)
            ON CONFLICT(path) DO UPDATE SET done = $d, done_bytes = $db, total_bytes = $tb, photos = $n, searched_at = $t
            """,
            ("$p", place.Path), ("$d", place.Done ? 1 : 0), ("$db", place.DoneBytes),
            ("$tb", place.TotalBytes), ("$n", place.Photos),
            ("$t", place.SearchedAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Everything remembered — or, when roots are given, only what's inside them.</summary>
    public List<FoundPhoto> Load(IReadOnlyList<string>? roots = null)
    {
        using var c = Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT path, size, modified, format, width, height, make, model, taken, kind, status, asset_id, sha1 FROM files";

        // Roots are given a trailing backslash so that C:\Photos matches C:\Photos\a.jpg but not
        // C:\Photos2\a.jpg. Every row is read, and the filtering happens here in C#.
        var within = roots?.Select(Prefix).ToList();
        using var r = q.ExecuteReader();
        var list = new List<FoundPhoto>();
        while (r.Read())
        {
            var path = r.GetString(0);
            if (within is not null && !within.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                continue;

            // modified is stored as ticks and rebuilt as a UTC DateTime. taken was written in the
            // "s" format without a zone, so it parses back with an unspecified kind.
            list.Add(new FoundPhoto(
                path, r.GetInt64(1), new DateTime(r.GetInt64(2), DateTimeKind.Utc),
                r.GetString(3), r.GetInt32(4), r.GetInt32(5), Text(r, 6), Text(r, 7),
                r.IsDBNull(8) ? null : DateTime.Parse(r.GetString(8), System.Globalization.CultureInfo.InvariantCulture),
                (FoundKind)r.GetInt32(9), (FoundStatus)r.GetInt32(10), Text(r, 11), Text(r, 12)));
        }
        return list;
    }

    public int Count(string root)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Same prefix rule as Load, done in SQL: the first length($p) characters of the path must
        // equal the prefix, ignoring case.
        cmd.CommandText = "SELECT count(*) FROM files WHERE substr(path, 1, length($p)) = $p COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$p", Prefix(root));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void Upsert(IReadOnlyCollection<FoundPhoto> photos)
    {
        // An empty batch returns before any connection is opened.
        if (photos.Count == 0) return;
        using var c = Open();
        using var t = c.BeginTransaction();
        Upsert(c, photos);
        t.Commit();
    }

    /// <summary>How each folder was when it was last searched — modified time and total bytes.</summary>
    public Dictionary<string, (long Modified, long Bytes)> Folders(IReadOnlyList<string> roots)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT path, modified, bytes FROM folders";
        using var r = cmd.ExecuteReader();
        var folders = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        while (r.Read())
        {
            var path = r.GetString(0);
            // The folder path also gets a trailing backslash, so the root folder itself counts as
            // inside its root: C:\P becomes C:\P\, which starts with C:\P\.
            if (roots.Any(root => Prefix(path).StartsWith(Prefix(root), StringComparison.OrdinalIgnoreCase)))
                folders[path] = (r.GetInt64(1), r.GetInt64(2));
        }
        return folders;
    }

    /// <summary>Replace what a folder holds with what the search found in it.</summary>
    public void SaveFolder(string folder, long modified, long bytes, IReadOnlyCollection<FoundPhoto> photos)
    {
        using var c = Open();
        using var t = c.BeginTransaction();

        // Photos that folder no longer has go — directly in it, not in its subfolders.
        var keep = photos.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files directly in this folder are checked (see DirectFiles). Any that the new
        // search did not return are deleted, and files in subfolders are left alone.
        foreach (var p in DirectFiles(c, folder).Where(p => !keep.Contains(p)))
            Exec(c, "DELETE FROM files WHERE path = $p", ("$p", p));

        // The photo upsert and the folder snapshot commit in the same transaction, so a saved
        // snapshot never points at unsaved files.
        Upsert(c, photos);
        Exec(c, "INSERT INTO folders (path, modified, bytes) VALUES ($p, $m, $b) ON CONFLICT(path) DO UPDATE SET modified = $m, bytes = $b",
            ("$p", folder), ("$m", modified), ("$b", bytes));
        t.Commit();
    }

    /// <summary>Forget whatever a root held that's no longer there.</summary>
    public void Prune(string root, IReadOnlySet<string> seenFolders)
    {
        using var c = Open();
        using var t = c.BeginTransaction();

        var inside = Prefix(root);
        var gone = new List<string>();
        using (var folders = c.CreateCommand())
        {
            // Appending a backslash to each folder path lets the root folder itself match its own
            // prefix. Stored folders that are absent from seenFolders are collected as gone.
            folders.CommandText = "SELECT path FROM folders WHERE substr(path || '\\', 1, length($p)) = $p COLLATE NOCASE";
            folders.Parameters.AddWithValue("$p", inside);
            using var r = folders.ExecuteReader();
            while (r.Read()) if (!seenFolders.Contains(r.GetString(0))) gone.Add(r.GetString(0));
        }
        // Deletes run after the reader above has been disposed, not while rows are still being
        // read.
        foreach (var folder in gone) Exec(c, "DELETE FROM folders WHERE path = $p", ("$p", folder));

        var orphans = new List<string>();
        using (var files = c.CreateCommand())
        {
            files.CommandText = "SELECT path FROM files WHERE substr(path, 1, length($p)) = $p COLLATE NOCASE";
            files.Parameters.AddWithValue("$p", inside);
            using var r = files.ExecuteReader();
            while (r.Read()) if (!seenFolders.Contains(Path.GetDirectoryName(r.GetString(0)) ?? "")) orphans.Add(r.GetString(0));
        }
        // Collected first, then deleted once the reader is closed, the same pattern as the folder
        // pass.
        foreach (var path in orphans) Exec(c, "DELETE FROM files WHERE path = $p", ("$p", path));

        t.Commit();
    }

    private static List<string> DirectFiles(SqliteConnection c, string folder)
    {
        var prefix = Prefix(folder);
        using var cmd = c.CreateCommand();
        // The instr check keeps only paths with no further backslash after the prefix. With prefix
        // C:\P\, C:\P\a.jpg leaves "a.jpg" and is included, while C:\P\s\b.jpg leaves "s\b.jpg"
        // and is excluded.
        cmd.CommandText = """
            SELECT path FROM files WHERE substr(path, 1, length($p)) = $p COLLATE NOCASE
            AND instr(substr(path, length($p) + 1), '\') = 0
            """;
        cmd.Parameters.AddWithValue("$p", prefix);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static void Upsert(SqliteConnection c, IReadOnlyCollection<FoundPhoto> photos)
    {
        using var cmd = c.CreateCommand();
        // INSERT OR REPLACE swaps the whole row for an existing path, so every column is rewritten
        // from the given photo.
        cmd.CommandText = """
            INSERT OR REPLACE INTO files (path, size, modified, format, width, height, make, model, taken, kind, status, asset_id, sha1)
            VALUES ($path, $size, $modified, $format, $width, $height, $make, $model, $taken, $kind, $status, $asset, $sha1)
            """;

        // Parameters are created once and reused for each photo. The order of these names must
        // match the order of the values array below, because they are paired by index.
        string[] names = ["$path", "$size", "$modified", "$format", "$width", "$height", "$make", "$model", "$taken", "$kind", "$status", "$asset", "$sha1"];
        foreach (var name in names) cmd.Parameters.Add(new SqliteParameter { ParameterName = name });

        foreach (var p in photos)
        {
            object?[] values =
            [
                p.Path, p.Size, p.Modified.Ticks, p.Format, p.Width, p.Height, p.Make, p.Model,
                p.Taken?.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                (int)p.Kind, (int)p.Status, p.AssetId, p.Sha1
            ];
            // A null value becomes DBNull so the column is stored as NULL.
            for (var i = 0; i < names.Length; i++) cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Every path with a saved keep/remove decision.</summary>
    public Dictionary<string, bool> Decisions()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT path, keep FROM decisions";
        using var r = cmd.ExecuteReader();
        var decisions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        while (r.Read()) decisions[r.GetString(0)] = r.GetInt64(1) == 1;
        return decisions;
    }

    /// <summary>Remember the keep/remove decision for photos; null forgets it.</summary>
    public void Decide(IEnumerable<string> paths, bool? keep)
    {
        using var c = Open();
        using var t = c.BeginTransaction();
        foreach (var path in paths)
        {
            // A value upserts the decision for each path; null deletes any saved decision instead.
            // All paths are handled in one transaction.
            if (keep is { } k)
                Exec(c, "INSERT INTO decisions (path, keep) VALUES ($p, $k) ON CONFLICT(path) DO UPDATE SET keep = $k",
                    ("$p", path), ("$k", k ? 1 : 0));
            else
                Exec(c, "DELETE FROM decisions WHERE path = $p", ("$p", path));
        }
        t.Commit();
    }

    public void Forget(string root)
    {
        using var c = Open();
        var prefix = Prefix(root);
        // Files and folders go by prefix, and the place row goes by its exact path, ignoring case.
        // Decisions are left as they are.
        Exec(c, """
            DELETE FROM files WHERE substr(path, 1, length($p)) = $p COLLATE NOCASE;
            DELETE FROM folders WHERE substr(path || '\', 1, length($p)) = $p COLLATE NOCASE;
            DELETE FROM places WHERE path = $r
            """,
            ("$p", prefix), ("$r", root));
    }

    /// <summary>
    /// Adds a trailing backslash only when it is missing: "C:\P" becomes "C:\P\", and "C:\P\" stays
    /// the same.
    /// </summary>
    private static string Prefix(string root) => root.EndsWith('\\') ? root : root + "\\";

    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private SqliteConnection Open()
    {
        // Returned already open. The caller owns the connection and disposes it with a using.
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Binds each name/value pair, mapping null to DBNull. The SQL may hold several statements, as
    /// the constructor and Forget use.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
