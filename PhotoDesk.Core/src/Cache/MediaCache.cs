using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Cache;

/// <summary>
/// Медиа с сервера лежат на диске, чтобы не качать их каждый раз заново.
/// Файлы называются по идентификаторам Immich; вытеснение удаляет давно не использованные.
/// </summary>
public sealed class MediaCache
{
    /// <summary>
    /// Files sit under RootDir/&lt;kind folder&gt;/&lt;first two chars of id&gt;/&lt;id&gt;, as
    /// built in PathFor.
    /// </summary>
    public string RootDir { get; }

    /// <summary>
    /// The provider is called on every request, so a client that comes and goes (null while
    /// offline) is picked up without rebuilding the cache.
    /// </summary>
    public MediaCache(string rootDir, Func<ImmichClient?> clientProvider)
    {
        _client = clientProvider;
        RootDir = rootDir;
    }

    /// <summary>
    /// Преобразует скачанные байты перед записью на диск. Должна возвращать тот же массив,
    /// если преобразовывать нечего. Пусто — байты пишутся как есть.
    /// </summary>
    public Func<byte[], byte[]>? Convert { get; set; }

    /// <summary>Сколько сообщений об ошибках уже записано за этот запуск.</summary>
    private int _logged;

    /// <summary>Куда писать ошибки фоновых скачиваний. Пусто — никуда.</summary>
    public Action<string>? Log { get; set; }

    private byte[] Converted(byte[] bytes)
    {
        try
        {
            // A null result from Convert also falls back to the original bytes.
            return Convert?.Invoke(bytes) ?? bytes;
        }
        catch (Exception e)
        {
            // A failed conversion is not fatal: the unconverted bytes are still returned and
            // written.
            Report("Не удалось преобразовать картинку: " + e.Message);
            return bytes;
        }
    }

    /// <summary>
    /// Only the first MaxLoggedErrors messages are passed on; the counter still rises past it, and
    /// Interlocked keeps the cap correct when several downloads fail at once.
    /// </summary>
    private void Report(string message)
    {
        // Copied into a local so a concurrent change to Log cannot turn the check and the call
        // into a null call.
        var log = Log;
        if (log is not null && Interlocked.Increment(ref _logged) <= MaxLoggedErrors)
            log(message);
    }

    public bool Contains(string id, MediaKind kind) => File.Exists(PathFor(id, kind));

