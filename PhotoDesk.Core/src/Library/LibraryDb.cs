/*
 * Keeps a local SQLite copy of a photo library and answers timeline, search, people, places, album
 * and memory queries from it, along with a queue of edits still to be sent to the server. Most
 * public methods open their own pooled connection through Open. They run parameterised SQL built
 * by Command, Exec or Scalar and map each row to a DTO by fixed column position. Many queries keep
 * only rows owned by the user id stored in kv under user_id, so UserId has to be set for those
 * results to mean anything. Edits are applied to the copy first through ApplyLocally;
 * EnqueuePending, GetPending and RemovePending keep the ones the server has not yet accepted, in
 * the order they were queued.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Library;

/// <summary>
/// Локальная копия библиотеки в SQLite: ассеты, EXIF, альбомы, люди,
/// воспоминания, серии и очередь неотправленных правок.
/// </summary>
public sealed class LibraryDb
{
    /// <summary>Версия структуры, записываемая в kv при первом создании.</summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// Built once in the constructor. With Pooling on, each short-lived Open reuses a physical
    /// connection instead of reopening the file.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Shared FROM/WHERE tail for Search and GetDistinct. Callers must bind $me, and they may only
    /// append further " AND …" conditions, because the string ends inside WHERE. It keeps the
    /// primary member of a stack, non-deleted assets and only 'timeline' visibility, so archived
    /// assets are left out, unlike QueryTimeline's default.
    /// </summary>
    private const string SearchBase = " FROM assets a\nLEFT JOIN stacks s ON s.id = a.stack_id\nLEFT JOIN exif e ON e.asset_id = a.id\nWHERE (a.stack_id IS NULL OR s.id IS NULL OR s.primary_asset_id = a.id)\n  AND a.deleted_at IS NULL AND a.visibility = 'timeline' AND a.owner_id = $me";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it at each start leaves existing data alone.
    /// The code writes times as ISO-style text, which makes ordering and range checks plain string
    /// comparisons. EXIF is kept as one JSON blob per asset and read with json_extract.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS assets (
            id TEXT PRIMARY KEY, owner_id TEXT, is_video INTEGER, local_date_time TEXT, is_favorite INTEGER,
            visibility TEXT, deleted_at TEXT, width INTEGER, height INTEGER, thumbhash TEXT,
            file_name TEXT, stack_id TEXT);
        CREATE INDEX IF NOT EXISTS ix_assets_time ON assets (local_date_time DESC);
        CREATE TABLE IF NOT EXISTS exif (asset_id TEXT PRIMARY KEY, json TEXT);
        CREATE TABLE IF NOT EXISTS albums (id TEXT PRIMARY KEY, name TEXT, thumbnail_asset_id TEXT, owner_id TEXT, updated_at TEXT);
        CREATE TABLE IF NOT EXISTS album_assets (album_id TEXT, asset_id TEXT, PRIMARY KEY (album_id, asset_id));
        CREATE INDEX IF NOT EXISTS ix_album_assets_asset ON album_assets (asset_id);
        CREATE TABLE IF NOT EXISTS people (id TEXT PRIMARY KEY, name TEXT, birth_date TEXT, is_hidden INTEGER, face_asset_id TEXT);
        CREATE TABLE IF NOT EXISTS faces (id TEXT PRIMARY KEY, asset_id TEXT, person_id TEXT);
        CREATE INDEX IF NOT EXISTS ix_faces_person ON faces (person_id);
        CREATE INDEX IF NOT EXISTS ix_faces_asset ON faces (asset_id);
        CREATE TABLE IF NOT EXISTS memories (id TEXT PRIMARY KEY, type TEXT, memory_at TEXT, show_at TEXT, hide_at TEXT, deleted_at TEXT, data TEXT);
        CREATE TABLE IF NOT EXISTS memory_assets (memory_id TEXT, asset_id TEXT, PRIMARY KEY (memory_id, asset_id));
        CREATE TABLE IF NOT EXISTS stacks (id TEXT PRIMARY KEY, primary_asset_id TEXT);
        CREATE TABLE IF NOT EXISTS pending_ops (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT);
        """;

    public LibraryDb(string path)
    {
        Path = path;
        // The parent directory is created before SQLite tries to create the file; an existing
        // directory is left as it is.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = true,
        }.ToString();
        // Every other method assumes the tables exist, so the schema is created before the object
        // can be used.
        EnsureSchema();
    }

    public string Path { get; }

    /// <summary>Хотя бы одна полная синхронизация уже была.</summary>
    public bool HasData => GetKv("sync_complete") == "1";

    /// <summary>Владелец текущего профиля — по нему отбираются свои ассеты и чужие альбомы.</summary>
    public string? UserId
    {
        get => GetKv("user_id");
        // Null is stored as an empty string, so afterwards the getter returns "" rather than null.
        // Owner-scoped queries then match only assets whose owner_id is empty.
        set => SetKv("user_id", value ?? "");
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. Disposing returns it to the
    /// pool.
    /// </summary>
    internal SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private void EnsureSchema()
    {
        using var c = Open();
        // WAL mode is recorded in the database file itself, so setting it again on every start
        // changes nothing once it is in place.
        Exec(c, "PRAGMA journal_mode=WAL;");
        Exec(c, SchemaSql);
        // The version is written only when the key is missing. A value that is already stored is
        // never updated here.
        if (GetKv(c, "schema") == null) SetKv(c, "schema", SchemaVersion.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Сбросить синхронизированные данные (при переключении сервера/аккаунта).
    /// Очередь pending_ops НЕ трогается.
    /// </summary>
    public void ClearSyncedData()
    {
        using var c = Open();
        // The kv keys user_id and schema and the whole pending_ops table survive the wipe. Only
        // sync_complete is removed, so HasData reads false afterwards.
        Exec(c, """
            DELETE FROM assets; DELETE FROM exif; DELETE FROM albums; DELETE FROM album_assets; DELETE FROM people;
            DELETE FROM faces; DELETE FROM memories; DELETE FROM memory_assets; DELETE FROM stacks;
            DELETE FROM kv WHERE key = 'sync_complete';
            """);
    }

    #region kv

    /// <summary>
    /// Opens a connection just for this lookup. Code that already holds a connection, or runs
    /// inside a transaction, uses the static overload instead.
    /// </summary>
    public string? GetKv(string key)
    {
        using var c = Open();
        return GetKv(c, key);
    }

    public void SetKv(string key, string value)
    {
        using var c = Open();
        SetKv(c, key, value);
    }

    /// <summary>
    /// The "as string" cast yields null for a missing key, a NULL value or a non-text value alike.
    /// </summary>
    internal static string? GetKv(SqliteConnection c, string key) =>
        Scalar(c, "SELECT value FROM kv WHERE key = $k", ("$k", key)) as string;

    /// <summary>
    /// Upsert: inserts the key, or overwrites its value when the key already exists.
    /// </summary>
    internal static void SetKv(SqliteConnection c, string key, string value) =>
        Exec(c, "INSERT INTO kv (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key), ("$v", value));

    #endregion

    #region Таймлайн и поиск

    public List<LibraryAsset> QueryTimeline(TimelineQuery query)
    {
        // For assets X and Y in stack S whose primary is X, only X passes. If S has no row in
        // stacks (s.id IS NULL), its members are not hidden.
        var where = new List<string>
        {
            // В ленту входит только главный снимок своей серии.
            "(a.stack_id IS NULL OR s.id IS NULL OR s.primary_asset_id = a.id)",
            query.IsTrashed ? "a.deleted_at IS NOT NULL" : "a.deleted_at IS NULL",
            // Без явной видимости берутся и лента, и архив.
            query.Visibility == null ? "a.visibility IN ('timeline', 'archive')" : "a.visibility = $visibility"
        };
        // An album view shows members of any owner, since shared albums hold other users' assets.
        // Without an album the view is limited to the user's own assets.
        if (query.AlbumId is null) where.Add("a.owner_id = $me");
        else where.Add("EXISTS (SELECT 1 FROM album_assets aa WHERE aa.album_id = $album AND aa.asset_id = a.id)");
        // A false or null IsFavorite both mean no favourite filter.
        if (query.IsFavorite == true) where.Add("a.is_favorite = 1");
        if (query.PersonId is not null)
            where.Add("EXISTS (SELECT 1 FROM faces f WHERE f.asset_id = a.id AND f.person_id = $person)");

        var sql = "SELECT a.id, a.local_date_time, a.is_video, a.is_favorite, a.width, a.height, a.thumbhash\n" +
                  "FROM assets a LEFT JOIN stacks s ON s.id = a.stack_id\n" +
                  "WHERE " + string.Join(" AND ", where) + "\nORDER BY a.local_date_time DESC";
        using var c = Open();
        // All four parameters are bound whichever conditions were added; null values turn into
        // DBNull inside Command.
        using var cmd = Command(c, sql,
            ("$visibility", query.Visibility),
            ("$me", GetKv(c, "user_id")),
            ("$album", query.AlbumId),
            ("$person", query.PersonId));
        using var r = cmd.ExecuteReader();
        var list = new List<LibraryAsset>();
        while (r.Read()) list.Add(ReadAsset(r));
        return list;
    }

    /// <summary>Все неудалённые ассеты ленты и архива, новые сначала.</summary>
    public List<string> AllBrowsableAssetIds()
    {
        using var c = Open();
        using var cmd = Command(c, """
SELECT id FROM assets
WHERE deleted_at IS NULL AND visibility IN ('timeline', 'archive')
ORDER BY local_date_time DESC
""");
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Поиск «по признакам» полностью на стороне клиента.</summary>
    public List<LibraryAsset> Search(SearchFilter f)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();
        // Each person adds a separate EXISTS clause joined with AND, so an asset must show every
        // listed person. Persons [A, B] become $p0 = A and $p1 = B.
        for (var i = 0; i < f.PersonIds.Count; i++)
        {
            where.Add($"EXISTS (SELECT 1 FROM faces f WHERE f.asset_id = a.id AND f.person_id = $p{i})");
            args.Add(($"$p{i}", f.PersonIds[i]));
        }
        // ISO text compares in date order, so "2024-03-01" <= "2024-03-01T08:00:00" holds and the
        // start day is included.
        if (f.From is { } from) { where.Add("a.local_date_time >= $from"); args.Add(("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); }
        // Adding one day makes the end date inclusive: To = 2024-03-10 becomes local_date_time <
        // "2024-03-11", which still lets through "2024-03-10T23:59:59".
        if (f.To is { } to) { where.Add("a.local_date_time < $to"); args.Add(("$to", to.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); }
        AddJsonEquals(where, args, "country", f.Country);
        AddJsonEquals(where, args, "city", f.City);
        AddJsonEquals(where, args, "make", f.Make);
        AddJsonEquals(where, args, "model", f.Model);
        if (f.IsVideo is { } v) where.Add(v ? "a.is_video = 1" : "a.is_video = 0");
        if (f.FavoritesOnly) where.Add("a.is_favorite = 1");
        // Assets without an EXIF row or without a rating give NULL here, and NULL >= n is never
        // true, so such assets are dropped.
        if (f.MinRating is { } rating) { where.Add("json_extract(e.json, '$.rating') >= $rating"); args.Add(("$rating", rating)); }
        if (f.RejectedOnly) where.Add("json_extract(e.json, '$.rating') = -1");
        if (f.NotInAlbum) where.Add("NOT EXISTS (SELECT 1 FROM album_assets aa WHERE aa.asset_id = a.id)");
        if (f.AlbumId != null)
        {
            where.Add("EXISTS (SELECT 1 FROM album_assets aa WHERE aa.asset_id = a.id AND aa.album_id = $album)");
            args.Add(("$album", f.AlbumId));
        }

        // Each collected condition is appended after SearchBase with its own " AND " prefix; an
        // empty list leaves only the base filter.
        var sql = "SELECT a.id, a.local_date_time, a.is_video, a.is_favorite, a.width, a.height, a.thumbhash " +
                  SearchBase +
                  string.Concat(where.Select(w => " AND " + w)) + " ORDER BY a.local_date_time DESC";
        using var c = Open();
        // $me is added only after the connection is open, because reading user_id needs that
        // connection.
        args.Add(("$me", GetKv(c, "user_id")));
        return ReadAssets(c, sql, args.ToArray());
    }

    /// <summary>Ассеты по id с сохранением порядка входа; неизвестные id пропускаются.</summary>
    public List<LibraryAsset> GetAssets(IReadOnlyList<string> ids)
    {
        using var c = Open();
        var found = new Dictionary<string, LibraryAsset>();
        // At most 500 ids go into each IN list, which keeps the number of host parameters per
        // statement bounded. Results from all chunks are merged into one dictionary.
        foreach (var chunk in ids.Chunk(500))
        {
            var placeholders = chunk.Select((_, i) => "$i" + i).ToArray();
            var sql = "SELECT a.id, a.local_date_time, a.is_video, a.is_favorite, a.width, a.height, a.thumbhash FROM assets a WHERE a.id IN (" + string.Join(",", placeholders) + ")";
            foreach (var asset in ReadAssets(c, sql, chunk.Select((id, i) => (placeholders[i], (object)id)).ToArray()))
                found[asset.Id] = asset;
        }
        // The output follows the order of the input ids, not the database order. An id given twice
        // appears twice, and ids with no row are dropped.
        return ids.Where(found.ContainsKey).Select(id => found[id]).ToList();
    }

    /// <summary>id + имя файла + дата съёмки своих неудалённых ассетов.</summary>
    public List<(string Id, string Name, DateTime Date)> GetFileNamesAndDates()
    {
        using var c = Open();
        using var cmd = Command(c, """
SELECT id, file_name, local_date_time FROM assets
WHERE deleted_at IS NULL AND owner_id = $me AND file_name IS NOT NULL AND local_date_time IS NOT NULL
""",
            ("$me", GetKv(c, "user_id")));
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string, DateTime)>();
        while (r.Read())
        {
            var raw = r.GetString(2);
            // Only the first 19 characters are parsed, so "2021-07-04T18:22:10.000Z" becomes
            // 18:22:10 with no zone conversion. Rows whose text fails to parse are skipped.
            if (DateTime.TryParse(raw[..Math.Min(19, raw.Length)], CultureInfo.InvariantCulture, out var d))
                list.Add((r.GetString(0), r.GetString(1), d));
        }
        return list;
    }

    /// <summary>Свои фото для поиска штампов; по желанию — только без камеры в EXIF.</summary>
    public List<string> GetPhotoIdsForStampSearch(bool withoutCameraOnly)
    {
        using var c = Open();
        // COALESCE treats a missing EXIF row, a missing make and an empty make the same way, so
        // with withoutCameraOnly all three count as having no camera.
        using var cmd = Command(c, """
SELECT a.id FROM assets a LEFT JOIN exif e ON e.asset_id = a.id
WHERE a.deleted_at IS NULL AND a.owner_id = $me AND a.is_video = 0
""" +
            (withoutCameraOnly ? " AND COALESCE(json_extract(e.json, '$.make'), '') = ''" : "") +
            " ORDER BY a.local_date_time DESC",
            ("$me", GetKv(c, "user_id")));
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Всё, нужное поиску дубликатов: имя, дата, размер, камера, рейтинг, описание, привязки.</summary>
    public List<DupPhoto> GetDuplicateCandidates()
    {
        using var c = Open();
        using var cmd = Command(c, """
SELECT a.id, a.file_name, a.local_date_time, a.width, a.height, a.is_video, a.is_favorite, a.stack_id,
       json_extract(e.json, '$.fileSizeInByte'), json_extract(e.json, '$.make'), json_extract(e.json, '$.model'),
       json_extract(e.json, '$.latitude'), json_extract(e.json, '$.rating'), json_extract(e.json, '$.description'),
       (SELECT COUNT(*) FROM album_assets aa WHERE aa.asset_id = a.id),
       (SELECT COUNT(*) FROM faces f WHERE f.asset_id = a.id)
FROM assets a LEFT JOIN exif e ON e.asset_id = a.id
WHERE a.deleted_at IS NULL AND a.owner_id = $me
""", ("$me", GetKv(c, "user_id")));
        using var r = cmd.ExecuteReader();
        var list = new List<DupPhoto>();
        while (r.Read())
        {
            var raw = r.IsDBNull(2) ? "" : r.GetString(2);
            // The parse result is not checked. An empty or unparsable date leaves date at
            // default(DateTime), and the row is still returned.
            DateTime.TryParse(raw[..Math.Min(19, raw.Length)], CultureInfo.InvariantCulture, out var date);
            var make = r.IsDBNull(9) ? null : r.GetString(9).Trim();
            var model = r.IsDBNull(10) ? null : r.GetString(10).Trim();
            // Make "Canon " and model "EOS R5" give "Canon EOS R5". A model alone gives " EOS R5",
            // which Trim reduces to "EOS R5". Neither one gives null.
            var camera = string.IsNullOrEmpty(make) && string.IsNullOrEmpty(model) ? null : (make + " " + model).Trim();
            // Arguments are passed by position: a latitude being present becomes a boolean,
            // columns 14 and 15 are the album-membership and face counts, and the stack id comes
            // last.
            list.Add(new DupPhoto(
                r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), date,
                r.IsDBNull(3) ? 0 : r.GetInt32(3), r.IsDBNull(4) ? 0 : r.GetInt32(4),
                r.GetInt64(5) == 1, r.IsDBNull(8) ? 0 : r.GetInt64(8), camera,
                !r.IsDBNull(11), r.GetInt64(6) == 1,
                r.IsDBNull(12) ? null : r.GetInt32(12),
                r.IsDBNull(13) ? "" : r.GetString(13),
                r.GetInt32(14), r.GetInt32(15),
                r.IsDBNull(7) ? null : r.GetString(7)));
        }
        return list;
    }

    /// <summary>id → (имя файла, дата) для заданного набора ассетов.</summary>
    public Dictionary<string, (string FileName, DateTime DateTaken)> GetFileNamesAndDates(IReadOnlyCollection<string> ids)
    {
        // Filters the full owner-scoped list from the other overload. ToDictionary cannot meet a
        // duplicate key because id is the primary key of assets. Requested ids that are not found,
        // or that lack a name or date, are simply missing from the result.
        var wanted = ids.ToHashSet();
        return GetFileNamesAndDates().Where(a => wanted.Contains(a.Id)).ToDictionary(a => a.Id, a => (a.Name, a.Date));
    }

    /// <summary>Необязательные метаданные портабельного бэкапа.</summary>
    public Dictionary<string, PhotoDesk.Core.Backup.AssetExtras> GetBackupExtras()
    {
        using var c = Open();
        // There is no WHERE clause, so deleted assets and other users' assets are included too.
        // The subquery packs each asset's albums into a JSON array of {id, name} objects.
        using var cmd = Command(c, """
SELECT a.id, json_extract(e.json, '$.rating'), json_extract(e.json, '$.description'),
       (SELECT json_group_array(json_object('id', al.id, 'name', al.name))
        FROM album_assets aa JOIN albums al ON al.id = aa.album_id WHERE aa.asset_id = a.id)
FROM assets a LEFT JOIN exif e ON e.asset_id = a.id
""");
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, PhotoDesk.Core.Backup.AssetExtras>();
        // An empty description is turned into null. When the album array comes back NULL, the
        // literal "[]" is used instead.
        while (r.Read())
            result[r.GetString(0)] = new PhotoDesk.Core.Backup.AssetExtras(r.IsDBNull(1) ? null : r.GetInt32(1),
                r.IsDBNull(2) || r.GetString(2).Length == 0 ? null : r.GetString(2),
                r.IsDBNull(3) ? "[]" : r.GetString(3));
        return result;
    }

    /// <summary>
    /// Same 500-id chunking as GetAssets. Only non-empty descriptions come back, so an id missing
    /// from the result has no description or an empty one.
    /// </summary>
    public Dictionary<string, string> GetDescriptions(IReadOnlyList<string> ids)
    {
        using var c = Open();
        var result = new Dictionary<string, string>();
        foreach (var chunk in ids.Chunk(500))
        {
            var phs = chunk.Select((_, i) => "$i" + i).ToArray();
            using var cmd = Command(c,
                "SELECT asset_id, json_extract(json, '$.description') FROM exif WHERE asset_id IN (" +
                string.Join(",", phs) + ") AND json_extract(json, '$.description') <> ''",
                chunk.Select((id, i) => (phs[i], (object)id)).ToArray());
            using var r = cmd.ExecuteReader();
            while (r.Read()) result[r.GetString(0)] = r.GetString(1);
        }
        return result;
    }

    /// <summary>id → рейтинг 1..5 или -1 (отбраковано).</summary>
    public Dictionary<string, int> GetRatings(IReadOnlyList<string> ids)
    {
        // Ids without an EXIF row or without a rating are absent from the result rather than
        // mapped to 0.
        using var c = Open();
        var result = new Dictionary<string, int>();
        foreach (var chunk in ids.Chunk(500))
        {
            var phs = chunk.Select((_, i) => "$i" + i).ToArray();
            using var cmd = Command(c,
                "SELECT asset_id, json_extract(json, '$.rating') FROM exif WHERE asset_id IN (" +
                string.Join(",", phs) + ") AND json_extract(json, '$.rating') IS NOT NULL",
                chunk.Select((id, i) => (phs[i], (object)id)).ToArray());
            using var r = cmd.ExecuteReader();
            while (r.Read()) result[r.GetString(0)] = r.GetInt32(1);
        }
        return result;
    }

    /// <summary>Набор известных размеров файлов без вызова сервера.</summary>
    public HashSet<long> GetFileSizes()
    {
        using var c = Open();
        // Reads every EXIF row, including those of deleted and other users' assets. DISTINCT keeps
        // each size once.
        using var cmd = Command(c, "SELECT DISTINCT json_extract(json, '$.fileSizeInByte') FROM exif WHERE json_extract(json, '$.fileSizeInByte') IS NOT NULL");
        using var r = cmd.ExecuteReader();
        var set = new HashSet<long>();
        while (r.Read()) set.Add(r.GetInt64(0));
        return set;
    }

    public Dictionary<string, int> GetAllRatings()
    {
        using var c = Open();
        // Same as GetRatings but over every EXIF row, with no list of ids.
        using var cmd = Command(c, "SELECT asset_id, json_extract(json, '$.rating') FROM exif WHERE json_extract(json, '$.rating') IS NOT NULL");
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, int>();
        while (r.Read()) result[r.GetString(0)] = r.GetInt32(1);
        return result;
    }

    #region Люди

    /// <summary>Именованные видимые люди по убыванию числа фото — для сетки «Люди».</summary>
    public List<PersonSummary> GetPeopleSummary(int limit)
    {
        using var c = Open();
        // The inner joins drop people who have no non-deleted photo. COUNT(DISTINCT asset_id)
        // counts a photo once even when several faces on it belong to the same person.
        using var cmd = Command(c, """
SELECT p.id, p.name, COUNT(DISTINCT f.asset_id) AS cnt, p.birth_date
FROM people p JOIN faces f ON f.person_id = p.id JOIN assets a ON a.id = f.asset_id
WHERE p.is_hidden = 0 AND p.name IS NOT NULL AND p.name <> '' AND a.deleted_at IS NULL
GROUP BY p.id ORDER BY cnt DESC LIMIT $limit
""", ("$limit", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<PersonSummary>();
        while (r.Read())
        {
            // Only the first 10 characters are parsed, so "1990-03-05" and
            // "1990-03-05T00:00:00.000Z" both give 1990-03-05. NULL or unparsable text gives null.
            DateOnly? birth = r.IsDBNull(3) || !DateOnly.TryParse(r.GetString(3)[..Math.Min(10, r.GetString(3).Length)],
                              CultureInfo.InvariantCulture, out var b) ? null : b;
            list.Add(new PersonSummary(r.GetString(0), r.GetString(1), r.GetInt32(2), birth));
        }
        return list;
    }

    /// <summary>Все люди с числом фото и диапазоном лет съёмки.</summary>
    public List<PersonInfo> GetPeopleOverview()
    {
        using var c = Open();
        // The deleted_at check sits in the ON clause, so deleted photos are not counted but people
        // are still kept. Someone with no live photo gets a count of 0 and NULL years.
        using var cmd = Command(c, """
SELECT p.id, COALESCE(p.name, ''), p.birth_date, p.is_hidden, COUNT(DISTINCT a.id),
       MIN(substr(a.local_date_time, 1, 4)), MAX(substr(a.local_date_time, 1, 4))
FROM people p
LEFT JOIN faces f ON f.person_id = p.id
LEFT JOIN assets a ON a.id = f.asset_id AND a.deleted_at IS NULL
GROUP BY p.id
""");
        using var r = cmd.ExecuteReader();
        var list = new List<PersonInfo>();
        while (r.Read())
        {
            DateOnly? birth = r.IsDBNull(2) || !DateOnly.TryParse(r.GetString(2)[..Math.Min(10, r.GetString(2).Length)],
                              CultureInfo.InvariantCulture, out var b) ? null : b;
            // The years are the first four characters of the ISO date: "2015-06-01…" gives 2015.
            // NULL min or max years become null.
            list.Add(new PersonInfo(r.GetString(0), r.GetString(1), birth, r.GetInt64(3) == 1, r.GetInt32(4),
                r.IsDBNull(5) ? null : int.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                r.IsDBNull(6) ? null : int.Parse(r.GetString(6), CultureInfo.InvariantCulture)));
        }
        return list;
    }

    /// <summary>Человек → множество его неудалённых фото.</summary>
    public Dictionary<string, HashSet<string>> GetPersonAssets()
    {
        using var c = Open();
        using var cmd = Command(c, """
SELECT f.person_id, f.asset_id FROM faces f JOIN assets a ON a.id = f.asset_id
WHERE f.person_id IS NOT NULL AND a.deleted_at IS NULL
""");
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, HashSet<string>>();
        while (r.Read())
        {
            // The first row for a person creates that person's set, and later rows add to it. The
            // set ignores a photo that appears under several faces.
            if (!result.TryGetValue(r.GetString(0), out var set)) result[r.GetString(0)] = set = [];
            set.Add(r.GetString(1));
        }
        return result;
    }

    public List<string> GetPersonPhotos(string personId, int count)
    {
        using var c = Open();
        // DISTINCT collapses multiple faces of one person on the same photo. Videos are excluded,
        // and the newest count photos are returned.
        using var cmd = Command(c, """
SELECT DISTINCT a.id FROM faces f JOIN assets a ON a.id = f.asset_id
WHERE f.person_id = $p AND a.deleted_at IS NULL AND a.is_video = 0
ORDER BY a.local_date_time DESC LIMIT $n
""", ("$p", personId), ("$n", count));
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Слияние «один человек — несколько кластеров» одной транзакцией.</summary>
    public void MergePeople(string keepId, IReadOnlyCollection<string> mergedIds, string? name, DateOnly? birthDate)
    {
        using var c = Open();
        // Face moves, deletions and the final update commit together, or none of them do.
        using var tx = c.BeginTransaction();
        foreach (var id in mergedIds)
        {
            // Faces are moved to the kept person before the merged person row is deleted, so no
            // face keeps pointing at a deleted id.
            Exec(c, "UPDATE faces SET person_id = $keep WHERE person_id = $id", ("$keep", keepId), ("$id", id));
            Exec(c, "DELETE FROM people WHERE id = $id", ("$id", id));
        }
        // The kept person's name and birth date are always overwritten, even with null. A date of
        // 1990-03-05 is stored as "1990-03-05T00:00:00.000Z", whereas SetBirthDate and
        // UpdatePerson store "1990-03-05"; readers cut the text to 10 characters, so both forms
        // parse.
        Exec(c, "UPDATE people SET name = $n, birth_date = $b WHERE id = $id",
            ("$n", name), ("$b", birthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (birthDate is null ? null : "T00:00:00.000Z")), ("$id", keepId));
        tx.Commit();
    }

    #endregion

    /// <summary>Города с числом фото — группировка «Где» по локальной копии.</summary>
    public List<PlaceSummary> GetPlaces(int limit)
    {
        using var c = Open();
        // Rows are grouped by the city text alone. Country is taken from one row of the group, and
        // MAX(a.id) picks the largest id as the place's representative asset. Visibility and stack
        // rules match SearchBase.
        using var cmd = Command(c, """
SELECT json_extract(e.json, '$.country'), json_extract(e.json, '$.city') AS city, COUNT(*) AS cnt, MAX(a.id) FROM assets a
LEFT JOIN stacks s ON s.id = a.stack_id
LEFT JOIN exif e ON e.asset_id = a.id
WHERE (a.stack_id IS NULL OR s.id IS NULL OR s.primary_asset_id = a.id)
  AND a.deleted_at IS NULL AND a.visibility = 'timeline' AND a.owner_id = $me AND city IS NOT NULL AND city <> ''
GROUP BY city ORDER BY cnt DESC LIMIT $limit
""",
            ("$me", GetKv(c, "user_id")), ("$limit", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<PlaceSummary>();
        while (r.Read())
            list.Add(new PlaceSummary(r.IsDBNull(0) ? null : r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3)));
        return list;
    }

    /// <summary>Значения поля метаданных по всей ленте — для выпадающих списков фильтра.</summary>
    public List<string> GetDistinct(string field, string? whereField = null, string? whereValue = null)
    {
        // The field name is put straight into the SQL text, so only these four names are accepted.
        // Anything else throws.
        if (field is not ("country" or "city" or "make" or "model")) throw new ArgumentOutOfRangeException(nameof(field));
        var extra = "";
        // Only country or make can narrow the list. For example, field "city" with whereField
        // "country" and whereValue "France" lists only cities within France. $w is bound even when
        // no filter uses it.
        if (whereField is "country" or "make" && whereValue != null)
            extra = " AND json_extract(e.json, '$." + whereField + "') = $w";
        using var c = Open();
        using var cmd = Command(c, "SELECT DISTINCT json_extract(e.json, '$." + field + "') AS v" + SearchBase +
            extra + " AND v IS NOT NULL AND v <> '' ORDER BY v",
            ("$me", GetKv(c, "user_id")), ("$w", whereValue));
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Подсказки для глобального поиска по локальной копии: люди, места, альбомы.</summary>
    public List<Suggestion> Suggest(string text, int perKind = 4)
    {
        text = text.Trim();
        var result = new List<Suggestion>();
        // Up to 5000 people and places are loaded and then filtered in memory, which limits
        // matches to named, visible people. If the trimmed text is empty, string.Contains("") is
        // true, so the first perKind items of each kind are returned.
        foreach (var person in GetPeopleSummary(5000).Where(p => Contains(p.Name)).Take(perKind))
            result.Add(new Suggestion(SuggestionKind.Person, person.Id, person.Name, Ru.Photos(person.PhotoCount)));
        foreach (var place in GetPlaces(5000).Where(p => Contains(p.City) || Contains(p.Country)).Take(perKind))
            result.Add(new Suggestion(SuggestionKind.Place, place.City, place.City, place.Country));
        foreach (var album in GetAlbums().Where(a => Contains(a.AlbumName)).OrderBy(a => a.AlbumName).Take(perKind))
            result.Add(new Suggestion(SuggestionKind.Album, album.Id, album.AlbumName, Lang.T("альбом")));
        return result;

        // Case-insensitive substring test under the current culture, using the trimmed text
        // captured from the enclosing method.
        bool Contains(string? s) => s != null && s.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>Точки с координатами для карты; фото без координат и с (0, 0) пропускаются.</summary>
    public List<MapPoint> GetMapPoints()
    {
        using var c = Open();
        // Uses the same stack, visibility and owner rule as SearchBase. The lat and lon aliases
        // let the WHERE clause test the extracted values without extracting them again.
        using var cmd = Command(c, """
SELECT a.id, json_extract(e.json, '$.latitude') AS lat, json_extract(e.json, '$.longitude') AS lon FROM assets a
LEFT JOIN stacks s ON s.id = a.stack_id
LEFT JOIN exif e ON e.asset_id = a.id
WHERE (a.stack_id IS NULL OR s.id IS NULL OR s.primary_asset_id = a.id)
  AND a.deleted_at IS NULL AND a.visibility = 'timeline' AND a.owner_id = $me AND lat IS NOT NULL AND lon IS NOT NULL AND NOT (lat = 0 AND lon = 0)
""",
            ("$me", GetKv(c, "user_id")));
        using var r = cmd.ExecuteReader();
        var list = new List<MapPoint>();
        while (r.Read()) list.Add(new MapPoint(r.GetString(0), r.GetDouble(1), r.GetDouble(2)));
        return list;
    }

    private static void AddJsonEquals(List<string> where, List<(string, object?)> args, string field, string? value)
    {
        // A null value adds nothing. Otherwise the parameter is named after the field, for example
        // $country.
        if (value is null) return;
        where.Add($"json_extract(e.json, '$.{field}') = ${field}");
        args.Add(($"${field}", value));
    }

    private static List<LibraryAsset> ReadAssets(SqliteConnection c, string sql, params (string name, object? value)[] args)
    {
        using var cmd = Command(c, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<LibraryAsset>();
        while (r.Read()) list.Add(ReadAsset(r));
        return list;
    }

    /// <summary>Столбцы id, local_date_time, is_video, is_favorite, width, height, thumbhash читаются по фиксированным позициям.</summary>
    private static LibraryAsset ReadAsset(SqliteDataReader r)
    {
        // Aspect is width divided by height, so 4000×3000 gives about 1.333. A missing or zero
        // size falls back to 1.
        int width = r.IsDBNull(4) ? 0 : r.GetInt32(4), height = r.IsDBNull(5) ? 0 : r.GetInt32(5);
        return new LibraryAsset(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
            r.GetInt64(2) == 1, r.GetInt64(3) == 1, width > 0 && height > 0 ? (double)width / height : 1,
            r.IsDBNull(6) ? null : r.GetString(6));
    }

    #endregion

    #region Альбомы, люди, memories, карточка

    public List<AlbumDto> GetAlbums()
    {
        using var c = Open();
        // cnt counts only non-deleted members, while last takes the latest date over all members,
        // deleted ones included.
        using var cmd = Command(c, """
SELECT al.id, al.name, al.thumbnail_asset_id, al.owner_id, al.updated_at,
       (SELECT COUNT(*) FROM album_assets aa JOIN assets a ON a.id = aa.asset_id
        WHERE aa.album_id = al.id AND a.deleted_at IS NULL) AS cnt,
       (SELECT MAX(a.local_date_time) FROM album_assets aa JOIN assets a ON a.id = aa.asset_id
        WHERE aa.album_id = al.id) AS last
FROM albums al
""");
        using var r = cmd.ExecuteReader();
        var myId = GetKv(c, "user_id");
        var list = new List<AlbumDto>();
        // An album counts as shared when its owner differs from the stored user id. An album with
        // no owner is never shared.
        while (r.Read())
            list.Add(new AlbumDto { Id = r.GetString(0), AlbumName = r.IsDBNull(1) ? "" : r.GetString(1),
                AlbumThumbnailAssetId = r.IsDBNull(2) ? null : r.GetString(2),
                Shared = !r.IsDBNull(3) && r.GetString(3) != myId,
                UpdatedAt = ParseDate(r.IsDBNull(4) ? null : r.GetString(4)),
                AssetCount = r.GetInt32(5),
                LastModifiedAssetTimestamp = ParseDate(r.IsDBNull(6) ? null : r.GetString(6)) });
        return list;
    }

    public List<PersonDto> GetPeople()
    {
        using var c = Open();
        using var cmd = Command(c, "SELECT id, name, birth_date, is_hidden FROM people");
        using var r = cmd.ExecuteReader();
        var list = new List<PersonDto>();
        while (r.Read())
            list.Add(new PersonDto { Id = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1),
                BirthDate = r.IsDBNull(2) || !DateOnly.TryParse(r.GetString(2)[..Math.Min(10, r.GetString(2).Length)],
                    CultureInfo.InvariantCulture, out var b) ? null : b,
                IsHidden = r.GetInt64(3) == 1 });
        return list;
    }

    /// <summary>Воспоминания «В этот день», активные на момент nowUtc, вместе с их ассетами.</summary>
    public List<MemoryDto> GetOnThisDay(DateTime nowUtc)
    {
        using var c = Open();
        // Formatted without fractions or zone, so "2024-06-01T09:00:00" is compared as text
        // against stored times such as "2024-06-01T00:00:00.000Z".
        var now = nowUtc.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        var memories = new List<MemoryDto>();
        // The using blocks close this reader before the per-memory asset queries start on the same
        // connection.
        using (var cmd = Command(c, """
SELECT id, memory_at, data FROM memories
WHERE type = 'on_this_day' AND deleted_at IS NULL
  AND (show_at IS NULL OR show_at <= $now) AND (hide_at IS NULL OR hide_at > $now)
""", ("$now", now)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                int? year = null;
                if (!r.IsDBNull(2))
                {
                    // The year comes from the memory's data JSON. If the property is missing or
                    // not an integer, Year stays null.
                    using var data = JsonDocument.Parse(r.GetString(2));
                    if (data.RootElement.TryGetProperty("year", out var y) && y.TryGetInt32(out var yi)) year = yi;
                }
                memories.Add(new MemoryDto { Id = r.GetString(0), MemoryAt = ParseDate(r.IsDBNull(1) ? null : r.GetString(1)),
                    Data = new MemoryDataDto { Year = year } });
            }
        foreach (var memory in memories)
        {
            // Runs one query per memory. Deleted assets are left out and the rest are ordered
            // oldest first.
            using var cmd = Command(c, """
SELECT a.id, a.is_video, a.is_favorite, a.local_date_time FROM memory_assets ma JOIN assets a ON a.id = ma.asset_id
WHERE ma.memory_id = $m AND a.deleted_at IS NULL ORDER BY a.local_date_time
""", ("$m", memory.Id));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                memory.Assets.Add(new AssetDto { Id = r.GetString(0), Type = r.GetInt64(1) == 1 ? "VIDEO" : "IMAGE", IsFavorite = r.GetInt64(2) == 1,
                    LocalDateTime = ParseDate(r.IsDBNull(3) ? null : r.GetString(3)) });
        }
        return memories;
    }

    public AssetDetailDto? GetAssetDetail(string id)
    {
        using var c = Open();
        using var cmd = Command(c, "SELECT file_name, local_date_time, is_favorite, visibility, width, height, is_video FROM assets WHERE id = $id", ("$id", id));
        using var r = cmd.ExecuteReader();
        // Returns null when the asset id has no row.
        if (!r.Read()) return null;
        var dto = new AssetDetailDto { Id = id, OriginalFileName = r.IsDBNull(0) ? "" : r.GetString(0),
            LocalDateTime = ParseDate(r.IsDBNull(1) ? null : r.GetString(1)), IsFavorite = r.GetInt64(2) == 1,
            Visibility = r.IsDBNull(3) ? null : r.GetString(3), Width = r.IsDBNull(4) ? null : r.GetInt32(4),
            Height = r.IsDBNull(5) ? null : r.GetInt32(5), Type = r.GetInt64(6) == 1 ? "VIDEO" : "IMAGE" };
        // EXIF is optional. When present it is deserialized with the options from
        // SyncService.Json.
        if (Scalar(c, "SELECT json FROM exif WHERE asset_id = $id", ("$id", id)) is string exifJson)
            dto.ExifInfo = JsonSerializer.Deserialize<ExifDto>(exifJson, SyncService.Json);
        // Hidden people are left out. DISTINCT lists each person once even if several of their
        // faces are on the photo.
        using (var people = Command(c, "SELECT DISTINCT p.id, p.name FROM faces f JOIN people p ON p.id = f.person_id\nWHERE f.asset_id = $id AND p.is_hidden = 0", ("$id", id)))
        using (var pr = people.ExecuteReader())
            while (pr.Read()) dto.People.Add(new PersonDto { Id = pr.GetString(0), Name = pr.IsDBNull(1) ? "" : pr.GetString(1) });
        return dto;
    }

    /// <summary>Альбомы, в которые уже входит снимок (независимо от фильтров ленты).</summary>
    public List<(string Id, string Name)> GetAlbumsOfAsset(string assetId)
    {
        using var c = Open();
        // Membership comes only from album_assets, with no checks on deletion, visibility or
        // owner.
        using var cmd = Command(c, """
SELECT al.id, al.name FROM album_assets aa JOIN albums al ON al.id = aa.album_id
WHERE aa.asset_id = $id ORDER BY al.name
""", ("$id", assetId));
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string)>();
        while (r.Read()) list.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return list;
    }

    /// <summary>Оптимистичная правка даты съёмки в локальной копии.</summary>
    public void SetDateTaken(string assetId, DateTimeOffset taken)
    {
        using var c = Open();
        // The local column gets the offset's wall-clock time, while the EXIF dateTimeOriginal gets
        // UTC. 14:30 at +03:00 becomes "…T14:30:00.000Z" locally and "…T11:30:00.000Z" in EXIF.
        using (var cmd = Command(c, "UPDATE assets SET local_date_time = $l WHERE id = $id",
                   ("$l", taken.DateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)), ("$id", assetId)))
            cmd.ExecuteNonQuery();
        using (var cmd = Command(c, "UPDATE exif SET json = json_set(json, '$.dateTimeOriginal', $u) WHERE asset_id = $id",
                   ("$u", taken.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)), ("$id", assetId)))
            cmd.ExecuteNonQuery();
    }

    public void SetDescription(string assetId, string description)
    {
        using var c = Open();
        // json_set only changes an existing EXIF row. An asset without one is left unchanged,
        // unlike the rating edit, which first creates a '{}' row.
        using var cmd = Command(c, "UPDATE exif SET json = json_set(json, '$.description', $d) WHERE asset_id = $id",
            ("$d", description), ("$id", assetId));
        cmd.ExecuteNonQuery();
    }

    public void SetBirthDate(string personId, DateOnly? date)
    {
        using var c = Open();
        // A null date clears the birth date. Otherwise only "yyyy-MM-dd" is stored.
        using var cmd = Command(c, "UPDATE people SET birth_date = $d WHERE id = $id",
            ("$d", date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("$id", personId));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Фото, подходящие под правило автоальбома: люди, только фото, дата начала.</summary>
    public List<string> AutoAlbumMatches(AutoAlbumQuery q)
    {
        // An empty person list returns no matches without touching the database.
        if (q.PersonIds.Count == 0) return [];
        using var c = Open();
        var names = q.PersonIds.Select((_, i) => "$p" + i).ToList();
        var inList = string.Join(", ", names);
        // With RequireAll, every listed person must appear. For persons [A, B], a photo with two
        // faces of A gives a distinct count of 1, not 2, and is excluded. Without RequireAll, any
        // one of them is enough.
        var matchSql = q.RequireAll
            ? $"(SELECT COUNT(DISTINCT f.person_id) FROM faces f WHERE f.asset_id = a.id AND f.person_id IN ({inList})) = {q.PersonIds.Count}"
            : $"EXISTS (SELECT 1 FROM faces f WHERE f.asset_id = a.id AND f.person_id IN ({inList}))";
        // A NULL visibility counts as timeline. The owner is not checked, so other users' assets
        // in the copy can match.
        var sql = $"""
SELECT a.id FROM assets a
WHERE a.deleted_at IS NULL AND (a.visibility IS NULL OR a.visibility = 'timeline')
  {(q.PhotosOnly ? "AND a.is_video = 0" : "")}
  {(q.TakenFrom is null ? "" : "AND a.local_date_time >= $from")}
  AND {matchSql}
ORDER BY a.local_date_time
""";
        // $from is always bound, as null when there is no start date, even though the SQL refers
        // to it only when TakenFrom is set.
        using var cmd = Command(c, sql, [.. q.PersonIds.Select((id, i) => (names[i], (object)id)),
            ("$from", q.TakenFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))]);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    public HashSet<string> AlbumAssetIds(string albumId)
    {
        using var c = Open();
        // Reads album_assets only, so deleted members are included.
        using var cmd = Command(c, "SELECT asset_id FROM album_assets WHERE album_id = $a", ("$a", albumId));
        using var r = cmd.ExecuteReader();
        var set = new HashSet<string>();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    public void UpdatePerson(string personId, string name, DateOnly? date)
    {
        using var c = Open();
        // Overwrites both fields. A null date clears the birth date, and a date is stored as
        // "yyyy-MM-dd".
        using var cmd = Command(c, "UPDATE people SET name = $n, birth_date = $d WHERE id = $id",
            ("$n", name), ("$d", date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("$id", personId));
        cmd.ExecuteNonQuery();
    }

    #endregion

    #region Локальные правки и очередь

    /// <summary>Оптимистичное применение правки к копии — лента обновляется до ответа сервера.</summary>
    public void ApplyLocally(LibraryOp op)
    {
        using var c = Open();
        // All ids of one edit are applied in a single transaction.
        using var tx = c.BeginTransaction();
        // One timestamp is computed per call, so every asset trashed by this edit gets the same
        // deleted_at.
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        // A kind not listed in the switch changes nothing, yet the empty transaction is still
        // committed.
        foreach (var id in op.Ids)
            switch (op.Kind)
            {
                case "favorite":
                    // A null Flag is treated like false and clears the favourite.
                    Exec(c, "UPDATE assets SET is_favorite = $f WHERE id = $id", ("$f", op.Flag == true ? 1 : 0), ("$id", id));
                    break;
                case "visibility":
                    Exec(c, "UPDATE assets SET visibility = $v WHERE id = $id", ("$v", op.Value), ("$id", id));
                    break;
                case "trash":
                    Exec(c, "UPDATE assets SET deleted_at = $now WHERE id = $id", ("$now", now), ("$id", id));
                    break;
                case "restore":
                    Exec(c, "UPDATE assets SET deleted_at = NULL WHERE id = $id", ("$id", id));
                    break;
                case "album-add":
                    // INSERT OR IGNORE makes adding an existing member a no-op instead of a
                    // primary-key error.
                    Exec(c, "INSERT OR IGNORE INTO album_assets (album_id, asset_id) VALUES ($a, $id)", ("$a", op.Value), ("$id", id));
                    break;
                case "album-remove":
                    Exec(c, "DELETE FROM album_assets WHERE album_id = $a AND asset_id = $id", ("$a", op.Value), ("$id", id));
                    break;
                case "album-cover":
                    // Each id in turn becomes the cover, so when several ids are given the last
                    // one wins.
                    Exec(c, "UPDATE albums SET thumbnail_asset_id = $id WHERE id = $a", ("$id", id), ("$a", op.Value));
                    break;
                case "rating":
                    // Creates an empty EXIF row if there is none, so the json_set that follows
                    // always has a row to update.
                    Exec(c, "INSERT OR IGNORE INTO exif (asset_id, json) VALUES ($id, '{}')", ("$id", id));
                    Exec(c, "UPDATE exif SET json = json_set(json, '$.rating', $r) WHERE asset_id = $id", ("$r", op.RatingValue), ("$id", id));
                    break;
            }
        tx.Commit();
    }

    /// <summary>Правку, не дошедшую до сервера, — в очередь на повтор.</summary>
    public void EnqueuePending(LibraryOp op)
    {
        using var c = Open();
        // Serialized with default options, which GetPending also uses to deserialize, so the JSON
        // round-trips.
        Exec(c, "INSERT INTO pending_ops (json) VALUES ($j)", ("$j", JsonSerializer.Serialize(op)));
    }

    public List<PendingOp> GetPending()
    {
        using var c = Open();
        // The autoincrement id keeps the queue in enqueue order.
        using var cmd = Command(c, "SELECT id, json FROM pending_ops ORDER BY id");
        using var r = cmd.ExecuteReader();
        var list = new List<PendingOp>();
        while (r.Read())
        {
            var op = JsonSerializer.Deserialize<LibraryOp>(r.GetString(1));
            // A row whose JSON deserializes to null is skipped but stays in the table.
            if (op != null) list.Add(new PendingOp(r.GetInt64(0), op));
        }
        return list;
    }

    public void RemovePending(long id)
    {
        using var c = Open();
        // Removes one queued edit by its row id, the Id carried in PendingOp.
        Exec(c, "DELETE FROM pending_ops WHERE id = $id", ("$id", id));
    }

    #endregion

    internal static SqliteCommand Command(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value, which SQLite stores as NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    internal static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(c, sql, args);
        cmd.ExecuteNonQuery();
    }

    internal static object? Scalar(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(c, sql, args);
        var value = cmd.ExecuteScalar();
        // ExecuteScalar gives null when there is no row, and a NULL column becomes null here too,
        // so callers cannot tell the two apart.
        return value is DBNull ? null : value;
    }

    /// <summary>Публичный доступ к разбору ISO-дат локальной копии.</summary>
    public static DateTime? ParseDatePublic(string? s) => ParseDate(s);

    /// <summary>
    /// AssumeUniversal reads zone-less text as UTC, and AdjustToUniversal converts text with an
    /// offset, so a parsed result is always a UTC DateTime. Null or unparsable input gives null.
    /// </summary>
    internal static DateTime? ParseDate(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;
}
