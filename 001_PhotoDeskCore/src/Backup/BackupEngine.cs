using Microsoft.Data.Sqlite;

namespace PhotoDesk.Core.Backup;

public sealed record BackupSnapshot(
    BackupPhase Phase, string Message,
    int TotalFiles, int FilesToCopy, int CopiedFiles, int NewFiles, int UpdatedFiles,
    int SkippedFiles, int ErrorFiles, int CheckedFiles,
    long BytesToCopy, long BytesCopied, long BackupBytes,
    int DumpsTotal, int DumpsDownloaded, int DeletedMoved,
    string CurrentFile, string[] RecentErrors);

public sealed record BackupOptions(
    string Root,
    int KeepDumps = 14,
    int KeepDeletedDays = 90,
    int Parallelism = 3);

public sealed record AssetExtras(int? Rating, string? Description, string? AlbumsJson);

/// <summary>Cooperative pause.</summary>
public sealed class PauseGate
{
    public bool IsPaused { get; private set; }
    public void Pause()
    {
        if (IsPaused) return;
        IsPaused = true;
        // RunContinuationsAsynchronously keeps Resume from running every waiting copy loop inline
        // on the caller's thread before it returns.
        _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    public void Resume()
    {
        if (!IsPaused) return;
        IsPaused = false;
        _gate.TrySetResult();
    }
    /// <summary>
    /// Cancelling ct ends the wait only; the gate stays paused.
    /// </summary>
    public Task WaitAsync(CancellationToken ct) => _gate.Task.WaitAsync(ct);
    /// <summary>
    /// Starts as an already completed source, so WaitAsync returns at once until the first Pause;
    /// each Pause swaps in a fresh uncompleted one.
    /// </summary>
    private volatile TaskCompletionSource _gate = CompletedSource();
    private static TaskCompletionSource CompletedSource() { var t = new TaskCompletionSource(); t.SetResult(); return t; }
}
