/*
 * Scans library photos for printed date stamps and keeps a record that survives restarts. RunAsync
 * takes candidate ids from the library database, skips ids already checked, and runs CheckAsync on
 * up to three photos at a time. Each result goes into the shared State under _lock. That state is
 * written as JSON to the data folder after every 50 checks and when the run ends. Start must be
 * called first: it sets the UI dispatcher and loads the saved state. Changed is raised on that
 * dispatcher after each step, and crops of found stamps are saved as PNG files.
 */
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Scan;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>Нашедшийся штамп даты.</summary>
public sealed record StampFind(string Id, int Year, int Month, int Day, string Text);

/// <summary>Раздел «Поиск штампов»: перебрать снимки и найти на них штамп даты.</summary>
/// <remarks>
/// Только чтение: даты на сервере не меняются. Проверенное (включая «штампа нет») и результаты
/// копятся, повторный запуск идёт с того места, где остановились.
/// </remarks>
public sealed class StampSearchService
{
    const int Parallelism = 3;
    /// <summary>
    /// Each run replaces the gate, so a pause left over from an earlier run does not carry over;
    /// callers must read Pause again after a run starts.
    /// </summary>
    PauseGate _pause = new();

    State _state = new();
    readonly object _lock = new();
    DispatcherQueue? _ui;
    /// <summary>
    /// Non-null exactly while RunAsync is running; IsRunning and Stop both depend on it.
    /// </summary>
    CancellationTokenSource? _cts;

    public PauseGate Pause => _pause;
    public bool IsRunning => _cts is not null;
    /// <summary>
    /// Also true after a restart, because both values come from the loaded state.
    /// </summary>
    public bool HasStarted => _state.Checked.Count > 0 || _state.Finished;
    public bool IsFinished => _state.Finished;
    public bool WithoutCameraOnly => _state.WithoutCameraOnly;
    public int Total => _state.Total;
    public int Checked { get { lock (_lock) return _state.Checked.Count; } }
    public string? LastError { get; private set; }
    public List<StampFind> Found { get { lock (_lock) return [.. _state.Found]; } }

    public event Action? Changed;

    static string StatePath => Path.Combine(SettingsStore.DataDir, "stamp-search.json");
    public static string PicturesDir => Path.Combine(SettingsStore.DataDir, "stamp-pictures");

    public void Start(DispatcherQueue ui)
    {
        _ui = ui;
        try
        {
            // Any read or parse failure starts over with an empty state.
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
        }
        catch (Exception) { _state = new State(); }
    }

    public async Task RunAsync(bool withoutCameraOnly)
    {
        if (IsRunning || AppServices.Library.Db is not { } db) return;
        // A different camera filter or a finished pass throws away progress and saved crops;
        // otherwise the run resumes.
        if (withoutCameraOnly != _state.WithoutCameraOnly || _state.Finished)
            Reset(withoutCameraOnly);

        _cts = new CancellationTokenSource();
        _pause = new PauseGate();
        LastError = null;
        var ct = _cts.Token;
        Raise();

        try
        {
            var all = await Task.Run(() => db.GetPhotoIdsForStampSearch(withoutCameraOnly), ct);
            _state.Total = all.Count;
            List<string> pending;
            // Ids checked earlier are skipped: with 1000 candidates and 400 already checked, 600
            // are left to process.
            lock (_lock) pending = [.. all.Where(id => !_state.Checked.Contains(id))];
            Directory.CreateDirectory(PicturesDir);

            var sinceSave = 0;
            await Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
                async (id, token) =>
                {
                    await _pause.WaitAsync(token);
                    var find = await CheckAsync(id, token);
                    lock (_lock)
                    {
                        // The id counts as checked even when CheckAsync returned null, so photos
                        // with no stamp, or that failed to decode, are not tried again.
                        _state.Checked.Add(id);
                        if (find is not null) _state.Found.Add(find);
                    }
                    // The counter is shared by the parallel workers; Interlocked makes exactly
                    // every 50th completion trigger a save.
                    if (Interlocked.Increment(ref sinceSave) % 50 == 0) Save();
                    Raise();
                });
            // Reached only when every pending id was processed; a stop or a connection error
            // leaves it false, so the next run resumes.
            _state.Finished = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { LastError = e.Message; }
        finally
        {
            // Saving here keeps the work done since the last 50-step save after a stop or an
            // error.
            Save();
            _cts?.Dispose();
            _cts = null;
            Raise();
        }
    }

