/*
 * Holds upload progress shared between concurrent workers and a reader. The counters change only
 * through Interlocked calls, while the plain properties are set directly. Snapshot copies
 * everything, including the recent error messages, into an UploadSnapshot.
 */
using System.Collections.Concurrent;

namespace PhotoDesk.Core.Upload;

public sealed class UploadProgress
{
    private long _bytesSent;
    private int _hashed, _uploaded, _duplicates, _unsupported, _failed;

    public UploadPhase Phase { get; set; }
    public string Message { get; set; } = "";
    public int ToPrepare { get; set; }
    public int ToUpload { get; set; }
    public long BytesToSend { get; set; }
    public int AwaitingConfirmation { get; set; }
    public long AwaitingBytes { get; set; }
    public string? CurrentFile { get; set; }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read whole even where long reads are not atomic.
    /// </summary>
    public long BytesSent => System.Threading.Interlocked.Read(ref _bytesSent);
    public ConcurrentQueue<string> RecentErrors { get; } = new();

    internal void AddBytes(long n) => System.Threading.Interlocked.Add(ref _bytesSent, n);
    internal void Hashed() => System.Threading.Interlocked.Increment(ref _hashed);
    internal void Uploaded() => System.Threading.Interlocked.Increment(ref _uploaded);
    internal void Duplicate() => System.Threading.Interlocked.Increment(ref _duplicates);
    internal void Unsupported() => System.Threading.Interlocked.Increment(ref _unsupported);

    internal void Failed(string message)
    {
        System.Threading.Interlocked.Increment(ref _failed);
        RecentErrors.Enqueue(message);
        // Keeps only the latest 30 messages: the 31st enqueue drops the oldest.
        while (RecentErrors.Count > 30)
            RecentErrors.TryDequeue(out _);
    }

    public UploadSnapshot Snapshot() => new(
        Phase, Message, ToPrepare, _hashed, ToUpload, _uploaded, _duplicates, _unsupported, _failed,
        BytesToSend, BytesSent, AwaitingConfirmation, AwaitingBytes, CurrentFile, RecentErrors.ToArray());
}
