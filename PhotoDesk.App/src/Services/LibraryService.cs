/*
 * Keeps a per-user local copy of the Immich library and runs its background synchronization, then
 * serves page queries from that copy or, when it has no data, from live server calls. A repeating
 * UI-dispatcher timer calls TickAsync, which reconnects or runs SyncNowAsync. A sync first replays
 * queued offline edits, then runs SyncService on the thread pool, then AutoAlbumService, and
 * finally starts thumbnail prefetch. User edits go through ApplyAsync, which tries the server
 * first and queues the operation when the network fails. Sync does nothing until OpenForUser has
 * opened a database, and the timer runs only after Start; LibraryChanged and prefetch progress
 * reach subscribers through Post.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>
/// Снимок библиотеки Immich на диске и периодическая фоновая синхронизация.
/// Сетевой ввод-вывод идёт на потоках пула; подписчики (страницы) получают события
/// <see cref="LibraryChanged"/> уже в потоке пользовательского интерфейса.
/// </summary>
public sealed class LibraryService
{
    /// <summary>
    /// While connected, a full sync is attempted at most this often; with the 15-second timer, a
    /// sync starts on the first tick at least five minutes after the previous attempt.
    /// </summary>
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// While disconnected, reconnect tries are spaced at least this far apart, so with 15-second
    /// ticks roughly every second tick tries.
    /// </summary>
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Upper bound on concurrent thumbnail downloads in StartPrefetch.
    /// </summary>
    private const int PrefetchParallelism = 3;

    /// <summary>
    /// Set by Start; while it is null, Post runs actions on the calling thread.
    /// </summary>
    private DispatcherQueue? _ui;
    private DispatcherQueueTimer? _timer;
    private SyncService? _sync;
    /// <summary>
    /// Shared by reconnects and syncs; MinValue makes the elapsed time on the first non-demo tick
    /// exceed both intervals.
    /// </summary>
    private DateTime _lastSyncAttempt = DateTime.MinValue;

    /// <summary>
    /// Non-null while a prefetch run owns it; StartPrefetch refuses to start a second run until
    /// this is cleared.
    /// </summary>
    private CancellationTokenSource? _prefetchCts;
    /// <summary>
    /// Guards SyncNowAsync against overlapping runs; _syncAgain records a request that arrived
    /// during a run so that one extra pass follows it.
    /// </summary>
    private bool _syncing;
    private bool _syncAgain;

    /// <summary>Открытая база для текущей учётной записи; null до входа.</summary>
    public LibraryDb? Db { get; private set; }

    /// <summary>
    /// False both when no database is open and when the open one reports no data, which sends most
    /// queries below to their live-server or empty fallbacks.
    /// </summary>
    public bool HasData => Db?.HasData ?? false;

    public LibraryActivity Activity { get; private set; } = LibraryActivity.Idle;

    /// <summary>Записей добавлено за текущую синхронизацию (ход строки состояния).</summary>
    public int SyncedRecords { get; private set; }

    /// <summary>Ход догрузки эскизов: готово / всего локальных.</summary>
    public int PrefetchDone { get; private set; }
    public int PrefetchTotal { get; private set; }

    /// <summary>Сменилась активность или ход синхронизации.</summary>
    public event Action? StatusChanged;

    /// <summary>Библиотека изменилась; поднимается в потоке UI.</summary>
    public event Action? LibraryChanged;

    /// <summary>
    /// Reset to null at the start of each sync and set from the exception that ended it.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>Запускает периодическую синхронизацию; вызывается однократно после входа.</summary>
    public void Start(DispatcherQueue ui)
    {
        _ui = ui;
        _timer = ui.CreateTimer();
        // The tick is only a polling rate; SyncInterval and ReconnectInterval decide whether a
        // tick does any work.
        _timer.Interval = TimeSpan.FromSeconds(15);
        _timer.IsRepeating = true;
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
    }

    /// <summary>Открывает базу пользователя (вызывать после входа).</summary>
    public void OpenForUser(string userId)
    {
        // Reopening for the same user keeps the existing database and sync service.
        if (Db?.UserId == userId) return;
        // A running prefetch holds the previous database, so it is stopped before Db is replaced.
        CancelPrefetch();
        // One database file per user id under the settings data directory.
        Db = new LibraryDb(Path.Combine(SettingsStore.DataDir, $"library-{userId}.db")) { UserId = userId };
        _sync = new SyncService(Db);
        RaiseLibraryChanged();
    }

    private async Task TickAsync()
    {
        var connection = AppServices.Connection;
        if (PhotoDesk.Core.Demo.DemoMode.IsOn) return; // демо-режим работает без сети
        if (connection.Client is null)
        {
            // With no client, a reconnect is tried only when 30 seconds have passed since the last
            // attempt of either kind.
            if (DateTime.UtcNow - _lastSyncAttempt < ReconnectInterval) return;
            _lastSyncAttempt = DateTime.UtcNow; // считаем попыткой, иначе сеть долбится раз в 15 с
            // A sync follows the reconnect only when ConnectAsync returns null; any other result
            // leaves the next try to a later tick.
            if (await App.Window.ConnectAsync() is null) await SyncNowAsync();
            return;
        }

        // Example: if the last attempt was 4 minutes 50 seconds ago the tick does nothing; the
        // tick 15 seconds later sees 5 minutes 5 seconds and syncs.
        if (DateTime.UtcNow - _lastSyncAttempt >= SyncInterval)
            await SyncNowAsync();
    }

    public async Task SyncNowAsync()
    {
        // A call during a running sync returns at once without waiting; it only flags that one
        // more pass is wanted, and several such calls still produce a single extra pass.
        if (_syncing)
        {
            _syncAgain = true;
            return;
        }
        // Sync needs an open database and a connected client whose credentials allow syncing;
        // otherwise nothing changes, not even _lastSyncAttempt.
        if (Db is null || _sync is null || AppServices.Connection.Client is not { Credentials.CanSync: true } client)
            return;

        _syncing = true;
        // Stamped before the work, so a failed sync also counts as an attempt and TickAsync waits
        // the full interval before retrying.
        _lastSyncAttempt = DateTime.UtcNow;
        LastError = null;
        SetActivity(LibraryActivity.Syncing, 0);
        // Local copies keep this run on the database and sync service it started with, even if
        // OpenForUser swaps them meanwhile.
        var db = Db;
        var sync = _sync;
        try
        {
            // Queued offline edits go out before changes are pulled; a network error here skips
            // the pull and lands in the network catch below.
            await FlushPendingAsync(client, db);
            // Progress<int> posts reports to the synchronization context captured here, so when
            // this runs on the UI thread the record count updates there while RunAsync works on
            // the pool.
            var progress = new Progress<int>(n => SetActivity(LibraryActivity.Syncing, n));
            var result = await Task.Run(() => sync.RunAsync(client, progress, CancellationToken.None));
            if (result.Changes > 0)
                RaiseLibraryChanged();
            // Runs after every sync that did not throw, whether or not anything changed.
            await AutoAlbumService.RunAsync();
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Нет связи с сервером – закладка останется прежней, офлайн работаем по диску.
            LastError = "Нет связи с сервером";
            // Dropping the connection sends TickAsync back to timed reconnect attempts.
            AppServices.Connection.Disconnect();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            // Cleared before the rerun check so the recursive call below is not treated as
            // overlapping.
            _syncing = false;
            SetActivity(LibraryActivity.Idle);
        }

        // A pending request leads to one recursive sync; prefetch starts only from the last pass
        // of the chain.
        if (_syncAgain)
        {
            _syncAgain = false;
            await SyncNowAsync();
        }
        else
        {
            StartPrefetch(); // фоновая догрузка эскизов для просмотра без сети
        }
    }

    /// <summary>
    /// Sends queued operations in order; each entry leaves the queue only after it was sent or
    /// rejected by the server.
    /// </summary>
    private static async Task FlushPendingAsync(ImmichClient client, LibraryDb db)
    {
        var pending = await Task.Run(db.GetPending);
        foreach (var p in pending)
        {
            try
            {
                // A network error stops the loop and keeps this entry and all later ones queued;
                // exceptions other than network errors and ImmichApiException also propagate and
                // keep the entry.
                await SendAsync(client, p.Op);
            }
            catch (Exception ex) when (IsNetworkError(ex))
            {
                throw; // нет связи – останемся офлайн, очередь подождёт следующего входа
            }
            catch (ImmichApiException)
            {
                // ошибка сервера (удалён альбом/снимок) – повторять нет смысла
            }
            // Removal is per entry, so a flush broken midway resumes on the next sync without
            // resending entries that already went out.
            await Task.Run(() => db.RemovePending(p.Id));
        }
    }

    /// <summary>
    /// Применяет действие пользователя: сразу в локальной базе, затем на сервер. Без сети
    /// действие встаёт в очередь отложенной синхронизации.
    /// </summary>
    public async Task ApplyAsync(LibraryOp op)
    {
        var db = Db;
        var client = AppServices.Connection.Client;
        var queued = false;
        // Connected: send first; only a network failure marks the op for queuing, while any other
        // error propagates and the local database is not touched.
        if (client is not null)
        {
            try { await SendAsync(client, op); }
            catch (Exception ex) when (IsNetworkError(ex)) { queued = true; }
        }
        else if (db is null)
        {
            // Offline with no database, the op can be neither sent nor stored.
            throw new InvalidOperationException("Нет подключения к серверу.");
        }
        else
        {
            queued = true;
        }

        // The local change is applied whether it was sent or queued, so pages reflect it at once;
        // with no database a successful send only notifies.
        if (db is not null)
        {
            await Task.Run(() =>
            {
                db.ApplyLocally(op);
                // Queued ops are replayed by FlushPendingAsync at the next sync.
                if (queued) db.EnqueuePending(op);
            });
        }

        if (op.Kind == "favorite")
            AppServices.NotifyFavoritesChanged(op.Ids, op.Flag == true);
        // Ratings go straight to the shared Ratings store instead of a full LibraryChanged
        // refresh.
        if (op.Kind == "rating")
            Post(() => Ratings.Set(op.Ids, op.RatingValue)); // все страницы показывают звёзды
        else
            RaiseLibraryChanged();
    }

    /// <summary>
    /// Maps each op kind to its Immich call; an unknown kind completes without a request, so it is
    /// still applied locally and dropped from the queue on flush. album-cover uses only the first
    /// id.
    /// </summary>
    private static Task SendAsync(ImmichClient client, LibraryOp op) => op.Kind switch
    {
        "favorite" => client.UpdateAssetsAsync(op.Ids, isFavorite: op.Flag),
        "visibility" => client.UpdateAssetsAsync(op.Ids, visibility: op.Value),
        "trash" => client.TrashAssetsAsync(op.Ids),
        "restore" => client.RestoreFromTrashAsync(op.Ids),
        "album-add" => client.AddToAlbumAsync(op.Value!, op.Ids),
        "album-remove" => client.RemoveFromAlbumAsync(op.Value!, op.Ids),
        "rating" => client.SetRatingAsync(op.Ids, op.RatingValue),
        "album-cover" => client.SetAlbumCoverAsync(op.Value!, op.Ids[0]),
        _ => Task.CompletedTask
    };

    /// <summary>
    /// Walks the InnerException chain, so an exception wrapping an IOException several levels down
    /// still counts as a network error.
    /// </summary>
    public static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException
        || (ex.InnerException is { } inner && IsNetworkError(inner));

    /// <summary>
    /// Uses the local copy when it has data, otherwise the live server, otherwise an empty list.
    /// </summary>
    public async Task<List<AlbumDto>> GetAlbumsAsync() =>
        HasData ? await Task.Run(Db!.GetAlbums)
        : AppServices.Connection.Client is { } client ? await client.GetAlbumsAsync()
        : [];

    public async Task<List<PersonDto>> GetPeopleAsync() =>
        HasData ? await Task.Run(Db!.GetPeople)
        : AppServices.Connection.Client is { } client ? await client.GetAllPeopleAsync()
        : [];

    public async Task<List<MemoryDto>> GetOnThisDayAsync(DateOnly today)
    {
        // В демо-библиотеке воспоминаний нет – собираем их из снимков прошлых лет около этой даты.
        if (HasData)
        {
            // The local query is given the current UTC time, not the today argument.
            var items = await Task.Run(() => Db!.GetOnThisDay(DateTime.UtcNow));
            // Synthetic memories are built only in demo mode and only when the local query found
            // none.
            return items.Count == 0 && PhotoDesk.Core.Demo.DemoMode.IsOn
                ? DemoMemories(await QueryTimelineAsync(TimelineQuery.AllPhotos), today)
                : items;
        }
        // Without local data, the server answers if connected; otherwise the list is empty.
        return AppServices.Connection.Client is { } client
            ? await client.GetOnThisDayAsync(today)
            : [];
    }

    /// <summary>«Сегодня N лет назад» по дате съёмки – для демо-каталога снимков.</summary>
    private static List<MemoryDto> DemoMemories(List<LibraryAsset> assets, DateOnly today) =>
    [..assets
        .Where(a => !a.IsVideo)
        .Select(a => (a.Id, Date: DateTime.TryParse(a.LocalDateTime, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? (DateTime?)d : null))
        .Where(a => a.Date is { } d && d.Year < today.Year)
        .Select(a => (a.Id, Date: a.Date!.Value,
            Distance: Math.Abs((a.Date!.Value.Date - new DateTime(a.Date.Value.Year, today.Month,
                Math.Min(today.Day, DateTime.DaysInMonth(a.Date.Value.Year, today.Month)))).TotalDays)))
        .Where(a => a.Distance <= 60)
        .GroupBy(a => a.Date.Year)
        .Where(g => g.Count() >= 3)
        .OrderByDescending(g => g.Key)
        .Take(4)
        .Select(g =>
        {
            // Each year group holds images from earlier years within 60 days of this year's month
            // and day moved into that year, with the day clamped to the month length, so Feb 29
            // compares with Feb 28 in a non-leap year; years with fewer than three images are
            // dropped and the four newest remain.
            var memory = new MemoryDto
            {
                Id = "demo-" + g.Key,
                Data = new MemoryDataDto { Year = g.Key }
            };
            // Keeps the 12 shots closest to the anniversary, then lists them in chronological
            // order.
            memory.Assets.AddRange(g.OrderBy(a => a.Distance).Take(12).OrderBy(a => a.Date)
                .Select(a => new AssetDto { Id = a.Id, Type = "IMAGE", LocalDateTime = a.Date }));
            return memory;
        })];

    /// <summary>Файл комментариев демо-режима: сервер в демо не трогается.</summary>
    private static string DemoCommentsPath => Path.Combine(SettingsStore.DataDir, "demo-comments.json");

    /// <summary>Установить описание: через сервер и в локальной базе.</summary>
    public async Task SetDescriptionAsync(string assetId, string description)
    {
        // Outside demo mode the server must accept the change first; a missing client or failed
        // call throws before the local database is updated.
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
            await client.SetDescriptionAsync(assetId, description);
        }
        // Unlike SetDateTakenAsync, this raises no LibraryChanged.
        if (HasData) await Task.Run(() => Db!.SetDescription(assetId, description));
    }

    /// <summary>Задать дату съёмки; <paramref name="local"/> – местное время.</summary>
    public async Task SetDateTakenAsync(string assetId, DateTime local)
    {
        // The local offset is looked up for that moment, so a date in daylight-saving time gets
        // that season's offset.
        var taken = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
            await ImmichEditApi.SetDateTakenAsync(client, assetId, taken);
        }
        if (HasData) await Task.Run(() => Db!.SetDateTaken(assetId, taken));
        RaiseLibraryChanged();
    }

    /// <summary>Сверить даты снимков в библиотеке с датой, зашитой в имя файла (по всей базе).</summary>
    public Task<List<DateFix>> FindDateFixesAsync() => !HasData
        ? Task.FromResult(new List<DateFix>())
        : Task.Run(() => FileNameDates.FindFixes(Db!.GetFileNamesAndDates(), DateTime.Now));

    /// <summary>
    /// Записывает даты в Immich и в локальную базу библиотеки. Завершившиеся сохраняются –
    /// если отменить на середине, повторный запуск продолжит, а не начнётся заново.
    /// </summary>
    public async Task<int> SetDatesTakenAsync(IReadOnlyList<(string Id, DateTime Taken)> dates,
        IProgress<int> progress, CancellationToken ct)
    {
        // The client is resolved once up front: demo mode uses null and simulated delays;
        // otherwise a missing connection throws before any item is processed.
        var client = PhotoDesk.Core.Demo.DemoMode.IsOn
            ? null
            : AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
        var done = 0;
        try
        {
            // У Immich нет операции массовой правки даты – по одному запросу на снимок,
            // четырьмя потоками: последовательно тысячу снимков ждать очень долго.
            await Parallel.ForEachAsync(dates,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                async (item, token) =>
                {
                    // Each item gets the local offset valid on its own date.
                    var taken = new DateTimeOffset(item.Taken, TimeZoneInfo.Local.GetUtcOffset(item.Taken));
                    if (client is not null) await ImmichEditApi.SetDateTakenAsync(client, item.Id, taken, token);
                    else await Task.Delay(30, token); // демо-режим: имитируем сервер
                    // The local database is written from the parallel workers, each right after
                    // its server call succeeds.
                    if (HasData) Db!.SetDateTaken(item.Id, taken);
                    // Interlocked keeps the count exact across the four workers; reports arrive in
                    // completion order with values 1 through N.
                    progress.Report(Interlocked.Increment(ref done));
                });
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Also runs after cancellation or failure, so finished edits refresh pages; an
            // exception other than cancellation still propagates after this.
            if (done > 0) RaiseLibraryChanged();
        }
        // The number of completed items; after cancellation it is less than dates.Count.
        return done;
    }

    /// <summary>
    /// Комментарии к снимку из всех альбомов: каждый альбомный комментарий Immich хранится отдельной записью.
    /// </summary>
    public async Task<(List<(string Id, string Name)> Albums, List<PhotoComment> Comments)> GetCommentsAsync(string assetId)
    {
        // Albums come only from the local database; without local data the list is empty and no
        // server comments are requested.
        var albums = HasData ? await Task.Run(() => Db!.GetAlbumsOfAsset(assetId)) : [];
        var comments = new List<PhotoComment>();
        if (PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            comments = [.. ReadDemoComments().Where(c => c.AssetId == assetId)];
        }
        else if (AppServices.Connection.Client is { } client)
        {
            foreach (var (id, name) in albums)
            {
                // One request per album containing the asset; blank comments are skipped and a
                // missing user name becomes empty.
                var activities = await client.GetCommentsAsync(id, assetId);
                comments.AddRange(activities
                    .Where(a => !string.IsNullOrWhiteSpace(a.Comment))
                    .Select(a => new PhotoComment(assetId, id, name, a.User?.Name ?? "", a.Comment!, a.CreatedAt)));
            }
        }
        // у записей без имени альбома подставляем его по списку альбомов снимка
        foreach (var c in comments.Where(c => c.AlbumName.Length == 0).ToList())
            comments[comments.IndexOf(c)] = c with { AlbumName = albums.FirstOrDefault(a => a.Id == c.AlbumId).Name ?? "" };
        // Entries with an empty album name, as demo comments have, take the name from this asset's
        // album list, or stay empty if the album isn't there; the merged list is sorted by
        // creation time.
        return (albums, comments.OrderBy(c => c.CreatedAt).ToList());
    }

    public async Task AddCommentAsync(string albumId, string assetId, string text)
    {
        if (PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            var comments = ReadDemoComments();
            // Demo comments are saved with an empty album name; GetCommentsAsync fills it in when
            // reading.
            comments.Add(new PhotoComment(assetId, albumId, "", PhotoDesk.Core.Demo.DemoMode.User.Name, text, DateTime.Now));
            // Rewrites the whole file with the appended list.
            await File.WriteAllTextAsync(DemoCommentsPath, JsonSerializer.Serialize(comments));
        }
        else
        {
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
            await client.AddCommentAsync(albumId, assetId, text);
        }
    }

    private static List<PhotoComment> ReadDemoComments()
    {
        // Any read or parse failure, including a missing file, yields an empty list, so the next
        // AddCommentAsync write replaces the file with just its own comment.
        try { return JsonSerializer.Deserialize<List<PhotoComment>>(File.ReadAllText(DemoCommentsPath)) ?? []; }
        catch (Exception) { return []; }
    }

    public async Task MergePeopleAsync(string keepId, IReadOnlyCollection<string> mergedIds,
        string name, DateOnly? birthDate)
    {
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
            // The kept person gets the name and birth date before the others merge into it; a
            // failure in either call throws before the local merge.
            await ImmichFacesApi.UpdatePersonAsync(client, keepId, name, birthDate);
            await ImmichFacesApi.MergePeopleAsync(client, keepId, mergedIds);
        }
        if (HasData) await Task.Run(() => Db!.MergePeople(keepId, mergedIds, name, birthDate));
        RaiseLibraryChanged();
    }

    /// <summary>День рождения человека: на сервере и в локальной базе.</summary>
    public async Task SetBirthDateAsync(string personId, DateOnly? date)
    {
        // Unlike UpdatePersonAsync there is no demo-mode branch, so this always needs a connected
        // client.
        await (AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich."))
            .SetPersonBirthDateAsync(personId, date);
        if (HasData) await Task.Run(() => Db!.SetBirthDate(personId, date));
        RaiseLibraryChanged();
    }

    public async Task UpdatePersonAsync(string personId, string name, DateOnly? date)
    {
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn)
        {
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
            await ImmichFacesApi.UpdatePersonAsync(client, personId, name, date);
        }
        if (HasData) await Task.Run(() => Db!.UpdatePerson(personId, name, date));
        RaiseLibraryChanged();
    }

    /// <summary>
    /// Places come only from the local copy; the list is empty without it.
    /// </summary>
    public Task<List<PlaceSummary>> GetPlacesAsync(int limit) => HasData
        ? Task.Run(() => Db!.GetPlaces(limit))
        : Task.FromResult(new List<PlaceSummary>());

    /// <summary>Значения для выпадающих списков поиска (страна, камера, тип, фотограф).</summary>
    public Task<List<string>> GetDistinctAsync(string field, string? whereField = null, string? whereValue = null) => HasData
        ? Task.Run(() => Db!.GetDistinct(field, whereField, whereValue))
        : Task.FromResult(new List<string>());

    /// <summary>Подсказки строки поиска: люди и места, похожие на введённый текст.</summary>
    public Task<List<Suggestion>> SuggestAsync(string text) => HasData && text.Trim().Length >= 2
        ? Task.Run(() => Db!.Suggest(text, 4))
        : Task.FromResult(new List<Suggestion>());

    /// <summary>Точки для карты «Места».</summary>
    public Task<List<MapPoint>> GetMapPointsAsync() => HasData
        ? Task.Run(() => Db!.GetMapPoints())
        : Task.FromResult(new List<MapPoint>());

    /// <summary>Описания снимков для подсказок (без сети).</summary>
    public Task<Dictionary<string, string>> GetDescriptionsAsync(IReadOnlyList<string> ids) => HasData
        ? Task.Run(() => Db!.GetDescriptions(ids))
        : Task.FromResult(new Dictionary<string, string>());

    /// <summary>Оценки по всей библиотеке – для фильтра «не ниже N звёзд» в поиске.</summary>
    public Task<Dictionary<string, int>> GetAllRatingsAsync() => HasData
        ? Task.Run(() => Db!.GetAllRatings())
        : Task.FromResult(new Dictionary<string, int>());

    /// <summary>Обновить страницу из базы без ожидания сети (после правок, сделанных вне Immich).</summary>
    public void NotifyChanged() => RaiseLibraryChanged();

    // --- Страницы: работают из локальной базы снимка, при её отсутствии – живым запросом ---

    public Task<List<LibraryAsset>> GetAssetsAsync(IReadOnlyList<string> ids) => HasData
        ? Task.Run(() => Db!.GetAssets(ids))
        : Task.FromResult(new List<LibraryAsset>());

    /// <summary>
    /// Ratings for the given ids come only from the local database.
    /// </summary>
    public Task<Dictionary<string, int>> GetRatingsAsync(IReadOnlyList<string> ids) => HasData
        ? Task.Run(() => Db!.GetRatings(ids))
        : Task.FromResult(new Dictionary<string, int>());

    /// <summary>Размеры файлов библиотеки из локальной базы (без сети).</summary>
    public Task<HashSet<long>> GetFileSizesAsync() => HasData
        ? Task.Run(() => Db!.GetFileSizes())
        : Task.FromResult(new HashSet<long>());

    /// <summary>
    /// No live fallback: without local data the timeline is empty.
    /// </summary>
    public Task<List<LibraryAsset>> QueryTimelineAsync(TimelineQuery query) => HasData
        ? Task.Run(() => Db!.QueryTimeline(query))
        : Task.FromResult(new List<LibraryAsset>());

    public async Task<List<LibraryAsset>> SearchAsync(SearchFilter filter)
    {
        // Free text goes to server smart search, capped at 250 results; filters without text run
        // against the local database.
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            // Поиск по описанию выполняет сервер; фильтры по людям, датам и местам работают и без сети.
            var client = AppServices.Connection.Client
                ?? throw new InvalidOperationException("Поиск по описанию работает только при подключении к серверу. Фильтры по людям, датам и местам доступны и без сети.");
            var assets = await client.SmartSearchAsync(filter, 250);
            // Server results become LibraryAsset values with invariant local time and width/height
            // aspect, e.g. 4000×3000 gives 1.333, falling back to 1 when a dimension is missing or
            // zero.
            return [..assets.Select(a => new LibraryAsset(a.Id,
                a.LocalDateTime?.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                a.IsVideo, a.IsFavorite,
                a.Width > 0 && a.Height > 0 ? (double)a.Width.Value / a.Height.Value : 1, a.Thumbhash))];
        }
        // Without text, searching needs local data.
        if (!HasData) throw new InvalidOperationException("Фильтры станут доступны после первой синхронизации библиотеки.");
        return await Task.Run(() => Db!.Search(filter));
    }

    public Task<List<PersonSummary>> GetPeopleSummaryAsync(int limit) => HasData
        ? Task.Run(() => Db!.GetPeopleSummary(limit))
        : Task.FromResult(new List<PersonSummary>());

    public Task EnforcePreviewLimitAsync()
    {
        // Cast to long before multiplying: 2048 MB is 2,147,483,648 bytes, one more than
        // int.MaxValue.
        var limit = (long)AppServices.Settings.Current.PreviewCacheLimitMb * 1024 * 1024;
        return Task.Run(() => AppServices.Media.EnforceLimit(MediaKind.Preview, limit));
    }

    public async Task<AssetDetailDto?> GetAssetDetailAsync(string id)
    {
        if (AppServices.Connection.Client is { } client)
        {
            // Live detail is preferred; a network error falls back to the stored copy only when a
            // database is open, otherwise it propagates.
            try { return await client.GetAssetAsync(id); }
            catch (Exception ex) when (IsNetworkError(ex) && Db is not null)
            {
                // нет связи – берём то, что сохранено при синхронизации
            }
        }
        var db = Db;
        // With no client and no database the result is null.
        return db is null ? null : await Task.Run(() => db.GetAssetDetail(id));
    }

    /// <summary>Фоновая догрузка миниатюр локальных снимков. Отменяется при входе/выходе.</summary>
    public void StartPrefetch()
    {
        // Starts only when enabled in settings, a database is open, a client is connected and no
        // run is in progress.
        if (!AppServices.Settings.Current.PrefetchThumbnails || Db is null
            || AppServices.Connection.Client is null || _prefetchCts is not null) return;

        var cts = _prefetchCts = new CancellationTokenSource();
        var db = Db;
        _ = Task.Run(async () =>
        {
            try
            {
                // All work runs on the pool; done starts at the number of thumbnails already
                // cached.
                var all = db.AllBrowsableAssetIds();
                var missing = all.Where(id => !AppServices.Media.Contains(id, MediaKind.Thumbnail)).ToList();
                var total = all.Count;
                var done = total - missing.Count;
                // Example: 1000 browsable assets with 400 cached gives a first report of 400/1000.
                Post(() => SetPrefetch(done, total));
                await Parallel.ForEachAsync(missing,
                    new ParallelOptions { MaxDegreeOfParallelism = PrefetchParallelism, CancellationToken = cts.Token },
                    async (id, ct) =>
                    {
                        // Losing the connection mid-run ends the loop as a cancellation.
                        if (AppServices.Connection.Client is null) throw new OperationCanceledException();
                        await AppServices.Media.GetAsync(id, MediaKind.Thumbnail);
                        var n = Interlocked.Increment(ref done);
                        // Reports every 50th count and the last; counts include the cached ones,
                        // so the example then reports 450, 500, up to 1000.
                        if (n % 50 == 0 || n == total) Post(() => SetPrefetch(n, total));
                    });
            }
            catch (OperationCanceledException) { }
            finally
            {
                Post(() =>
                {
                    // Clears the field only if no newer run has replaced it after CancelPrefetch,
                    // so a finishing old run cannot unblock a second concurrent one.
                    if (ReferenceEquals(_prefetchCts, cts)) _prefetchCts = null;
                    // Resets to Idle only when prefetch still owns the status, leaving a running
                    // sync's activity alone.
                    if (Activity == LibraryActivity.Prefetching) SetActivity(LibraryActivity.Idle);
                });
            }
        });
    }

    public void CancelPrefetch()
    {
        // Clearing right after the cancel lets StartPrefetch begin a new run before the old one
        // has finished.
        _prefetchCts?.Cancel();
        _prefetchCts = null;
    }

    private void SetPrefetch(int done, int total)
    {
        PrefetchDone = done;
        PrefetchTotal = total;
        // During a sync the activity stays Syncing and only StatusChanged fires, so the counters
        // update without hiding the sync.
        if (!_syncing) SetActivity(done < total ? LibraryActivity.Prefetching : LibraryActivity.Idle);
        else StatusChanged?.Invoke();
    }

    private void SetActivity(LibraryActivity activity, int? records = null)
    {
        Activity = activity;
        // A null count keeps the previous record count.
        if (records is not null) SyncedRecords = records.Value;
        StatusChanged?.Invoke();
    }

    private void RaiseLibraryChanged()
    {
        Post(() => LibraryChanged?.Invoke());
    }

    private void Post(Action action)
    {
        // Runs inline on the UI thread or before Start; otherwise it is queued, and TryEnqueue's
        // result is ignored.
        if (_ui is null || _ui.HasThreadAccess) action();
        else _ = _ui.TryEnqueue(() => action());
    }

}
