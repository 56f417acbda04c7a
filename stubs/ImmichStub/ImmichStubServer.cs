// Stand-in for the Immich server (not Immich itself): the endpoints PhotoDesk calls, under /api/,
// as shared/immich-api.md describes them, written from the client's code. It keeps its own state
// (StubState), stores uploaded originals under its data folder and answers from that state.
// Start it with `dotnet run --project stubs/ImmichStub -- --urls http://127.0.0.1:2283`, or in a
// test with ImmichStubServer.StartAsync(options).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace ImmichStub;

/// <summary>Settings given at start: the user, an optional API key, the address and the data folder.</summary>
public sealed class ImmichStubOptions
{
    public string Urls { get; set; } = "http://127.0.0.1:0";
    public string Email { get; set; } = "admin@photodesk.local";
    public string Password { get; set; } = "admin";
    public string Name { get; set; } = "Admin";
    public string UserId { get; set; } = "7c8e1f0a-3b2d-4c5e-9f60-1a2b3c4d5e6f";
    public string? ApiKey { get; set; }
    /// <summary>Upload location and dump folder; a new temporary folder (removed on dispose) when empty.</summary>
    public string? DataDir { get; set; }
    /// <summary>Sync request types this server has replaced, old → new: a stream asking for an old one is refused.</summary>
    public Dictionary<string, string> DeprecatedSyncTypes { get; set; } = [];
}

