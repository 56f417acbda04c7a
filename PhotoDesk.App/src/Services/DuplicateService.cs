/*
 * Finds groups of likely duplicate photos and removes the chosen copies, with a way to undo the
 * last removal. FindAsync hashes each candidate's thumbnail, keeping the results in a JSON cache
 * under the data folder. It then adds pair hints from matching name and size and from the Immich
 * server, and hands everything to Duplicates.Find. RemoveAsync moves albums, favorite, rating and
 * description onto the kept photo and trashes the copies. It logs their ids first, so
 * UndoLastAsync can restore the newest log's ids and mark that log as undone.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>Поиск дубликатов: шаг 1 — свои группы по dHash, шаг 2 — встроенный бэкенд Immich.</summary>
public static class DuplicateService
{
    /// <summary>
    /// Cache of photo id to 64-bit hash, shared across runs so only photos not yet hashed are
    /// decoded again.
    /// </summary>
    private static string HashesPath => Path.Combine(SettingsStore.DataDir, "dup-hashes.json");
    /// <summary>
    /// Each removal writes a timestamped id list here; undone lists get renamed to end in
    /// .undone.json.
    /// </summary>
    private static string LogDir => Path.Combine(SettingsStore.DataDir, "duplicates");

    /// <summary>
    /// Полный поиск: считает dHash всем фото без хеша и объединяет результаты обоих источников.
    /// progress сообщает (обработано, всего-для-хеширования).
    /// </summary>
    public static async Task<List<DupGroup>> FindAsync(IProgress<(int Done, int Total)> progress, CancellationToken ct)
    {
        var db = AppServices.Library.Db;
        if (db is null || !AppServices.Library.HasData) return [];
        var photos = await Task.Run(db.GetDuplicateCandidates, ct);
        var hashes = ReadHashes();

        // Only photos missing from the cache are hashed; progress totals count just these.
        var todo = photos.Where(p => !hashes.ContainsKey(p.Id)).ToList();
        int done = 0;
        progress.Report((0, todo.Count));
        await Parallel.ForEachAsync(todo, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (photo, _) =>
            {
                ulong hash = 0;
                try
                {
                    var thumb = await AppServices.Media.GetAsync(photo.Id, MediaKind.Thumbnail);
                    if (thumb is not null) hash = await HashAsync(thumb);
                }
                catch { /* файл не прочитался — пропускаем */ }
                // A hash of 0 counts as "not computed", so failed or missing thumbnails stay out
                // of the cache and are retried next run. The lock is needed because up to four
                // workers write the shared dictionary.
                if (hash != 0) lock (hashes) hashes[photo.Id] = hash;
                int d = Interlocked.Increment(ref done);
                // Reports every 50 photos and once at the end, e.g. 120 photos give reports at 50,
                // 100 and 120.
                if (d % 50 == 0 || d == todo.Count) progress.Report((d, todo.Count));
            });
        // The cache is rewritten only when something new was hashed.
        if (todo.Count > 0) SaveHashes(hashes);
        // Photos with no cached hash get 0 here.
        foreach (var p in photos) p.Hash = hashes.GetValueOrDefault(p.Id);

        // Шаг 2: точные копии по имени+разрешению + подсказки встроенного бэкенда Immich.
        var hints = photos.Where(p => p.Width > 0)
            .GroupBy(p => (Base: Duplicates.BaseName(p.FileName), p.Width, p.Height))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Skip(1).Select(p => (g.First().Id, p.Id))).ToList();
        // Each hint pairs a group's first photo with every other member, e.g. a group A, B, C
        // gives (A, B) and (A, C); photos with unknown width (0) are left out.
        var client = AppServices.Connection.Client;
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn && client is not null)
        {
            try
            {
                foreach (var group in await client.GetDuplicateGroupsAsync(ct))
                    hints.AddRange(group.Skip(1).Select(id => (group[0], id)));
            }
            catch (Exception ex) when (ex is HttpRequestException or ImmichApiException) { /* эндпоинт может не поддерживаться */ }
        }

        return await Task.Run(() => Duplicates.Find(photos, hints), ct);
    }

    /// <summary>
    /// Удаляет выбранные копии: оставляемое фото получает альбомы, звезду, рейтинг и описание копий.
    /// </summary>
    public static async Task<int> RemoveAsync(
        IReadOnlyList<(DupPhoto Keep, List<DupPhoto> Remove)> choice, IProgress<int> progress)
    {
        var library = AppServices.Library;
        // A missing library stops the whole operation before any log or change is made.
        var db = library.Db ?? throw new InvalidOperationException("Библиотека не загружена.");
        Directory.CreateDirectory(LogDir);
        var removed = choice.SelectMany(c => c.Remove).Select(r => r.Id).ToList();
        // The id log is written before anything changes, so an undo has the ids even if a later
        // step fails.
        await File.WriteAllTextAsync(
            Path.Combine(LogDir, $"removed-{DateTime.Now:yyyyMMdd-HHmmss}.json"), JsonSerializer.Serialize(removed));

        int done = 0;
        foreach (var (keep, remove) in choice)
        {
            // Add returns false for albums already present, so the kept photo joins each album
            // once, however many copies share it.
            var keepAlbums = (await Task.Run(() => db.GetAlbumsOfAsset(keep.Id))).Select(a => a.Id).ToHashSet();
            foreach (var copy in remove)
                foreach (var (albumId, _) in await Task.Run(() => db.GetAlbumsOfAsset(copy.Id)))
                    if (keepAlbums.Add(albumId))
                        await library.ApplyAsync(new LibraryOp("album-add", [keep.Id], null, albumId));
            if (!keep.IsFavorite && remove.Any(r => r.IsFavorite))
                await library.ApplyAsync(new LibraryOp("favorite", [keep.Id], true, null));
            // The highest copy rating is taken only when the kept photo has none, e.g. kept null,
            // copies 3 and 5 gives 5.
            if ((keep.Rating ?? 0) == 0 && remove.Max(r => r.Rating ?? 0) is var rating && rating > 0)
                await library.ApplyAsync(new LibraryOp("rating", [keep.Id], null, rating.ToString()));
            if (keep.Description.Length == 0 && remove.FirstOrDefault(r => r.Description.Length > 0) is { } d)
                await library.SetDescriptionAsync(keep.Id, d.Description);
            // Progress is the running count of copies handled so far.
            progress.Report(done += remove.Count);
        }
        // Trashing goes in batches of 500, e.g. 1200 ids give 500, 500 and 200.
        foreach (var chunk in removed.Chunk(500))
            await library.ApplyAsync(new LibraryOp("trash", chunk, null, null));
        return removed.Count;
    }

    /// <summary>Последняя операция «Удалить копии» (для «Отменить»).</summary>
    public static (string LogPath, int Count)? LastRemoval()
    {
        if (!Directory.Exists(LogDir)) return null;
        // The search pattern also matches undone logs, hence the filter. The timestamp format
        // makes name order match time order, so the first name in descending order is the newest.
        var log = Directory.GetFiles(LogDir, "removed-*.json").Where(p => !p.EndsWith(".undone.json", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p).FirstOrDefault();
        if (log is null) return null;
        // An unreadable or malformed log is treated as no removal to undo.
        try { return (log, JsonSerializer.Deserialize<List<string>>(File.ReadAllText(log))?.Count ?? 0); }
        catch { return null; }
    }

    /// <summary>Возвращает из корзины фото, удалённые последней операцией «Удалить копии».</summary>
    public static async Task<int> UndoLastAsync()
    {
        var last = LastRemoval();
        if (last is null) return 0;
        var json = await File.ReadAllTextAsync(last.Value.LogPath);
        var ids = JsonSerializer.Deserialize<List<string>>(json) ?? [];
        foreach (var chunk in ids.Chunk(500))
            await AppServices.Library.ApplyAsync(new LibraryOp("restore", chunk, null, null));
        // Renaming to .undone.json hides this log from LastRemoval, so a second undo reaches the
        // removal before it.
        File.Move(last.Value.LogPath, Path.ChangeExtension(last.Value.LogPath, ".undone.json"), true);
        return ids.Count;
    }

    /// <summary>dHash 9×8: уменьшенный монохром сравнивается соседними пикселями.</summary>
    private static async Task<ulong> HashAsync(byte[] bytes)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        var transform = new Windows.Graphics.Imaging.BitmapTransform
        {
            ScaledWidth = 9, ScaledHeight = 8,
            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant,
        };
        // 9×8 pixels at 4 BGRA bytes each give 288 bytes, read as 72 pixels below.
        var data = (await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
            transform, Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage)).DetachPixelData();
        var gray = new byte[72];
        for (int i = 0; i < 72; i++)
            gray[i] = (byte)((data[i * 4] * 29 + data[i * 4 + 1] * 150 + data[i * 4 + 2] * 77) >> 8);
        return Duplicates.DifferenceHash(gray);
    }

    private static Dictionary<string, ulong> ReadHashes()
    {
        try
        {
            // A missing or corrupt file yields an empty cache, so every photo is hashed again.
            return File.Exists(HashesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, ulong>>(File.ReadAllText(HashesPath)) ?? []
                : [];
        }
        catch { return []; }
    }

    private static void SaveHashes(Dictionary<string, ulong> hashes)
    {
        // Only IO errors are swallowed; a failed write just means rehashing on the next run.
        try { File.WriteAllText(HashesPath, JsonSerializer.Serialize(hashes)); }
        catch (IOException) { }
    }
}
