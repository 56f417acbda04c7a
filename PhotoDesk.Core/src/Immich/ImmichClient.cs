using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

/// HTTP client for the Immich API (including every endpoint PhotoDesk's sync/search uses). Depends only on HTTP and the BCL.
public sealed partial class ImmichClient : IDisposable
{
    /// <summary>
    /// Sent on every request, including the static sign-in and ping clients, so the server sees one
    /// consistent client identity.
    /// </summary>
    private const string UserAgent = "PhotoDesk/1.0 (Windows NT 10.0; Win64; x64)";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly HttpClient _streamHttp;

    /// <summary>One shared handler for both clients, so they reuse the same connection pool.</summary>
    public ImmichClient(string serverUrl, ImmichCredentials credentials)
    {
        ApiUrl = NormalizeApiUrl(serverUrl);
        Credentials = credentials;
        // Both clients share this handler: eight connections per server at most, and pooled
        // connections are recycled every five minutes so DNS or address changes are picked up.
        SocketsHttpHandler handler = new() { MaxConnectionsPerServer = 8, PooledConnectionLifetime = TimeSpan.FromMinutes(5), AutomaticDecompression = DecompressionMethods.All };
        _http = CreateHttp(handler, TimeSpan.FromSeconds(60));
        // Streamed downloads (MP4s, the sync stream) don't block on the default timeout.
        _streamHttp = CreateHttp(handler, Timeout.InfiniteTimeSpan);
    }

