/*
 * Holds the backup records, a pause gate and the per-file copy step of BackupEngine. CopyFileAsync
 * waits on the gate and streams the original through a SHA-1 hashing stream into a .part file. It
 * then compares the Base64 hash with the server's checksum and only on a match moves the file over
 * the target and sets the server's modification time. PauseGate swaps in a fresh, uncompleted task
 * on Pause and completes it on Resume, so every waiter blocks while the gate is paused.
 */
using PhotoDesk.Core.Immich;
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
        // RunContinuationsAsynchronously keeps the resumed waiters from running inside the thread
        // that calls Resume.
        _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    public void Resume()
    {
        if (!IsPaused) return;
        IsPaused = false;
        _gate.TrySetResult();
    }
    /// <summary>
    /// Returns at once when not paused, because the initial source is already completed.
    /// Cancellation ends the wait without resuming the gate.
    /// </summary>
    public Task WaitAsync(CancellationToken ct) => _gate.Task.WaitAsync(ct);
    /// <summary>
    /// volatile, so waiters on other threads see the source that Pause replaced.
    /// </summary>
    private volatile TaskCompletionSource _gate = CompletedSource();
    private static TaskCompletionSource CompletedSource() { var t = new TaskCompletionSource(); t.SetResult(); return t; }
}

public sealed partial class BackupEngine
{
    /// <summary>
    /// Скачивает оригинал во временный файл <c>.part</c>, сверяет SHA-1 с сервером и только тогда
    /// ставит его на место. Ошибка одного файла не прерывает копию: она попадает в <paramref name="p"/>.
    /// </summary>
    private async Task<bool> CopyFileAsync(ServerAsset asset, string target, BackupProgress p, PauseGate pause, CancellationToken ct)
    {
        var part = target + ".part";
        try
        {
            // The gate is checked once per file, before its download starts.
            await pause.WaitAsync(ct);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string checksum;
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                await using (var file = File.Create(part))
                await using (var hashing = new System.Security.Cryptography.CryptoStream(file, sha, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    await _client.DownloadOriginalAsync(asset.Id, hashing, n => p.AddBytes(n), ct);
                }
                // The hash is read only after both streams are disposed, because disposing the
                // CryptoStream pushes the final block through SHA-1.
                checksum = Convert.ToBase64String(sha.Hash!);
            }
            if (checksum != asset.Checksum)
            {
                TryDelete(part);
                p.Error(Lang.F("Контрольная сумма не совпала: {0}", asset.FileName));
                return false;
            }
            // overwrite replaces an existing copy, but only after the new download has passed the
            // checksum.
            File.Move(part, target, overwrite: true);
            if (asset.FileModifiedAt is { } modified) File.SetLastWriteTimeUtc(target, modified.ToUniversalTime());
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation also removes the partial file but is rethrown, unlike other errors,
            // which are recorded and return false.
            TryDelete(part);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(part);
            p.Error(Lang.F("Не удалось скопировать {0}: {1}", asset.FileName, ex.Message));
            return false;
        }
    }
}
