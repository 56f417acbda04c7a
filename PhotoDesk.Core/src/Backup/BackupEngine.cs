/*
 * Mirrors an Immich library into a local folder tree and keeps a manifest of what has been copied.
 * RunAsync lists the server's assets, fetches the newest database dumps, and compares each asset
 * with the manifest and the file on disk. It then copies only new or changed files in parallel and
 * writes manifest records in batches as it goes. Finally it moves assets that are gone from the
 * server into a dated deleted folder, purges old ones, and rewrites the README. VerifyAsync
 * rehashes the copied files, and ScheduleRedownload drops files and their records so the next run
 * fetches them again; each operation opens its own BackupManifest under the options root.
 */
using System.Globalization;
using System.Security.Cryptography;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Backup;

/// <summary>
/// Делает и поддерживает копию библиотеки Immich: все оригиналы в обычных папках, ночные дампы
/// базы и манифест с метаданными.
/// </summary>
public sealed partial class BackupEngine
{
    /// <summary>
    /// Folder names relative to the backup root. DeletedFolder is later combined with a day folder
    /// and the file's relative path.
    /// </summary>
    public const string FilesFolder = "files";
    public const string DatabaseFolder = "database";
    public const string DeletedFolder = "_Удалённые";

    private readonly ImmichClient _client;
    private readonly BackupOptions _options;
    /// <summary>
    /// Invoked once per run during planning; returns extra per-asset metadata keyed by asset id.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, AssetExtras>> _extras;

    public BackupEngine(ImmichClient client, BackupOptions options, Func<IReadOnlyDictionary<string, AssetExtras>> extras)
    {
        _client = client;
        _options = options;
        _extras = extras;
    }

