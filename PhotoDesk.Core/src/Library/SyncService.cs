/*
 * Copies the server's change stream into the local SQLite library. RunOnceAsync streams lines for
 * the request types in _types, applies each one through Apply inside a transaction, and commits
 * and acknowledges every 2000 lines so acknowledged changes are already stored. When the server
 * sends a reset line, local synced data is cleared and the stream is requested again, at most
 * twice in total. RunAsync wraps this and, when the server reports a request type as deprecated,
 * swaps in the named replacement and starts over. The replacement stays in _types for later runs
 * on the same instance.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Library;

/// <summary>Инкрементальная синхронизация Immich в локальную БД (sync-stream).</summary>
public sealed class SyncService
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive property matching.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    LibraryDb _db;
    const int BatchSize = 2000;
    /// <summary>
    /// The request types sent with each stream call. The list is mutable because RunAsync replaces
    /// deprecated entries in place.
    /// </summary>
    readonly List<string> _types = new()
    {
        "AssetsV2", "AssetExifsV1", "StacksV1", "AlbumsV2", "AlbumToAssetsV1",
        "AlbumAssetsV2", "AlbumAssetExifsV1", "PeopleV1", "AssetFacesV3", "MemoriesV2", "MemoryToAssetsV2",
    };

    public SyncService(LibraryDb db) => _db = db;

    /// <summary>
    /// Синхронизация; если сервер отвечает, что тип запроса устарел, тип заменяется на указанный
    /// сервером и проход повторяется.
    /// </summary>
    public async Task<SyncResult> RunAsync(Immich.ImmichClient client, IProgress<int>? progress, CancellationToken ct)
    {
        // The loop ends with a result or with an exception that the filter below does not catch.
        while (true)
        {
            try { return await RunOnceAsync(client, progress, ct).ConfigureAwait(false); }
            catch (Immich.ImmichApiException ex) when (DeprecatedType.Matches(ex.Message) is { Count: > 0 } found
                && found.Any(m => _types.Contains(m.Groups[1].Value) && !_types.Contains(m.Groups[2].Value)))
            {
                foreach (Match m in found)
                    if (_types.IndexOf(m.Groups[1].Value) is var i and >= 0 && !_types.Contains(m.Groups[2].Value))
                        _types[i] = m.Groups[2].Value;
            }
        }
    }

    /// <summary>Возвращает число применённых записей.</summary>
    async Task<SyncResult> RunOnceAsync(Immich.ImmichClient client, IProgress<int>? progress, CancellationToken ct)
    {
        // Computed before sync_started is written, so it is true only on a run with no data that
        // has never started. An interrupted first run therefore counts as non-empty on the next
        // call.
        var wasEmpty = !_db.HasData && _db.GetKv("sync_started") is null;
        _db.SetKv("sync_started", "1");
        // Two attempts let one server-requested reset be followed by a full resync. A second reset
        // reaches the throw below.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // acks keeps only the latest ack token per line type. For example, three AssetV1 lines
            // and one AlbumV1 line give two entries.
            var (changes, lines, needsReset, acks) = (0, 0, false, new Dictionary<string, string>());
            var connection = _db.Open();
            var tx = connection.BeginTransaction();
            try
            {
                await foreach (var line in client.StreamSyncAsync(_types, wasEmpty, ct).ConfigureAwait(false))
                {
                    // Lines before the reset in the current batch are still committed at the
                    // commit below before the data is cleared.
                    if (line.Type == "SyncResetV1") { needsReset = true; break; }
                    // Only line types that Apply recognizes are counted as changes.
                    if (Apply(connection, line)) changes++;
                    if (line.Ack.Length > 0) acks[line.Type] = line.Ack;
                    // Counts all lines, applied or not. The batch is committed before its acks are
                    // sent, so the server never hears of a change that is not on disk.
                    if (++lines % BatchSize == 0)
                    {
                        tx.Commit();
                        tx.Dispose();
                        await AckAsync(client, acks, ct).ConfigureAwait(false);
                        tx = connection.BeginTransaction();
                        progress?.Report(changes);
                    }
                }
                tx.Commit();
            }
            finally
            {
                // If streaming or applying throws, the uncommitted batch is discarded by disposing
                // the transaction. Earlier committed and acknowledged batches remain.
                tx.Dispose();
                connection.Dispose();
            }
            // Acks gathered since the last batch are dropped here, and the next attempt asks for
            // the stream as if the library were empty.
            if (needsReset)
            {
                _db.ClearSyncedData();
                wasEmpty = true;
                continue;
            }
            // The final acks are sent only after the last commit, and the completion keys are
            // written only after that.
            await AckAsync(client, acks, ct).ConfigureAwait(false);
            _db.SetKv("sync_complete", "1");
            _db.SetKv("last_sync", DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            progress?.Report(changes);
            return new SyncResult(changes);
        }
        throw new InvalidOperationException(Lang.T("Сервер повторно запросил полную синхронизацию."));
    }

    /// <summary>
    /// Does nothing when no acks are pending. The dictionary is cleared only after the server call
    /// returns, so a failed call keeps the tokens.
    /// </summary>
    static async Task AckAsync(Immich.ImmichClient client, Dictionary<string, string> acks, CancellationToken ct)
    {
        if (acks.Count == 0) return;
        await client.AckSyncAsync(acks.Values.ToList(), ct).ConfigureAwait(false);
        acks.Clear();
    }

    /// <summary>
    /// Dispatches on the line type with its trailing version removed, for example
    /// "AlbumAssetCreateV1" becomes "AlbumAssetCreate". It returns true for every type it writes
    /// and false for unknown types, which are otherwise ignored. Upserts use ON CONFLICT so
    /// replayed lines overwrite rather than duplicate.
    /// </summary>
    static bool Apply(SqliteConnection c, Immich.SyncLine line)
    {
        var d = line.Data;
        switch (VersionSuffix.Replace(line.Type, ""))
        {
            // The album-asset variants share the plain asset upsert. VIDEO becomes 1 and any other
            // type becomes 0. The time comes from localDateTime, falling back to fileCreatedAt. A
            // missing visibility is stored as "timeline".
            case "Asset": case "AlbumAssetCreate": case "AlbumAssetUpdate": case "AlbumAssetBackfill":
                LibraryDb.Exec(c, """
                    INSERT INTO assets (id, owner_id, is_video, local_date_time, is_favorite, visibility, deleted_at, width, height, thumbhash, file_name, stack_id)
                    VALUES ($id, $owner, $video, $time, $fav, $vis, $deleted, $w, $h, $hash, $name, $stack)
                    ON CONFLICT(id) DO UPDATE SET owner_id = excluded.owner_id, is_video = excluded.is_video,
                        local_date_time = excluded.local_date_time, is_favorite = excluded.is_favorite, visibility = excluded.visibility,
                        deleted_at = excluded.deleted_at, width = excluded.width, height = excluded.height, thumbhash = excluded.thumbhash,
                        file_name = excluded.file_name, stack_id = excluded.stack_id
                    """,
                    ("$id", Str(d, "id")), ("$owner", Str(d, "ownerId")), ("$video", Str(d, "type") == "VIDEO" ? 1 : 0),
                    ("$time", Time(Str(d, "localDateTime") ?? Str(d, "fileCreatedAt"))), ("$fav", Bool(d, "isFavorite") ? 1 : 0),
                    ("$vis", Str(d, "visibility") ?? "timeline"), ("$deleted", Str(d, "deletedAt")), ("$w", Int(d, "width")),
                    ("$h", Int(d, "height")), ("$hash", Str(d, "thumbhash")), ("$name", Str(d, "originalFileName")), ("$stack", Str(d, "stackId")));
                return true;
            case "AssetDelete":
                // Removing an asset also removes its exif row and album links in the same
                // transaction.
                LibraryDb.Exec(c, "DELETE FROM assets WHERE id = $id; DELETE FROM exif WHERE asset_id = $id; DELETE FROM album_assets WHERE asset_id = $id;", ("$id", Str(d, "assetId")));
                return true;
            case "AssetExif": case "AlbumAssetExifCreate": case "AlbumAssetExifUpdate": case "AlbumAssetExifBackfill":
                // The whole line payload is stored as raw JSON instead of being split into
                // columns.
                LibraryDb.Exec(c,
                    "INSERT INTO exif (asset_id, json) VALUES ($id, $json) ON CONFLICT(asset_id) DO UPDATE SET json = excluded.json",
                    ("$id", Str(d, "assetId")), ("$json", d.GetRawText()));
                return true;
            case "Stack":
                LibraryDb.Exec(c, "INSERT INTO stacks (id, primary_asset_id) VALUES ($id, $p) ON CONFLICT(id) DO UPDATE SET primary_asset_id = excluded.primary_asset_id",
                    ("$id", Str(d, "id")), ("$p", Str(d, "primaryAssetId")));
                return true;
            case "StackDelete":
                LibraryDb.Exec(c, "DELETE FROM stacks WHERE id = $id", ("$id", Str(d, "stackId")));
                return true;
            case "Album":
                LibraryDb.Exec(c, """
                    INSERT INTO albums (id, name, thumbnail_asset_id, owner_id, updated_at) VALUES ($id, $name, $thumb, $owner, $updated)
                    ON CONFLICT(id) DO UPDATE SET name = excluded.name, thumbnail_asset_id = excluded.thumbnail_asset_id,
                        owner_id = COALESCE(excluded.owner_id, albums.owner_id), updated_at = excluded.updated_at
                    """,
                    ("$id", Str(d, "id")), ("$name", Str(d, "name")), ("$thumb", Str(d, "thumbnailAssetId")),
                    ("$owner", Str(d, "ownerId")), ("$updated", Str(d, "updatedAt")));
                return true;
            case "AlbumDelete":
                LibraryDb.Exec(c, "DELETE FROM albums WHERE id = $id; DELETE FROM album_assets WHERE album_id = $id;", ("$id", Str(d, "albumId")));
                return true;
            case "AlbumToAssetBackfill": case "AlbumToAsset":
                LibraryDb.Exec(c, "INSERT OR IGNORE INTO album_assets (album_id, asset_id) VALUES ($a, $id)",
                    ("$a", Str(d, "albumId")), ("$id", Str(d, "assetId")));
                return true;
            case "AlbumToAssetDelete":
                LibraryDb.Exec(c, "DELETE FROM album_assets WHERE album_id = $a AND asset_id = $id", ("$a", Str(d, "albumId")), ("$id", Str(d, "assetId")));
                return true;
            case "Person":
                LibraryDb.Exec(c, """
                    INSERT INTO people (id, name, birth_date, is_hidden, face_asset_id) VALUES ($id, $name, $birth, $hidden, $face)
                    ON CONFLICT(id) DO UPDATE SET name = excluded.name, birth_date = excluded.birth_date,
                        is_hidden = excluded.is_hidden, face_asset_id = excluded.face_asset_id
                    """,
                    ("$id", Str(d, "id")), ("$name", Str(d, "name")), ("$birth", Str(d, "birthDate")),
                    ("$hidden", Bool(d, "isHidden") ? 1 : 0), ("$face", Str(d, "faceAssetId")));
                return true;
            case "PersonDelete":
                LibraryDb.Exec(c, "DELETE FROM people WHERE id = $id", ("$id", Str(d, "personId")));
                return true;
            case "AssetFace":
                // A face is removed when it has a deletedAt or isVisible is explicitly false. A
                // missing isVisible counts as visible, because IsFalse is true only for a JSON
                // false.
                if (Str(d, "deletedAt") is not null || IsFalse(d, "isVisible"))
                    LibraryDb.Exec(c, "DELETE FROM faces WHERE id = $id", ("$id", Str(d, "id")));
                else
                    LibraryDb.Exec(c, """
                        INSERT INTO faces (id, asset_id, person_id) VALUES ($id, $asset, $person)
                        ON CONFLICT(id) DO UPDATE SET asset_id = excluded.asset_id, person_id = excluded.person_id
                        """,
                        ("$id", Str(d, "id")), ("$asset", Str(d, "assetId")), ("$person", Str(d, "personId")));
                return true;
            case "AssetFaceDelete":
                LibraryDb.Exec(c, "DELETE FROM faces WHERE id = $id", ("$id", Str(d, "assetFaceId")));
                return true;
            case "Memory":
                LibraryDb.Exec(c, """
                    INSERT INTO memories (id, type, memory_at, show_at, hide_at, deleted_at, data) VALUES ($id, $type, $at, $show, $hide, $deleted, $data)
                    ON CONFLICT(id) DO UPDATE SET type = excluded.type, memory_at = excluded.memory_at, show_at = excluded.show_at,
                        hide_at = excluded.hide_at, deleted_at = excluded.deleted_at, data = excluded.data
                    """,
                    ("$id", Str(d, "id")), ("$type", Str(d, "type")), ("$at", Time(Str(d, "memoryAt"))), ("$show", Time(Str(d, "showAt"))),
                    ("$hide", Time(Str(d, "hideAt"))), ("$deleted", Str(d, "deletedAt")), ("$data", d.TryGetProperty("data", out var data) ? data.GetRawText() : null));
                return true;
            case "MemoryDelete":
                LibraryDb.Exec(c, "DELETE FROM memories WHERE id = $id; DELETE FROM memory_assets WHERE memory_id = $id;", ("$id", Str(d, "memoryId")));
                return true;
            case "MemoryToAsset":
                LibraryDb.Exec(c, "INSERT OR IGNORE INTO memory_assets (memory_id, asset_id) VALUES ($m, $a)", ("$m", Str(d, "memoryId")), ("$a", Str(d, "assetId")));
                return true;
            case "MemoryToAssetDelete":
                LibraryDb.Exec(c, "DELETE FROM memory_assets WHERE memory_id = $m AND asset_id = $a", ("$m", Str(d, "memoryId")), ("$a", Str(d, "assetId")));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns null for a missing property, a non-object element, or a non-string value such as a
    /// number.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Null also when the number does not fit in Int32.
    /// </summary>
    static int? Int(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    /// <summary>
    /// True only for a JSON true. Missing, null or any other kind reads as false.
    /// </summary>
    static bool Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    static bool IsFalse(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Parseable dates are rewritten into one fixed-width form with milliseconds and a Z suffix.
    /// Text that does not parse, including null, is passed through unchanged.
    /// </summary>
    static string Time(string? s) => LibraryDb.ParseDate(s) is { } d
        ? d.ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture)
        : s!;

    /// <summary>
    /// Group 1 is the deprecated request type and group 2 its replacement.
    /// </summary>
    static readonly Regex DeprecatedType = new("SyncRequestType\\.(\\w+) is deprecated, use SyncRequestType\\.(\\w+)");
    /// <summary>
    /// Strips only a final V plus digits, so "AssetFaceV3" becomes "AssetFace".
    /// </summary>
    static readonly Regex VersionSuffix = new(@"V\d+$");
}
