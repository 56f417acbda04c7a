// Stand-in for the Immich server (not Immich itself): the state it keeps, its change log for
// sync/stream, "on this day" memories and database dumps (this state serialized, gzip JSON).
using System.IO.Compression;
using System.Text.Json;

namespace ImmichStub;

public sealed class StubUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Kept and dumped in plain text, whereas Immich stores only a bcrypt hash of the password.
    /// </summary>
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsAdmin { get; set; } = true;
}

public sealed record StubEdit(string Action, JsonElement Parameters);

public sealed class StubAsset
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string Checksum { get; set; } = "";
    public long Size { get; set; }
    public string Type { get; set; } = "IMAGE";
    public DateTime FileCreatedAt { get; set; }
    public DateTime FileModifiedAt { get; set; }
    /// <summary>Wall-clock capture time (sent with a Z, as Immich does).</summary>
    public DateTime LocalDateTime { get; set; }
    public DateTime? DateTimeOriginal { get; set; }
    public string? TimeZone { get; set; }
    public bool IsFavorite { get; set; }
    public string Visibility { get; set; } = "timeline";
    public DateTime? DeletedAt { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? Orientation { get; set; }
    public string? LivePhotoVideoId { get; set; }
    public string? StackId { get; set; }
    public string? Description { get; set; }
    public int? Rating { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public List<StubEdit> Edits { get; set; } = [];
}

public sealed class StubAlbum
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ThumbnailAssetId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<string> AssetIds { get; set; } = [];
}