    /// <summary>Выполняет резервное копирование. Итоговая фаза — <see cref="BackupPhase.Done"/>, <see cref="BackupPhase.Stopped"/> или <see cref="BackupPhase.Failed"/>.</summary>
    public async Task RunAsync(BackupProgress p, PauseGate pause, CancellationToken ct)
    {
        // StartRun's id is handed to FinishRun in the finally block, so every run is closed with a
        // status whatever happens in between.
        var manifest = new BackupManifest(_options.Root);
        var runId = manifest.StartRun();
        string? error = null;
        // Записи, докачанные в этом проходе. Каталог сбрасывается в БД порциями, чтобы в копии
        // были легко доступны файлы, уже докачанные к моменту, когда выполнение прервали.
        var pending = new System.Collections.Concurrent.ConcurrentQueue<BackupFile>();
        // The queue is already concurrent; this lock only keeps parallel workers from draining it
        // and calling Upsert at the same time.
        object flushLock = new();

        // With threshold 200, a flush with 150 pending records returns at once. At 200 or more it
        // drains everything queued, which can exceed 200 if workers enqueue during the drain. The
        // default of 1 writes whatever is waiting.
        void Flush(int threshold = 1)
        {
            if (pending.Count < threshold) return;
            lock (flushLock)
            {
                var batch = new List<BackupFile>();
                while (pending.TryDequeue(out var f)) batch.Add(f);
                if (batch.Count > 0) manifest.Upsert(batch);
            }
        }

        try
        {
            p.Phase = BackupPhase.Listing;
            p.Message = Lang.T("Получаем список файлов с сервера…");
            var assets = await ImmichBackupApi.ListAllAssetsAsync(_client,
                new Progress<int>(n => p.Message = Lang.F("Получаем список файлов с сервера… {0:N0}", n)), ct);
            p.TotalFiles = assets.Count;

            p.Phase = BackupPhase.Database;
            // Dumps are handled before planning. BackupDumpsAsync assigns BytesToCopy, so the file
            // plan below adds to that value instead of replacing it.
            await BackupDumpsAsync(p, pause, ct);

            p.Phase = BackupPhase.Planning;
            p.Message = Lang.T("Сравниваем с копией…");
            // The manifest is keyed by asset id, which is why lookups below use a.Id.
            var known = manifest.GetAll();
            var meta = _extras();

            // Решаем, что нужно докачать, — по манифесту и размерам файлов.
            var plan = new List<(ServerAsset Asset, string Target, bool IsNew)>();
            var records = new Dictionary<string, BackupFile>();

            foreach (var a in assets)
            {
                ct.ThrowIfCancellationRequested();
                var rel = RelativePath(a.OriginalPath);
                var target = Path.Combine(_options.Root, FilesFolder, rel);

                known.TryGetValue(a.Id, out var old);

                var info = new FileInfo(target);
                // When the server reports no size, this check passes without looking at the disk;
                // existence is tested separately in the conditions that use it.
                var sized = a.Size is null || (info.Exists && info.Length == a.Size);

                // A file counts as already copied only if it exists, its size matches, and a
                // manifest record has the same checksum and the same relative path. A changed
                // checksum or a moved server path forces a recopy.
                var cached = info.Exists && sized && old != null && old.Checksum == a.Checksum && old.RelPath == rel;

                // В манифесте этого файла нет — проверяем уже скопированный файл контрольной суммой.
                if (!cached && old == null && info.Exists && sized)
                {
                    p.Message = Lang.F("Сверяем уже скопированный файл {0}…", a.FileName);
                    // Files found on disk but absent from the manifest are hashed and compared
                    // with the server checksum in Sha1Async's Base64 form. The throwaway progress
                    // object keeps these bytes out of the run's totals.
                    cached = await Sha1Async(target, new BackupProgress(), ct) == a.Checksum;
                }

                meta.TryGetValue(a.Id, out var extras);
                // A record is built for every listed asset, cached or not. Its size falls back to
                // the local file length, then to 0, and the previous record's RestoredTo value is
                // passed on.
                records[a.Id] = new BackupFile(
                    a.Id, rel, a.Checksum, a.Size ?? (info.Exists ? info.Length : 0), a.FileName,
                    a.FileCreatedAt, a.IsFavorite, extras?.Rating, extras?.Description, extras?.AlbumsJson ?? "[]",
                    null, null, old?.RestoredTo);

                if (cached)
                {
                    p.FileSkipped();
                    // Cached files are still queued so fresh metadata such as rating, description
                    // and albums reaches the manifest without a copy.
                    pending.Enqueue(records[a.Id]);
                }
                else
                {
                    // IsNew is true only when the manifest had no record at all; FileCopied uses
                    // it to tell new files from updated ones.
                    plan.Add((a, target, old == null));
                }
            }

            // Writes the cached records before any copying starts.
            Flush();
            p.FilesToCopy = plan.Count;
            // Assets with unknown size add 0 to this total.
            var need = plan.Sum(x => x.Asset.Size ?? 0);
            p.BytesToCopy += need;

            // Throws an IOException when space is short; the general catch below turns that into
            // the Failed phase.
            EnsureFreeSpace(need);

            p.Phase = BackupPhase.Copying;
            p.Message = plan.Count == 0 ? Lang.T("Все файлы уже в копии.") : Lang.T("Копируем файлы…");
            // Paths used by the current listing; a previous copy is removed only if no asset uses its path now.
            var usedPaths = records.Values.Select(r => r.RelPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Cancellation of ct stops the loop with OperationCanceledException, which lands in
            // the Stopped branch.
            await Parallel.ForEachAsync(plan,
                new ParallelOptions { MaxDegreeOfParallelism = _options.Parallelism, CancellationToken = ct },
                async (item, token) =>
                {
                    await pause.WaitAsync(token);
                    p.CurrentFile = item.Asset.FileName;
                    // When this returns false, no record is queued, so the manifest keeps whatever
                    // it held before for this asset.
                    var ok = await CopyFileAsync(item.Asset, item.Target, p, pause, token);
                    if (ok)
                    {
                        p.FileCopied(item.IsNew);
                        // If the asset moved, for example from 2023/a.jpg to 2024/a.jpg, the old
                        // copy is deleted after the new one succeeds. The deletion is skipped when
                        // any current asset still uses the old path, compared case-insensitively.
                        if (known.TryGetValue(item.Asset.Id, out var prev) && prev.RelPath != records[item.Asset.Id].RelPath
                            && !usedPaths.Contains(prev.RelPath))
                            TryDelete(Path.Combine(_options.Root, FilesFolder, prev.RelPath));
                        // Сохраняем запись сразу — и в памяти, и в манифесте — так копия
                        // защищена, даже если выполнение прервут до конца прогона.
                        pending.Enqueue(records[item.Asset.Id]);
                        // Writes to the manifest at most once per 200 copied files, bounding how
                        // much is lost if the process dies.
                        Flush(200);
                    }
                });

            p.CurrentFile = null;
            Flush();            // записи последних файлов

            p.Phase = BackupPhase.Cleanup;
            p.Message = Lang.T("Обрабатываем удалённые на сервере…");

            var onServer = assets.Select(a => a.Id).ToHashSet();
            // The query is lazy and runs inside MoveDeleted. Records already marked deleted are
            // excluded so they are not moved a second time.
            var gone = known.Values
                .Where(f => f.DeletedAt == null && !onServer.Contains(f.AssetId));

            // Что удалили на сервере — переносим в _Удалённые.
            MoveDeleted(manifest, gone, p);
            // Runs after MoveDeleted, so files marked in this run are never older than the limit
            // and survive the purge.
            PurgeDeleted(manifest);

            WriteReadme();

            // Counts only the files folder; dumps and deleted files are not included.
            p.BackupBytes = FolderSize(Path.Combine(_options.Root, FilesFolder));
            p.Phase = BackupPhase.Done;
            p.Message = p.ErrorFiles == 0 ? Lang.T("Копия готова.")
                : Lang.F("Копия готова, но {0} файлов не удалось скопировать.", p.ErrorFiles);
        }
        catch (OperationCanceledException)
        {
            p.Phase = BackupPhase.Stopped;
            p.Message = Lang.T("Остановлено. В следующий раз копирование продолжится с этого места.");
            error = Lang.T("остановлено");
        }
        catch (Exception ex)
        {
            p.Phase = BackupPhase.Failed;
            p.Message = Lang.T("Ошибка: ") + ex.Message;
            error = ex.Message;
        }
        finally
        {
            // Flushing here saves records for files copied before a stop or an error. Any phase
            // other than Done or Stopped is recorded as "failed".
            Flush();
            manifest.FinishRun(runId, p.Phase == BackupPhase.Done ? "ok" : p.Phase == BackupPhase.Stopped ? "stopped" : "failed", p, error);
        }
    }

    /// <summary>Проверяет копию: наличие каждого файла и его контрольную сумму по манифесту.</summary>
    public async Task<List<string>> VerifyAsync(BackupProgress p, PauseGate pause, CancellationToken ct)
    {
        var manifest = new BackupManifest(_options.Root);
        // Records marked deleted are skipped because their files have moved out of the files
        // folder.
        var files = manifest.GetAll().Values.Where(f => f.DeletedAt == null).ToList();

        p.Phase = BackupPhase.Verifying;
        p.TotalFiles = files.Count;
        // Sha1Async adds every hashed chunk to p, so the byte total here is the amount to hash
        // rather than to copy.
        p.BytesToCopy = files.Sum(f => f.Size);
        p.Message = Lang.T("Проверяем целостность копии…");

        var bad = new System.Collections.Concurrent.ConcurrentBag<string>();
        await Parallel.ForEachAsync(files,
            new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct },
            async (f, token) =>
            {
                await pause.WaitAsync(token);
                var path = Path.Combine(_options.Root, FilesFolder, f.RelPath);
                p.CurrentFile = f.FileName;

                var ok = System.IO.File.Exists(path);
                if (ok)
                {
                    ok = await Sha1Async(path, p, token) == f.Checksum;
                }

                if (!ok)
                {
                    // The returned asset ids can be passed to ScheduleRedownload.
                    bad.Add(f.AssetId);
                    p.Error(Lang.F("Повреждён или отсутствует: {0}", f.RelPath));
                }

                p.FileChecked();
            });

        p.CurrentFile = null;
        p.Phase = BackupPhase.Done;
        p.Message = bad.IsEmpty ? Lang.T("Все файлы целы.")
            : Lang.F("Найдено повреждённых или отсутствующих файлов: {0}.", bad.Count);
        return bad.ToList();
    }

