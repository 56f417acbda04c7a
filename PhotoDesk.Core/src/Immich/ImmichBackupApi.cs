/*
 * Extension methods on ImmichClient for backing up and restoring a server. A paged metadata search
 * collects every asset, deleted ones included, into ServerAsset records. Originals and database
 * dumps are copied chunk by chunk into streams the caller owns. A gzip dump can be uploaded, a
 * restore started, and the server's maintenance status read. The methods keep no state of their
 * own; each request goes through the client passed in.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

/// <summary>
/// Built by ListAllAssetsAsync. Size is null when the asset has no numeric EXIF file size, and the
/// dates are null when absent or unparseable.
/// </summary>
public sealed record ServerAsset(
    string Id, string OriginalPath, string Checksum, long? Size, string FileName,
    DateTime? FileCreatedAt, DateTime? FileModifiedAt, bool IsFavorite, string Visibility, bool IsTrashed, bool IsVideo);

public sealed record DatabaseDump(string FileName, long Size);

public sealed record MaintenanceStatus(bool Active, string Action, int? Progress, string? Task, string? Error);

public static class ImmichBackupApi
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Pages of 1000 are fetched from page 1 upward until the answer has no string nextPage. A
    /// library of 2500 assets therefore takes three requests and reports progress of 1000, 2000 and
    /// 2500, which is the running total rather than each page's count.
    /// </summary>
    public static async Task<List<ServerAsset>> ListAllAssetsAsync(this ImmichClient client,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var result = new List<ServerAsset>();
        const int pageSize = 1000;
        for (var page = 1; ; page++)
        {
            using var doc = await client.PostJsonAsync("search/metadata",
                new { size = pageSize, page, withDeleted = true, withExif = true }, ct).ConfigureAwait(false);
            var assets = doc.RootElement.GetProperty("assets");
            foreach (var a in assets.GetProperty("items").EnumerateArray())
            {
                long? size = null;
                if (a.TryGetProperty("exifInfo", out var exif) && exif.ValueKind == JsonValueKind.Object
                    && exif.TryGetProperty("fileSizeInByte", out var fs) && fs.ValueKind == JsonValueKind.Number)
                    size = fs.GetInt64();
                // Missing strings become empty, visibility falls back to timeline, and IsVideo is
                // true only for the exact type VIDEO.
                result.Add(new ServerAsset(
                    a.GetProperty("id").GetString()!, a.GetProperty("originalPath").GetString() ?? "",
                    a.GetProperty("checksum").GetString() ?? "", size, a.GetProperty("originalFileName").GetString() ?? "",
                    Date(a, "fileCreatedAt"), Date(a, "fileModifiedAt"),
                    a.GetProperty("isFavorite").GetBoolean(), a.GetProperty("visibility").GetString() ?? "timeline",
                    a.GetProperty("isTrashed").GetBoolean(), a.GetProperty("type").GetString() == "VIDEO"));
            }
            progress?.Report(result.Count);
            if (!assets.TryGetProperty("nextPage", out var next) || next.ValueKind != JsonValueKind.String) break;
        }
        return result;
    }

    /// <summary>Stream <c>original</c> for one asset to <paramref name="destination"/>, reporting byte counts.</summary>
    public static async Task DownloadOriginalAsync(this ImmichClient client, string id, Stream destination,
        Action<int>? onBytes, CancellationToken ct)
    {
        // The response is read through a 1 MiB buffer. onBytes receives each chunk's byte count,
        // not a running total, so callers add them up. The destination is neither flushed nor
        // closed here.
        using var resp = await client.GetStreamingAsync($"assets/{id}/original", ct).ConfigureAwait(false);
        await using var source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            onBytes?.Invoke(read);
        }
    }

    public static async Task<List<DatabaseDump>> ListDatabaseDumpsAsync(this ImmichClient client, CancellationToken ct)
    {
        using var doc = await client.GetJsonDocumentAsync("admin/database-backups", ct).ConfigureAwait(false);
        // GetProperty throws if the answer lacks backups, filename or filesize, so one malformed
        // entry fails the whole list instead of being skipped.
        return doc.RootElement.GetProperty("backups").EnumerateArray().Select(b =>
            new DatabaseDump(b.GetProperty("filename").GetString()!, b.GetProperty("filesize").GetInt64())).ToList();
    }

    public static async Task DownloadDatabaseDumpAsync(this ImmichClient client, string fileName, Stream destination,
        Action<int>? onBytes, CancellationToken ct)
    {
        // The file name is escaped so spaces or slashes stay inside one path segment. Copying
        // works as in DownloadOriginalAsync.
        using var resp = await client.GetStreamingAsync($"admin/database-backups/{Uri.EscapeDataString(fileName)}", ct).ConfigureAwait(false);
        await using var source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            onBytes?.Invoke(read);
        }
    }

    public static async Task UploadDatabaseDumpAsync(this ImmichClient client, string path, CancellationToken ct = default)
    {
        // The file stays open until the upload finishes. It is sent as form field file under its
        // own name and is always labelled application/gzip.
        await using var file = File.OpenRead(path);
        using var form = new MultipartFormDataContent();
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        form.Add(content, "file", Path.GetFileName(path));
        await client.PostMultipartAsync("admin/database-backups/upload", form, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only posts the restore request for the named dump. GetMaintenanceStatusAsync reads the
    /// server's maintenance state afterwards.
    /// </summary>
    public static Task StartDatabaseRestoreAsync(this ImmichClient client, string dumpFileName, CancellationToken ct = default)
        => client.PostAsync("admin/maintenance", new { action = "restore_database", restoreBackupFilename = dumpFileName }, ct);

    public static async Task<MaintenanceStatus> GetMaintenanceStatusAsync(this ImmichClient client, CancellationToken ct = default)
    {
        using var doc = await client.GetJsonDocumentAsync("admin/maintenance/status", ct).ConfigureAwait(false);
        var e = doc.RootElement;
        // active and action are required, and a null action becomes empty. progress, task and
        // error are null whenever they are absent or of another JSON type.
        return new MaintenanceStatus(
            e.GetProperty("active").GetBoolean(), e.GetProperty("action").GetString() ?? "",
            e.TryGetProperty("progress", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null,
            e.TryGetProperty("task", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null,
            e.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null);
    }

    /// <summary>
    /// Returns null when the property is missing, is not a string, or does not parse. Otherwise it
    /// parses with invariant culture and converts an offset to UTC, so 2021-06-01T12:00:00+02:00
    /// yields 10:00 UTC.
    /// </summary>
    static DateTime? Date(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
           && DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}
