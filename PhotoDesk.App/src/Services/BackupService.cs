using Microsoft.UI.Dispatching;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Services;

/// <summary>
/// Состояние резервного копирования, общее для всего приложения: идёт ли копия сейчас
/// (её видно с любой вкладки), когда была последняя копия и не пора ли запустить новую.
/// Саму копию ведёт BackupEngine из PhotoDesk.Core.
/// </summary>
public sealed class BackupService
{
    /// <summary>Раз в сутки копия запускается сама, если у неё включён авторежим.</summary>
    private static readonly TimeSpan AutoInterval = TimeSpan.FromHours(24);
    /// <summary>Автокопия не запускается раньше, чем пройдёт этот срок после старта программы.</summary>
    private static readonly TimeSpan AutoStartDelay = TimeSpan.FromMinutes(1);
    /// <summary>Столько секунд хранится история скорости для графика.</summary>
    public const int SpeedHistorySeconds = 180;
    /// <summary>Прошло так много без копии, а папка задана, стоит напомнить (иконка на переходе).</summary>
    public static readonly TimeSpan OverdueAfter = TimeSpan.FromDays(7);

    private readonly List<double> _speed = [];
    private DispatcherQueueTimer? _timer;
    private CancellationTokenSource? _cts;
    private long _lastBytes;
    private DateTime _lastAutoCheck = DateTime.MinValue;
    private DateTime _appStarted;

    /// <summary>Задание, которое выполняется сейчас (или None).</summary>
    public BackupJob Job { get; private set; } = BackupJob.None;
    /// <summary>Идёт ли сейчас копия.</summary>
    public bool IsRunning => Job != BackupJob.None;
    /// <summary>Вызывается, когда меняется состояние (старт, прогресс, финиш). Подписчики перезапрашивают данные.</summary>
    public event Action? Updated;
    /// <summary>Пауза текущего задания.</summary>
    public PauseGate Pause { get; private set; } = new();
    /// <summary>Подробности текущего запуска.</summary>
    public BackupProgress Progress { get; private set; } = new();
    /// <summary>Папка резервной копии.</summary>
    public string? Folder => AppServices.Settings.Current.BackupFolder;
    /// <summary>Когда началось текущее или последнее задание.</summary>
    public DateTime? JobStarted { get; private set; }
    /// <summary>История скорости за последние минуты.</summary>
    public IReadOnlyList<double> SpeedHistory => _speed;
    /// <summary>Файлы, которые копия нашла повреждёнными при последней проверке.</summary>
    public List<string> DamagedFiles { get; private set; } = [];

    /// <summary>
    /// Включена копия, но последней не было или она была давно (<see cref="OverdueAfter"/>):
    /// тогда переход подсвечивается, чтобы напомнить.
    /// </summary>
    public bool IsOverdue =>
        AppServices.Settings.Current is { BackupFolder: not null } s
        && (s.LastBackupUtc is not { } last || DateTime.UtcNow - last > OverdueAfter);