    /// An access token wins over an API key; the handler stays alive for the other client.
    private HttpClient CreateHttp(HttpMessageHandler handler, TimeSpan timeout)
    {
        // disposeHandler is false so disposing one client leaves the shared handler usable by the
        // other. The trailing slash matters: without it, relative paths like "assets" would
        // replace the final "api" segment instead of appending to it.
        HttpClient http = new(handler, false) { BaseAddress = new Uri(ApiUrl + "/"), Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        // Only one credential is ever sent. A non-empty access token takes precedence and the API
        // key is then ignored.
        if (!string.IsNullOrEmpty(Credentials.AccessToken))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Credentials.AccessToken);
        }
        else if (!string.IsNullOrEmpty(Credentials.ApiKey))
        {
            http.DefaultRequestHeaders.Add("x-api-key", Credentials.ApiKey);
        }
        return http;
    }

    public string ApiUrl { get; }
    public ImmichCredentials Credentials { get; }

    /// Email/password sign-in — happens once; the returned token is what gets saved.
    public static async Task<LoginResponseDto> LoginAsync(string serverUrl, string email, string password, CancellationToken ct = default)
    {
        using HttpClient http = new() { BaseAddress = new Uri(NormalizeApiUrl(serverUrl) + "/"), Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        using HttpResponseMessage resp = await http.PostAsJsonAsync("auth/login", new { email, password }, Json, ct).ConfigureAwait(false);
        // Checked before reading, so a wrong password surfaces as ImmichApiException carrying the
        // server's message rather than as a JSON error.
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        return (await resp.Content.ReadFromJsonAsync<LoginResponseDto>(Json, ct).ConfigureAwait(false))!;
    }

    /// Asks the server to revoke the token, so its session row doesn't linger (clearing it on our side is what actually signs out).
    public Task LogoutAsync(CancellationToken ct) => SendAsync(HttpMethod.Post, "auth/logout", new { }, ct);

    /// Anonymous probe — used before we have (or don't trust) saved credentials.
    public static async Task<bool> PingAsync(string serverUrl, CancellationToken ct)
    {
        try
        {
            using HttpClient http = new() { BaseAddress = new Uri(NormalizeApiUrl(serverUrl) + "/"), Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            return await http.GetFromJsonAsync<ServerPingDto>("server/ping", Json, ct).ConfigureAwait(false) is not null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// Normalizes what the server URL gets typed as into the `/api` base both clients share: correct when pasting the full address, with a trailing `/`, with `/api/` or the bare host.
    public static string NormalizeApiUrl(string url)
    {
        // Trimming the trailing slash first lets "host/api/" match the "/api" check below and
        // stops "host/" from becoming "host//api".
        url = url.Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal))
        {
            url = "http://" + url; // assume LAN HTTP if the protocol is left out
        }
        // Setups behind a reverse proxy under a path prefix survive the normalization intact.
        if (!url.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            // Appended only when missing, so "host" and "host/api" both end as "host/api", and any
            // path prefix before it is kept.
            url += "/api";
        }
        return url;
    }

    /// Quick liveness probe with its own timeout — not GetVersionAsync, since that one's used for the actual connection test and needs a real error message.
    public async Task<bool> PingAsync(TimeSpan timeout, CancellationToken ct)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or the timeout, whichever comes
        // first.
        cts.CancelAfter(timeout);
        try
        {
            ServerPingDto? result = await _http.GetFromJsonAsync<ServerPingDto>("server/ping", Json, cts.Token).ConfigureAwait(false);
            // A reply that parses but is not exactly "pong" also counts as unreachable.
            return result?.Res == "pong";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Distinguishes the two cancellations: if the caller cancelled, it propagates; if only
            // the timeout fired, the server counts as down and false is returned.
            ct.ThrowIfCancellationRequested();
            return false;
        }
    }

    public Task<UserDto> GetMeAsync(CancellationToken ct) => GetJsonAsync<UserDto>("users/me", ct);
    public Task<ServerVersionDto> GetVersionAsync(CancellationToken ct) => GetJsonAsync<ServerVersionDto>("server/version", ct);
    public Task<ServerConfigDto> GetConfigAsync(CancellationToken ct) => GetJsonAsync<ServerConfigDto>("server/config", ct);
    public Task<List<TimeBucketDto>> GetTimeBucketsAsync(TimelineQuery query, CancellationToken ct)
        => GetJsonAsync<List<TimeBucketDto>>("timeline/buckets" + query.ToQueryString(), ct);
    public Task<TimeBucketAssetsDto> GetTimeBucketAsync(string timeBucket, TimelineQuery query, CancellationToken ct)
        => GetJsonAsync<TimeBucketAssetsDto>("timeline/bucket" + query.ToQueryString() + "&timeBucket=" + Uri.EscapeDataString(timeBucket), ct);
    public Task<List<AlbumDto>> GetAlbumsAsync(CancellationToken ct = default) => GetJsonAsync<List<AlbumDto>>("albums", ct);

    /// The "On this day" memories for the given day.
    public Task<List<MemoryDto>> GetOnThisDayAsync(DateOnly day, CancellationToken ct = default)
        => GetJsonAsync<List<MemoryDto>>($"memories?type=on_this_day&for={day:yyyy-MM-dd}", ct);

    /// All people without the hidden ones, paged 1000 at a time.
    public async Task<List<PersonDto>> GetAllPeopleAsync(CancellationToken ct = default)
    {
        List<PersonDto> result = [];
        int page = 1;
        while (true)
        {
            // The loop stops on either signal, so an empty page cannot spin forever even if
            // HasNextPage stays true.
            PeoplePageDto pageResult = await GetJsonAsync<PeoplePageDto>($"people?page={page}&size=1000&withHidden=false", ct).ConfigureAwait(false);
            result.AddRange(pageResult.People);
            if (!pageResult.HasNextPage || pageResult.People.Count == 0)
            {
                break;
            }
            page++;
        }
        return result;
    }

    /// Library-wide photo search (POST /search/smart) — one call, first page only.
    public async Task<List<AssetDto>> SmartSearchAsync(Library.SearchFilter f, int size, CancellationToken ct = default)
    {
        Dictionary<string, object?> body = new()
        {
            ["query"] = f.Text ?? "", ["size"] = size, ["page"] = 1, ["visibility"] = "timeline",
        };
        if (f.PersonIds.Count > 0)
        {
            body["personIds"] = f.PersonIds;
        }
        if (f.From is { } from)
        {
            // The dates are written as midnight UTC regardless of local time zone.
            body["takenAfter"] = from.ToString("yyyy-MM-dd'T00:00:00.000Z'");
        }
        if (f.To is { } to)
        {
            // The end date is inclusive: one day is added and used as the exclusive upper bound.
            // For example, To = 2020-03-05 sends takenBefore 2020-03-06T00:00:00.000Z.
            body["takenBefore"] = to.AddDays(1).ToString("yyyy-MM-dd'T00:00:00.000Z'");
        }
        if (f.Country is { } country)
        {
            body["country"] = country;
        }
        if (f.City is { } city)
        {
            body["city"] = city;
        }
        if (f.Make is { } make)
        {
            body["make"] = make;
        }
        if (f.Model is { } model)
        {
            body["model"] = model;
        }
        if (f.IsVideo is { } video)
        {
            body["type"] = video ? "VIDEO" : "IMAGE";
        }
        if (f.FavoritesOnly)
        {
            body["isFavorite"] = true;
        }
        if (f.MinRating is { } rating)
        {
            body["rating"] = rating;
        }
        // Runs after MinRating so it overwrites any minimum rating: rejected-only wins when both
        // are set.
        if (f.RejectedOnly)
        {
            body["rating"] = -1;
        }
        if (f.NotInAlbum)
        {
            body["isNotInAlbum"] = true;
        }
        if (f.AlbumId is { } albumId)
        {
            body["albumIds"] = new[] { albumId };
        }
        using HttpResponseMessage resp = await SendRawAsync(HttpMethod.Post, "search/smart", body, ct).ConfigureAwait(false);
        SearchResponseDto? result = await resp.Content.ReadFromJsonAsync<SearchResponseDto>(Json, ct).ConfigureAwait(false);
        // A null body or missing items yields an empty list rather than null.
        return result?.Assets.Items ?? [];
    }

    public Task<AssetDetailDto> GetAssetAsync(string id, CancellationToken ct = default) => GetJsonAsync<AssetDetailDto>("assets/" + id, ct);

    /// Favorite/visibility in bulk.
    public Task UpdateAssetsAsync(IReadOnlyCollection<string> ids, bool? isFavorite = null, string? visibility = null, CancellationToken ct = default)
    {
        // Keys that are left out are not sent, so the server leaves those fields unchanged. An
        // explicit false is still sent.
        Dictionary<string, object?> body = new() { ["ids"] = ids };
        if (isFavorite is { } fav)
        {
            body["isFavorite"] = fav;
        }
        if (visibility is not null)
        {
            body["visibility"] = visibility;
        }
        return SendAsync(HttpMethod.Put, "assets", body, ct);
    }

    /// Sets an asset's description by hand.
    public Task SetDescriptionAsync(string assetId, string description, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "assets/" + assetId, new { description }, ct);

    /// Comments on an album or an asset activity (one or the other) — type=comment.
    public Task<List<ActivityDto>> GetCommentsAsync(string albumId, string? assetId, CancellationToken ct = default)
        => GetJsonAsync<List<ActivityDto>>($"activities?albumId={albumId}&assetId={assetId}&type=comment", ct);

    public async Task AddCommentAsync(string albumId, string? assetId, string comment, CancellationToken ct = default)
    {
        using JsonDocument _ = await PostJsonAsync("activities", new { albumId, assetId, type = "comment", comment }, ct).ConfigureAwait(false);
    }

    /// Person detail panel: the birthDate (null clears it).
    public Task SetPersonBirthDateAsync(string personId, DateOnly? date, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "people/" + personId, new Dictionary<string, object?>
        {
            ["birthDate"] = date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        }, ct);

    /// The edit list (crop/rotate/...), as raw parameter JSON per entry — the actions' shapes vary, so there's no uniform model for them.
    public async Task<List<(string Action, JsonElement Parameters)>> GetEditsAsync(string id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("assets/" + id + "/edits", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("edits", out JsonElement edits))
        {
            return [];
        }
        // Clone is required: the elements would otherwise point into doc, which is disposed when
        // the method returns.
        return [.. edits.EnumerateArray().Select(e => (Action: e.GetProperty("action").GetString() ?? "", Parameters: e.GetProperty("parameters").Clone()))];
    }

    /// Replaces the edit list.
    public Task SetEditsAsync(string id, IReadOnlyList<object> edits, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "assets/" + id + "/edits", new { edits }, ct);

    /// Takes all edits off again.
    public async Task RemoveEditsAsync(string id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync("assets/" + id + "/edits", ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
    }

    /// Star rating 0-5 (clears it with null).
    public Task SetRatingAsync(IReadOnlyCollection<string> ids, int? rating, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "assets", new { ids, rating }, ct);

    public Task TrashAssetsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "assets", new { ids, force = false }, ct);

    /// The server's own duplicate groups, as the asset ids of each group.
    public async Task<List<List<string>>> GetDuplicateGroupsAsync(CancellationToken ct = default)
    {
        using JsonDocument doc = await GetJsonDocumentAsync("duplicates", ct).ConfigureAwait(false);
        return [.. doc.RootElement.EnumerateArray()
            .Select(g => g.GetProperty("assets").EnumerateArray().Select(a => a.GetProperty("id").GetString()!).ToList())];
    }

    public Task RestoreFromTrashAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "trash/restore/assets", new { ids }, ct);

    /// Album mutations — plain commands.
    public Task AddToAlbumAsync(string albumId, IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "albums/" + albumId + "/assets", new { ids }, ct);

    public Task RemoveFromAlbumAsync(string albumId, IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "albums/" + albumId + "/assets", new { ids }, ct);

    public Task SetAlbumCoverAsync(string albumId, string assetId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Patch, "albums/" + albumId, new { albumThumbnailAssetId = assetId }, ct);

    /// Creates an individual share link over the given assets and returns its key (download and metadata allowed).
    public async Task<string> CreateSharedLinkAsync(IReadOnlyCollection<string> assetIds, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await SendRawAsync(HttpMethod.Post, "shared-links", new
        {
            type = "INDIVIDUAL",
            assetIds,
            allowDownload = true,
            showMetadata = true,
        }, ct).ConfigureAwait(false);
        using JsonDocument doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        return doc.RootElement.GetProperty("key").GetString()
            ?? throw new InvalidOperationException("No link key in the server's answer.");
    }

    public async Task<AlbumDto> CreateAlbumAsync(string name, IReadOnlyCollection<string> assetIds, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await SendRawAsync(HttpMethod.Post, "albums", new { albumName = name, assetIds }, ct).ConfigureAwait(false);
        return (await resp.Content.ReadFromJsonAsync<AlbumDto>(Json, ct).ConfigureAwait(false))!;
    }

    /// Raw bytes of an asset's thumbnail or preview (edited or not), or of a person's face.
    public async Task<byte[]> GetMediaAsync(string id, MediaKind kind, CancellationToken ct = default)
    {
        // Edited variants return the image with any crop or rotate applied; PreviewUnedited
        // fetches the original for comparison.
        string url = kind switch
        {
            MediaKind.Thumbnail => $"assets/{id}/thumbnail?size=thumbnail&edited=true",
            MediaKind.Preview => $"assets/{id}/thumbnail?size=preview&edited=true",
            MediaKind.PreviewUnedited => $"assets/{id}/thumbnail?size=preview&edited=false",
            MediaKind.PersonFace => $"people/{id}/thumbnail",
            MediaKind.Original => $"assets/{id}/thumbnail?size=fullsize&edited=false",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        using HttpResponseMessage resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        // The whole image is buffered in memory through the 60-second client, unlike video, which
        // streams.
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<T> GetJsonAsync<T>(string path, CancellationToken ct)
    {
        using HttpResponseMessage resp = await _http.GetAsync(path, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        // A "null" JSON body comes back as null despite the non-null return type.
        return (await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
    }

    public void Dispose()
    {
        // The handler is shared, and neither client owns it, so disposing the clients does not
        // release it.
        _http.Dispose();
        _streamHttp.Dispose();
    }
}
