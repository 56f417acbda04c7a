/*
 * Talks to the server's upload endpoints: a batch checksum pre-check that says, for each
 * caller-chosen id, whether the server would take the file or why not, and a multipart upload of
 * one file with its dates, favourite flag, optional sidecar and Live Photo link. The upload reads
 * the file through CountingStream, so a caller can follow the bytes as they are read for sending.
 * Both calls go through ImmichClient's JSON and multipart posting helpers and dispose the JSON
 * document they get back.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

/// <summary>Answer of the duplicate check for one file: accepted, or rejected with a reason.</summary>
public sealed record UploadCheck(string ClientId, bool Accept, string? Reason, string? ExistingAssetId);

/// <summary>
/// Upload calls: the checksum pre-check (<c>assets/bulk-upload-check</c>) and the multipart
/// upload of one file (<c>assets</c>).
/// </summary>
public static class ImmichUploadApi
{
    /// <summary>Asks which files the server already has; the checksum is base64 SHA-1.</summary>
    public static async Task<List<UploadCheck>> CheckUploadsAsync(this ImmichClient client,
        List<(string Id, string Checksum)> items, CancellationToken ct)
    {
        // An empty list gives an empty result without any request to the server.
        if (items.Count == 0) return [];
        using var doc = await client.PostJsonAsync("assets/bulk-upload-check",
            new { assets = items.Select(i => new { id = i.Id, checksum = i.Checksum }) }, ct).ConfigureAwait(false);
        // Each result carries back the id it was sent with, so callers match answers by that id
        // rather than by order. Any action other than "accept" gives Accept false, and a missing
        // reason or assetId becomes null.
        return doc.RootElement.GetProperty("results").EnumerateArray().Select(r => new UploadCheck(
            r.GetProperty("id").GetString()!,
            r.GetProperty("action").GetString() == "accept",
            r.TryGetProperty("reason", out var reason) ? reason.GetString() : null,
            r.TryGetProperty("assetId", out var asset) ? asset.GetString() : null)).ToList();
    }

    /// <summary>
    /// Uploads one file (with its .xmp sidecar and the id of its Live Photo video when given).
    /// A file the server already has comes back with its existing id and <c>Duplicate</c> set.
    /// </summary>
    public static async Task<(string Id, bool Duplicate)> UploadAssetAsync(this ImmichClient client,
        string path, string fileName, DateTime createdUtc, DateTime modifiedUtc, bool isFavorite,
        CancellationToken ct = default, string? sidecarPath = null, string? livePhotoVideoId = null,
        Action<long>? onBytesSent = null)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        using var form = new MultipartFormDataContent();
        // The 64 KiB buffer matches the file stream's buffer; onBytesSent hears each chunk as the
        // content is read.
        var data = new StreamContent(new CountingStream(file, onBytesSent), 1 << 16);
        data.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(data, "assetData", fileName);
        // The device asset id joins the name and the byte length: "IMG_1.jpg" of 204800 bytes
        // gives "IMG_1.jpg-204800".
        form.Add(new StringContent($"{fileName}-{file.Length}"), "deviceAssetId");
        form.Add(new StringContent("PhotoDesk"), "deviceId");
        form.Add(new StringContent(createdUtc.ToString("o", CultureInfo.InvariantCulture)), "fileCreatedAt");
        form.Add(new StringContent(modifiedUtc.ToString("o", CultureInfo.InvariantCulture)), "fileModifiedAt");
        form.Add(new StringContent(isFavorite ? "true" : "false"), "isFavorite");
        form.Add(new StringContent(fileName), "filename");
        if (livePhotoVideoId != null) form.Add(new StringContent(livePhotoVideoId), "livePhotoVideoId");
        // A sidecar path whose file does not exist is skipped without error; an existing sidecar
        // is read whole into memory, unlike the photo, which is streamed.
        if (sidecarPath != null && File.Exists(sidecarPath))
            form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(sidecarPath, ct).ConfigureAwait(false)), "sidecarData", Path.GetFileName(sidecarPath));

        using var doc = await client.PostMultipartAsync("assets", form, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Duplicate is true only when the answer's status is "duplicate"; an answer without a
        // status counts as a new asset.
        return (root.GetProperty("id").GetString()!, root.TryGetProperty("status", out var s) && s.GetString() == "duplicate");
    }

    /// <summary>Read-only wrapper that reports how many bytes have been read (sent).</summary>
    sealed class CountingStream(Stream inner, Action<long>? onBytes) : Stream
    {
        public override bool CanRead => true;
        /// <summary>
        /// CanSeek is false and Seek throws, so the content is read once from front to back.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => Counted(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));
        /// <summary>
        /// The array overload goes through the Memory overload, so each async read is counted
        /// exactly once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Each report is the size of one read, not a running total; the zero read at the end of
        /// the stream is not reported.
        /// </summary>
        int Counted(int n) { if (n > 0) onBytes?.Invoke(n); return n; }
    }
}