    public void Stop() => _cts?.Cancel();

    public void Reset(bool withoutCameraOnly)
    {
        if (IsRunning) return;
        lock (_lock) _state = new State { WithoutCameraOnly = withoutCameraOnly };
        // The crops are deleted along with the state; a failed delete is ignored.
        try { if (Directory.Exists(PicturesDir)) Directory.Delete(PicturesDir, true); } catch (IOException) { }
        Save();
        Raise();
    }

    /// <summary>
    /// Returns null when there is no stamp, when the stamp lacks a month or day, or on any failure
    /// other than cancellation or a server error; a server error is rethrown and ends the whole
    /// run.
    /// </summary>
    static async Task<StampFind?> CheckAsync(string id, CancellationToken ct)
    {
        try
        {
            // Без подключения (и в демо-режиме) — через общий кэш.
            var client = AppServices.Connection.Client;
            // When connected and not in demo mode, the preview comes from the server; otherwise it
            // comes from the shared media cache.
            var bytes = client is not null && !DemoMode.IsOn
                ? await client.GetMediaAsync(id, MediaKind.Preview, ct)
                : await AppServices.Media.GetAsync(id, MediaKind.Preview);
            if (bytes is null) return null;

            // Example: a 3000×2000 preview gets 500 dpi, while a 300×200 one would get 50 and is
            // raised to 72.
            var image = WithPrintDpi(await EnhanceService.DecodeAsync(bytes));
            var stamp = await ScanService.ReadStampAsync(image);
            // Preview не всегда полон: на более крупном оригинальном файле можно
            // найти штамп, который не прочитался на preview.
            if (stamp is null && client is not null && !DemoMode.IsOn &&
                Math.Max(image.Width, image.Height) >= 1440 &&
                DateStamp.Find(image).Count > 0)
                try
                {
                    // The original is used only when the preview gave no stamp, its long side is
                    // at least 1440 and DateStamp.Find saw candidate areas; any failure here
                    // except cancellation keeps the preview result.
                    var full = WithPrintDpi(await EnhanceService.DecodeAsync(await ImmichEditApi.DownloadOriginalBytesAsync(client, id, false, ct)));
                    // The original replaces the preview only if it is wider.
                    if (full.Width > image.Width)
                    {
                        image = full;
                        stamp = await ScanService.ReadStampAsync(image);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException) { }
            if (stamp is not (var date, var text, var area)
                || date.Month is not int m || date.Day is not int d)
                return null;

            // Картинка — обрезка из снимка.
            await SavePictureAsync(DateStamp.Cut(image, area), Path.Combine(PicturesDir, id + ".png"));
            return new StampFind(id, date.Year, m, d, text);
        }
        catch (Exception e) when (e is HttpRequestException or ImmichApiException)
        {
            // Wrapping the error avoids the catch-all filter below, stops Parallel.ForEachAsync,
            // and the message becomes LastError.
            throw new InvalidOperationException("Нет связи с сервером Immich: " + e.Message, e);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Плотность по длинной стороне снимка, не меньше 72.</summary>
    static PixelImage WithPrintDpi(PixelImage image) =>
        image with { Dpi = Math.Max(72, Math.Max(image.Width, image.Height) / 6) };

    /// <summary>PNG-изображение из BGRA8-растра.</summary>
    static async Task SavePictureAsync(PixelImage image, string path)
    {
        using var stream = File.Create(path);
        using var ras = stream.AsRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ras);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)image.Width, (uint)image.Height, 96, 96, image.Bgra);
        await encoder.FlushAsync();
    }

    void Save()
    {
        try
        {
            string json;
            // The state is serialized under the lock so workers cannot change it mid-write; the
            // file write happens outside the lock.
            lock (_lock) json = JsonSerializer.Serialize(_state);
            File.WriteAllText(StatePath, json);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Posts from worker threads to the UI dispatcher; before Start sets it, nothing is raised.
    /// </summary>
    void Raise() => _ui?.TryEnqueue(() => Changed?.Invoke());

    sealed class State
    {
        public int Total { get; set; }
        public bool Finished { get; set; }
        public bool WithoutCameraOnly { get; set; } = true;
        public HashSet<string> Checked { get; set; } = new();
        public List<StampFind> Found { get; set; } = new();
    }
}
