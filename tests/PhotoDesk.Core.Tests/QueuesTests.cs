/*
 * Exercises the upload queue store, the backup manifest and the on-disk media cache against a
 * temporary directory. Each test builds fresh instances rooted under that directory, and Dispose
 * deletes it afterwards. Upload tests move items through states with SetState and compare the
 * results through the compact States string. Cache tests place files directly in the folder layout
 * the cache reads and pass a fetch delegate that returns null, so nothing can be downloaded.
 */
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Cache;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Upload;

namespace PhotoDesk.Core.Tests;

public sealed class QueuesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own empty
    /// directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("pd-queues-").FullName;

    /// <summary>
    /// The recursive delete removes the queue database, the manifest and the cache files that the
    /// test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a zero-filled file of the given size under "in". The size matters because the store
    /// records it and uses a change in size to re-admit a file, as in the 10 to 15 byte rewrite
    /// below.
    /// </summary>
    string NewFile(string name, int size = 10)
    {
        var path = Path.Combine(_dir, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    UploadStore NewStore() => new(Path.Combine(_dir, "upload", "queue.db"));

    static string States(UploadStore store) => string.Join(" ", store.Get().Select(i =>
        $"{Path.GetFileName(i.Path)}:{i.State}{(i.Confirmed ? "+" : "")}{(i.AlbumId is { } a ? "@" + a : "")}{(i.AssetId is { } id ? "=" + id : "")}{(i.Error is { } e ? "!" + e : "")}"));

    [Fact]
    public void Upload_queue_takes_each_file_once_until_it_changes()
    {
        var store = NewStore();
        var a = NewFile("a.jpg");
        var b = NewFile("b.jpg", 20);
        // The missing path is skipped, so only two rows are added. The second call adds nothing
        // because both files are already queued.
        Assert.Equal(2, store.Enqueue([a, b, Path.Combine(_dir, "missing.jpg")], "al", UploadStore.SourceManual, confirmed: true));
        Assert.Equal(0, store.Enqueue([a, b], null, UploadStore.SourceManual, confirmed: true));
        var first = store.Get(UploadState.Pending)[0];
        Assert.Equal((a, 10L, UploadStore.SourceManual), (first.Path, first.Size, first.Source));

        store.SetHash(first.Id, "sha");
        store.SetState(first.Id, UploadState.Done, "asset-a");
        Assert.Equal(0, store.Enqueue([a], null, UploadStore.SourceManual, confirmed: true));
        // Growing the file from 10 to 15 bytes re-admits it. The same row id returns as Pending
        // with size 15, hash and asset id cleared, and the new source.
        File.WriteAllBytes(a, new byte[15]);
        Assert.Equal(1, store.Enqueue([a], null, UploadStore.SourceWatch, confirmed: false));
        var again = store.Get(UploadState.Pending).Single(i => i.Path == a);
        Assert.Equal((first.Id, 15L, (string?)null, (string?)null, UploadStore.SourceWatch), (again.Id, again.Size, again.Sha1, again.AssetId, again.Source));

        var c = NewFile("c.jpg");
        store.Enqueue([c], null, UploadStore.SourceManual, confirmed: false);
        // A Ready, unconfirmed item is taken over by a confirmed enqueue, which makes it Pending
        // with album "found". A later unconfirmed enqueue leaves it unchanged.
        store.SetState(store.Get().Single(i => i.Path == c).Id, UploadState.Ready);
        Assert.Equal(1, store.Enqueue([c], "found", UploadStore.SourceFinder, confirmed: true));
        Assert.Equal(0, store.Enqueue([c], null, UploadStore.SourceManual, confirmed: false));
        Assert.EndsWith("c.jpg:Pending+@found", States(store));
    }

    [Fact]
    public void Confirm_and_cancel_touch_only_waiting_unconfirmed_items()
    {
        var store = NewStore();
        store.Enqueue([NewFile("w1.jpg")], "a1", UploadStore.SourceWatch, confirmed: false);
        store.Enqueue([NewFile("w2.jpg"), NewFile("w3.jpg")], null, UploadStore.SourceScan, confirmed: false);
        store.Enqueue([NewFile("m.jpg")], "a0", UploadStore.SourceManual, confirmed: true);
        var items = store.Get();
        // Following enqueue order, items[1] is w2 and items[2] is w3.
        store.SetState(items[1].Id, UploadState.Uploading);
        store.SetState(items[2].Id, UploadState.Ready);

        // With a null album, w1 keeps a1 and w3 keeps its Ready state, but both gain "+". The
        // Uploading w2 stays unconfirmed.
        store.Confirm(null);
        Assert.Equal("w1.jpg:Pending+@a1 w2.jpg:Uploading w3.jpg:Ready+ m.jpg:Pending+@a0", States(store));
        store.Enqueue([NewFile("w4.jpg")], null, UploadStore.SourceFinder, confirmed: false);
        // A non-null album is applied to the items confirmed now, which here is only w4.
        store.Confirm("a2");
        Assert.EndsWith("w4.jpg:Pending+@a2", States(store));

        store.Enqueue([NewFile("w5.jpg")], null, UploadStore.SourceWatch, confirmed: false);
        // Only the still unconfirmed, waiting w5 is removed. w2 stays even though it is
        // unconfirmed, because it is Uploading.
        store.CancelUnconfirmed();
        Assert.Equal("w1.jpg:Pending+@a1 w2.jpg:Uploading w3.jpg:Ready+ m.jpg:Pending+@a0 w4.jpg:Pending+@a2", States(store));
    }

    [Fact]
    public void Failed_and_interrupted_items_come_back_and_finished_manual_ones_clear()
    {
        var store = NewStore();
        var f = NewFile("f.jpg");
        store.Enqueue([f, NewFile("g.jpg"), NewFile("h.jpg"), NewFile("i.jpg")], null, UploadStore.SourceManual, confirmed: true);
        store.Enqueue([NewFile("w.jpg")], null, UploadStore.SourceWatch, confirmed: true);
        var ids = store.Get().Select(i => i.Id).ToArray();
        // f gets an asset id while Uploading. The later Failed update passes a null asset but
        // keeps that id, as "=asset-f" shows.
        store.SetState(ids[0], UploadState.Uploading, "asset-f");
        store.SetState(ids[0], UploadState.Failed, null, "сеть");
        store.SetState(ids[1], UploadState.Uploading);
        store.SetState(ids[2], UploadState.Done, "asset-h");
        store.SetState(ids[3], UploadState.Unsupported, null, "формат");
        store.SetState(ids[4], UploadState.Duplicate, "asset-w");
        Assert.Equal("f.jpg:Failed+=asset-f!сеть g.jpg:Uploading+ h.jpg:Done+=asset-h i.jpg:Unsupported+!формат w.jpg:Duplicate+=asset-w", States(store));

        // RetryFailed returns f to Pending, keeping its asset id and dropping the error, and
        // ResetInterrupted turns the Uploading g into Ready. ClearFinished removes the Done h and
        // the Unsupported i but keeps the watched Duplicate w.
        store.RetryFailed();
        store.ResetInterrupted();
        store.ClearFinished();
        Assert.Equal("f.jpg:Pending+=asset-f g.jpg:Ready+ w.jpg:Duplicate+=asset-w", States(store));

        store.SetState(ids[0], UploadState.Failed, null, "сеть");
        // Enqueueing a Failed file re-adds it as Pending with both the asset id and the error
        // cleared.
        Assert.Equal(1, store.Enqueue([f], null, UploadStore.SourceManual, confirmed: true));
        Assert.StartsWith("f.jpg:Pending+ ", States(store));
    }

    /// <summary>
    /// Builds a manifest row with fixed metadata and a UTC taken time. Only id, checksum and rating
    /// vary, so record equality checks every field.
    /// </summary>
    static BackupFile File1(string id, string checksum, int? rating = null) => new(id, "2024/" + id + ".jpg", checksum, 100, id + ".jpg",
        new DateTime(2024, 5, 10, 8, 0, 0, DateTimeKind.Utc), true, rating, "Дача", """[{"id":"al","name":"Море"}]""", null, null, null);

    [Fact]
    public void Manifest_keeps_one_row_per_asset_across_runs()
    {
        var root = Path.Combine(_dir, "backup");
        var manifest = new BackupManifest(root);
        manifest.Upsert([File1("x", "c1"), File1("y", "c2"), File1("z", "c3")]);
        var deleted = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        // A second Upsert for x replaces its row rather than adding one. Remove ignores the
        // unknown id.
        manifest.Upsert([File1("x", "c9", 5) with { DeletedAt = deleted, DeletedPath = "deleted/x.jpg", FileName = null, AlbumsJson = null }]);
        manifest.Remove(["z", "unknown"]);

        // A new manifest over the same root shows the rows were persisted. Null FileName and
        // AlbumsJson read back as "" and "[]".
        var all = new BackupManifest(root).GetAll();
        Assert.Equal(["x", "y"], all.Keys.Order());
        Assert.Equal(File1("y", "c2"), all["y"]);
        Assert.Equal(File1("x", "c9", 5) with { DeletedAt = deleted, DeletedPath = "deleted/x.jpg", FileName = "", AlbumsJson = "[]" }, all["x"]);
        Assert.Equal(DateTimeKind.Utc, all["x"].Taken!.Value.Kind);
    }

    [Fact]
    public void Manifest_lists_runs_newest_first_with_their_outcome()
    {
        var manifest = new BackupManifest(Path.Combine(_dir, "backup"));
        var first = manifest.StartRun();
        var second = manifest.StartRun();
        manifest.FinishRun(first, "failed", new BackupProgress { TotalFiles = 7 }, "диск полон");

        // second was started later, so it comes first. It is still "running" with no finish time
        // and a total of 0. GetRuns(1) caps the count.
        var runs = manifest.GetRuns(5);
        Assert.Equal([second, first], runs.Select(r => r.Id));
        Assert.Equal(("running", (DateTime?)null, 0), (runs[0].Status, runs[0].Finished, runs[0].FilesTotal));
        Assert.Equal(("failed", 7, "диск полон"), (runs[1].Status, runs[1].FilesTotal, runs[1].Error));
        Assert.NotNull(runs[1].Finished);
        Assert.Single(manifest.GetRuns(1));
    }

    /// <summary>
    /// The fetch delegate always returns null, and the cache's messages are appended to the given
    /// list.
    /// </summary>
    MediaCache NewCache(List<string> log) => new(Path.Combine(_dir, "cache"), () => null) { Log = log.Add };

    string Cached(string folder, string id, byte[] bytes, DateTime? written = null)
    {
        // Follows the cache layout folder/first two characters of id/id, for example
        // thumbs/ab/ab12. The optional write time sets the file's age for eviction.
        var path = Path.Combine(_dir, "cache", folder, id[..2], id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        if (written is { } w) File.SetLastWriteTimeUtc(path, w);
        return path;
    }

    [Fact]
    public async Task Offline_cache_serves_stored_files_and_reports_the_rest()
    {
        var log = new List<string>();
        var cache = NewCache(log);
        var path = Cached("thumbs", "ab12", [1, 2, 3]);

        Assert.Equal([1, 2, 3], await cache.GetAsync("ab12", MediaKind.Thumbnail));
        Assert.Equal(path, await cache.GetFileAsync("ab12", MediaKind.Thumbnail));
        Assert.Null(await cache.GetAsync("cd34", MediaKind.Preview));
        Assert.Null(await cache.GetFileAsync("cd34", MediaKind.Thumbnail));
        Assert.Equal("Нет подключения к серверу: Preview cd34 не загружено", log[0]);
        Cached("previews", "ab12", [4]);
        // A stored preview is not served for PreviewUnedited. RefreshAsync returns null even
        // though a thumbnail is stored.
        Assert.Null(await cache.GetAsync("ab12", MediaKind.PreviewUnedited));
        Assert.Null(await cache.RefreshAsync("ab12", MediaKind.Thumbnail));

        // Together with the earlier misses, 25 more misses still leave only 20 log entries, so
        // offline messages are capped.
        for (var i = 0; i < 25; i++) await cache.GetAsync("zz" + i, MediaKind.Thumbnail);
        Assert.Equal(20, log.Count);
    }

    [Fact]
    public async Task Failed_download_is_tried_again_on_the_next_request()
    {
        var asked = 0;
        // Counts calls to the fetch delegate. Two rounds over 2000 ids giving 4000 calls shows
        // that a null result is not remembered.
        var cache = new MediaCache(Path.Combine(_dir, "cache"), () => { Interlocked.Increment(ref asked); return null; });
        for (var round = 0; round < 2; round++)
            for (var i = 0; i < 2000; i++)
                Assert.Null(await cache.GetAsync("id" + i, MediaKind.Thumbnail));
        Assert.Equal(4000, asked);
    }

    [Fact]
    public async Task Cached_file_is_rewritten_once_when_a_converter_appears()
    {
        var log = new List<string>();
        var cache = NewCache(log);
        var path = Cached("previews", "ab12", [1, 2, 3]);
        var calls = 0;
        // The converter turns the 3-byte file into [9] and passes other input through. The file is
        // rewritten once, and calls reaches 2 because GetAsync still converts the already
        // rewritten [9].
        cache.Convert = b => { calls++; return b.Length == 3 ? [9] : b; };

        Assert.Equal(path, await cache.GetFileAsync("ab12", MediaKind.Preview));
        Assert.Equal([9], File.ReadAllBytes(path));
        Assert.Equal([9], await cache.GetAsync("ab12", MediaKind.Preview));
        Assert.Equal(2, calls);

        // A throwing converter makes the cache return the stored bytes, log one message and leave
        // no .tmp file behind.
        cache.Convert = _ => throw new InvalidDataException("битый файл");
        Assert.Equal([9], await cache.GetAsync("ab12", MediaKind.Preview));
        Assert.Equal("Не удалось преобразовать картинку: битый файл", Assert.Single(log));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Theory]
    [InlineData(MediaKind.Preview, "previews", "aa01 aa03")]
    [InlineData(MediaKind.Thumbnail, "thumbs", "aa02 aa03")]
    public async Task Eviction_removes_the_least_recently_used_until_under_the_limit(MediaKind kind, string folder, string kept)
    {
        var cache = NewCache([]);
        var now = DateTime.UtcNow;
        // aa01, aa02 and aa03 are 100 bytes each and 3, 2 and 1 hours old. The larger face file
        // lives in another folder and is not counted.
        for (var i = 1; i <= 3; i++) Cached(folder, "aa0" + i, new byte[100], now.AddHours(i - 4));
        Cached("faces", "aa01", new byte[500]);
        // For previews this read marks aa01 as recent, so aa02 is evicted. For thumbnails the
        // oldest file, aa01, still goes.
        await cache.GetAsync("aa01", kind);

        // With a 250-byte limit, one 100-byte file is removed, leaving 200. A limit of 0 empties
        // that kind only.
        cache.EnforceLimit(kind, 250);
        Assert.Equal(200, cache.GetSize(kind));
        Assert.Equal(kept, string.Join(" ", new[] { "aa01", "aa02", "aa03" }.Where(id => cache.Contains(id, kind))));
        cache.EnforceLimit(kind, 0);
        Assert.Equal(0, cache.GetSize(kind));
        Assert.Equal(500, cache.GetSize(MediaKind.PersonFace));
    }

    [Fact]
    public void Invalidate_drops_thumbnail_and_preview_and_clear_drops_all()
    {
        var cache = NewCache([]);
        Cached("thumbs", "ab12", [1]);
        Cached("previews", "ab12", [1]);
        Cached("faces", "ab12", [1]);
        // Invalidate drops the thumbnail and preview but keeps the face. Clear then removes the
        // face as well.
        cache.Invalidate("ab12");
        Assert.Equal((false, false, true), (cache.Contains("ab12", MediaKind.Thumbnail), cache.Contains("ab12", MediaKind.Preview), cache.Contains("ab12", MediaKind.PersonFace)));
        cache.Clear();
        Assert.Null(cache.CachedPath("ab12", MediaKind.PersonFace));
    }
}
