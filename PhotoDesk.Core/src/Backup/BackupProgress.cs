using System.Collections.Concurrent;
using System.Threading;

namespace PhotoDesk.Core.Backup;

/// <summary>Сведения о ходе резервной копии. Копия пишет сюда, окно берёт снимок по таймеру.</summary>
public sealed class BackupProgress
{
    /// <summary>
    /// Counters are changed only through Interlocked, so copy workers on several threads can report
    /// at once.
    /// </summary>
    private long _bytesCopied;
    private int _copied;
    private int _new;
    private int _updated;
    private int _skipped;
    private int _errors;
    private int _deletedMoved;
    private int _checked;

    /// <summary>Текущий этап копирования.</summary>
    public BackupPhase Phase { get; set; }

    /// <summary>Всего файлов с диска, которые будут проверены.</summary>
    public int TotalFiles { get; set; }

    /// <summary>Сколько файлов окажется новых или изменившихся (считается перед копированием).</summary>
    public int FilesToCopy { get; set; }

    /// <summary>Сколько байт всех файлов, которые предстоит скопировать.</summary>
    public long BytesToCopy { get; set; }

    /// <summary>Текст этапа, показываемый в строке состояния.</summary>
    public string Message { get; set; } = "";

    internal void AddBytes(long n) => Interlocked.Add(ref _bytesCopied, n);

    internal void FileCopied(bool isNew)
    {
        Interlocked.Increment(ref _copied);
        if (isNew) Interlocked.Increment(ref _new);
        else Interlocked.Increment(ref _updated);
    }

    internal void FileSkipped() => Interlocked.Increment(ref _skipped);
    internal void FileChecked() => Interlocked.Increment(ref _checked);

    internal void DeletedFileMoved() => Interlocked.Increment(ref _deletedMoved);

    internal void Error(string message)
    {
        Interlocked.Increment(ref _errors);
        // The queue keeps about the 30 newest messages; concurrent callers may briefly leave a few
        // more before trimming.
        RecentErrors.Enqueue(message);
        while (RecentErrors.Count > 30) RecentErrors.TryDequeue(out _);
    }

    /// <summary>Последние ошибки, чтобы пользователь понял причину, а не только цифру «ошибок».</summary>
    public ConcurrentQueue<string> RecentErrors { get; } = new();

    /// <summary>Что именно сейчас делается: выводится в строку под счётчиками.</summary>
    public string CurrentFile { get; set; }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read whole on 32-bit processes; the int counters need no
    /// such read.
    /// </summary>
    public long BytesCopied => Interlocked.Read(ref _bytesCopied);
    public int CopiedFiles => _copied;
    public int NewFiles => _new;
    public int UpdatedFiles => _updated;
    public int SkippedFiles => _skipped;
    public int ErrorFiles => _errors;
    public int DeletedMoved => _deletedMoved;
    public int CheckedFiles => _checked;

    /// <summary>Оценка размера резервной копии в байтах.</summary>
    public long BackupBytes { get; set; }

    /// <summary>Сколько дампов предстоит скачать.</summary>
    public int DumpsTotal { get; set; }

    /// <summary>Сколько дампов уже скачано.</summary>
    public int DumpsDownloaded { get; set; }

    /// <summary>Моментальный снимок: окно может читать из другого потока безопасно.</summary>
    public BackupSnapshot Snapshot() =>
        new(Phase, Message, TotalFiles, FilesToCopy, CopiedFiles, NewFiles, UpdatedFiles,
            SkippedFiles, ErrorFiles, CheckedFiles, BytesToCopy, BytesCopied, BackupBytes,
            DumpsTotal, DumpsDownloaded, DeletedMoved, CurrentFile, RecentErrors.ToArray());
}