public sealed class ImmichStubServer : IAsyncDisposable
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".3gp", ".mts", ".m2ts", ".webm", ".wmv", ".mpg", ".mpeg" };

    private readonly WebApplication _app;
    private readonly bool _ownsDataDir;

    private ImmichStubServer(WebApplication app, StubState state, bool ownsDataDir)
    {
        _app = app;
        State = state;
        _ownsDataDir = ownsDataDir;
        BaseUrl = app.Urls.First();
    }

    /// <summary>Address it listens on, e.g. http://127.0.0.1:41234 (the API is under /api/).</summary>
    public string BaseUrl { get; }
    public string DataDir => State.DataDir;
    public StubState State { get; }

    public static async Task<ImmichStubServer> StartAsync(ImmichStubOptions o)
    {
        var dataDir = Path.GetFullPath(string.IsNullOrEmpty(o.DataDir) ? Path.Combine(Path.GetTempPath(), "immich-stub-" + Guid.NewGuid().ToString("N")) : o.DataDir);
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(o.Urls).ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);
        var app = builder.Build();
        var state = new StubState(o, dataDir);
        Map(app, state);
        await app.StartAsync();
        return new ImmichStubServer(app, state, string.IsNullOrEmpty(o.DataDir));
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    /// <summary>
    /// The face recognition a real server does: a new person with a face in the middle of each
    /// given asset. Returns the person's id.
    /// </summary>
    public string AddPerson(string name, params string[] assetIds)
    {
        lock (State.Gate)
        {
            var p = new StubPerson { Id = Guid.NewGuid().ToString(), OwnerId = State.D.Users[0].Id, Name = name, FaceAssetId = assetIds[0], UpdatedAt = DateTime.UtcNow };
            State.D.People[p.Id] = p;
            State.Touch(StubState.People, p.Id);
            foreach (var a in assetIds.Select(id => State.D.Assets[id]))
            {
                var (w, h) = (a.Width ?? 100, a.Height ?? 100);
                var f = new StubFace { Id = Guid.NewGuid().ToString(), AssetId = a.Id, PersonId = p.Id, X1 = w / 4, Y1 = h / 4, X2 = w * 3 / 4, Y2 = h * 3 / 4, ImageWidth = w, ImageHeight = h };
                State.D.Faces[f.Id] = f;
                State.Touch(StubState.Faces, f.Id);
            }
            return p.Id;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        if (_ownsDataDir)
            try { Directory.Delete(State.DataDir, true); } catch (IOException) { }
    }

    // =====================================================================

    private static IResult Error(int status, string message) => Results.Json(new { message, statusCode = status }, statusCode: status);

    private static async Task<JsonElement> Body(HttpContext c)
    {
        try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; }
        catch (JsonException) { return default; }
    }

    private static bool Has(JsonElement b, string name, out JsonElement v)
    {
        v = default;
        return b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out v);
    }

    private static List<string> Strings(JsonElement b, string name)
        => Has(b, name, out var v) && v.ValueKind == JsonValueKind.Array ? [.. v.EnumerateArray().Select(x => x.GetString()!)] : [];

    private static bool True(JsonElement b, string name) => Has(b, name, out var v) && v.ValueKind == JsonValueKind.True;

    private static StubSession Session(HttpContext c) => (StubSession)c.Items["session"]!;

    private static void Map(WebApplication app, StubState s)
    {
        var d = () => s.D;
        StubUser Me(HttpContext c) => s.User(Session(c).UserId)!;
        IEnumerable<StubAsset> Mine(HttpContext c) => d().Assets.Values.Where(a => a.OwnerId == Session(c).UserId);

        app.Use(async (c, next) =>
        {
            var path = c.Request.Path.Value ?? "";
            if (path is "/api/server/ping" or "/api/auth/login" or "/api/admin/maintenance/status") { await next(); return; }
            if (s.Maintenance.Active) { await Error(503, "Server is in maintenance mode").ExecuteAsync(c); return; }
            var auth = c.Request.Headers.Authorization.ToString();
            StubSession? session;
            lock (s.Gate)
                session = auth.StartsWith("Bearer ", StringComparison.Ordinal)
                    ? s.Sessions.GetValueOrDefault(auth["Bearer ".Length..])
                    : s.ApiKeySession is { } k && c.Request.Headers["x-api-key"] == k.Token ? k : null;
            if (session is null || s.User(session.UserId) is null) { await Error(401, "Invalid user token").ExecuteAsync(c); return; }
            c.Items["session"] = session;
            await next();
        });

        // ---------------- server, auth, user ----------------
        app.MapGet("/api/server/ping", () => Results.Json(new { res = "pong" }));
        app.MapGet("/api/server/version", () => { var v = StubState.Version.Split('.').Select(int.Parse).ToArray(); return Results.Json(new { major = v[0], minor = v[1], patch = v[2] }); });
        app.MapGet("/api/users/me", (HttpContext c) => { var u = Me(c); return Results.Json(new { u.Id, u.Name, u.Email, u.IsAdmin }); });
        app.MapPost("/api/auth/login", async (HttpContext c) =>
        {
            var b = await Body(c);
            if (!Has(b, "email", out var e) || !Has(b, "password", out var p) || e.ValueKind != JsonValueKind.String || p.ValueKind != JsonValueKind.String)
                return Error(400, "email and password are required");
            lock (s.Gate)
            {
                var u = d().Users.FirstOrDefault(u => string.Equals(u.Email, e.GetString(), StringComparison.OrdinalIgnoreCase) && u.Password == p.GetString());
                if (u is null) return Error(401, "Incorrect email or password");
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                s.Sessions[token] = new StubSession { Token = token, UserId = u.Id };
                return Results.Json(new { accessToken = token, userId = u.Id, userEmail = u.Email, name = u.Name, isAdmin = u.IsAdmin, shouldChangePassword = false }, statusCode: 201);
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext c) =>
        {
            lock (s.Gate) s.Sessions.Remove(Session(c).Token);
            return Results.Json(new { successful = true, redirectUri = "/auth/login" });
        });

        // ---------------- sync ----------------
        app.MapPost("/api/sync/stream", async (HttpContext c) =>
        {
            var b = await Body(c);
            var types = Strings(b, "types");
            if (types.FirstOrDefault(s.DeprecatedSyncTypes.ContainsKey) is { } old)
            {
                await Results.BadRequest(new { message = $"SyncRequestType.{old} is deprecated, use SyncRequestType.{s.DeprecatedSyncTypes[old]}" }).ExecuteAsync(c);
                return;
            }
            // A replacing type serves the changes of the type it replaces.
            var lines = s.SyncLines(Session(c), [.. types.Select(t => s.DeprecatedSyncTypes.FirstOrDefault(d => d.Value == t).Key ?? t)], True(b, "reset"));
            c.Response.ContentType = "application/x-ndjson";
            foreach (var line in lines) await c.Response.WriteAsync(line + "\n");
        });
        app.MapPost("/api/sync/ack", async (HttpContext c) => { s.Ack(Session(c), Strings(await Body(c), "acks")); return Results.NoContent(); });

        // ---------------- timeline (live browsing) ----------------
        IEnumerable<StubAsset> Timeline(HttpContext c)
        {
            var q = c.Request.Query;
            var (vis, album, person) = (q["visibility"].ToString(), q["albumId"].ToString(), q["personId"].ToString());
            var src = album != "" ? d().Albums.GetValueOrDefault(album)?.AssetIds.Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>() ?? [] : Mine(c);
            return src.Where(a => (q["isTrashed"] == "true") == (a.DeletedAt is not null)
                && (vis != "" ? a.Visibility == vis : a.Visibility is "timeline" or "archive")
                && (person == "" || d().Faces.Values.Any(f => f.AssetId == a.Id && f.PersonId == person))
                && (q["isFavorite"].ToString() is not { Length: > 0 } fav || a.IsFavorite == (fav == "true"))
                && (q["withStacked"] != "true" || a.StackId is null || d().Stacks.GetValueOrDefault(a.StackId) is not { } st || st.PrimaryAssetId == a.Id))
                .OrderByDescending(a => a.LocalDateTime);
        }
        app.MapGet("/api/timeline/buckets", (HttpContext c) =>
        {
            lock (s.Gate)
                return Results.Json(Timeline(c).GroupBy(a => a.LocalDateTime.ToString("yyyy-MM-01")).Select(g => new { timeBucket = g.Key, count = g.Count() }).ToList());
        });
        app.MapGet("/api/timeline/bucket", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var list = Timeline(c).Where(a => a.LocalDateTime.ToString("yyyy-MM-01") == c.Request.Query["timeBucket"].ToString()[..Math.Min(10, c.Request.Query["timeBucket"].ToString().Length)]).ToList();
                // Thumbhash is always null and localOffsetHours always 0 here. Immich sends each
                // asset's hash and its real offset from UTC.
                return Results.Json(new
                {
                    id = list.Select(a => a.Id), isImage = list.Select(a => a.Type == "IMAGE"), isFavorite = list.Select(a => a.IsFavorite),
                    ratio = list.Select(a => a.Width > 0 && a.Height > 0 ? (double?)a.Width / a.Height : null), thumbhash = list.Select(_ => (string?)null),
                    fileCreatedAt = list.Select(a => StubState.Iso(a.FileCreatedAt)), localOffsetHours = list.Select(_ => (double?)0),
                });
            }
        });

        // ---------------- assets ----------------
        app.MapGet("/api/assets/{id}", (HttpContext c, string id) =>
        {
            lock (s.Gate)
            {
                if (!d().Assets.TryGetValue(id, out var a)) return Error(404, "Asset not found");
                var dto = StubState.AssetOut(a);
                dto["exifInfo"] = StubState.ExifOut(a);
                // Tags are always empty here. Immich lists the tags set on the asset.
                dto["tags"] = Array.Empty<object>();
                dto["people"] = d().Faces.Values.Where(f => f.AssetId == id && f.PersonId is not null).Select(f => d().People.GetValueOrDefault(f.PersonId!))
                    .OfType<StubPerson>().Where(p => !p.IsHidden).DistinctBy(p => p.Id).Select(p => new { p.Id, p.Name, p.BirthDate, p.IsHidden }).ToList();
                return Results.Json(dto);
            }
        });
        app.MapPut("/api/assets", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                foreach (var a in Strings(b, "ids").Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>())
                {
                    if (Has(b, "isFavorite", out var fav)) a.IsFavorite = fav.GetBoolean();
                    if (Has(b, "visibility", out var vis)) a.Visibility = vis.GetString()!;
                    if (Has(b, "rating", out var r)) { a.Rating = r.ValueKind == JsonValueKind.Number ? r.GetInt32() : null; s.Touch(StubState.Exifs, a.Id); }
                    s.Touch(StubState.Assets, a.Id);
                }
                s.RefreshMemories(Session(c).UserId);
            }
            return Results.NoContent();
        });
        app.MapPut("/api/assets/{id}", async (HttpContext c, string id) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                if (!d().Assets.TryGetValue(id, out var a)) return Error(404, "Asset not found");
                if (Has(b, "description", out var desc)) a.Description = desc.GetString();
                if (Has(b, "rating", out var r)) a.Rating = r.ValueKind == JsonValueKind.Number ? r.GetInt32() : null;
                if (Has(b, "latitude", out var lat) && Has(b, "longitude", out var lon)) (a.Latitude, a.Longitude) = (lat.GetDouble(), lon.GetDouble());
                if (Has(b, "dateTimeOriginal", out var dto))
                {
                    var t = DateTimeOffset.Parse(dto.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
                    a.DateTimeOriginal = t.UtcDateTime;
                    a.LocalDateTime = DateTime.SpecifyKind(t.DateTime, DateTimeKind.Unspecified);
                    a.TimeZone = t.Offset == TimeSpan.Zero ? "UTC" : "UTC" + t.ToString("zzz");
                }
                s.Touch(StubState.Assets, id);
                s.Touch(StubState.Exifs, id);
                s.RefreshMemories(a.OwnerId);
                return Results.Json(StubState.AssetOut(a));
            }
        });
        app.MapDelete("/api/assets", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                foreach (var a in Strings(b, "ids").Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>())
                {
                    if (!True(b, "force")) { a.DeletedAt = DateTime.UtcNow; s.Touch(StubState.Assets, a.Id); continue; }
                    d().Assets.Remove(a.Id);
                    s.Gone(StubState.Assets, a.Id);
                    foreach (var al in d().Albums.Values.Where(al => al.AssetIds.Remove(a.Id))) s.Gone(StubState.AlbumToAssets, $"{al.Id}/{a.Id}");
                    foreach (var f in d().Faces.Values.Where(f => f.AssetId == a.Id).ToList()) { d().Faces.Remove(f.Id); s.Gone(StubState.Faces, f.Id); }
                    File.Delete(s.Local(a.OriginalPath));
                }
                s.RefreshMemories(Session(c).UserId);
            }
            return Results.NoContent();
        });
        app.MapPost("/api/trash/restore/assets", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                var restored = Strings(b, "ids").Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>().Where(a => a.DeletedAt is not null).ToList();
                foreach (var a in restored) { a.DeletedAt = null; s.Touch(StubState.Assets, a.Id); }
                s.RefreshMemories(Session(c).UserId);
                return Results.Json(new { count = restored.Count });
            }
        });
        // Duplicates here are assets with the same file-name stem (any case) and the same width
        // and height. Immich instead finds duplicates by image similarity, so renamed or resized
        // copies are never grouped here.
        app.MapGet("/api/duplicates", (HttpContext c) =>
        {
            lock (s.Gate)
                return Results.Json(Mine(c).Where(a => a.DeletedAt is null && a.Width is not null)
                    .GroupBy(a => (Path.GetFileNameWithoutExtension(a.OriginalFileName).ToLowerInvariant(), a.Width, a.Height))
                    .Where(g => g.Count() > 1).Select(g => new { duplicateId = g.First().Id, assets = g.Select(StubState.AssetOut).ToList() }).ToList());
        });

        // ---------------- media ----------------
        app.MapGet("/api/assets/{id}/thumbnail", (HttpContext c, string id) =>
        {
            StubAsset? a;
            List<StubEdit> edits;
            lock (s.Gate) { a = d().Assets.GetValueOrDefault(id); edits = a is null || c.Request.Query["edited"] != "true" ? [] : [.. a.Edits]; }
            if (a is null) return Error(404, "Asset not found");
            var max = c.Request.Query["size"].ToString() switch { "preview" => 1440, "fullsize" => int.MaxValue, _ => 250 };
            return Results.Bytes(StubMedia.Render(s.Local(a.OriginalPath), edits, max), "image/jpeg");
        });
        app.MapGet("/api/assets/{id}/original", (HttpContext c, string id) =>
        {
            StubAsset? a;
            lock (s.Gate) a = d().Assets.GetValueOrDefault(id);
            if (a is null || !File.Exists(s.Local(a.OriginalPath))) return Error(404, "Asset not found");
            if (c.Request.Query["edited"] == "true" && a.Edits.Count > 0)
                return Results.Bytes(StubMedia.Render(s.Local(a.OriginalPath), [.. a.Edits], int.MaxValue), "image/jpeg");
            return Results.File(s.Local(a.OriginalPath), "application/octet-stream", a.OriginalFileName);
        });
        app.MapGet("/api/assets/{id}/video/playback", (string id) =>
        {
            StubAsset? a;
            lock (s.Gate) a = d().Assets.GetValueOrDefault(id);
            // This always streams the uploaded original, with the MIME type guessed from its
            // extension. Immich streams the transcoded video when it has one.
            if (a is null || a.Type != "VIDEO") return Error(404, "Video not found");
            var mime = Path.GetExtension(a.OriginalPath).ToLowerInvariant() switch { ".mov" => "video/quicktime", ".webm" => "video/webm", _ => "video/mp4" };
            return Results.File(s.Local(a.OriginalPath), mime, enableRangeProcessing: true);
        });
        app.MapGet("/api/people/{id}/thumbnail", (string id) =>
        {
            StubFace? f;
            StubAsset? a;
            lock (s.Gate)
            {
                var p = d().People.GetValueOrDefault(id);
                f = d().Faces.Values.FirstOrDefault(f => f.PersonId == id && f.AssetId == p?.FaceAssetId) ?? d().Faces.Values.FirstOrDefault(f => f.PersonId == id);
                a = f is null ? null : d().Assets.GetValueOrDefault(f.AssetId);
            }
            if (f is null || a is null) return Error(404, "Person has no face");
            return Results.Bytes(StubMedia.Render(s.Local(a.OriginalPath), [], 250, (f.X1, f.Y1, f.X2, f.Y2)), "image/jpeg");
        });

        // ---------------- edits, copy, stacks ----------------
        app.MapGet("/api/assets/{id}/edits", (string id) =>
        {
            lock (s.Gate)
                return d().Assets.TryGetValue(id, out var a)
                    ? Results.Json(new { assetId = id, edits = a.Edits.Select(e => new { action = e.Action, parameters = e.Parameters }) })
                    : Error(404, "Asset not found");
        });
        app.MapPut("/api/assets/{id}/edits", async (HttpContext c, string id) =>
        {
            var b = await Body(c);
            var edits = new List<StubEdit>();
            List<JsonElement> list = Has(b, "edits", out var l) ? [.. l.EnumerateArray()] : [];
            foreach (var e in list)
            {
                if (!Has(e, "action", out var act) || !Has(e, "parameters", out var par)) return Error(400, "Each edit needs action and parameters");
                var (action, p) = (act.GetString()!, par.Clone());
                var ok = action switch
                {
                    "rotate" => p.GetProperty("angle").GetInt32() % 90 == 0,
                    "crop" => p.GetProperty("x").GetInt32() >= 0 && p.GetProperty("y").GetInt32() >= 0 && p.GetProperty("width").GetInt32() >= 1 && p.GetProperty("height").GetInt32() >= 1,
                    _ => true,
                };
                if (!ok) return Error(400, $"Invalid {action} parameters");
                edits.Add(new(action, p));
            }
            lock (s.Gate)
            {
                if (!d().Assets.TryGetValue(id, out var a)) return Error(404, "Asset not found");
                a.Edits = edits;
                s.Touch(StubState.Assets, id);
                return Results.Json(new { assetId = id, edits = edits.Select(e => new { action = e.Action, parameters = e.Parameters }) });
            }
        });
        app.MapDelete("/api/assets/{id}/edits", (string id) =>
        {
            lock (s.Gate)
            {
                if (!d().Assets.TryGetValue(id, out var a)) return Error(404, "Asset not found");
                a.Edits = [];
                s.Touch(StubState.Assets, id);
                return Results.NoContent();
            }
        });
        app.MapPut("/api/assets/copy", async (HttpContext c) =>
        {
            var b = await Body(c);
            bool Flag(string name) => !Has(b, name, out var v) || v.ValueKind != JsonValueKind.False;
            lock (s.Gate)
            {
                if (!d().Assets.TryGetValue(b.GetProperty("sourceId").GetString()!, out var src) || !d().Assets.TryGetValue(b.GetProperty("targetId").GetString()!, out var dst))
                    return Error(400, "Asset not found");
                if (Flag("album") && Flag("albums"))
                    foreach (var al in d().Albums.Values.Where(al => al.AssetIds.Contains(src.Id) && !al.AssetIds.Contains(dst.Id)))
                    {
                        al.AssetIds.Add(dst.Id);
                        s.Touch(StubState.AlbumToAssets, $"{al.Id}/{dst.Id}");
                    }
                if (Flag("favorite")) dst.IsFavorite = src.IsFavorite;
                if (Flag("visibility")) dst.Visibility = src.Visibility;
                if (Flag("stack") && src.StackId is not null) dst.StackId = src.StackId;
                s.Touch(StubState.Assets, dst.Id);
                return Results.NoContent();
            }
        });
        app.MapPost("/api/stacks", async (HttpContext c) =>
        {
            var ids = Strings(await Body(c), "assetIds");
            lock (s.Gate)
            {
                var members = ids.Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>().ToList();
                if (members.Count < 2) return Error(400, "A stack needs at least two assets");
                // Stacks the members were in are merged into the new one.
                var old = members.Select(a => a.StackId).OfType<string>().Distinct().ToList();
                members.AddRange(d().Assets.Values.Where(a => a.StackId is not null && old.Contains(a.StackId) && !members.Contains(a)));
                foreach (var id in old) { d().Stacks.Remove(id); s.Gone(StubState.Stacks, id); }
                var stack = new StubStack(Guid.NewGuid().ToString(), Session(c).UserId, members[0].Id);
                d().Stacks[stack.Id] = stack;
                s.Touch(StubState.Stacks, stack.Id);
                foreach (var a in members) { a.StackId = stack.Id; s.Touch(StubState.Assets, a.Id); }
                return Results.Json(new { stack.Id, stack.PrimaryAssetId, assets = members.Select(StubState.AssetOut).ToList() }, statusCode: 201);
            }
        });

        // ---------------- albums and comments ----------------
        object AlbumOut(StubAlbum al)
        {
            var assets = al.AssetIds.Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>().Where(a => a.DeletedAt is null).ToList();
            return new
            {
                al.Id, albumName = al.Name, albumThumbnailAssetId = al.ThumbnailAssetId, assetCount = assets.Count, shared = false, al.OwnerId,
                createdAt = StubState.Iso(al.CreatedAt), updatedAt = StubState.Iso(al.UpdatedAt),
                lastModifiedAssetTimestamp = assets.Count == 0 ? null : StubState.Iso(assets.Max(a => a.LocalDateTime)),
            };
        }
        List<object> AddToAlbum(StubAlbum al, IEnumerable<string> ids)
        {
            var results = new List<object>();
            foreach (var id in ids)
            {
                var ok = d().Assets.ContainsKey(id) && !al.AssetIds.Contains(id);
                results.Add(new { id, success = ok, error = ok ? null : d().Assets.ContainsKey(id) ? "duplicate" : "not_found" });
                if (!ok) continue;
                al.AssetIds.Add(id);
                s.Touch(StubState.AlbumToAssets, $"{al.Id}/{id}");
            }
            al.ThumbnailAssetId ??= al.AssetIds.FirstOrDefault();
            al.UpdatedAt = DateTime.UtcNow;
            s.Touch(StubState.Albums, al.Id);
            return results;
        }
        app.MapGet("/api/albums", (HttpContext c) => { lock (s.Gate) return Results.Json(d().Albums.Values.Where(al => al.OwnerId == Session(c).UserId).Select(AlbumOut).ToList()); });
        app.MapPost("/api/albums", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                var al = new StubAlbum { Id = Guid.NewGuid().ToString(), OwnerId = Session(c).UserId, Name = b.GetProperty("albumName").GetString() ?? "", CreatedAt = DateTime.UtcNow };
                d().Albums[al.Id] = al;
                AddToAlbum(al, Strings(b, "assetIds"));
                return Results.Json(AlbumOut(al), statusCode: 201);
            }
        });
        app.MapPut("/api/albums/{id}/assets", async (HttpContext c, string id) =>
        {
            var ids = Strings(await Body(c), "ids");
            lock (s.Gate)
                return d().Albums.TryGetValue(id, out var al) ? Results.Json(AddToAlbum(al, ids)) : Error(404, "Album not found");
        });
        app.MapDelete("/api/albums/{id}/assets", async (HttpContext c, string id) =>
        {
            var ids = Strings(await Body(c), "ids");
            lock (s.Gate)
            {
                if (!d().Albums.TryGetValue(id, out var al)) return Error(404, "Album not found");
                var removed = ids.Where(al.AssetIds.Remove).ToList();
                foreach (var a in removed) s.Gone(StubState.AlbumToAssets, $"{id}/{a}");
                if (removed.Contains(al.ThumbnailAssetId ?? "")) al.ThumbnailAssetId = al.AssetIds.FirstOrDefault();
                al.UpdatedAt = DateTime.UtcNow;
                s.Touch(StubState.Albums, id);
                return Results.Json(ids.Select(a => new { id = a, success = removed.Contains(a) }).ToList());
            }
        });
        app.MapMethods("/api/albums/{id}", ["PATCH"], async (HttpContext c, string id) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                if (!d().Albums.TryGetValue(id, out var al)) return Error(404, "Album not found");
                if (Has(b, "albumThumbnailAssetId", out var t)) al.ThumbnailAssetId = t.GetString();
                if (Has(b, "albumName", out var n)) al.Name = n.GetString() ?? al.Name;
                al.UpdatedAt = DateTime.UtcNow;
                s.Touch(StubState.Albums, id);
                return Results.Json(AlbumOut(al));
            }
        });
        object ActivityOut(StubActivity x)
        {
            var u = s.User(x.UserId);
            return new { x.Id, type = "comment", x.Comment, createdAt = StubState.Iso(x.CreatedAt), x.AssetId, user = new { id = x.UserId, name = u?.Name ?? "", email = u?.Email ?? "" } };
        }
        app.MapGet("/api/activities", (HttpContext c) =>
        {
            var (album, asset) = (c.Request.Query["albumId"].ToString(), c.Request.Query["assetId"].ToString());
            lock (s.Gate)
                return Results.Json(d().Activities.Where(x => x.AlbumId == album && (asset == "" || x.AssetId == asset)).Select(ActivityOut).ToList());
        });
        app.MapPost("/api/activities", async (HttpContext c) =>
        {
            var b = await Body(c);
            if (!Has(b, "comment", out var text) || string.IsNullOrWhiteSpace(text.GetString())) return Error(400, "comment is required");
            lock (s.Gate)
            {
                var albumId = b.GetProperty("albumId").GetString()!;
                if (!d().Albums.ContainsKey(albumId)) return Error(400, "Album not found");
                var x = new StubActivity(Guid.NewGuid().ToString(), albumId, Has(b, "assetId", out var a) ? a.GetString() : null, Session(c).UserId, text.GetString()!, DateTime.UtcNow);
                d().Activities.Add(x);
                return Results.Json(ActivityOut(x), statusCode: 201);
            }
        });

        // ---------------- people and faces ----------------
        object PersonOut(StubPerson p) => new { p.Id, p.Name, p.BirthDate, p.IsHidden, thumbnailPath = "", updatedAt = StubState.Iso(p.UpdatedAt) };
        app.MapGet("/api/people", (HttpContext c) =>
        {
            var q = c.Request.Query;
            var size = int.TryParse(q["size"], out var sz) ? sz : 500;
            var withHidden = q["withHidden"] == "true";
            lock (s.Gate)
            {
                var all = d().People.Values.Where(p => withHidden || !p.IsHidden);
                if (q["closestPersonId"].ToString() is { Length: > 0 } closest)
                {
                    // Without face embeddings the closest are those who share the most photos.
                    var mine = d().Faces.Values.Where(f => f.PersonId == closest).Select(f => f.AssetId).ToHashSet();
                    return Results.Json(new { people = all.Where(p => p.Id != closest)
                        .OrderByDescending(p => d().Faces.Values.Count(f => f.PersonId == p.Id && mine.Contains(f.AssetId))).ThenBy(p => p.Name)
                        .Take(size).Select(PersonOut).ToList() });
                }
                var page = int.TryParse(q["page"], out var pg) ? pg : 1;
                var ordered = all.OrderBy(p => p.Name == "").ThenBy(p => p.Name).ToList();
                return Results.Json(new { people = ordered.Skip((page - 1) * size).Take(size).Select(PersonOut).ToList(), hasNextPage = page * size < ordered.Count, total = ordered.Count });
            }
        });
        app.MapPut("/api/people/{id}", async (HttpContext c, string id) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                if (!d().People.TryGetValue(id, out var p)) return Error(404, "Person not found");
                if (Has(b, "birthDate", out var bd))
                {
                    if (bd.ValueKind == JsonValueKind.String && !DateOnly.TryParseExact(bd.GetString(), "yyyy-MM-dd", out _)) return Error(400, "birthDate must be yyyy-MM-dd");
                    p.BirthDate = bd.ValueKind == JsonValueKind.String ? bd.GetString() : null;
                }
                if (Has(b, "name", out var n) && n.ValueKind == JsonValueKind.String) p.Name = n.GetString()!;
                if (Has(b, "isHidden", out var h)) p.IsHidden = h.GetBoolean();
                p.UpdatedAt = DateTime.UtcNow;
                s.Touch(StubState.People, id);
                return Results.Json(PersonOut(p));
            }
        });
        app.MapPost("/api/people/{id}/merge", async (HttpContext c, string id) =>
        {
            var ids = Strings(await Body(c), "ids");
            lock (s.Gate)
            {
                if (!d().People.TryGetValue(id, out var target)) return Error(404, "Person not found");
                var results = new List<object>();
                foreach (var other in ids)
                {
                    if (other == id || !d().People.Remove(other, out var merged)) { results.Add(new { id = other, success = false, error = "not_found" }); continue; }
                    foreach (var f in d().Faces.Values.Where(f => f.PersonId == other)) { f.PersonId = id; s.Touch(StubState.Faces, f.Id); }
                    target.FaceAssetId ??= merged.FaceAssetId;
                    s.Gone(StubState.People, other);
                    results.Add(new { id = other, success = true });
                }
                s.Touch(StubState.People, id);
                return Results.Json(results);
            }
        });
        app.MapGet("/api/faces", (HttpContext c) =>
        {
            var asset = c.Request.Query["id"].ToString();
            lock (s.Gate)
                return Results.Json(d().Faces.Values.Where(f => f.AssetId == asset).Select(f => new
                {
                    f.Id, person = f.PersonId is null ? null : d().People.GetValueOrDefault(f.PersonId) is { } p ? PersonOut(p) : null,
                    boundingBoxX1 = f.X1, boundingBoxY1 = f.Y1, boundingBoxX2 = f.X2, boundingBoxY2 = f.Y2, f.ImageWidth, f.ImageHeight,
                }).ToList());
        });

        // ---------------- memories and search ----------------
        app.MapGet("/api/memories", (HttpContext c) =>
        {
            var day = DateTime.TryParse(c.Request.Query["for"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var f) ? f.Date : DateTime.UtcNow.Date;
            lock (s.Gate)
                return Results.Json(d().Memories.Values.Where(m => m.OwnerId == Session(c).UserId && m.ShowAt.Date == day).Select(m => new
                {
                    m.Id, type = "on_this_day", memoryAt = StubState.Iso(m.MemoryAt), data = new { year = m.Year },
                    assets = m.AssetIds.Select(id => d().Assets.GetValueOrDefault(id)).OfType<StubAsset>().Where(a => a.DeletedAt is null).Select(StubState.AssetOut).ToList(),
                }).ToList());
        });
        // Smart search here only looks for the query as a substring of the description or file
        // name, ignoring case. Immich matches the query by image meaning instead.
        app.MapPost("/api/search/smart", async (HttpContext c) =>
        {
            var b = await Body(c);
            string? S(string name) => Has(b, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var query = S("query") ?? "";
            var people = Strings(b, "personIds");
            var albums = Strings(b, "albumIds");
            DateTime? after = S("takenAfter") is { } ta ? DateTime.Parse(ta, null, System.Globalization.DateTimeStyles.AdjustToUniversal) : null;
            DateTime? before = S("takenBefore") is { } tb ? DateTime.Parse(tb, null, System.Globalization.DateTimeStyles.AdjustToUniversal) : null;
            int? rating = Has(b, "rating", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt32() : null;
            var size = Has(b, "size", out var sz) ? sz.GetInt32() : 100;
            lock (s.Gate)
            {
                // Any country, city, make or model filter makes every asset fail here, so those
                // searches always come back empty. Immich filters on those values.
                var items = Mine(c).Where(a => a.DeletedAt is null && a.Visibility == (S("visibility") ?? "timeline")
                        && (query == "" || (a.Description ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) || a.OriginalFileName.Contains(query, StringComparison.OrdinalIgnoreCase))
                        && people.All(p => d().Faces.Values.Any(f => f.AssetId == a.Id && f.PersonId == p))
                        && (after is null || a.LocalDateTime >= after) && (before is null || a.LocalDateTime < before)
                        && (S("type") is not { } type || a.Type == type) && (!True(b, "isFavorite") || a.IsFavorite)
                        && (rating is null || (rating == -1 ? a.Rating == -1 : a.Rating >= rating))
                        && (!True(b, "isNotInAlbum") || !d().Albums.Values.Any(al => al.AssetIds.Contains(a.Id)))
                        && albums.All(al => d().Albums.GetValueOrDefault(al)?.AssetIds.Contains(a.Id) == true)
                        && S("country") is null && S("city") is null && S("make") is null && S("model") is null)
                    .OrderByDescending(a => a.LocalDateTime).ToList();
                // The page field is never read, so this always returns the first `size` matches,
                // and nextPage is a fixed "2". Immich serves the page it is asked for.
                return Results.Json(new { assets = new { items = items.Take(size).Select(StubState.AssetOut).ToList(), nextPage = items.Count > size ? "2" : null, total = items.Count, count = Math.Min(size, items.Count) } });
            }
        });
        app.MapPost("/api/search/metadata", async (HttpContext c) =>
        {
            var b = await Body(c);
            var size = Has(b, "size", out var sz) ? sz.GetInt32() : 250;
            var page = Has(b, "page", out var pg) ? pg.GetInt32() : 1;
            lock (s.Gate)
            {
                var all = Mine(c).Where(a => (True(b, "withDeleted") || a.DeletedAt is null) && a.Visibility != "locked")
                    .OrderBy(a => a.FileCreatedAt).ThenBy(a => a.Id).ToList();
                var items = all.Skip((page - 1) * size).Take(size).Select(a =>
                {
                    var dto = StubState.AssetOut(a);
                    if (True(b, "withExif")) dto["exifInfo"] = StubState.ExifOut(a);
                    return dto;
                }).ToList();
                return Results.Json(new { assets = new { items, nextPage = page * size < all.Count ? (page + 1).ToString() : null, total = all.Count, count = items.Count } });
            }
        });

        // ---------------- upload ----------------
        app.MapPost("/api/assets/bulk-upload-check", async (HttpContext c) =>
        {
            var b = await Body(c);
            lock (s.Gate)
            {
                var mine = Mine(c).GroupBy(a => a.Checksum).ToDictionary(g => g.Key, g => g.First());
                return Results.Json(new
                {
                    results = (Has(b, "assets", out var list) ? [.. list.EnumerateArray()] : new List<JsonElement>()).Select(x =>
                    {
                        var (id, sum) = (x.GetProperty("id").GetString(), x.GetProperty("checksum").GetString() ?? "");
                        if (sum.Length == 40) sum = Convert.ToBase64String(Convert.FromHexString(sum));
                        return mine.TryGetValue(sum, out var a)
                            ? (object)new { id, action = "reject", reason = "duplicate", assetId = a.Id, isTrashed = a.DeletedAt is not null }
                            : new { id, action = "accept" };
                    }).ToList(),
                });
            }
        });
        app.MapPost("/api/assets", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            if (form.Files["assetData"] is not { } file) return Error(400, "assetData is required");
            var me = Session(c).UserId;
            var temp = Path.Combine(s.DataDir, "upload-" + Guid.NewGuid().ToString("N"));
            await using (var target = File.Create(temp)) await file.CopyToAsync(target);
            string checksum;
            await using (var read = File.OpenRead(temp)) checksum = Convert.ToBase64String(await SHA1.HashDataAsync(read));
            var name = form["filename"].ToString() is { Length: > 0 } fn ? fn : file.FileName;
            var id = Guid.NewGuid().ToString();
            var ext = Path.GetExtension(name).ToLowerInvariant();
            var a = new StubAsset
            {
                Id = id, OwnerId = me, OriginalFileName = name, Checksum = checksum, Size = new FileInfo(temp).Length,
                OriginalPath = $"/data/upload/{me}/{id[..2]}/{id}{ext}", Type = VideoExtensions.Contains(ext) ? "VIDEO" : "IMAGE",
                FileCreatedAt = Utc(form["fileCreatedAt"]), FileModifiedAt = Utc(form["fileModifiedAt"]), IsFavorite = form["isFavorite"] == "true",
            };
            // The local time always comes from fileCreatedAt here, and the stored offset is zero.
            // Immich takes it from the photo's own date taken when the file carries one.
            a.LocalDateTime = DateTime.SpecifyKind(a.FileCreatedAt, DateTimeKind.Unspecified);
            // Only images get a width, height and orientation here, so videos keep null
            // dimensions. Immich reads video dimensions as well.
            if (a.Type == "IMAGE" && StubMedia.Probe(temp) is { } probe) (a.Width, a.Height, a.Orientation) = probe;
            if (form.Files["sidecarData"] is { } sidecar)
            {
                // The sidecar's caption and rating, as metadata extraction reads them.
                using var reader = new StreamReader(sidecar.OpenReadStream());
                var xmp = await reader.ReadToEndAsync();
                if (Regex.Match(xmp, @"<dc:description>.*?<rdf:li[^>]*>(.*?)</rdf:li>", RegexOptions.Singleline) is { Success: true } m) a.Description = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
                if (Regex.Match(xmp, @"xmp:Rating(?:=""|>)(-?\d)") is { Success: true } rt) a.Rating = int.Parse(rt.Groups[1].Value);
            }
            lock (s.Gate)
            {
                if (Mine(c).FirstOrDefault(x => x.Checksum == checksum) is { } existing)
                {
                    File.Delete(temp);
                    return Results.Json(new { id = existing.Id, status = "duplicate" });
                }
                Directory.CreateDirectory(Path.GetDirectoryName(s.Local(a.OriginalPath))!);
                File.Move(temp, s.Local(a.OriginalPath));
                d().Assets[id] = a;
                if (form["livePhotoVideoId"].ToString() is { Length: > 0 } videoId && d().Assets.TryGetValue(videoId, out var video))
                {
                    a.LivePhotoVideoId = videoId;
                    video.Visibility = "hidden";
                    s.Touch(StubState.Assets, videoId);
                }
                s.Touch(StubState.Assets, id);
                s.Touch(StubState.Exifs, id);
                s.RefreshMemories(me);
            }
            return Results.Json(new { id, status = "created" }, statusCode: 201);
        });

        // ---------------- database dumps and maintenance ----------------
        bool Admin(HttpContext c) => Me(c).IsAdmin;
        app.MapGet("/api/admin/database-backups", (HttpContext c) =>
        {
            if (!Admin(c)) return Error(403, "Admin only");
            s.DumpIfChanged();
            return Results.Json(new { backups = new DirectoryInfo(s.DumpDir).GetFiles("*.sql.gz").OrderBy(f => f.Name).Select(f => new { filename = f.Name, filesize = f.Length }).ToList() });
        });
        app.MapGet("/api/admin/database-backups/{name}", (HttpContext c, string name) =>
        {
            if (!Admin(c)) return Error(403, "Admin only");
            var path = Path.Combine(s.DumpDir, name);
            return Path.GetFileName(name) != name || !File.Exists(path) ? Error(404, "Backup not found") : Results.File(path, "application/gzip", name);
        });
        app.MapPost("/api/admin/database-backups/upload", async (HttpContext c) =>
        {
            if (!Admin(c)) return Error(403, "Admin only");
            var form = await c.Request.ReadFormAsync();
            if (form.Files["file"] is not { } file || Path.GetFileName(file.FileName) is not { Length: > 0 } name) return Error(400, "file is required");
            await using (var target = File.Create(Path.Combine(s.DumpDir, name))) await file.CopyToAsync(target);
            return Results.Json(new { filename = name }, statusCode: 201);
        });
        app.MapPost("/api/admin/maintenance", async (HttpContext c) =>
        {
            if (!Admin(c)) return Error(403, "Admin only");
            var b = await Body(c);
            var name = Has(b, "restoreBackupFilename", out var n) ? n.GetString() ?? "" : "";
            var path = Path.Combine(s.DumpDir, name);
            if (!Has(b, "action", out var act) || act.GetString() != "restore_database" || Path.GetFileName(name) != name || !File.Exists(path))
                return Error(400, "Unknown action or backup");
            s.Maintenance = (true, 0, null);
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                try { s.Restore(path); s.Maintenance = (false, null, null); }
                catch (Exception e) when (e is IOException or JsonException or InvalidDataException) { s.Maintenance = (false, null, e.Message); }
            });
            return Results.Json(new { active = true, action = "restore_database" }, statusCode: 201);
        });
        app.MapGet("/api/admin/maintenance/status", () => Results.Json(new
        {
            active = s.Maintenance.Active, action = s.Maintenance.Active ? "restore_database" : "end",
            progress = s.Maintenance.Progress, task = s.Maintenance.Active ? "restore_database" : null, error = s.Maintenance.Error,
        }));
    }

    private static DateTime Utc(string? s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.UtcNow;
}
