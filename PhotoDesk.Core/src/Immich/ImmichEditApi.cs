using System.Net.Http.Json;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

/// <summary>
/// Immich calls the editor uses beyond what the desktop already has:
/// downloading the current original bytes, re-associating metadata to an
/// edited copy, and creating a stack from multi-selected assets.
/// </summary>
public static class ImmichEditApi
{
    /// <summary>
    /// The asset's current original bytes. With <paramref name="edited"/>,
    /// the server's edited rendition; without it, the raw original.
    /// /assets/{id}/original?edited=true.
    /// </summary>
    public static async Task<byte[]> DownloadOriginalBytesAsync(
        this ImmichClient client, string id, bool edited, CancellationToken ct = default)
    {
        // The response is disposed when this method returns, so the body is read fully into memory
        // before that happens.
        using var resp = await client.GetStreamingAsync(
            $"assets/{id}/original?edited={(edited ? "true" : "false")}", ct).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Album membership, shared-album membership, stack membership and
    /// favorite/visibility state, source -&gt; target.
    /// Immich docs: PUT /assets/copy.
    /// </summary>
    public static Task CopyAssociationsAsync(
        this ImmichClient client, string sourceId, string targetId, CancellationToken ct = default)
        => client.PutJsonAsync("assets/copy",
            new { sourceId, targetId, favorite = true, visibility = true, album = true, sharedAlbum = true, stack = true },
            ct);

    /// <summary>
    /// Update an asset's EXIF-backed metadata: capture date, GPS, caption
    /// and star rating. Null fields are left untouched.
    /// /assets/{id}.
    /// </summary>
    public static Task SetMetadataAsync(
        this ImmichClient client,
        string id,
        DateTime? taken,
        double? latitude,
        double? longitude,
        string? description,
        int? rating,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>();

        if (taken is { } t)
        {
            // Local and unspecified kinds are converted to UTC first, so the trailing Z is
            // accurate. For example, 14:30 local at UTC+2 is sent as 12:30:00.000Z.
            body["dateTimeOriginal"] = t.ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A coordinate is sent only as a pair. A latitude without a longitude is dropped rather
        // than sent half-set.
        if (latitude is { } lat && longitude is { } lon)
        {
            body["latitude"] = lat;
            body["longitude"] = lon;
        }

        // An empty caption counts as "no change", so this method cannot clear an existing
        // description.
        if (!string.IsNullOrEmpty(description))
        {
            body["description"] = description;
        }

        // Only ratings of 1 or more, or exactly -1, are sent. A rating of 0 or any other negative
        // value is treated like null.
        if (rating is { } r && (r is >= 1 or -1))
        {
            body["rating"] = r;
        }

        // When nothing is set there is no request at all, not even an empty PUT.
        return body.Count == 0
            ? Task.CompletedTask
            : client.PutJsonAsync($"assets/{id}", body, ct);
    }

    /// <summary>
    /// Set just the capture date.
    /// </summary>
    public static Task SetDateTakenAsync(
        this ImmichClient client, string id, DateTimeOffset taken, CancellationToken ct = default)
        => client.PutJsonAsync(
            $"assets/{id}",
            new { dateTimeOriginal = taken.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture) },
            ct);

    /// <summary>
    /// Create a stack from the given assets. /stacks.
    /// </summary>
    public static async Task CreateStackAsync(
        this ImmichClient client, IReadOnlyList<string> assetIds, CancellationToken ct = default)
    {
        // The response document is parsed only to be disposed. Its content is ignored, so the call
        // is awaited purely for success or failure.
        using var doc = await client.PostJsonAsync("stacks", new { assetIds }, ct)
            .ConfigureAwait(false);
    }
}