    /// <summary>Путь к уже скачанному файлу или <c>null</c>, если его ещё нет.</summary>
    public string? CachedPath(string id, MediaKind kind)
    {
        var path = PathFor(id, kind);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Путь к файлу на диске, скачивая его при необходимости. <c>null</c>, если скачать не вышло.</summary>
    public async Task<string?> GetFileAsync(string id, MediaKind kind)
    {
        var path = PathFor(id, kind);
        // With a converter set, the file is still read through GetAsync so an old unconverted file
        // gets rewritten before its path is handed out.
        if (File.Exists(path) && Convert is null) return path;

        // The byte result alone is not enough: PreviewUnedited returns bytes without ever writing
        // this path, so existence is checked again.
        return await GetAsync(id, kind).ConfigureAwait(false) is not null && File.Exists(path) ? path : null;
    }

    /// <summary>Возвращает байты. <c>null</c>, если оригинала нет на диске и скачать тоже не вышло.</summary>
    public async Task<byte[]?> GetAsync(string id, MediaKind kind)
    {
        // Превью без правок на диск не кэшируется и каждый раз берётся с сервера.
        if (kind == MediaKind.PreviewUnedited)
        {
            try
            {
                var live = _client();
                // Only this kind runs Convert on the live path; its result is returned without
                // being stored.
                if (live is not null) return Converted(await live.GetMediaAsync(id, kind).ConfigureAwait(false));

                // В демо-режиме вместо него отдаётся обычное превью с диска.
                var demo = PathFor(id, MediaKind.Preview);
                // Outside demo mode, or with no preview on disk, a missing client yields null.
                return DemoMode.IsOn && File.Exists(demo) ? await File.ReadAllBytesAsync(demo).ConfigureAwait(false) : null;
            }
            catch (Exception e) when (e is HttpRequestException or ImmichApiException or TaskCanceledException)
            {
                // Network or API failure here is silent: nothing goes to Log.
                return null;
            }
        }

        var path = PathFor(id, kind);
        if (File.Exists(path))
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);

                // Преобразование могло появиться позже скачивания: старые файлы переписываются при первом чтении.
                if (Convert is not null)
                {
                    var converted = Converted(bytes);
                    // ReferenceEquals is how "nothing changed" is detected, which is why Convert
                    // must return the same array when it has no work; a new equal array would
                    // cause a rewrite on every read.
                    if (!ReferenceEquals(converted, bytes))
                    {
                        await WriteAsync(path, converted).ConfigureAwait(false);
                        return converted;
                    }
                }

                // Only previews are touched on read, so thumbnails are evicted by download time
                // rather than use.
                if (kind == MediaKind.Preview) TryTouch(path);
                return bytes;
            }
            catch (IOException)
            {
                // Файл занят чтением другим процессом или только что начал записываться.
            }
        }

        // Объединяем одновременные запросы одного файла: лента запрашивает каждую миниатюру много раз.
        var key = $"{kind}/{id}";
        // The first caller for a key starts the download and later callers await the same task;
        // the entry is removed when the download finishes, so a failure is retried on the next
        // request.
        var download = _inflight.GetOrAdd(key, _ => Task.Run(() => DownloadAsync(key, id, kind, path)));
        // A download that finishes before GetOrAdd stores it is removed here, not left to answer every later request.
        try { return await download.ConfigureAwait(false); }
        finally { _inflight.TryRemove(KeyValuePair.Create(key, download)); }
    }

    /// <summary>Начать скачивание заранее, не дожидаясь ответа.</summary>
    public void Prefetch(string id, MediaKind kind)
    {
        // Fire-and-forget: the task is discarded, and failures surface only through Log.
        if (!File.Exists(PathFor(id, kind))) _ = GetAsync(id, kind);
    }

    /// <summary>Забыть запись: при следующем запросе файл скачается заново.</summary>
    public void Invalidate(string id)
    {
        // PersonFace files are left in place here.
        foreach (MediaKind kind in new[] { MediaKind.Thumbnail, MediaKind.Preview })
        {
            // A missing file is not an error for File.Delete.
            try { File.Delete(PathFor(id, kind)); }
            catch (IOException) { }
        }
    }

    /// <summary>Скачивает файл заново, даже если он был в кэше: после изменения картинки на сервере.</summary>
    public async Task<byte[]?> RefreshAsync(string id, MediaKind kind)
    {
        var client = _client();
        if (client is null) return null;

        try
        {
            // Unlike GetAsync, this bypasses the inflight map and the six-request limit.
            var bytes = Converted(await client.GetMediaAsync(id, kind).ConfigureAwait(false));
            await WriteAsync(PathFor(id, kind), bytes).ConfigureAwait(false);
            return bytes;
        }
        catch (Exception e) when (e is HttpRequestException or ImmichApiException or TaskCanceledException
                                           or IOException)
        {
            Report($"Не удалось обновить {kind} {id}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    public long GetSize(MediaKind kind)
    {
        var dir = Path.Combine(RootDir, FolderFor(kind));
        if (!Directory.Exists(dir)) return 0;

        // Recomputed from disk on every call; the cost grows with the number of files.
        return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }

    /// <summary>Удаляет старые файлы, пока общий размер файлов этого вида больше <paramref name="maxBytes"/>.</summary>
    public void EnforceLimit(MediaKind kind, long maxBytes)
    {
        var dir = Path.Combine(RootDir, FolderFor(kind));
        if (!Directory.Exists(dir)) return;

        var files = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        var total = files.Sum(f => f.Length);
        // Сначала самые давно изменённые.
        foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
        {
            // Stops once under the limit; for example, 120 MB total with a 100 MB cap deletes old
            // files until 100 MB or less remains.
            if (total <= maxBytes) break;
            try
            {
                // The size is subtracted before the delete, so a file that fails to delete still
                // counts as removed and the loop may stop above the limit.
                total -= file.Length;
                file.Delete();
            }
            catch (IOException) { }
        }
    }

    public void Clear()
    {
        foreach (MediaKind kind in new[] { MediaKind.Thumbnail, MediaKind.Preview, MediaKind.PersonFace })
        {
            var dir = Path.Combine(RootDir, FolderFor(kind));
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (IOException) { }
        }
    }

    // ----- внутреннее -----

    private readonly Func<ImmichClient?> _client;
    /// <summary>
    /// At most six server requests at once; the conversion and the disk write happen after release,
    /// so they are not limited.
    /// </summary>
    private readonly SemaphoreSlim _network = new(6);
    private readonly ConcurrentDictionary<string, Task<byte[]?>> _inflight = new();

    private async Task<byte[]?> DownloadAsync(string key, string id, MediaKind kind, string path)
    {
        try
        {
            var client = _client();
            if (client is null)
            {
                Report($"Нет подключения к серверу: {kind} {id} не загружено");
                return null;
            }

            // Taken after the client check, so a missing client never waits for a slot.
            await _network.WaitAsync().ConfigureAwait(false);
            byte[] bytes;
            try
            {
                bytes = await client.GetMediaAsync(id, kind).ConfigureAwait(false);
            }
            finally
            {
                _network.Release();
            }

            bytes = Converted(bytes);

            // Запись во временный файл и переименование: файл либо полностью есть, либо его нет.
            await WriteAsync(path, bytes).ConfigureAwait(false);
            return bytes;
        }
        catch (Exception e) when (e is HttpRequestException or ImmichApiException or TaskCanceledException or IOException)
        {
            Report($"Не удалось загрузить {kind} {id}: {e.GetType().Name}: {e.Message}");
            return null;
        }
        finally
        {
            // Runs on every outcome, including null results and unlisted exceptions, so no key
            // stays stuck.
            _inflight.TryRemove(key, out _);
        }
    }

    /// <summary>Сколько сообщений об ошибках за один запуск пишется в протокол.</summary>
    private const int MaxLoggedErrors = 20;

    private static async Task WriteAsync(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // A unique temp name per write lets two writers to the same path avoid sharing a temp
        // file; the last Move wins.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Чтение обновляет время изменения файла, чтобы вытеснение по размеру удаляло сначала давно не читанные.
    /// </summary>
    private static void TryTouch(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every kind other than Thumbnail and Preview, including PreviewUnedited, maps to "faces".
    /// </summary>
    private static string FolderFor(MediaKind kind) => kind switch
    {
        MediaKind.Thumbnail => "thumbs",
        MediaKind.Preview => "previews",
        _ => "faces"
    };

    /// <summary>
    /// Requires an id of at least two characters; a shorter id throws ArgumentOutOfRangeException.
    /// </summary>
    private string PathFor(string id, MediaKind kind) =>
        Path.Combine(RootDir, FolderFor(kind), id[..2], id);
}