    /// <summary>
    /// Выбрасывает файлы из копии, чтобы при следующем резервном копировании они скачались заново.
    /// Файлы удаляются из папки копии, их записи — из манифеста.
    /// </summary>
    public void ScheduleRedownload(IEnumerable<string> assetIds)
    {
        var manifest = new BackupManifest(_options.Root);
        var all = manifest.GetAll();
        var ids = assetIds.ToList();

        foreach (var id in ids)
        {
            // Ids missing from the manifest skip the file deletion but still go to Remove below.
            if (!all.TryGetValue(id, out var f)) continue;
            TryDelete(Path.Combine(_options.Root, FilesFolder, f.RelPath));
        }

        manifest.Remove(ids);
    }

    // ------------------------------------------------------------------
    // Дампы базы — ночные бэкапы Immich, лежат в подпапке database корня копии.
    // ------------------------------------------------------------------

    private async Task BackupDumpsAsync(BackupProgress p, PauseGate pause, CancellationToken ct)
    {
        var folder = Path.Combine(_options.Root, DatabaseFolder);
        Directory.CreateDirectory(folder);

        List<DatabaseDump> dumps;
        // Only ImmichApiException is treated as non-fatal; any other exception propagates and
        // fails the whole run.
        try { dumps = await ImmichBackupApi.ListDatabaseDumpsAsync(_client, ct); }
        catch (ImmichApiException ex)
        {
            p.Error(Lang.T("Дампы базы недоступны (нужны права администратора): ") + ex.Message);
            return;
        }

        // Names with directory parts are dropped so a dump cannot be written outside the folder.
        // The remaining names are sorted descending by ordinal order and the first KeepDumps are
        // kept; with KeepDumps 3 and five dumps, the three greatest names stay.
        var toKeep = dumps.Where(d => IsPlainFileName(d.FileName))
            .OrderByDescending(d => d.FileName, StringComparer.Ordinal).Take(_options.KeepDumps).ToList();
        p.DumpsTotal = toKeep.Count;
        // Assigns rather than adds, and counts only dumps that are missing locally or differ in
        // size.
        p.BytesToCopy = toKeep
            .Where(d =>
            {
                var path = Path.Combine(folder, d.FileName);
                return !File.Exists(path) || new FileInfo(path).Length != d.Size;
            })
            .Sum(d => d.Size);

        foreach (var dump in toKeep)
        {
            await pause.WaitAsync(ct);
            var target = Path.Combine(folder, dump.FileName);

            // Equal length is the only check; dump contents are not hashed.
            if (File.Exists(target) && new FileInfo(target).Length == dump.Size)
            {
                p.DumpsDownloaded++;
                continue;
            }

            p.Message = Lang.F("Скачиваем дамп базы {0}…", dump.FileName);
            p.CurrentFile = dump.FileName;

            // Downloading to a .part file means an interrupted transfer never carries the final
            // name. File.Create truncates any leftover .part on the next attempt.
            var part = target + ".part";
            await using (var file = File.Create(part))
            {
                await ImmichBackupApi.DownloadDatabaseDumpAsync(_client, dump.FileName, file,
                    n => p.AddBytes(n), ct);
            }
            File.Move(part, target, overwrite: true);
            p.DumpsDownloaded++;
        }

        // Лишние дампы — самые старые — не храним.
        foreach (var db in new DirectoryInfo(folder).GetFiles("*.sql.gz")
                     .OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(_options.KeepDumps))
        {
            TryDelete(db.FullName);
        }
    }

