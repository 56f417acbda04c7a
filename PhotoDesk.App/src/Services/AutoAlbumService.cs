using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>
/// Слой автоальбома над библиотекой: хранилище правил, выборка, массовая запись, события.
/// </summary>
public static class AutoAlbumService
{
    const int Batch = 500;

    /// <summary>Новые фото под правила разложены — формам достаточно обновить счётчики.</summary>
    public static event Action<IReadOnlyList<AutoAlbumResult>>? Filled;

    /// <summary>
    /// Применение пополняет альбом асинхронным запросом — одновременные обходы считывали
    /// бы один и тот же остаток seen и добавляли совпадения дважды.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>Правила лежат в каталоге пользователя: хранилище следует за аккаунтом.</summary>
    static AutoAlbumStore? _store;
    static string? _storeUser;

    static AutoAlbumStore? Store
    {
        get
        {
            // The store is rebuilt whenever the signed-in user changes, so one user's rules never
            // serve another.
            var userId = AppServices.Library.Db?.UserId;
            if (userId == null) return null;
            if (_storeUser != userId)
            {
                _store = new AutoAlbumStore(AutoAlbumStore.PathFor(SettingsStore.DataDir, userId));
                _storeUser = userId;
            }
            return _store;
        }
    }

    /// <summary>Правило альбома или null, если он не автоальбом.</summary>
    public static AutoAlbumRule? Get(string albumId) => Store?.Get(albumId);

    /// <summary>Стал ли альбом автоальбомом (со стороны метки на карточке).</summary>
    public static bool IsAuto(string albumId) => Get(albumId) is not null;

    /// <summary>Только что добавленные фото — они выделенные, сутки; дальше просто фото альбома.</summary>
    public static IReadOnlyCollection<string> RecentlyAdded(string albumId)
    {
        var rule = Get(albumId);
        if (rule is null) return new List<string>();
        // An entry exactly one day old already counts as expired here, while the sweep in RunAsync
        // removes only entries older than one day.
        return rule.Recent.Where(r => DateTime.UtcNow - r.Value < TimeSpan.FromDays(1)).Select(r => r.Key).ToList();
    }

    /// <summary>
    /// Сколько совпавшего окажется в альбоме. В seen уже есть и то, что принес сам
    /// автоальбом — такое выходит из общего числа, чтобы не смущать «будет добавлено».
    /// </summary>
    public static Task<AutoAlbumPreview> PreviewAsync(AutoAlbumQuery query, AutoAlbumRule? existing)
        => Task.Run(() =>
        {
            var db = AppServices.Library.Db;
            if (db is null) return new AutoAlbumPreview(0, 0, 0);
            var matches = db.AutoAlbumMatches(query);
            var album = db.AlbumAssetIds(query.AlbumId);
            var seen = existing?.Seen ?? new HashSet<string>();
            // Ids the rule has already seen but that are not in the album count as skipped, not as
            // to be added.
            var would = matches.Count(id => !album.Contains(id) && !seen.Contains(id));
            var skipped = matches.Count(id => !album.Contains(id) && seen.Contains(id));
            return new AutoAlbumPreview(matches.Count(album.Contains), would, skipped);
        });

    /// <summary>
    /// Сохранение правила. Если выбрано «добавить имеющиеся», все совпадения переходят в
    /// альбом, а не в seen. «Вернуть удалённое вручную» снимает из seen всё, чего нет
    /// в альбоме — иначе правило, раз добавив, не вернуло бы удалённое.
    /// Прошедший обход вернёт итог добавленного — для окна сразу после сохранения.
    /// </summary>
    public static async Task<AutoAlbumResult?> SaveAsync(AutoAlbumRule rule, bool addExisting,
        bool restoreRemoved)
    {
        var store = Store;
        var db = AppServices.Library.Db;
        if (store is null || db is null) throw new InvalidOperationException("Библиотека ещё не загружена.");

        // Расчёт и запись не на UI-потоке: правило может зацепить несколько тысяч записей
        await Task.Run(() =>
        {
            var matched = db.AutoAlbumMatches(rule.Query);
            var album = db.AlbumAssetIds(rule.AlbumId);
            if (restoreRemoved)
                rule.Seen.RemoveWhere(id => !album.Contains(id));
            // Without addExisting, current matches are marked as seen, so only photos that match
            // later are added.
            if (!addExisting) rule.Seen.UnionWith(matched);
            store.Save(rule);
        });
        // Прогон кормит формы первого открытия результатом
        return (await RunAsync(rule.AlbumId)).FirstOrDefault();
    }

    /// <summary>Убирает автоальбом; фото остаются — ведут себя как выбранное вручную.</summary>
    public static void Remove(string albumId) => Store?.Remove(albumId);

