/*
 * Finds media files among chosen paths and sends queued ones to an Immich server in two phases
 * that share the queue store and a progress object. The preparation phase hashes pending items in
 * batches, asks the server which hashes it already holds, and marks each item Ready, Duplicate or
 * Unsupported. The upload phase sends Ready items that are confirmed or come from a non-manual
 * source. Live Photo videos go first so their stills can link to them. Album additions are
 * collected and sent after each batch or after the upload phase.
 */
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Upload;

/// <summary>
/// Загрузка в Immich: проверка с одним проходом хэширования и запросом дублей,
/// затем параллельная загрузка. В каждый выбранный альбом добавляется и загруженное, и уже
/// существующее в Immich, чтобы выборка собиралась в одном альбоме без повторных загрузок.
/// </summary>
public sealed class UploadEngine
{
    /// <summary>
    /// Matching ignores case, so "IMG.JPG" counts as ".jpg". ExpandPaths uses this set to filter
    /// both directly chosen files and folder contents, and skips any other file without reporting
    /// it.
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".heic", ".heif", ".webp", ".gif", ".tif", ".tiff", ".bmp", ".avif", ".jxl",
        ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".rw2", ".raf", ".srw", ".pef", ".raw",
        ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".3gp", ".mts", ".m2ts", ".webm", ".wmv", ".mpg", ".mpeg",
    };

    /// <summary>Фото, к которым iOS приклеивает короткое видео (Live Photo).</summary>
    private static readonly HashSet<string> LiveStillExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".heic", ".heif", ".jpg", ".jpeg" };
    /// <summary>Видео-половина Live Photo.</summary>
    private static readonly HashSet<string> LiveVideoExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".mov", ".mp4" };

    private readonly ImmichClient client;
    private readonly UploadStore store;
    /// <summary>
    /// Limits only the upload phase; hashing in PrepareAsync always runs two workers.
    /// </summary>
    private readonly int parallelism;

    public UploadEngine(ImmichClient client, UploadStore store, int parallelism = 2)
    {
        this.client = client; this.store = store; this.parallelism = parallelism;
    }

    /// <summary>Раскрытие выбранных файлов и папок в список кандидатов (папки — рекурсивно).</summary>
    public static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
    {
        // Runs lazily, one path at a time. A path that is neither an existing file nor a folder
        // yields nothing. Results are not de-duplicated, so a file chosen directly and also inside
        // a chosen folder is yielded twice.
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                if (Extensions.Contains(Path.GetExtension(path))) yield return path;
            }
            else if (Directory.Exists(path))
            {
                // Hidden and system entries are skipped, and unreadable subfolders are passed over
                // instead of throwing.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                };
                foreach (var file in Directory.EnumerateFiles(path, "*", options))
                    if (Extensions.Contains(Path.GetExtension(file))) yield return file;
            }
        }
    }

    /// <summary>Проверяет очередь и загружает подтверждённое; неподтверждённые ручные файлы ждут подтверждения.</summary>
    public async Task RunAsync(UploadProgress p, PauseGate pause, CancellationToken ct)
    {
        try
        {
            store.ResetInterrupted();
            // Preparation runs before upload, so items that become Ready here are uploaded in the
            // same run.
            await PrepareAsync(p, pause, ct);
            await UploadAsync(p, pause, ct);

            // UploadAsync skipped these unconfirmed manual items, so they are still Ready. Their
            // count and size are shown while waiting for confirmation.
            var awaiting = store.Get(UploadState.Ready).Where(i => !i.Confirmed && i.Source == UploadStore.SourceManual).ToList();
            p.AwaitingConfirmation = awaiting.Count;
            p.AwaitingBytes = awaiting.Sum(i => i.Size);
            p.Phase = awaiting.Count > 0 ? UploadPhase.WaitingForConfirmation : UploadPhase.Done;
            p.Message = awaiting.Count > 0 ? Lang.T("Проверка готова — подтвердите загрузку.") : Lang.T("Загрузка завершена.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends here after UploadOne has returned its current item to Ready, so
            // the next run picks that item up again.
            p.Phase = UploadPhase.Stopped;
            p.Message = Lang.T("Остановлено. Очередь сохранена и продолжится при следующем запуске.");
        }
        catch (Exception ex)
        {
            p.Phase = UploadPhase.Failed;
            p.Message = Lang.T("Ошибка: ") + ex.Message;
        }
        finally { p.CurrentFile = null; }
    }

    private async Task PrepareAsync(UploadProgress p, PauseGate pause, CancellationToken ct)
    {
        var pending = store.Get(UploadState.Pending);
        if (pending.Count == 0) return;

        p.Phase = UploadPhase.Preparing;
        p.ToPrepare = pending.Count;

        // Each batch of 500 gets one duplicate-check request and its own album flush.
        foreach (var batch in pending.Chunk(500))
        {
            p.Message = Lang.T("Считаем контрольные суммы и проверяем дубли…");
            // Concurrent because the two hashing workers write to it at the same time.
            var hashes = new System.Collections.Concurrent.ConcurrentDictionary<long, string>();

            await Parallel.ForEachAsync(batch, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct },
                async (item, token) =>
                {
                    await pause.WaitAsync(token);
                    p.CurrentFile = Path.GetFileName(item.Path);
                    try
                    {
                        // A hash already stored from an earlier, interrupted run is reused instead
                        // of reading the file again.
                        var hash = item.Sha1 ?? await Sha1Async(item.Path, token);
                        store.SetHash(item.Id, hash);
                        hashes[item.Id] = hash;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable file is marked Failed and kept out of the hashes, so the
                        // server is never asked about it. It is still counted by Hashed below, so
                        // the preparation count reaches its total.
                        store.SetState(item.Id, UploadState.Failed, null, ex.Message);
                        p.Failed(Path.GetFileName(item.Path) + ": " + ex.Message);
                    }
                    p.Hashed();
                });

            // The item Id, written as a string, serves as the client id. It is parsed back below
            // to find the item.
            var checks = await ImmichUploadApi.CheckUploadsAsync(client,
                hashes.Select(h => (h.Key.ToString(), h.Value)).ToList(), ct);

            var byId = batch.ToDictionary(i => i.Id);
            var albumAdds = new Dictionary<string, List<string>>();
            foreach (var check in checks)
            {
                var item = byId[long.Parse(check.ClientId)];
                if (check.Accept)
                {
                    store.SetState(item.Id, UploadState.Ready);
                }
                else if (check.Reason == "duplicate")
                {
                    store.SetState(item.Id, UploadState.Duplicate, check.ExistingAssetId);
                    p.Duplicate();
                    // Only confirmed items with an album add the existing server asset to that
                    // album. An unconfirmed manual duplicate joins no album.
                    if (item.Confirmed && item.AlbumId is { } album && check.ExistingAssetId is { } existing)
                        Add(albumAdds, album, existing);
                }
                else
                {
                    // неподдерживаемые сервером форматы не ретраим — иначе они навсегда в «ошибках»
                    store.SetState(item.Id, UploadState.Unsupported, null,
                        Lang.T("формат не поддерживается сервером"));
                    p.Unsupported();
                }
            }
            await AddToAlbumsAsync(albumAdds, ct);
        }
    }

    /// <summary>Параллельная загрузка подтверждённых файлов очереди.</summary>
    private async Task UploadAsync(UploadProgress p, PauseGate pause, CancellationToken ct)
    {
        // Items from automatic sources need no confirmation; manual ones need Confirmed.
        var ready = store.Get(UploadState.Ready)
            .Where(i => i.Confirmed || i.Source != UploadStore.SourceManual).ToList();
        if (ready.Count == 0) return;

        p.Phase = UploadPhase.Uploading;
        p.ToUpload = ready.Count;
        p.BytesToSend = ready.Sum(i => i.Size);
        p.Message = Lang.T("Загружаем в Immich…");

        // уже загруженные ранее пары нужны как связка при загрузке видео Live Photo
        var all = store.Get();
        // видео-половины Live Photo, сгруппированные по базовому имени
        var videoByBase = all
            .Where(i => LiveVideoExtensions.Contains(Path.GetExtension(i.Path)))
            .GroupBy(i => BaseKey(i.Path))
            .ToDictionary(g => g.Key, g => g.First());

        // видео Live Photo грузятся первыми, чтобы фото могло сослаться на них
        var videos = ready.Where(i =>
            LiveVideoExtensions.Contains(Path.GetExtension(i.Path)) &&
            all.Any(o => o.Id != i.Id && LiveStillExtensions.Contains(Path.GetExtension(o.Path))
                         && BaseKey(o.Path) == BaseKey(i.Path))).ToList();
        // A Ready video counts as a Live Photo half when any other stored item, in any state, has
        // a still extension and the same BaseKey. For example, IMG_1.MOV pairs with IMG_1.HEIC in
        // the same folder. Unpaired videos stay with the others.
        var others = ready.Except(videos).ToList();

        // Maps item Id to the asset id returned in this run. Stills read it to find their video's
        // asset.
        var uploadedIds = new System.Collections.Concurrent.ConcurrentDictionary<long, string>();
        var albumAdds = new Dictionary<string, List<string>>();
        // UploadOne runs concurrently and Dictionary is not thread-safe, so album additions are
        // serialized with this lock.
        var albumLock = new object();

        async Task UploadOne(UploadItem item, CancellationToken token)
        {
            await pause.WaitAsync(token);
            p.CurrentFile = Path.GetFileName(item.Path);
            store.SetState(item.Id, UploadState.Uploading, null);
            try
            {
                var info = new FileInfo(item.Path);
                // Takes the earlier of the two timestamps. If creation is later than last write,
                // last write is used.
                var fileCreated = info.CreationTimeUtc < info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc;
                // для файлов из Finder дата из имени файла точнее меток файловой системы
                if (item.Source == UploadStore.SourceFinder)
                {
                    var nameDate = Library.FileNameDates.Parse(info.Name, DateTime.Now);
                    // The file-name date is used only when the parser reports no doubt. It is
                    // treated as local time and converted to UTC.
                    if (nameDate is not null && nameDate.Doubt is null)
                        fileCreated = DateTime.SpecifyKind(nameDate.Date, DateTimeKind.Local).ToUniversalTime();
                }

                string? pairId = null;
                // A still looks up the video with its base key. It takes that video's asset id
                // from this run, or the AssetId stored by an earlier run. If neither exists, for
                // example because the video failed, the still is uploaded unpaired.
                if (LiveStillExtensions.Contains(info.Extension)
                    && videoByBase.TryGetValue(BaseKey(item.Path), out var video))
                    pairId = uploadedIds.GetValueOrDefault(video.Id)
                        ?? store.Get().FirstOrDefault(x => x.Id == video.Id)?.AssetId;

                // The callback feeds the sent-bytes counter while the file streams.
                var (assetId, duplicate) = await ImmichUploadApi.UploadAssetAsync(client, item.Path, info.Name,
                    fileCreated, info.LastWriteTimeUtc, false, token, SidecarFor(item.Path),
                    pairId,
                    n => p.AddBytes(n));

                uploadedIds[item.Id] = assetId;
                store.SetState(item.Id, duplicate ? UploadState.Duplicate : UploadState.Done, assetId);
                if (duplicate) p.Duplicate(); else p.Uploaded();

                // The returned asset id joins the album even when the server reports a duplicate.
                if (item.AlbumId is { } album)
                    lock (albumLock) Add(albumAdds, album, assetId);
            }
            catch (OperationCanceledException) { store.SetState(item.Id, UploadState.Ready); throw; }
            catch (Exception ex)
            {
                // Other errors fail only this item; the remaining uploads continue.
                store.SetState(item.Id, UploadState.Failed, null, ex.Message);
                p.Failed(Path.GetFileName(item.Path) + ": " + ex.Message);
            }
        }

        ParallelOptions options = new() { MaxDegreeOfParallelism = parallelism, CancellationToken = ct };
        try
        {
            // The video pass finishes completely before stills start, so every uploaded video's
            // asset id is already in uploadedIds.
            await Parallel.ForEachAsync(videos, options, (item, token) => new ValueTask(UploadOne(item, token)));
            await Parallel.ForEachAsync(others, options, (item, token) => new ValueTask(UploadOne(item, token)));
        }
        finally
        {
            // Runs even after cancellation or an exception, and uses no token, so items uploaded
            // before a stop still reach their albums.
            await AddToAlbumsAsync(albumAdds, CancellationToken.None);
        }
    }

    /// <summary>
    /// Sends at most 500 asset ids per request. Clearing the map afterwards keeps the next
    /// PrepareAsync batch from sending them again.
    /// </summary>
    private async Task AddToAlbumsAsync(Dictionary<string, List<string>> adds, CancellationToken ct)
    {
        foreach (var (album, assetIds) in adds)
            foreach (var chunk in assetIds.Chunk(500))
                await client.AddToAlbumAsync(album, chunk, ct);
        adds.Clear();
    }

    private static void Add(Dictionary<string, List<string>> map, string key, string value)
    {
        // Creates the list the first time a key is seen.
        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<string>();
        list.Add(value);
    }

    /// <summary>Путь без расширения в верхнем регистре — ключ для связки Live Photo.</summary>
    private static string BaseKey(string path) => Path.Combine(Path.GetDirectoryName(path) ?? "",
        Path.GetFileNameWithoutExtension(path)).ToUpperInvariant();

    private static string? SidecarFor(string path)
    {
        // Checks "photo.jpg.xmp" first, then "photo.xmp". Returns null if neither exists.
        foreach (var candidate in new[] { path + ".xmp", Path.ChangeExtension(path, ".xmp") })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    private static async Task<string> Sha1Async(string path, CancellationToken ct)
    {
        // Uses a 64 KiB buffer (1 << 16 = 65536). FileShare.Read lets other readers open the file
        // meanwhile.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        var hash = await System.Security.Cryptography.SHA1.HashDataAsync(file, ct);
        // The 20-byte SHA-1 digest is stored as Base64 text.
        return Convert.ToBase64String(hash);
    }
}
