// Stand-in for the gift-album site (photo-gifts.example, not the site itself), written from
// PhotoDesk's GiftAlbumSite client: PUT /{id}/{path} stores one file of an album and
// DELETE /{id} removes the album, both only with the upload key in the X-Upload-Key header;
// GET /{id}/{path} serves the album to anyone, /{id}/ being its index.html.
// Start it with `dotnet run --project stubs/GiftAlbumStub -- --urls ... --uploadKey ...`, or in a
// test with GiftAlbumStubServer.StartAsync(options).
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

namespace GiftAlbumStub;

/// <summary>Settings given at start: the address, the one upload key the site accepts, the data folder.</summary>
public sealed class GiftAlbumStubOptions
{
    public string Urls { get; set; } = "http://127.0.0.1:0";
    public string UploadKey { get; set; } = "";
    /// <summary>Where albums are kept; a new temporary folder (removed on dispose) when empty.</summary>
    public string? DataDir { get; set; }
}

public sealed partial class GiftAlbumStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly bool _ownsDataDir;

    private GiftAlbumStubServer(WebApplication app, string dataDir, bool ownsDataDir)
    {
        _app = app;
        DataDir = dataDir;
        _ownsDataDir = ownsDataDir;
        BaseUrl = app.Urls.First();
    }

    /// <summary>Address it listens on, e.g. http://127.0.0.1:41234.</summary>
    public string BaseUrl { get; }
    public string DataDir { get; }

    public static async Task<GiftAlbumStubServer> StartAsync(GiftAlbumStubOptions o)
    {
        if (string.IsNullOrWhiteSpace(o.UploadKey)) throw new ArgumentException("An upload key is required (--uploadKey).");
        var dataDir = Path.GetFullPath(string.IsNullOrEmpty(o.DataDir)
            ? Path.Combine(Path.GetTempPath(), "gift-album-stub-" + Guid.NewGuid().ToString("N")) : o.DataDir);
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(o.Urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".webmanifest"] = "application/manifest+json";

        // 401 without a key, 403 with a wrong one.
        IResult? Refused(HttpRequest r) => r.Headers["X-Upload-Key"].FirstOrDefault() is not { } key ? Results.Unauthorized()
            : key != o.UploadKey ? Results.StatusCode(StatusCodes.Status403Forbidden) : null;

        // The file inside the album's folder, or null for a bad id or a path that leaves the folder.
        string? FileOf(string id, string path)
        {
            if (!Id().IsMatch(id)) return null;
            var album = Path.Combine(dataDir, id) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(album, path.Length == 0 ? "index.html" : path));
            return file.StartsWith(album, StringComparison.Ordinal) && file.Length > album.Length ? file : null;
        }

        app.MapPut("/{id}/{**path}", async (string id, string? path, HttpRequest request) =>
        {
            if (Refused(request) is { } refused) return refused;
            if (FileOf(id, path ?? "") is not { } file) return Results.BadRequest();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var stream = File.Create(file)) await request.Body.CopyToAsync(stream);
            return Results.Created();
        });
        app.MapGet("/{id}/{**path}", (string id, string? path, HttpRequest request) =>
            // The album's own links are relative, so its page needs the trailing slash.
            string.IsNullOrEmpty(path) && !request.Path.Value!.EndsWith('/') ? Results.Redirect($"/{id}/")
            : FileOf(id, path ?? "") is { } file && File.Exists(file)
                ? Results.File(file, types.TryGetContentType(file, out var type) ? type : "application/octet-stream")
                : Results.NotFound());
        app.MapDelete("/{id}", (string id, HttpRequest request) =>
        {
            if (Refused(request) is { } refused) return refused;
            var album = Id().IsMatch(id) ? Path.Combine(dataDir, id) : null;
            if (album is null || !Directory.Exists(album)) return Results.NotFound();
            Directory.Delete(album, true);
            return Results.NoContent();
        });

        await app.StartAsync();
        return new GiftAlbumStubServer(app, dataDir, string.IsNullOrEmpty(o.DataDir));
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        if (_ownsDataDir)
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    [GeneratedRegex("^[a-z0-9]{1,64}$")]
    private static partial Regex Id();
}