    /// <summary>Запускает таймер, который отслеживает состояние копии и должен ли запуститься авторежим.</summary>
    public void Start(DispatcherQueue ui)
    {
        _appStarted = DateTime.UtcNow;
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    private void Tick()
    {
        // While a job runs, the tick only samples speed and notifies; the auto-start logic below
        // is skipped, so it can never start a second job.
        if (IsRunning)
        {
            // Сбор скорости за секунду.
            long now = Progress.BytesCopied;
            // Bytes copied in the last second, in MiB; the clamp to zero keeps the graph from
            // going negative if the counter ever drops. Example: going from 10 485 760 to 15 728
            // 640 bytes gives 5.0.
            _speed.Add(Math.Max(0, (now - _lastBytes) / 1024.0 / 1024.0));
            _lastBytes = now;
            // Trimmed to SpeedHistorySeconds entries, one per tick, so at a one-second interval
            // the graph covers about three minutes.
            if (_speed.Count > SpeedHistorySeconds) _speed.RemoveAt(0);
            Updated?.Invoke();
            return;
        }
        if (DemoMode.IsOn) return;

        // Авторежим нужен не чаще раза в минуту, этого хватает, чтобы поймать исход суток.
        if (DateTime.UtcNow - _lastAutoCheck < TimeSpan.FromMinutes(1)) return;
        // The check time is recorded before the conditions are tested, so even a refused attempt
        // waits a full minute before the next try.
        _lastAutoCheck = DateTime.UtcNow;
        var s = AppServices.Settings.Current;
        if (!s.BackupAuto || s.BackupFolder is null) return;
        if (DateTime.UtcNow - _appStarted < AutoStartDelay) return; // дать программе загрузиться
        // LastBackupUtc is set only after a run that reaches Done, so failed or stopped runs leave
        // the auto backup due and it is retried on the next minute check.
        if (s.LastBackupUtc is { } last && DateTime.UtcNow - last < AutoInterval) return; // ещё рано
        if (!CanRunNow(out _)) return; // условия не выполнены (нет связи, подключение через интернет и пр.), подождём
        _ = StartBackupAsync();
    }

    /// <summary>Можно ли сейчас делать копию (папка, связь, условия подключения), и почему нет, если нельзя.</summary>
    public bool CanRunNow(out string? reason)
    {
        var s = AppServices.Settings.Current;
        reason = null;
        if (s.BackupFolder is null) reason = "Выберите папку для резервной копии.";
        else if (DemoMode.IsOn) reason = null;
        else if (AppServices.Connection.Client is null) reason = "Нет связи с сервером.";
        else if (s.BackupLocalOnly && AppServices.Connection.Route != ConnectionRoute.Local) reason = "Копирование разрешено только в локальной сети, а сейчас подключение через интернет.";
        return reason is null;
    }

    /// <summary>Средняя скорость за последние секунды.</summary>
    public double AverageSpeed(int seconds) =>
        _speed.TakeLast(seconds).ToList() is { Count: > 0 } last ? last.Average() : 0;

    /// <summary>Оставшееся время по средней скорости; null, если скорость ещё не известна.</summary>
    public TimeSpan? Remaining
    {
        get
        {
            double avg = AverageSpeed(30);
            long left = Progress.BytesToCopy - Progress.BytesCopied;
            // Below 0.05 MiB/s the estimate would swing wildly, so null is returned. Example: 300
            // MiB left at an average of 10 MiB/s gives 30 seconds.
            return avg > 0.05 && left > 0 ? TimeSpan.FromSeconds(left / 1024.0 / 1024.0 / avg) : null;
        }
    }

    /// <summary>Делает обычную копию в выбранной папке (новые/изменённые файлы, бэкап БД).</summary>
    public Task StartBackupAsync() => RunAsync(BackupJob.Backup, async (engine, p, pause, ct) =>
    {
        await engine.RunAsync(p, pause, ct);
        if (p.Phase == BackupPhase.Done)
        {
            AppServices.Settings.Current.LastBackupUtc = DateTime.UtcNow;
            AppServices.Settings.Save();
        }
    });

    /// <summary>Сверяет копию с сервером и запоминает повреждённые файлы.</summary>
    public Task StartVerifyAsync() => RunAsync(BackupJob.Verify, async (engine, p, pause, ct) =>
    {
        // The damaged list is replaced only when verification completes; if it throws or is
        // cancelled, the previous list and LastVerifyUtc stay as they were.
        DamagedFiles = await engine.VerifyAsync(p, pause, ct);
        AppServices.Settings.Current.LastVerifyUtc = DateTime.UtcNow;
        AppServices.Settings.Save();
    });

    /// <summary>Перезакачивает файлы, которые проверка нашла повреждёнными.</summary>
    public async Task RepairAsync()
    {
        var engine = CreateEngine();
        if (engine is null || DamagedFiles.Count == 0) return;
        // The list is kept in a local before being cleared, so the redownload schedule still gets
        // the files; clearing happens only after scheduling succeeds.
        var files = DamagedFiles;
        await Task.Run(() => engine.ScheduleRedownload(files));
        DamagedFiles = [];
        // Repair itself is an ordinary backup run; the scheduled files are fetched again by it. If
        // another job is already running, that start returns without doing anything.
        await StartBackupAsync();
    }

    public void PauseJob() { Pause.Pause(); Updated?.Invoke(); }
    public void ResumeJob() { Pause.Resume(); Updated?.Invoke(); }

    /// <summary>Останавливает задание; уже скопированное остаётся.</summary>
    public void Stop()
    {
        // Resuming before cancelling matters: a job parked in the pause gate would otherwise never
        // reach a point where it notices the cancellation.
        Pause.Resume();
        _cts?.Cancel();
    }

    /// <summary>Создаёт движок копирования из текущих настроек.</summary>
    private BackupEngine? CreateEngine()
    {
        var settings = AppServices.Settings.Current;
        var client = AppServices.Connection.Client;
        if (client is null || settings.BackupFolder is null) return null;

        var db = AppServices.Library.Db;
        var opts = new BackupOptions(settings.BackupFolder, settings.BackupKeepDumps,
            settings.BackupKeepDeletedDays, 3);
        // The extras are read lazily through the callback, and an empty dictionary stands in when
        // the library database is not open.
        return new BackupEngine(client, opts, () => db?.GetBackupExtras() ?? new Dictionary<string, AssetExtras>());
    }

    /// <summary>
    /// Общий запуск: с заданием работают и копия, и сверка, у них
    /// общий прогресс, пауза и остановка.
    /// </summary>
    private async Task RunAsync(BackupJob job, Func<BackupEngine, BackupProgress, PauseGate, CancellationToken, Task> work)
    {
        // Only one job at a time: a second start while copying or verifying simply returns, so
        // callers get a completed task with no error and no Updated event.
        if (IsRunning) return; // одно задание за раз
        // Прогресс создаётся заново и задаётся ДО любой асинхронной паузы, иначе экран,
        // который подпишется на Updated после первого await, не увидит состояние.
        Progress = new BackupProgress();
        if (DemoMode.IsOn) { await RunDemoAsync(job); return; }
        BackupEngine? engine = null;
        // The engine is created only after CanRunNow passes; when the folder is set but the client
        // is missing, why explains it, and the generic text covers only a null engine with no
        // reason.
        if (!CanRunNow(out var why) || (engine = CreateEngine()) is null)
        {
            Progress.Phase = BackupPhase.Failed;
            Progress.Message = why ?? "Резервное копирование сейчас недоступно.";
            Updated?.Invoke();
            return;
        }

        Job = job;
        Pause = new PauseGate();
        _cts = new CancellationTokenSource();
        _speed.Clear();
        _lastBytes = 0;
        JobStarted = DateTime.Now;
        Updated?.Invoke();

        var p = Progress;
        var gate = Pause;
        var ct = _cts.Token;
        try
        {
            // The engine, progress, pause gate and token are captured in locals first, so the
            // background work keeps the objects it started with even if a later job replaces these
            // fields; the engine runs off the UI thread while Tick keeps reading Progress.
            await Task.Run(() => work(engine, p, gate, ct));
        }
        catch (Exception ex)
        {
            p.Phase = BackupPhase.Failed;
            p.Message = "Ошибка: " + ex.Message;
        }
        finally
        {
            Job = BackupJob.None;
            _cts = null;
            Updated?.Invoke();
        }
    }

    private async Task RunDemoAsync(BackupJob job)
    {
        Job = job;
        Pause = new PauseGate();
        _cts = new CancellationTokenSource();
        _speed.Clear();
        _lastBytes = 0;
        JobStarted = DateTime.Now;
        Updated?.Invoke();
        var p = Progress;
        // In demo mode only cancellation is turned into a Stopped state; any other exception
        // escapes to the caller.
        try { await Task.Run(() => DemoMode.SimulateBackupAsync(p, Pause, _cts.Token)); }
        catch (OperationCanceledException) { p.Phase = BackupPhase.Stopped; p.Message = "Остановлено."; }
        finally { Job = BackupJob.None; _cts = null; Updated?.Invoke(); }
    }

    /// <summary>
    /// Закачивает файл из копии обратно в библиотеку (восстановление удалённого):
    /// возвращает новый id. Избранное возвращается через пометку о закачке.
    /// </summary>
    public async Task<string> RestoreToServerAsync(BackupFile file)
    {
        var folder = Folder ?? throw new InvalidOperationException("Папка копии не выбрана.");
        var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером.");
        // A file deleted on the server sits at its DeletedPath; otherwise it is looked up under
        // files/RelPath inside the backup folder.
        var path = Path.Combine(folder, file.DeletedPath ?? Path.Combine("files", file.RelPath));
        if (!File.Exists(path)) throw new FileNotFoundException("Файл не найден в копии: " + path);

        var modified = File.GetLastWriteTimeUtc(path);
        // The capture time falls back to the file's modification time when Taken is unknown.
        var (newId, _) = await ImmichUploadApi.UploadAssetAsync(
            client, path, file.FileName, file.Taken ?? modified, modified, file.IsFavorite);

        // Оценка возвращается отдельным запросом.
        if (file.Rating is { } r)
            await client.SetRatingAsync([newId], r);

        // Альбомы, которые ещё существуют; удалённые остаются только в записи копии.
        var albums = await client.GetAlbumsAsync();
        var existing = albums.Select(a => a.Id).ToHashSet();
        // Only albums still on the server get the restored file; ids of albums deleted since the
        // backup are skipped without error.
        using (var doc = System.Text.Json.JsonDocument.Parse(file.AlbumsJson))
            foreach (var a in doc.RootElement.EnumerateArray())
                if (a.TryGetProperty("id", out var id) && id.GetString() is { } aid && existing.Contains(aid))
                    await client.AddToAlbumAsync(aid, [newId]);

        // В истории копии запись теперь относится к новому файлу: новая копия не унаследует удаление.
        new BackupManifest(folder).Upsert([file with { RestoredTo = newId }]);
        return newId;
    }

    /// <summary>Сводка по выбранной папке копии для раздела настроек.</summary>
    public BackupSummary GetSummary()
    {
        string? folder = Folder;
        if (DemoMode.IsOn)
            return DemoSummary();
        if (folder is null || !Directory.Exists(folder))
            return new(0, 0, 0, null, [], [], null);

        var manifest = new BackupManifest(folder);
        var all = manifest.GetAll().Values.ToList();
        // Dump names are sorted descending by name, which puts the newest first only when the
        // names carry a sortable timestamp.
        var dumps = Directory.Exists(Path.Combine(folder, "database"))
            ? new DirectoryInfo(Path.Combine(folder, "database")).GetFiles("*.sql.gz")
                .OrderByDescending(f => f.Name).ToList()
            : [];
        long? free = null;
        // Free space is optional: any failure reading the drive, such as a network path, leaves it
        // null instead of breaking the summary.
        try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception) { }

        return new(
            Files: all.Count(f => f.DeletedAt is null),
            Bytes: all.Where(f => f.DeletedAt is null).Sum(f => f.Size),
            DeletedOnServer: all.Count(f => f.DeletedAt is not null && f.RestoredTo is null),
            FreeSpace: free,
            Dumps: dumps.Select(d => (d.Name, d.Length)).ToList(),
            Runs: manifest.GetRuns(10),
            Deleted: all.Where(f => f.DeletedAt is not null && f.RestoredTo is null).ToList());
    }

