/*
 * Runs uploads in the background and reports their progress to the UI. Start creates a one-second
 * timer on the UI dispatcher queue. Outside demo mode, Start also sets up folder watchers and
 * begins a first pass. The add, confirm, retry and watched-folder methods write to the UploadStore
 * on a worker thread and then call RunAsync. RunAsync repeats UploadEngine passes while new work
 * arrives during a pass, giving each pass a fresh Progress, PauseGate and cancellation source.
 * Tick samples bytes sent into the speed history while a pass runs, and otherwise decides when
 * watched folders are rescanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Settings;
using PhotoDesk.Core.Upload;

namespace PhotoDesk.Services;

/// <summary>
/// Обёртка над <c>UploadEngine</c> для UI: фоновый цикл, прогресс, история скорости.
/// </summary>
public sealed class UploadService
{
    /// <summary>
    /// One sample is added per timer tick, so 180 samples cover about three minutes of the graph.
    /// </summary>
    public const int SpeedHistorySeconds = 180;

    public UploadStore Store { get; } = new(Path.Combine(SettingsStore.DataDir, "upload.db"));
    /// <summary>
    /// A new instance replaces this at the start of every pass and in CancelWaitingAsync, so
    /// readers should fetch it again after Updated rather than keep a reference.
    /// </summary>
    public UploadProgress Progress { get; private set; } = new();
    /// <summary>
    /// A new gate replaces this for every pass, so pausing affects only the pass that is current.
    /// </summary>
    public PauseGate Pause { get; private set; } = new();
    /// <summary>
    /// True from the start of a run loop (or demo run) until it finishes; it keeps RunAsync from
    /// starting a second loop alongside the first.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>История скорости МиБ/с — по одному отсчёту на секунду (для графика).</summary>
    public IReadOnlyList<double> SpeedHistory => _speed;
    /// <summary>
    /// Values are in MiB per second, and the list is cleared at the start of every pass.
    /// </summary>
    private readonly List<double> _speed = new();

    /// <summary>
    /// Both fields are assigned only in Start, so Start must run before the timer or queue are
    /// used.
    /// </summary>
    private DispatcherQueue _ui = null!;
    private DispatcherQueueTimer _timer = null!;
    /// <summary>
    /// Null while no pass runs, so Stop's null-conditional call does nothing then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds BytesSent as of the previous tick; each speed sample is the difference from it.
    /// </summary>
    private long _lastBytes;
    /// <summary>
    /// Set when RunAsync is called during a pass; the loop then makes one more pass to pick up the
    /// new queue entries.
    /// </summary>
    private bool _rerun;

    public event Action? Updated;

    /// <summary>
    /// In demo mode Start returns after starting the timer, so no watchers exist and nothing
    /// uploads until RunAsync is called.
    /// </summary>
    public void Start(DispatcherQueue ui)
    {
        _ui = ui;
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        if (DemoMode.IsOn) return; // в учебном режиме фоновая синхронизация не запускается
        RefreshWatchers();
        _ = RunAsync();
    }

    private void Tick()
    {
        if (IsRunning)
        {
            var bytes = Progress.BytesSent;
            // For example, BytesSent going from 10,485,760 to 15,728,640 adds 5.0. The clamp to
            // zero matters after CancelWaitingAsync swaps in a zeroed Progress without resetting
            // _lastBytes.
            _speed.Add(Math.Max(0, (bytes - _lastBytes) / 1024.0 / 1024.0));
            _lastBytes = bytes;
            // The 181st sample pushes out the oldest, so the list keeps at most 180.
            if (_speed.Count > SpeedHistorySeconds) _speed.RemoveAt(0);
            Updated?.Invoke();
            // No watch scanning happens while a pass is running.
            return;
        }
        // Папки проверяем раз в WatchRescan; наблюдатель дополнительно сигналит о свежих файлах —
        // после паузы в записи короткого WatchDebounce, чтобы не хватать файл посреди копирования.
        var rescan = DateTime.UtcNow - _lastWatchScan >= WatchRescan;
        // For example, a Created event at 12:00:00 causes a scan on the first tick at or after
        // 12:00:20; a later event moves that time forward.
        var changed = _watchChangeAt is { } changeAt && DateTime.UtcNow - changeAt >= WatchDebounce;
        if ((rescan || changed) && !DemoMode.IsOn && AppServices.Settings.Current.WatchedFolders.Count > 0
            && AppServices.Connection.Client != null)
            _ = ScanWatchedFoldersAsync();
    }

    private static readonly TimeSpan WatchRescan = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan WatchDebounce = TimeSpan.FromSeconds(20);

    // ------------------------------------------------------------ добавление

    /// <summary>Ручной ввод: файлы/папки из модалки; всегда запускает очередь.</summary>
    public async Task<int> AddManualAsync(IEnumerable<string> paths)
    {
        var list = paths.ToList();
        // ExpandPaths turns the chosen files and folders into a file list, and entries are queued
        // with no album and as unconfirmed. The result is the count Enqueue reports.
        var added = await Task.Run(() => Store.Enqueue(UploadEngine.ExpandPaths(list), null, "manual", confirmed: false));
        // This is awaited, so the call returns only after the run finishes. If a run is already
        // going, it returns at once and that run repeats.
        await RunAsync();
        return added;
    }

    /// <summary>Новые сканы → к альбому, с проверкой файла в фоне.</summary>
    public async Task AddScansAsync(IEnumerable<string> files, string albumId)
    {
        var list = files.ToList();
        await Task.Run(() => Store.Enqueue(list, albumId, "scan", confirmed: true));
        // Not awaited, so the caller gets control back as soon as the files are queued.
        _ = RunAsync();
    }

    /// <summary>Добавить найденные пачки в очередь.</summary>
    public async Task<int> AddFoundAsync(IReadOnlyList<(IReadOnlyList<string> Paths, string AlbumId)> groups,
                                         bool dateFromName)
    {
        var source = dateFromName ? "finder" : "manual";
        // Each group is queued with its own album, and the per-group counts are summed.
        var n = await Task.Run(() => groups.Sum(g => Store.Enqueue(g.Paths, g.AlbumId, source, confirmed: true)));
        _ = RunAsync();
        return n;
    }

    /// <summary>«Загрузил, можно прибирать» для альбома.</summary>
    public async Task ConfirmAsync(string albumId)
    {
        await Task.Run(() => Store.Confirm(albumId));
        await RunAsync();
    }

    /// <summary>«Отменить все неподготовленные»: обработка остановится после текущего,
    /// уже готовое уйдёт на сервер как обычно.</summary>
    public async Task CancelWaitingAsync()
    {
        await Task.Run(Store.CancelUnconfirmed);
        // A fresh Progress zeroes the counters that the UI shows.
        Progress = new UploadProgress();
        Updated?.Invoke();
    }

    public async Task RetryFailedAsync()
    {
        await Task.Run(Store.RetryFailed);
        await RunAsync();
    }

    // ------------------------------------------------------ наблюдаемые папки

    private readonly List<System.IO.FileSystemWatcher> _watchers = new();
    /// <summary>Когда толкало наблюдение, но ещё не проверяли: разбор отложен до паузы.</summary>
    private DateTime? _watchChangeAt;
    /// <summary>
    /// MinValue makes the first tick outside a pass qualify for a rescan.
    /// </summary>
    private DateTime _lastWatchScan = DateTime.MinValue;

    public async Task ScanWatchedFoldersAsync()
    {
        // Stamping the time and clearing the pending change before scanning means watcher events
        // that arrive during the scan trigger another one.
        _lastWatchScan = DateTime.UtcNow;
        _watchChangeAt = null;
        var folders = AppServices.Settings.Current.WatchedFolders.ToList();
        await Task.Run(() =>
        {
            // Folders that no longer exist are skipped without error.
            foreach (var folder in folders.Where(f => Directory.Exists(f.Path)))
                Store.Enqueue(UploadEngine.ExpandPaths(new[] { folder.Path }), folder.AlbumId, "watch", confirmed: true);
        });
        await RunAsync();
    }

    public void AddWatchedFolder(WatchedFolder folder)
    {
        var store = AppServices.Settings;
        // Matching ignores case, so re-adding a path replaces its old entry, album included.
        store.Current.WatchedFolders.RemoveAll(f => string.Equals(f.Path, folder.Path, StringComparison.OrdinalIgnoreCase));
        store.Current.WatchedFolders.Add(folder);
        store.Save();
        RefreshWatchers();
        // Scans right away instead of waiting up to ten minutes for the timer.
        _ = ScanWatchedFoldersAsync();
    }

    public void RemoveWatchedFolder(string path)
    {
        var store = AppServices.Settings;
        store.Current.WatchedFolders.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        store.Save();
        RefreshWatchers();
        Updated?.Invoke();
    }

    /// <summary>Слежение за новыми файлами: сигнал раньше 10-минутной проверки.</summary>
    private void RefreshWatchers()
    {
        // The old watchers are disposed first; otherwise each refresh would stack duplicate event
        // handlers.
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        foreach (var folder in AppServices.Settings.Current.WatchedFolders.Where(f => Directory.Exists(f.Path)))
        {
            // A folder whose watcher cannot be created is still rescanned every ten minutes.
            try
            {
                var w = new System.IO.FileSystemWatcher(folder.Path)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };
                // The handlers only record the time; Tick starts the scan once the debounce has
                // passed.
                w.Created += (_, _) => _watchChangeAt = DateTime.UtcNow;
                w.Renamed += (_, _) => _watchChangeAt = DateTime.UtcNow;
                _watchers.Add(w);
            }
            catch (Exception) { }
        }
    }

    public void PauseJob() { Pause.Pause(); Updated?.Invoke(); }
    public void ResumeJob() { Pause.Resume(); Updated?.Invoke(); }
    public void Stop() { Pause.Resume(); _cts?.Cancel(); }

    // ------------------------------------------------------------- итоги
    public double AverageSpeed(int seconds)
    {
        // With fewer samples than requested, all of them are averaged; with none, the result is 0.
        var recent = _speed.TakeLast(seconds).ToList();
        return recent.Count == 0 ? 0 : recent.Average();
    }

    public TimeSpan? Remaining
    {
        get
        {
            var speed = AverageSpeed(30);           // МиБ/с
            var left = Progress.BytesToSend - Progress.BytesSent;
            // The negated comparison also rejects NaN. For example, 300 MiB left at 2.5 MiB/s
            // gives 120 seconds.
            if (!(speed > 0.05) || left <= 0) return null;
            return TimeSpan.FromSeconds(left / 1024.0 / 1024.0 / speed);
        }
    }

    private async Task RunDemoAsync()
    {
        IsRunning = true;
        Progress = new UploadProgress();
        Pause = new PauseGate();
        _cts = new CancellationTokenSource();
        _speed.Clear();
        _lastBytes = 0;
        Updated?.Invoke();
        // Taking local copies means the worker uses this run's objects even if the fields are
        // replaced.
        var progress = Progress;
        var pause = Pause;
        var ct = _cts.Token;
        try
        {
            await Task.Run(() => DemoMode.SimulateUploadAsync(Store, progress, pause, ct));
        }
        catch (OperationCanceledException)
        {
            progress.Phase = UploadPhase.Stopped;
            progress.Message = "Остановлено.";
        }
        IsRunning = false;
        _cts = null;
        Updated?.Invoke();
    }

    /// <summary>Метаданные обрабатывает сервер в фоне: добираем их, когда он успел.</summary>
    private static async Task SyncAfterMetadataAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(20));
        await AppServices.Library.SyncNowAsync();
    }

    /// <summary>Запускает цикл загрузки на сервер, если он ещё не идёт.</summary>
    public async Task RunAsync()
    {
        // The caller returns at once and does not wait for the queued work.
        if (IsRunning) { _rerun = true; return; } // цикл перезапустится сам, когда дотянет до конца
        if (DemoMode.IsOn) { await RunDemoAsync(); return; }
        var client = AppServices.Connection.Client;
        // Without a connection nothing is started, and IsRunning stays false.
        if (client == null) return;

        IsRunning = true;
        do
        {
            _rerun = false;
            Progress = new UploadProgress();
            Pause = new PauseGate();
            _cts = new CancellationTokenSource();
            _speed.Clear();
            _lastBytes = 0;
            Updated?.Invoke();

            // The engine is built anew for each pass from the current client and the shared store.
            var engine = new UploadEngine(client, Store, 2);
            var progress = Progress;
            var pause = Pause;
            var ct = _cts.Token;
            await Task.Run(() => engine.RunAsync(progress, pause, ct));
            // Follow-up syncs run only when this pass uploaded at least one file.
            if (progress.Snapshot().Uploaded > 0)
            {
                _ = AppServices.Library.SyncNowAsync(); // появившиеся на сервере встанут в галерею
                _ = ScanService.ApplyPendingCaptionsAsync(); // подписи из прошлых прогонов — тоже
                // метаданные (дата съёмки, камера) сервер обрабатывает в фоне: добираем позже
                _ = SyncAfterMetadataAsync();
            }
        } while (_rerun && _cts?.IsCancellationRequested != true); // файлы, добавленные во время прогона
        // Reached when no rerun was requested or when Stop cancelled the pass, since cancellation
        // ends the loop even with _rerun set.
        IsRunning = false;
        _cts = null;
        Updated?.Invoke();
    }
}