public sealed class StubPerson
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? BirthDate { get; set; }
    public bool IsHidden { get; set; }
    public string? FaceAssetId { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class StubFace
{
    public string Id { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string? PersonId { get; set; }
    public int X1 { get; set; }
    public int Y1 { get; set; }
    public int X2 { get; set; }
    public int Y2 { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
}

public sealed class StubMemory
{
    public string Id { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public DateTime MemoryAt { get; set; }
    public DateTime ShowAt { get; set; }
    public DateTime HideAt { get; set; }
    public int Year { get; set; }
    public List<string> AssetIds { get; set; } = [];
}

public sealed record StubStack(string Id, string OwnerId, string PrimaryAssetId);
public sealed record StubActivity(string Id, string AlbumId, string? AssetId, string UserId, string Comment, DateTime CreatedAt);
/// <summary>One change-log entry: the group (sync request type) and key that changed at Seq.</summary>
public sealed record StubChange(long Seq, string Group, string Key, bool Deleted);

/// <summary>Everything a database dump holds.</summary>
public sealed class StubData
{
    public long Seq { get; set; }
    public List<StubUser> Users { get; set; } = [];
    public Dictionary<string, StubAsset> Assets { get; set; } = [];
    public Dictionary<string, StubAlbum> Albums { get; set; } = [];
    public Dictionary<string, StubPerson> People { get; set; } = [];
    public Dictionary<string, StubFace> Faces { get; set; } = [];
    public Dictionary<string, StubMemory> Memories { get; set; } = [];
    public Dictionary<string, StubStack> Stacks { get; set; } = [];
    public List<StubActivity> Activities { get; set; } = [];
    public List<StubChange> Log { get; set; } = [];
}

public sealed class StubSession
{
    public string Token { get; init; } = "";
    public string UserId { get; init; } = "";
    /// <summary>Acked change-log position per sync group.</summary>
    public Dictionary<string, long> Checkpoints { get; } = [];
    public HashSet<string> Types { get; set; } = [];
    /// <summary>Set after a database restore: the next incremental sync answers SyncResetV1.</summary>
    public bool NeedsReset { get; set; }
}

public sealed class StubState
{
    public const string Assets = "AssetsV2", Exifs = "AssetExifsV1", Stacks = "StacksV1", Albums = "AlbumsV2",
        AlbumToAssets = "AlbumToAssetsV1", People = "PeopleV1", Faces = "AssetFacesV3", Memories = "MemoriesV2",
        MemoryToAssets = "MemoryToAssetsV2";
    public const string Version = "2.3.1";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public object Gate { get; } = new();
    public StubData D { get; private set; } = new();
    public string DataDir { get; }
    public Dictionary<string, StubSession> Sessions { get; } = [];
    public StubSession? ApiKeySession { get; }
    public (bool Active, int? Progress, string? Error) Maintenance { get; set; }
    private readonly StubUser _configured;
    private long _dumpedSeq = -1;

    public Dictionary<string, string> DeprecatedSyncTypes { get; }

    public StubState(ImmichStubOptions o, string dataDir)
    {
        DataDir = dataDir;
        DeprecatedSyncTypes = o.DeprecatedSyncTypes;
        _configured = new StubUser { Id = o.UserId, Email = o.Email, Password = o.Password, Name = o.Name };
        D.Users.Add(_configured);
        if (!string.IsNullOrEmpty(o.ApiKey)) ApiKeySession = new StubSession { Token = o.ApiKey, UserId = o.UserId };
    }

    public StubUser? User(string id) => D.Users.FirstOrDefault(u => u.Id == id);

    /// <summary>A server path /data/... lives under the data folder (the upload location).</summary>
    public string Local(string originalPath) => Path.Combine(DataDir, originalPath["/data/".Length..]);

    public void Touch(string group, string key) => D.Log.Add(new(++D.Seq, group, key, false));
    public void Gone(string group, string key) => D.Log.Add(new(++D.Seq, group, key, true));

    // ---------------- sync/stream ----------------

    /// <summary>
    /// NDJSON lines for one stream: with reset the current state, otherwise the latest change of
    /// each key past the session's checkpoint, in log order. Each ack is "group|seq".
    /// </summary>
    public List<string> SyncLines(StubSession s, HashSet<string> types, bool reset)
    {
        lock (Gate)
        {
            var lines = new List<string>();
            if (s.NeedsReset && !reset)
            {
                lines.Add(JsonSerializer.Serialize(new { type = "SyncResetV1", data = new { }, ack = (string?)null }, Json));
                return lines;
            }
            if (reset) { s.Checkpoints.Clear(); s.NeedsReset = false; }
            s.Types = types;
            var changes = D.Log.Where(c => types.Contains(c.Group) && c.Seq > s.Checkpoints.GetValueOrDefault(c.Group))
                .GroupBy(c => (c.Group, c.Key)).Select(g => g.MaxBy(c => c.Seq)!)
                .Where(c => !(reset && c.Deleted)).OrderBy(c => c.Seq);
            foreach (var c in changes)
                if (Line(c) is { } line)
                    lines.Add(JsonSerializer.Serialize(new { type = line.Type, data = line.Data, ack = $"{c.Group}|{c.Seq}" }, Json));
            lines.Add(JsonSerializer.Serialize(new { type = "SyncCompleteV1", data = new { }, ack = $"SyncCompleteV1|{D.Seq}" }, Json));
            return lines;
        }
    }

    public void Ack(StubSession s, IEnumerable<string> acks)
    {
        lock (Gate)
            foreach (var ack in acks)
            {
                var parts = ack.Split('|');
                if (parts.Length != 2 || !long.TryParse(parts[1], out var seq)) continue;
                foreach (var g in parts[0] == "SyncCompleteV1" ? s.Types.ToArray() : [parts[0]])
                    s.Checkpoints[g] = Math.Max(s.Checkpoints.GetValueOrDefault(g), seq);
            }
    }

    private (string Type, object Data)? Line(StubChange c)
    {
        var (k, pair) = (c.Key, c.Key.Split('/'));
        if (c.Deleted)
            return c.Group switch
            {
                Assets => ("AssetDeleteV1", new { assetId = k }),
                Stacks => ("StackDeleteV1", new { stackId = k }),
                Albums => ("AlbumDeleteV1", new { albumId = k }),
                AlbumToAssets => ("AlbumToAssetDeleteV1", new { albumId = pair[0], assetId = pair[1] }),
                People => ("PersonDeleteV1", new { personId = k }),
                Faces => ("AssetFaceDeleteV1", new { assetFaceId = k }),
                Memories => ("MemoryDeleteV1", new { memoryId = k }),
                MemoryToAssets => ("MemoryToAssetDeleteV1", new { memoryId = pair[0], assetId = pair[1] }),
                _ => null,
            };
        // Album, person and memory rows carry fixed values where Immich sends stored ones. Albums
        // always have an empty description, activity enabled and order "desc". People are never
        // favourites, and their createdAt equals updatedAt. Memories are never seen or saved.
        return c.Group switch
        {
            Assets when D.Assets.TryGetValue(k, out var a) => ("AssetV1", AssetOut(a)),
            Exifs when D.Assets.TryGetValue(k, out var a) => ("AssetExifV1", ExifOut(a)),
            Stacks when D.Stacks.TryGetValue(k, out var st) => ("StackV1", st),
            Albums when D.Albums.TryGetValue(k, out var al) => ("AlbumV1", new
            {
                al.Id, al.OwnerId, name = al.Name, thumbnailAssetId = al.ThumbnailAssetId, createdAt = Iso(al.CreatedAt),
                updatedAt = Iso(al.UpdatedAt), description = "", isActivityEnabled = true, order = "desc",
            }),
            AlbumToAssets when D.Albums.TryGetValue(pair[0], out var al) && al.AssetIds.Contains(pair[1])
                => ("AlbumToAssetV1", new { albumId = pair[0], assetId = pair[1] }),
            People when D.People.TryGetValue(k, out var p) => ("PersonV1", new
            {
                p.Id, p.OwnerId, p.Name, p.BirthDate, p.IsHidden, p.FaceAssetId, isFavorite = false,
                createdAt = Iso(p.UpdatedAt), updatedAt = Iso(p.UpdatedAt),
            }),
            Faces when D.Faces.TryGetValue(k, out var f) => ("AssetFaceV1", FaceOut(f)),
            Memories when D.Memories.TryGetValue(k, out var m) => ("MemoryV1", new
            {
                m.Id, m.OwnerId, type = "on_this_day", memoryAt = Iso(m.MemoryAt), showAt = Iso(m.ShowAt), hideAt = Iso(m.HideAt),
                createdAt = Iso(m.ShowAt), updatedAt = Iso(m.ShowAt), deletedAt = (string?)null, seenAt = (string?)null,
                isSaved = false, data = new { year = m.Year },
            }),
            MemoryToAssets when D.Memories.TryGetValue(pair[0], out var m) && m.AssetIds.Contains(pair[1])
                => ("MemoryToAssetV1", new { memoryId = pair[0], assetId = pair[1] }),
            _ => null,
        };
    }

    // ---------------- shapes ----------------

    public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// thumbhash and duration are always null here, whereas Immich fills in a thumbhash once
    /// thumbnails exist and a duration for videos.
    /// </summary>
    public static Dictionary<string, object?> AssetOut(StubAsset a) => new()
    {
        ["id"] = a.Id, ["ownerId"] = a.OwnerId, ["type"] = a.Type, ["originalFileName"] = a.OriginalFileName,
        ["originalPath"] = a.OriginalPath, ["checksum"] = a.Checksum, ["fileCreatedAt"] = Iso(a.FileCreatedAt),
        ["fileModifiedAt"] = Iso(a.FileModifiedAt), ["localDateTime"] = Iso(a.LocalDateTime), ["isFavorite"] = a.IsFavorite,
        ["visibility"] = a.Visibility, ["isTrashed"] = a.DeletedAt is not null,
        ["deletedAt"] = a.DeletedAt is { } d ? Iso(d) : null, ["width"] = a.Width, ["height"] = a.Height,
        ["thumbhash"] = null, ["livePhotoVideoId"] = a.LivePhotoVideoId, ["stackId"] = a.StackId,
        ["duration"] = null, ["isEdited"] = a.Edits.Count > 0,
    };

    /// <summary>
    /// Place names (city, state, country) and camera fields (make, model, lens, exposure settings)
    /// are always null here, whereas Immich fills them from the file's metadata and reverse
    /// geocoding.
    /// </summary>
    public static Dictionary<string, object?> ExifOut(StubAsset a)
    {
        var swap = a.Orientation is "5" or "6" or "7" or "8";
        return new()
        {
            ["assetId"] = a.Id, ["description"] = a.Description ?? "", ["rating"] = a.Rating,
            ["exifImageWidth"] = swap ? a.Height : a.Width, ["exifImageHeight"] = swap ? a.Width : a.Height,
            ["orientation"] = a.Orientation, ["fileSizeInByte"] = a.Size,
            ["dateTimeOriginal"] = Iso(a.DateTimeOriginal ?? a.FileCreatedAt), ["modifyDate"] = Iso(a.FileModifiedAt),
            ["timeZone"] = a.TimeZone, ["latitude"] = a.Latitude, ["longitude"] = a.Longitude,
            ["city"] = null, ["state"] = null, ["country"] = null, ["make"] = null, ["model"] = null, ["lensModel"] = null,
            ["fNumber"] = null, ["focalLength"] = null, ["iso"] = null, ["exposureTime"] = null,
        };
    }

    /// <summary>
    /// Every face is reported as machine-detected and visible, whereas Immich also has faces taken
    /// from EXIF tags or added by hand.
    /// </summary>
    public object FaceOut(StubFace f) => new
    {
        f.Id, f.AssetId, f.PersonId, f.ImageWidth, f.ImageHeight, boundingBoxX1 = f.X1, boundingBoxY1 = f.Y1,
        boundingBoxX2 = f.X2, boundingBoxY2 = f.Y2, sourceType = "machine-learning", isVisible = true, deletedAt = (string?)null,
    };

    // ---------------- memories ----------------

    /// <summary>
    /// "On this day" for today: one memory per earlier year with timeline photos taken on this
    /// month and day. Called after every change to assets or their dates.
    /// </summary>
    public void RefreshMemories(string ownerId)
    {
        var today = DateTime.UtcNow.Date;
        var byYear = D.Assets.Values
            .Where(a => a.OwnerId == ownerId && a.DeletedAt is null && a.Visibility == "timeline" && a.Type == "IMAGE"
                && a.LocalDateTime.Month == today.Month && a.LocalDateTime.Day == today.Day && a.LocalDateTime.Year < today.Year)
            .GroupBy(a => a.LocalDateTime.Year).ToDictionary(g => g.Key, g => g.Select(a => a.Id).ToList());
        foreach (var m in D.Memories.Values.Where(m => m.OwnerId == ownerId && m.ShowAt == today).ToList())
        {
            var ids = byYear.GetValueOrDefault(m.Year) ?? [];
            foreach (var gone in m.AssetIds.Except(ids).ToList()) { m.AssetIds.Remove(gone); Gone(MemoryToAssets, $"{m.Id}/{gone}"); }
            foreach (var added in ids.Except(m.AssetIds).ToList()) { m.AssetIds.Add(added); Touch(MemoryToAssets, $"{m.Id}/{added}"); }
            if (ids.Count == 0) { D.Memories.Remove(m.Id); Gone(Memories, m.Id); }
            byYear.Remove(m.Year);
        }
        foreach (var (year, ids) in byYear)
        {
            var m = new StubMemory
            {
                Id = Guid.NewGuid().ToString(), OwnerId = ownerId, Year = year, AssetIds = ids,
                MemoryAt = new DateTime(year, today.Month, today.Day, 0, 0, 0, DateTimeKind.Utc), ShowAt = today, HideAt = today.AddDays(1),
            };
            D.Memories[m.Id] = m;
            Touch(Memories, m.Id);
            foreach (var id in ids) Touch(MemoryToAssets, $"{m.Id}/{id}");
        }
    }

    // ---------------- database dumps ----------------

    public string DumpDir => Directory.CreateDirectory(Path.Combine(DataDir, "backups")).FullName;

    /// <summary>Writes a dump of the current state when it changed since the last one (the nightly job, run on demand).</summary>
    public void DumpIfChanged()
    {
        lock (Gate)
        {
            if (_dumpedSeq == D.Seq && Directory.EnumerateFiles(DumpDir, "*.sql.gz").Any()) return;
            var path = Path.Combine(DumpDir, $"immich-db-backup-{DateTime.UtcNow:yyyyMMdd'T'HHmmss}-v{Version}-pg14.19.sql.gz");
            // Only the file name follows Immich's backup files. Restore below reads this JSON
            // back, but the file cannot be loaded into PostgreSQL the way Immich's SQL dumps can.
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest))
                JsonSerializer.Serialize(gz, D, Json);
            _dumpedSeq = D.Seq;
        }
    }

    /// <summary>Replaces the state with the dump's: the sign-ins made before it end, and the API key's session has to sync from scratch.</summary>
    public void Restore(string path)
    {
        StubData data;
        using (var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            data = JsonSerializer.Deserialize<StubData>(gz, Json) ?? throw new InvalidDataException("empty dump");
        lock (Gate)
        {
            if (data.Users.All(u => u.Id != _configured.Id)) data.Users.Add(_configured);
            D = data;
            Sessions.Clear();
            if (ApiKeySession is { } k) k.NeedsReset = true;
        }
    }
}