    private static BackupSummary DemoSummary()
    {
        var day = DateTime.Today;
        var runs = Enumerable.Range(1, 6).Select(i => new BackupRun(
            100 - i, day.AddDays(-i).AddHours(20), day.AddDays(-i).AddHours(20).AddMinutes(4 + i % 3),
            "ok", 14000 + i * 40, 30 + i * 7, i % 2, 13900, 0, (40 + i * 13) * 1024L * 1024L,
            i % 3 == 0 ? 2 : 0, null)).ToList();
        var dumps = Enumerable.Range(0, 14).Select(i =>
            ($"immich-db-backup-{day.AddDays(-i):yyyyMMdd}T020000-v3.3.1-pg14.18.sql.gz", 48L * 1024 * 1024 + i * 90000)).ToList();
        return new(14382, 96400L * 1024 * 1024, 0, 1_240 * 1024L * 1024 * 1024, dumps, runs, []);
    }
}

/// <summary>Сводка по папке резервной копии: файлы, объём, свободное место, дампы БД, запуски и удалённое на сервере.</summary>
public sealed record BackupSummary(
    int Files,
    long Bytes,
    int DeletedOnServer,
    long? FreeSpace,
    List<(string Name, long Bytes)> Dumps,
    List<BackupRun> Runs,
    List<BackupFile>? Deleted);