    /// <summary>
    /// Ручное удаление из альбома: id уходят в seen, чтобы правило, совпадающее
    /// и впредь, не вернуло их. «Вернуть удалённое» потом снова очищает их из seen.
    /// </summary>
    public static void MarkRemoved(string albumId, IEnumerable<string> ids)
    {
        var store = Store;
        var rule = store?.Get(albumId);
        if (rule is null) return;
        // Ids are enumerated twice, so the sequence passed in must be repeatable.
        rule.Seen.UnionWith(ids);
        // Отметка «недавно добавлено» снимается сразу
        foreach (var id in ids) rule.Recent.Remove(id);
        store.Save(rule);
    }

    /// <summary>
    /// Прогон: фото, совпавшие с правилом и ещё не добавленные, складываются пакетами.
    /// onlyAlbumId — только один альбом (после сохранения, чтобы не гонять остальные).
    /// </summary>
    public static async Task<IReadOnlyList<AutoAlbumResult>> RunAsync(string? onlyAlbumId = null)
    {
        var store = Store;
        var db = AppServices.Library.Db;
        if (store is null || db is null) return Array.Empty<AutoAlbumResult>();

        var demo = DemoMode.IsOn;
        var client = AppServices.Connection.Client;
        if (client is null && !demo) return Array.Empty<AutoAlbumResult>();

        // The gate is taken only after the early returns, so those paths never need to release it.
        await Gate.WaitAsync();
        var results = new List<AutoAlbumResult>();
        try
        {
            var albums = await Task.Run(db.GetAlbums);
            // Альбом мог быть удалён на сервере — тогда осиротевшее правило убирается.
            var present = albums.ToDictionary(a => a.Id);

            foreach (var rule in store.All.Where(r => onlyAlbumId is null || r.AlbumId == onlyAlbumId))
            {
                // A rule whose album is no longer in the local album list is deleted here, before
                // any matching work for it.
                if (!present.TryGetValue(rule.AlbumId, out var album)) { store.Remove(rule.AlbumId); continue; }

                var (todo, mine) = await Task.Run(() =>
                {
                    var matches = db.AutoAlbumMatches(rule.Query);
                    var current = db.AlbumAssetIds(rule.AlbumId);
                    return (matches.Where(id => !current.Contains(id) && !rule.Seen.Contains(id)).ToList(),
                            matches.Where(current.Contains).ToList());
                });
                // Уже состоящее в альбоме — тоже «раз», а не «каждый раз заново»
                rule.Seen.UnionWith(mine);

                try
                {
                    // Each chunk holds at most 500 ids; for example, 1234 pending ids go out as
                    // 500, 500 and 234.
                    foreach (var chunk in todo.Chunk(Batch))
                    {
                        // In demo mode, or when the connection has no client, only the local
                        // library is changed and nothing is sent to the server.
                        if (!demo && client is not null)
                            await client.AddToAlbumAsync(rule.AlbumId, chunk);
                        await Task.Run(() => db.ApplyLocally(
                            new LibraryOp("album-add", chunk, Value: rule.AlbumId)));
                        // One timestamp is shared by the whole chunk, so its ids leave the recent
                        // set together one day later.
                        var at = DateTime.UtcNow;
                        foreach (var id in chunk)
                        {
                            // Ids are added to Seen only after the server and local write succeed,
                            // so an exception partway through leaves the rest of the chunk for a
                            // later run.
                            rule.Seen.Add(id);
                            rule.Recent[id] = at;
                        }
                    }
                }
                catch (ImmichApiException ex)
                {
                    // Не зафиксированное в seen доберётся на следующем прогоне.
                    App.Log($"Автоальбом «{album.AlbumName}»: сервер не принял фото: {ex.Message}");
                }
                finally
                {
                    // Сутковой метки не держим и в случае отказа сервера: старые записи
                    // так и висели бы
                    foreach (var id in rule.Recent.Where(r => DateTime.UtcNow - r.Value > TimeSpan.FromDays(1))
                                 .Select(r => r.Key).ToList())
                        rule.Recent.Remove(id);
                    // This timestamp is written even when no chunk was accepted, so it marks the
                    // last attempt, not the last success.
                    rule.LastRunUtc = DateTime.UtcNow;
                    // В результат — только реально добавленное: посылка может прерваться ошибкой сервера
                    var added = todo.Count(rule.Recent.ContainsKey);
                    if (added > 0)
                    {
                        rule.LastAdded = added;
                        rule.LastAddedUtc = DateTime.UtcNow;
                        results.Add(new AutoAlbumResult(rule.AlbumId, album.AlbumName, added));
                    }
                    store.Save(rule);
                }
            }
        }
        finally { Gate.Release(); }

        if (results.Count > 0)
        {
            AppServices.Library.NotifyChanged();
            // The event is raised on the window's dispatcher queue, since handlers update the UI;
            // it is skipped if there is no window.
            App.Window?.DispatcherQueue.TryEnqueue(() => Filled?.Invoke(results));
        }
        return results;
    }
}

/// <summary>Итог прогона для плашки: сколько добавлено и в какой альбом.</summary>
public sealed record AutoAlbumResult(string AlbumId, string AlbumName, int Added);
