/*
 * Helpers that send HTTP requests for the Immich client. JSON calls go through `_http`, while
 * streaming, multipart and video calls go through `_streamHttp`. Every response passes through
 * `EnsureSuccessAsync`, which turns a failed status into an `ImmichApiException` carrying the
 * response body. A helper that returns a response disposes it itself on failure, then rethrows; on
 * success the caller owns it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

public sealed partial class ImmichClient
{
    /// <summary>
    /// The status check happens inside `SendRawAsync`. The body is read into a string before the
    /// response is disposed, so the returned document does not depend on the response.
    /// </summary>
    internal async Task<JsonDocument> PostJsonAsync(string path, object body, CancellationToken ct)
    {
        using HttpResponseMessage resp = await SendRawAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        // An empty body is passed to the parser as is, unlike the `"{}"` fallback in
        // `PostMultipartAsync`.
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// The response is dropped; only success or the thrown exception matters.
    /// </summary>
    internal Task PostAsync(string path, object body, CancellationToken ct) => SendAsync(HttpMethod.Post, path, body, ct);
    internal async Task<JsonDocument> GetJsonDocumentAsync(string path, CancellationToken ct)
    {
        using HttpResponseMessage resp = await _http.GetAsync(path, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Only the headers have been read when this returns, so the caller must dispose the response
    /// to release the connection.
    /// </summary>
    internal async Task<HttpResponseMessage> GetStreamingAsync(string path, CancellationToken ct)
    {
        HttpResponseMessage resp = await _streamHttp.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        try { await EnsureSuccessAsync(resp).ConfigureAwait(false); return resp; }
        catch { resp.Dispose(); throw; }
    }

    /// <summary>
    /// The form is sent as given and is not disposed here.
    /// </summary>
    internal async Task<JsonDocument> PostMultipartAsync(string path, MultipartFormDataContent form, CancellationToken ct)
    {
        using HttpResponseMessage resp = await _streamHttp.PostAsync(path, form, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty or whitespace body becomes an empty JSON object, so callers always receive a
        // parseable document.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    internal Task PutJsonAsync(string path, object body, CancellationToken ct) => SendAsync(HttpMethod.Put, path, body, ct);
    /// Video playback, passing an HTTP range on so 206 partial responses come back.
    public async Task<HttpResponseMessage> GetVideoAsync(string id, string? range, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "assets/" + id + "/video/playback");
        // A null or empty range sends no Range header, which asks for the whole video.
        if (!string.IsNullOrEmpty(range))
        {
            // The caller's range string is forwarded unchecked, and the Boolean result is ignored.
            request.Headers.TryAddWithoutValidation("Range", range);
        }
        // ResponseHeadersRead: the body is streamed on as it arrives.
        HttpResponseMessage resp = await _streamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        try { await EnsureSuccessAsync(resp).ConfigureAwait(false); return resp; }
        catch { resp.Dispose(); throw; }
    }

    /// <summary>
    /// The response is disposed as soon as the status check in `SendRawAsync` passes.
    /// </summary>
    internal async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using HttpResponseMessage _ = await SendRawAsync(method, path, body, ct).ConfigureAwait(false);
    }

    /// The caller must dispose the response.
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using HttpRequestMessage request = new(method, path) { Content = JsonContent.Create(body, options: Json) };
        // A failed status throws with the server's message in its text.
        HttpResponseMessage resp = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // On failure the response is disposed before rethrowing, because no caller receives it.
        try { await EnsureSuccessAsync(resp).ConfigureAwait(false); return resp; }
        catch { resp.Dispose(); throw; }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp)
    {
        // Any 2xx status, including 206 for ranged video, returns without reading the body.
        if (resp.IsSuccessStatusCode)
        {
            return;
        }
        // The whole error body goes into the exception message.
        string detail = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A typed exception (instead of EnsureSuccessStatusCode) so the server's actual message gets through.
        throw new ImmichApiException(resp.StatusCode, $"Immich {(int)resp.StatusCode}: {detail}");
    }
}
