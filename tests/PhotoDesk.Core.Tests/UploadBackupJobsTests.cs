/*
 * Integration tests that run upload, backup, restore and editing flows against a server started
 * through Live, one per test and disposed by await using. Upload tests queue files in an
 * UploadStore, run UploadEngine through RunUploadAsync, then compare progress counters, stored
 * item states and server assets. Backup tests start from the two-asset backup made by
 * BackedUpAsync, then change the server or the backup folder before running BackupEngine again.
 * The restore, enhance and edit tests replay the app services' steps as direct client calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Upload;
using SkiaSharp;

namespace PhotoDesk.Core.Tests;

public class UploadBackupJobsTests
{
    /// <summary>
    /// Runs one upload pass with fresh progress and returns it. Cancellation ends the pass in the
    /// Stopped phase rather than throwing, as the stop tests await the run and read the phase.
    /// </summary>
    static async Task<UploadProgress> RunUploadAsync(ImmichClient client, UploadStore store, PauseGate? pause = null, CancellationToken ct = default)
    {
        var p = new UploadProgress();
        await new UploadEngine(client, store).RunAsync(p, pause ?? new PauseGate(), ct);
        return p;
    }

    /// <summary>
    /// SHA-1 in base64, the same form as the checksums the tests compare from the server and the
    /// backup manifest.
    /// </summary>
    static string Sha1(string path) => Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task UploadOfAFolderWithDuplicateLivePhotoAndSidecar()
    {
        await using var live = await Live.StartAsync();
        var album = await live.Client.CreateAlbumAsync("Из папки", []);
        // dup.jpg goes up first, so the byte-identical copy queued later matches an existing
        // asset.
        var existing = await live.UploadAsync(live.Image("before/dup.jpg"));
        live.Image("in/a.jpg", color: 0xFFFF0000);
        File.Copy(Path.Combine(live.Dir, "before", "dup.jpg"), Path.Combine(live.Dir, "in", "dup.jpg"));
        // The sidecar carries a description and a rating of 5, which must end up on a.jpg; it is
        // not queued as an item of its own.
        File.WriteAllText(Path.Combine(live.Dir, "in", "a.jpg.xmp"),
            """<x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF><rdf:Description xmp:Rating="5"><dc:description><rdf:Alt><rdf:li xml:lang="x-default">У реки</rdf:li></rdf:Alt></dc:description></rdf:Description></rdf:RDF></x:xmpmeta>""");
        live.Image("in/IMG_7.jpg", color: 0xFF00FF00);
        // Random bytes under the still's base name; the pass must pair this file with IMG_7.jpg as
        // its live-photo video.
        File.WriteAllBytes(Path.Combine(live.Dir, "in", "IMG_7.mov"), RandomNumberGenerator.GetBytes(5000));

        var store = new UploadStore(Path.Combine(live.Dir, "upload.db"));
        // Four items are queued: a.jpg, dup.jpg, IMG_7.jpg and IMG_7.mov. confirmed: true lets the
        // pass start without waiting.
        Assert.Equal(4, store.Enqueue(UploadEngine.ExpandPaths([Path.Combine(live.Dir, "in")]), album.Id, UploadStore.SourceManual, confirmed: true));
        var p = (await RunUploadAsync(live.Client, store)).Snapshot();

        Assert.Equal(UploadPhase.Done, p.Phase);
        // All four are hashed, but only three go up, because the copy is a duplicate.
        Assert.Equal((4, 3, 1, 0), (p.Hashed, p.Uploaded, p.Duplicates, p.Failed));
        var items = store.Get().ToDictionary(i => Path.GetFileName(i.Path));
        // A duplicate records the id of the asset already on the server.
        Assert.Equal((UploadState.Duplicate, existing), (items["dup.jpg"].State, items["dup.jpg"].AssetId));
        Assert.All(items.Values.Where(i => i.Path != items["dup.jpg"].Path), i => Assert.Equal(UploadState.Done, i.State));
        var still = await live.Client.GetAssetAsync(items["IMG_7.jpg"].AssetId!, default);
        Assert.Equal(items["IMG_7.mov"].AssetId, still.LivePhotoVideoId);
        Assert.Equal("hidden", (await live.Client.GetAssetAsync(items["IMG_7.mov"].AssetId!, default)).Visibility);
        var a = await live.Client.GetAssetAsync(items["a.jpg"].AssetId!, default);
        Assert.Equal(("У реки", 5), (a.ExifInfo!.Description, a.ExifInfo.Rating));
        // The album holds all four, so the duplicate is filed into the album too.
        Assert.Equal(4, (await live.Client.GetAlbumsAsync(default)).Single().AssetCount);
    }

    [Fact]
    public async Task ManualPicksWaitForConfirmationAndAFailedUploadIsRetried()
    {
        await using var live = await Live.StartAsync();
        var store = new UploadStore(Path.Combine(live.Dir, "upload.db"));
        // Manual picks queued without confirmation.
        store.Enqueue([live.Image("a.jpg"), live.Image("b.jpg", color: 0xFFFF0000)], null, UploadStore.SourceManual, confirmed: false);

        var waiting = await RunUploadAsync(live.Client, store);
        // The pass stops in WaitingForConfirmation with both items still Ready and nothing sent.
        Assert.Equal((UploadPhase.WaitingForConfirmation, 2), (waiting.Phase, waiting.AwaitingConfirmation));
        Assert.All(store.Get(), i => Assert.Equal(UploadState.Ready, i.State));

        store.Confirm(null);
        // A loopback port where the test expects no server. Every upload fails, yet the pass still
        // ends Done, counting both items as failed.
        using (var down = new ImmichClient("http://127.0.0.1:9", live.Client.Credentials))
        {
            var failed = (await RunUploadAsync(down, store)).Snapshot();
            Assert.Equal((UploadPhase.Done, 2), (failed.Phase, failed.Failed));
        }
        Assert.All(store.Get(), i => Assert.Equal(UploadState.Failed, i.State));

        // Failed items are queued again, and the next pass uploads both.
        store.RetryFailed();
        var retried = (await RunUploadAsync(live.Client, store)).Snapshot();
        Assert.Equal((UploadPhase.Done, 2, 0), (retried.Phase, retried.Uploaded, retried.Failed));
        Assert.Equal(2, (await live.Client.ListAllAssetsAsync(null, default)).Count);
    }

    [Fact]
    public async Task StoppedUploadKeepsItsQueueAndFinishesNextTime()
    {
        await using var live = await Live.StartAsync();
        var store = new UploadStore(Path.Combine(live.Dir, "upload.db"));
        // Watch-folder items queued unconfirmed still upload on the later pass, without Confirm.
        store.Enqueue([live.Image("a.jpg")], null, UploadStore.SourceWatch, confirmed: false);
        var pause = new PauseGate();
        // Paused before the run starts, so nothing is sent before the cancel 200 ms later.
        pause.Pause();
        using var cts = new CancellationTokenSource();
        var run = RunUploadAsync(live.Client, store, pause, cts.Token);
        await Task.Delay(200);
        cts.Cancel();

        Assert.Equal(UploadPhase.Stopped, (await run).Phase);
        // The stopped item stays Pending, so the next pass picks it up.
        Assert.Equal(UploadState.Pending, store.Get().Single().State);
        Assert.Equal(UploadPhase.Done, (await RunUploadAsync(live.Client, store)).Phase);
        Assert.Equal(UploadState.Done, store.Get().Single().State);
    }

    [Fact]
    public async Task UploadStoppedMidFileStillFilesWhatItUploadedIntoTheAlbum()
    {
        await using var live = await Live.StartAsync();
        var album = await live.Client.CreateAlbumAsync("Лето", []);
        var store = new UploadStore(Path.Combine(live.Dir, "upload.db"));
        var first = live.Image("a.jpg");
        // 64 << 20 bytes is 64 MiB of random data, large enough to be mid-transfer when the cancel
        // comes.
        File.WriteAllBytes(Path.Combine(live.Dir, "b.mp4"), RandomNumberGenerator.GetBytes(64 << 20));
        store.Enqueue([first, Path.Combine(live.Dir, "b.mp4")], album.Id, UploadStore.SourceManual, confirmed: true);
        var p = new UploadProgress();
        using var cts = new CancellationTokenSource();
        // Parallelism 1 sends the files one after another, so sent bytes beyond a.jpg's length
        // mean b.mp4 has started.
        var run = new UploadEngine(live.Client, store, parallelism: 1).RunAsync(p, new PauseGate(), cts.Token);
        // Stopped once the second file has begun to go out.
        while (p.BytesSent <= new FileInfo(first).Length && !run.IsCompleted) await Task.Delay(1);
        // The loop above polls until that point, or until the run ends on its own.
        cts.Cancel();
        await run;

        // One file finished and is in the album even though the pass was stopped mid-way through
        // the second.
        Assert.Equal((UploadPhase.Stopped, 1), (p.Phase, p.Snapshot().Uploaded));
        Assert.Equal(1, (await live.Client.GetAlbumsAsync(default)).Single().AssetCount);
    }

    /// <summary>Two assets on the server, synced, and one backup run into Dir/backup.</summary>
    static async Task<(string A, string B, BackupEngine Engine, string Root, LibraryDb Db)> BackedUpAsync(Live live)
    {
        // a is a favourite, rated 5 and placed in an album; b is a separate red 600 by 400 image.
        var a = await live.UploadAsync(live.Image("a.jpg"), favorite: true);
        var b = await live.UploadAsync(live.Image("b.jpg", 600, 400, 0xFFFF0000));
        await live.Client.SetRatingAsync([a], 5);
        await live.Client.CreateAlbumAsync("Море", [a]);
        var db = live.Db();
        // Syncs into the local library so GetBackupExtras can supply rating and album data to the
        // backup.
        await new SyncService(db).RunAsync(live.Client, null, default);
        var root = Path.Combine(live.Dir, "backup");
        // The extras delegate is passed in rather than called here, so the engine reads it during
        // each run.
        var engine = new BackupEngine(live.Client, new BackupOptions(root), db.GetBackupExtras);
        var p = new BackupProgress();
        await engine.RunAsync(p, new PauseGate(), default);
        Assert.Equal((BackupPhase.Done, 2, 0), (p.Phase, p.CopiedFiles, p.ErrorFiles));
        return (a, b, engine, root, db);
    }

    /// <summary>Emptying the trash on the server (the web UI does it; PhotoDesk only trashes).</summary>
    static async Task PurgeAsync(Live live, string id)
    {
        using var http = new HttpClient();
        // force = true deletes for good rather than moving to trash.
        using var req = new HttpRequestMessage(HttpMethod.Delete, live.Server.BaseUrl + "/api/assets") { Content = JsonContent.Create(new { ids = new[] { id }, force = true }) };
        req.Headers.Authorization = new("Bearer", live.Client.Credentials.AccessToken);
        (await http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Throws KeyNotFoundException if the manifest has no record for the id.
    /// </summary>
    static string CopyOf(string root, string id) => Path.Combine(root, BackupEngine.FilesFolder, new BackupManifest(root).GetAll()[id].RelPath);

    [Fact]
    public async Task BackupCopiesOriginalsThenOnlyChangesAndMovesServerDeletions()
    {
        await using var live = await Live.StartAsync();
        var (a, b, engine, root, _) = await BackedUpAsync(live);
        Assert.Equal(Sha1(Path.Combine(live.Dir, "a.jpg")), Sha1(CopyOf(root, a)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(live.Dir, "b.jpg")), File.ReadAllBytes(CopyOf(root, b)));
        // A run leaves one gzipped database dump and a README at the backup root.
        Assert.Single(Directory.GetFiles(Path.Combine(root, BackupEngine.DatabaseFolder), "*.sql.gz"));
        Assert.True(File.Exists(Path.Combine(root, "README.txt")));
        var record = new BackupManifest(root).GetAll()[a];
        // The record keeps the favourite flag, the rating and the albums as a JSON array of
        // objects with a name.
        Assert.Equal((true, 5, "Море"), (record.IsFavorite, record.Rating, JsonDocument.Parse(record.AlbumsJson!).RootElement[0].GetProperty("name").GetString()));

        var again = new BackupProgress();
        await engine.RunAsync(again, new PauseGate(), default);
        // An unchanged server means the second run copies nothing and skips both files.
        Assert.Equal((BackupPhase.Done, 0, 2), (again.Phase, again.CopiedFiles, again.SkippedFiles));

        // A copy kept under the photo's earlier server path is fetched to the new path, and the old file goes.
        var earlier = Path.Combine(root, BackupEngine.FilesFolder, "earlier", "a.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(earlier)!);
        File.Move(CopyOf(root, a), earlier);
        // The manifest record is pointed at the moved file, so the next run sees a copy under an
        // outdated path.
        new BackupManifest(root).Upsert([new BackupManifest(root).GetAll()[a] with { RelPath = Path.Combine("earlier", "a.jpg") }]);
        await engine.RunAsync(new BackupProgress(), new PauseGate(), default);
        Assert.Equal((false, true), (File.Exists(earlier), File.Exists(CopyOf(root, a))));

        // Deleted for good on the server: the copy moves to the deleted-files folder.
        var bCopy = CopyOf(root, b);
        // Purged without being trashed first; the next run must notice the asset is gone.
        await PurgeAsync(live, b);
        var third = new BackupProgress();
        await engine.RunAsync(third, new PauseGate(), default);
        var gone = new BackupManifest(root).GetAll()[b];
        // DeletedPath is relative to the root and lies under the deleted-files folder.
        Assert.Equal(1, third.DeletedMoved);
        Assert.False(File.Exists(bCopy));
        Assert.True(File.Exists(Path.Combine(root, gone.DeletedPath!)));
        Assert.StartsWith(BackupEngine.DeletedFolder, gone.DeletedPath);

        // Past the days the deleted files are kept, they are purged with their records.
        await new BackupEngine(live.Client, new BackupOptions(root, KeepDeletedDays: 0), () => new Dictionary<string, AssetExtras>()).RunAsync(new BackupProgress(), new PauseGate(), default);
        // With KeepDeletedDays 0 the moved copy is already past its time, so the file and its
        // manifest record are removed.
        Assert.False(File.Exists(Path.Combine(root, gone.DeletedPath!)));
        Assert.False(new BackupManifest(root).GetAll().ContainsKey(b));
    }

    [Fact]
    public async Task VerifyFindsACorruptedCopyAndRepairFetchesItAgain()
    {
        await using var live = await Live.StartAsync();
        var (a, _, engine, root, _) = await BackedUpAsync(live);
        // Overwrites the copy so its checksum no longer matches.
        File.WriteAllText(CopyOf(root, a), "broken");

        // VerifyAsync returns the ids of copies whose contents do not match; here only a.
        var bad = await engine.VerifyAsync(new BackupProgress(), new PauseGate(), default);
        Assert.Equal([a], bad);
        // Marking the bad ids is what makes the next run fetch them again.
        engine.ScheduleRedownload(bad);
        await engine.RunAsync(new BackupProgress(), new PauseGate(), default);
        Assert.Empty(await engine.VerifyAsync(new BackupProgress(), new PauseGate(), default));
        Assert.Equal(Sha1(Path.Combine(live.Dir, "a.jpg")), Sha1(CopyOf(root, a)));
    }

    [Fact]
    public async Task DeletedFileIsRestoredToTheServerWithItsRatingAndAlbum()
    {
        await using var live = await Live.StartAsync();
        var (a, _, engine, root, _) = await BackedUpAsync(live);
        var album = (await live.Client.GetAlbumsAsync(default)).Single();
        await live.Client.TrashAssetsAsync([a]);
        await PurgeAsync(live, a);
        // This run moves a's copy into the deleted-files folder and records DeletedPath.
        await engine.RunAsync(new BackupProgress(), new PauseGate(), default);
        var file = new BackupManifest(root).GetAll()[a];

        // As BackupService.RestoreToServerAsync.
        var path = Path.Combine(root, file.DeletedPath!);
        // The file's write time serves as the taken date when the record has none.
        var modified = File.GetLastWriteTimeUtc(path);
        var (newId, _) = await ImmichUploadApi.UploadAssetAsync(live.Client, path, file.FileName!, file.Taken ?? modified, modified, file.IsFavorite);
        if (file.Rating is { } r) await live.Client.SetRatingAsync([newId], r);
        // Only albums that still exist on the server get the restored asset back; others are
        // skipped.
        var existing = (await live.Client.GetAlbumsAsync(default)).Select(x => x.Id).ToHashSet();
        foreach (var x in JsonDocument.Parse(file.AlbumsJson!).RootElement.EnumerateArray())
            if (x.GetProperty("id").GetString() is { } id && existing.Contains(id)) await live.Client.AddToAlbumAsync(id, [newId]);
        // The new id is stored on the record kept under the old id, which the final assert reads.
        new BackupManifest(root).Upsert([file with { RestoredTo = newId }]);

        var restored = await live.Client.GetAssetAsync(newId, default);
        // Same checksum as the record means the restored bytes equal the original upload.
        Assert.Equal((true, 5, file.Checksum), (restored.IsFavorite, restored.ExifInfo!.Rating, (await live.Client.ListAllAssetsAsync(null, default)).Single(s => s.Id == newId).Checksum));
        Assert.Equal(1, (await live.Client.GetAlbumsAsync(default)).Single(x => x.Id == album.Id).AssetCount);
        Assert.Equal(newId, new BackupManifest(root).GetAll()[a].RestoredTo);
    }

    [Fact]
    public async Task RestoreWizardRoundTrip()
    {
        await using var live = await Live.StartAsync();
        var (_, _, _, root, _) = await BackedUpAsync(live);
        var dump = Directory.GetFiles(Path.Combine(root, BackupEngine.DatabaseFolder), "*.sql.gz").Single();

        // A new server: the backup's files copied into its upload location, then the wizard's steps.
        var fresh = Path.Combine(live.Dir, "fresh");
        // Copies every backed-up file under the same relative path into the new server's folder.
        foreach (var f in Directory.GetFiles(Path.Combine(root, BackupEngine.FilesFolder), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(fresh, Path.GetRelativePath(Path.Combine(root, BackupEngine.FilesFolder), f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target);
        }
        await using var second = await Live.StartAsync(fresh);
        var db = second.Db();
        var sync = new SyncService(db);
        await sync.RunAsync(second.Client, null, default);
        // Before the dump is restored, the server shows no photos even though the files are
        // present.
        Assert.False(db.QueryTimeline(TimelineQuery.AllPhotos).Any());
        await second.Client.UploadDatabaseDumpAsync(dump, default);
        await second.Client.StartDatabaseRestoreAsync(Path.GetFileName(dump), default);
        MaintenanceStatus status;
        while ((status = await second.Client.GetMaintenanceStatusAsync(default)).Active) await Task.Delay(100);
        // The status is polled every 100 ms until maintenance ends; the restore must finish
        // without an error.
        Assert.Null(status.Error);

        // The restore ended the sign-in made before it: the wizard asks to sign in again.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ImmichApiException>(() => second.Client.GetMeAsync(default))).Status);
        // A fresh sign-in with the test account's password.
        using var client = new ImmichClient(second.Server.BaseUrl, new ImmichCredentials((await ImmichClient.LoginAsync(second.Server.BaseUrl, Live.Email, Live.Password, default)).AccessToken, null));
        var server = await client.ListAllAssetsAsync(null, default);
        var manifest = new BackupManifest(root).GetAll().Values.ToList();
        // Ids and checksums on the restored server match the manifest exactly, compared as sorted
        // tuples.
        Assert.Equal(manifest.Select(f => (f.AssetId, f.Checksum)).Order(), server.Select(s => (s.Id, s.Checksum)).Order());
        await sync.RunAsync(client, null, default); // the new sign-in syncs from scratch
        Assert.Equal(2, db.QueryTimeline(TimelineQuery.AllPhotos).Count);
        var original = await ImmichEditApi.DownloadOriginalBytesAsync(client, manifest[0].AssetId, false, default);
        // The downloaded original hashes to the manifest's checksum.
        Assert.Equal(manifest[0].Checksum, Convert.ToBase64String(SHA1.HashData(original)));
    }

    [Fact]
    public async Task RotateAndCropReadBackAsWritten()
    {
        await using var live = await Live.StartAsync();
        var id = await live.UploadAsync(live.Image("a.jpg", 400, 200));
        var detail = await live.Client.GetAssetAsync(id, default);
        var (w, h) = (detail.Width!.Value, detail.Height!.Value);

        // As EditService: the state read back, changed and written as the server's edit list.
        var state = EditState.Parse(await live.Client.GetEditsAsync(id), w, h) with { Crop = new NormRect(0, 0, 0.25, 1) };
        await live.Client.SetEditsAsync(id, state.Rotate(90).ToEdits(w, h));
        var back = EditState.Parse(await live.Client.GetEditsAsync(id), w, h);
        Assert.Equal((90, new NormRect(0, 0, 0.25, 1), false), (back.Angle, back.Crop, back.HasUnsupported));
        // The 100 by 200 px crop turned 90 degrees gives a 200 by 100 thumbnail; the unedited
        // preview keeps 400 by 200.
        Assert.Equal((200, 100), Live.Size(await live.Client.GetMediaAsync(id, MediaKind.Thumbnail)));
        Assert.Equal((400, 200), Live.Size(await live.Client.GetMediaAsync(id, MediaKind.PreviewUnedited)));

        await live.Client.RemoveEditsAsync(id);
        Assert.True(EditState.Parse(await live.Client.GetEditsAsync(id), w, h).IsEmpty);
        // With the edits removed, the thumbnail goes back to the full image's 2:1 shape.
        Assert.Equal((250, 125), Live.Size(await live.Client.GetMediaAsync(id, MediaKind.Thumbnail)));
    }

    [Fact]
    public async Task EnhancedCopyIsStackedWithItsOriginal()
    {
        await using var live = await Live.StartAsync();
        var id = await live.UploadAsync(live.Image("a.jpg"), favorite: true);
        var album = await live.Client.CreateAlbumAsync("Лучшее", [id]);
        await live.Client.SetDescriptionAsync(id, "Бабушка", default);

        // As EnhanceService.SaveAsync with keepOriginal.
        var detail = await live.Client.GetAssetAsync(id, default);
        var hasEdits = (await live.Client.GetEditsAsync(id)).Count > 0;
        var bytes = await ImmichEditApi.DownloadOriginalBytesAsync(live.Client, id, hasEdits, default);
        using (var bmp = SKBitmap.Decode(bytes))
        {
            // Fills the whole bitmap with one colour, so the new file cannot match the original's
            // checksum.
            bmp.Erase(new SKColor(0xFF6699FF));
            File.WriteAllBytes(Path.Combine(live.Dir, "a (улучшено).jpg"), bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        }
        var taken = detail.ExifInfo!.DateTimeOriginal!.Value;
        // The original's EXIF taken time is used for both dates of the upload.
        var (newId, _) = await ImmichUploadApi.UploadAssetAsync(live.Client, Path.Combine(live.Dir, "a (улучшено).jpg"), "a (улучшено).jpg", taken, taken, false);
        await ImmichEditApi.CopyAssociationsAsync(live.Client, id, newId, default);
        var exif = detail.ExifInfo;
        await ImmichEditApi.SetMetadataAsync(live.Client, newId, exif.DateTimeOriginal, exif.Latitude, exif.Longitude, exif.Description, exif.Rating, default);
        // newId is listed first. After a sync the timeline shows only newId, while the copy alone
        // carries the favourite, description and album membership taken over from the original.
        await ImmichEditApi.CreateStackAsync(live.Client, [newId, id], default);

        var copy = await live.Client.GetAssetAsync(newId, default);
        Assert.Equal((true, "Бабушка"), (copy.IsFavorite, copy.ExifInfo!.Description));
        Assert.Equal(2, (await live.Client.GetAlbumsAsync(default)).Single(a => a.Id == album.Id).AssetCount);
        var db = live.Db();
        await new SyncService(db).RunAsync(live.Client, null, default);
        Assert.Equal([newId], db.QueryTimeline(TimelineQuery.AllPhotos).Select(a => a.Id));
    }
}