    // ------------------------------------------------------------------
    // Обработка удалённых на сервере
    // ------------------------------------------------------------------

    private void MoveDeleted(BackupManifest manifest, IEnumerable<BackupFile> gone, BackupProgress p)
    {
        // The folder name uses the local date, while DeletedAt below is stored in UTC.
        var day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var records = new List<BackupFile>();

        foreach (var f in gone)
        {
            var from = Path.Combine(_options.Root, FilesFolder, f.RelPath);
            // This path is relative to the root, not to the files folder, which is why
            // PurgeDeleted combines it with the root.
            var relDeleted = Path.Combine(DeletedFolder, day, f.RelPath);
            var to = Path.Combine(_options.Root, relDeleted);

            try
            {
                // A file already missing locally is still marked deleted, so its record leaves the
                // active set.
                if (File.Exists(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Move(from, to, overwrite: true);
                }

                records.Add(f with { DeletedAt = DateTime.UtcNow, DeletedPath = relDeleted });
                p.DeletedFileMoved();
            }
            catch (IOException ex)
            {
                p.Error(Lang.F("Не удалось перенести удалённый файл {0}: {1}", f.RelPath, ex.Message));
            }
        }

        manifest.Upsert(records);
    }

    /// <summary>Физически удаляет файлы, которые долго лежат в _Удалённые.</summary>
    private void PurgeDeleted(BackupManifest manifest)
    {
        // With KeepDeletedDays 30, records whose DeletedAt is more than 30 days old are purged.
        var limit = DateTime.UtcNow.AddDays(-_options.KeepDeletedDays);
        var expired = manifest.GetAll().Values
            .Where(f => f.DeletedAt is { } d && d < limit)
            .ToList();

        foreach (var f in expired)
        {
            if (f.DeletedPath is { } rel) TryDelete(Path.Combine(_options.Root, rel));
        }

        // Records are removed even when TryDelete could not delete their file.
        manifest.Remove(expired.Select(f => f.AssetId));
    }

    private void EnsureFreeSpace(long needed)
    {
        // Checks the drive that holds the root; a drive that is not ready skips the check
        // entirely.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_options.Root))!);
        if (!drive.IsReady) return;

        // Оставляем запас в 1 ГБ, чтобы копирование не встало на полпути.
        if (drive.AvailableFreeSpace < needed + (1L << 30))
        {
            // The 1 GiB margin means that copying 5 GB requires about 6 GB free.
            throw new IOException(Lang.F(
                "Недостаточно места на диске {0}: нужно {1:0.0} ГБ, свободно {2:0.0} ГБ.",
                drive.Name, needed / 1024.0 / 1024 / 1024, drive.AvailableFreeSpace / 1024.0 / 1024 / 1024));
        }
    }

    private void WriteReadme()
    {
        var text = """
            Резервная копия библиотеки Immich, сделанная PhotoDesk.

            files\        — оригиналы фото и видео в той же структуре, что и папка хранения сервера (UPLOAD_LOCATION).
                            Для полного восстановления её содержимое копируется в UPLOAD_LOCATION нового сервера.
            database\     — ночные дампы базы Immich (.sql.gz). Восстанавливаются через Immich
                            («Администрирование → Обслуживание») или мастером восстановления в PhotoDesk.
            _Удалённые\   — файлы, удалённые на сервере; хранятся ограниченное время для точечного восстановления.
            manifest.db   — список файлов с контрольными суммами SHA-1, альбомами, избранным и рейтингом.

            Фото из «Личной папки» Immich (защищённой PIN-кодом) в копию не попадают.
            """;

        // Rewritten on every successful run.
        File.WriteAllText(Path.Combine(_options.Root, "README.txt"), text);
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Путь файла внутри папки files: путь оригинала на сервере без префикса папки хранения;
    /// файлы вне неё попадают в подпапку <c>external</c>.
    /// </summary>
    public static string RelativePath(string originalPath)
    {
        // Backslashes are normalized first so prefix matching and splitting work the same for
        // either separator.
        var path = originalPath.Replace('\\', '/');
        var prefix = new[] { "/data/", "/usr/src/app/upload/" }
            .FirstOrDefault(x => path.StartsWith(x, StringComparison.Ordinal));

        // "/data/library/u1/a.jpg" becomes "library/u1/a.jpg", while "/mnt/photos/a.jpg" becomes
        // "external/mnt/photos/a.jpg".
        path = prefix == null ? "external/" + path.TrimStart('/') : path[prefix.Length..];

        // Символы, недопустимые в именах файлов, и части «.» и «..» заменяем на «_».
        var invalid = Path.GetInvalidFileNameChars();
        // Empty segments are dropped and ".." becomes "__", so the result can never climb out of
        // the files folder. The parts are rejoined with the platform separator.
        return Path.Combine(path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part is "." or ".."
                ? new string('_', part.Length)
                : new string(part.Select(c => invalid.Contains(c) ? '_' : c).ToArray()))
            .ToArray());
    }

    /// <summary>
    /// Accepts only a bare file name, with no directory component and not "." or "..".
    /// </summary>
    private static bool IsPlainFileName(string fileName)
        => !string.IsNullOrEmpty(fileName)
           && fileName is not ("." or "..")
           && Path.GetFileName(fileName) == fileName;

    /// <summary>
    /// Reads in 1 MB chunks and reports each to p. The Base64 digest matches the checksum format
    /// used by the server listing and the manifest.
    /// </summary>
    private static async Task<string> Sha1Async(string path, BackupProgress p, CancellationToken ct)
    {
        using var sha = SHA1.Create();
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var buffer = new byte[1024 * 1024];
        int n;
        while ((n = await file.ReadAsync(buffer, ct)) > 0)
        {
            sha.TransformBlock(buffer, 0, n, null, 0);
            p.AddBytes(n);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToBase64String(sha.Hash!);
    }

    /// <summary>
    /// Returns 0 when the folder does not exist.
    /// </summary>
    public static long FolderSize(string folder)
        => Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0;

    /// <summary>
    /// I/O and access errors are swallowed, so a locked or protected file simply stays in place.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
