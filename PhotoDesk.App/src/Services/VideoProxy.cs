/*
 * Serves videos to a media player through a loopback HTTP endpoint. UrlFor starts a listener on a
 * port the OS picks and builds an address for an asset. The accept loop hands each connection to
 * ServeAsync on the thread pool. ServeAsync reads the request line and the Range header, fetches
 * the video through the client that the constructor delegate returns, and relays the status, a
 * fixed set of headers and the body. The listener is the only shared state, and every response
 * closes its connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Services;

/// <summary>
/// Локальный HTTP-посредник для видео: плеер получает адрес на 127.0.0.1, а ролик читается с
/// сервера через ImmichClient (с его авторизацией), заголовок Range передаётся как есть.
/// </summary>
public sealed class VideoProxy(Func<ImmichClient?> client)
{
    /// <summary>
    /// Guards the one-time creation of the listener when UrlFor is called from several threads at
    /// once.
    /// </summary>
    private readonly object _lock = new();
    private TcpListener? _listener;

    /// <summary>Адрес ролика; при первом вызове запускает посредника на свободном порту.</summary>
    public Uri UrlFor(string assetId)
    {
        lock (_lock)
        {
            if (_listener is null)
            {
                // Port 0 lets the OS choose a free port, and binding to loopback keeps the
                // endpoint off the network.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                // The accept loop is started without being awaited and runs for as long as the
                // listener accepts.
                _ = AcceptLoopAsync(_listener);
            }
        }
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        return new Uri($"http://127.0.0.1:{port}/video/{Uri.EscapeDataString(assetId)}");
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    /// <summary>Один запрос на соединение: заголовки запроса, ответ сервера, соединение закрывается.</summary>
    private async Task ServeAsync(TcpClient tcp)
    {
        using (tcp)
        {
            try
            {
                NetworkStream net = tcp.GetStream();
                using var reader = new StreamReader(net, Encoding.ASCII, false, 1024, leaveOpen: true);
                // If the stream ends before a request line, the empty string splits into one
                // element, fails the length check below and gets a 404.
                string[] requestLine = (await reader.ReadLineAsync().ConfigureAwait(false) ?? "").Split(' ');
                string? range = null;
                // Headers end at the first empty line or at the end of the stream, and only the
                // Range value is kept.
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false));)
                {
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
                }
                const string prefix = "/video/";
                // The same 404 is returned when the delegate has no client to give, for example
                // before a connection exists.
                if (requestLine.Length < 2 || !requestLine[1].StartsWith(prefix, StringComparison.Ordinal) || client() is not { } immich)
                {
                    await WriteHeadAsync(net, "404 Not Found", "Content-Length: 0\r\n").ConfigureAwait(false);
                    return;
                }
                string id = Uri.UnescapeDataString(requestLine[1][prefix.Length..]);
                HttpResponseMessage resp;
                try { resp = await immich.GetVideoAsync(id, range, CancellationToken.None).ConfigureAwait(false); }
                catch (ImmichApiException e)
                {
                    // Отказ сервера доходит до плеера его же кодом — плеер сразу сообщает об ошибке.
                    await WriteHeadAsync(net, $"{(int)e.Status} {e.Status}", "Content-Length: 0\r\n").ConfigureAwait(false);
                    return;
                }
                using var _ = resp;
                var head = new StringBuilder();
                // Only headers the player needs for type, length, seeking and caching are
                // forwarded. Connection handling comes solely from WriteHeadAsync, which always
                // adds Connection: close.
                foreach (var (name, values) in resp.Content.Headers.Concat(resp.Headers))
                {
                    if (name is "Content-Type" or "Content-Length" or "Content-Range" or "Accept-Ranges" or "Last-Modified" or "ETag")
                        head.Append(name).Append(": ").Append(string.Join(", ", values)).Append("\r\n");
                }
                await WriteHeadAsync(net, $"{(int)resp.StatusCode} {resp.ReasonPhrase}", head.ToString()).ConfigureAwait(false);
                // A HEAD request gets the status and headers but no body.
                if (requestLine[0] != "HEAD")
                    await resp.Content.CopyToAsync(net).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or SocketException or HttpRequestException)
            {
                // Плеер закрыл соединение при перемотке или сервер пропал: этот запрос просто обрывается.
            }
        }
    }

    private static Task WriteHeadAsync(Stream net, string status, string headers) =>
        net.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Connection: close\r\n\r\n")).AsTask();
}
