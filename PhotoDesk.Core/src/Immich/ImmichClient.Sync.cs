/*
 * Opens a sync stream for the given change types and yields one `SyncLine` per NDJSON line as
 * lines arrive. The request, response and reader stay open until enumeration finishes or is
 * disposed. Callers confirm processed lines by passing their ack strings to `AckSyncAsync`.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

public sealed partial class ImmichClient
{
    /// POST /sync/stream, read as NDJSON lines — each line carries its type, its data and the ack to confirm it with.
    public async IAsyncEnumerable<SyncLine> StreamSyncAsync(IReadOnlyCollection<string> types, bool reset, [EnumeratorCancellation] CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "sync/stream")
        {
            Content = JsonContent.Create(new { types, reset }, options: Json)
        };
        using HttpResponseMessage resp = await _streamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A failed status throws before any line is yielded.
        await EnsureSuccessAsync(resp).ConfigureAwait(false);
        await using Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using StreamReader reader = new(stream);
        // `ReadLineAsync` returns null at end of stream, which ends the loop.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (line.Length == 0)
            {
                continue; // occasional heartbeat
            }
            using JsonDocument doc = JsonDocument.Parse(line);
            // The document is disposed at the end of each iteration.
            JsonElement root = doc.RootElement;
            // `data` is cloned so it outlives the disposed document. A missing `"type"` property
            // makes `GetProperty` throw, a missing data gives a default (undefined) element, and a
            // missing ack gives `""`.
            yield return new SyncLine(root.GetProperty("type").GetString() ?? "",
                                      root.TryGetProperty("data", out JsonElement data) ? data.Clone() : default,
                                      root.TryGetProperty("ack", out JsonElement ack) ? ack.GetString() ?? "" : "");
        }
    }

    /// Acknowledges changes so they don't resend.
    public Task AckSyncAsync(IReadOnlyCollection<string> acks, CancellationToken ct) => SendAsync(HttpMethod.Post, "sync/ack", new { acks }, ct);
}
