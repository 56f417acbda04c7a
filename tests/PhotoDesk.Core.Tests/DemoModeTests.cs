using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Upload;

namespace PhotoDesk.Core.Tests;

public sealed class DemoModeTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pd-demo-").FullName;
    readonly UploadStore _store;

    public DemoModeTests() => _store = new UploadStore(Path.Combine(_dir, "queue.db"));

    public void Dispose() => Directory.Delete(_dir, true);

    string NewFile(string name, int size)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 200 × 20 ms, about 4 s, then asserts, so a timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task Simulated_upload_works_through_the_queue()
    {
        // a is confirmed, b comes from the watch and c is manual. Both unconfirmed, yet b uploads
        // and c waits. Asset ids count up as files finish: demo-1, demo-2.
        _store.Enqueue([NewFile("a.jpg", 300 * 1024)], "al", UploadStore.SourceManual, confirmed: true);
        _store.Enqueue([NewFile("b.jpg", 10)], null, UploadStore.SourceWatch, confirmed: false);
        _store.Enqueue([NewFile("c.jpg", 20)], null, UploadStore.SourceManual, confirmed: false);
        var progress = new UploadProgress();

        await DemoMode.SimulateUploadAsync(_store, progress, new PauseGate(), CancellationToken.None);

        Assert.Equal(["a.jpg Done demo-1", "b.jpg Done demo-2", "c.jpg Ready "],
            _store.Get().Select(i => $"{Path.GetFileName(i.Path)} {i.State} {i.AssetId}"));
        var s = progress.Snapshot();
        // All three are hashed, but only c's 20 bytes wait for confirmation.
        Assert.Equal((UploadPhase.WaitingForConfirmation, 3, 3, 2, 2, 300L * 1024 + 10, 300L * 1024 + 10, 1, 20L),
            (s.Phase, s.ToPrepare, s.Hashed, s.ToUpload, s.Uploaded, s.BytesToSend, s.BytesSent, s.AwaitingConfirmation, s.AwaitingBytes));

        _store.Confirm(null);
        // A fresh progress object shows the second run uploads only c.
        await DemoMode.SimulateUploadAsync(_store, progress = new UploadProgress(), new PauseGate(), CancellationToken.None);
        Assert.Equal((UploadPhase.Done, 1, UploadState.Done), (progress.Phase, progress.Snapshot().Uploaded, _store.Get()[2].State));
    }

    [Fact]
    public async Task Simulated_upload_waits_while_paused_and_stops_on_cancel()
    {
        // Two files of 2 << 20 = 2,097,152 bytes each.
        _store.Enqueue([NewFile("a.jpg", 2 << 20), NewFile("b.jpg", 2 << 20)], null, UploadStore.SourceManual, confirmed: true);
        var progress = new UploadProgress();
        var pause = new PauseGate();
        using var cts = new CancellationTokenSource();
        pause.Pause();

        var run = DemoMode.SimulateUploadAsync(_store, progress, pause, cts.Token);
        await Task.Delay(300);
        Assert.False(run.IsCompleted);
        Assert.Equal((UploadPhase.Preparing, 0), (progress.Phase, progress.Snapshot().Hashed));

        pause.Resume();
        await WaitUntil(() => progress.Phase == UploadPhase.Uploading);
        // Cancel must end the run even while it is paused, and nothing may be marked done.
        pause.Pause();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.DoesNotContain(_store.Get(), i => i.State == UploadState.Done);
    }

    [Fact]
    public async Task Simulated_backup_runs_to_done_and_stops_on_cancel()
    {
        var progress = new BackupProgress();
        await DemoMode.SimulateBackupAsync(progress, new PauseGate(), CancellationToken.None);
        var s = progress.Snapshot();
        // The demo backup has fixed counts: 120 files, 40 copied and 80 skipped. At the end, bytes
        // copied equal bytes to copy and no current file is left.
        Assert.Equal((BackupPhase.Done, 120, 40, 40, 40, 80, s.BytesToCopy, (string?)null),
            (s.Phase, s.TotalFiles, s.FilesToCopy, s.CopiedFiles, s.NewFiles, s.SkippedFiles, s.BytesCopied, s.CurrentFile));

        using var cts = new CancellationTokenSource();
        var stopped = new BackupProgress();
        var run = DemoMode.SimulateBackupAsync(stopped, new PauseGate(), cts.Token);
        await WaitUntil(() => stopped.Phase == BackupPhase.Copying);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // Cancelled mid-copy, it must stop before all 40 are copied.
        Assert.True(stopped.CopiedFiles < 40);
    }
}
