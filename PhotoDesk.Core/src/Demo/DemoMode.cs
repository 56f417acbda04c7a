/*
 * Runs the app without a server when --demo is on the command line. It exposes a fixed user and
 * server version and replays the upload and backup steps on the real progress objects.
 * SimulateUploadAsync moves pending items to ready, sends ready items that are confirmed or not
 * manual through uploading to done, and reports manual unconfirmed items as awaiting confirmation.
 * SimulateBackupAsync fills the backup counters with fixed numbers. Both pace themselves through
 * StepAsync, which waits on the pause gate and the token before each 50 ms delay.
 */
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Upload;

namespace PhotoDesk.Core.Demo;

/// <summary>
/// Демо-режим: <c>PhotoDesk.App.exe --demo [экран]</c>. Приложение работает без сервера на демо-архиве
/// в своей папке данных (см. <see cref="Settings.SettingsStore.DataDir"/>), загрузка и резервная копия
/// только изображают работу на тех же счётчиках, что и настоящие.
/// </summary>
public static class DemoMode
{
    static readonly string[] Args = Environment.GetCommandLineArgs();
    /// <summary>
    /// -1 when the flag is absent, which IsOn treats as off.
    /// </summary>
    static readonly int DemoArgIndex = Array.IndexOf(Args, "--demo");

    public static bool IsOn => DemoArgIndex >= 0;

    /// <summary>Экран, который открывается сразу (слово после <c>--demo</c>), или null.</summary>
    public static string? StartPage => IsOn && DemoArgIndex + 1 < Args.Length && !Args[DemoArgIndex + 1].StartsWith("--") ? Args[DemoArgIndex + 1] : null;

    /// <summary>Владелец демо-архива.</summary>
    public static UserDto User { get; } = new() { Id = "d0e1a2b3-0000-4000-8000-000000000001", Name = "Демо", Email = "demo@photodesk.local" };

    /// <summary>Версия, на которой сделаны демо-дампы базы (v3.3.1 в их именах): с ней их сверяет мастер восстановления.</summary>
    public static ServerVersionDto ServerVersion { get; } = new() { Major = 3, Minor = 3, Patch = 1 };

    /// <summary>Проходит очередь <paramref name="store"/> так же, как настоящая загрузка, но без сервера.</summary>
    public static async Task SimulateUploadAsync(UploadStore store, UploadProgress progress, PauseGate pause, CancellationToken ct)
    {
        // The reset runs before the queue is read, so the counts below are taken after it.
        store.ResetInterrupted();
        var pending = store.Get(UploadState.Pending);
        if (pending.Count > 0)
        {
            progress.Phase = UploadPhase.Preparing;
            progress.ToPrepare = pending.Count;
            progress.Message = Lang.T("Считаем контрольные суммы и проверяем дубли…");
            foreach (var item in pending)
            {
                await StepAsync(pause, ct);
                progress.CurrentFile = Path.GetFileName(item.Path);
                store.SetState(item.Id, UploadState.Ready);
                progress.Hashed();
            }
        }

        // Manual items wait for confirmation, while items from other sources are uploaded straight
        // away.
        var ready = store.Get(UploadState.Ready).Where(i => i.Confirmed || i.Source != UploadStore.SourceManual).ToList();
        progress.Phase = UploadPhase.Uploading;
        progress.ToUpload = ready.Count;
        progress.BytesToSend = ready.Sum(i => i.Size);
        progress.Message = Lang.T("Загружаем…");
        foreach (var item in ready)
        {
            progress.CurrentFile = Path.GetFileName(item.Path);
            store.SetState(item.Id, UploadState.Uploading);
            // Байты идут порциями, чтобы скорость и оставшееся время считались как обычно.
            for (long sent = 0; sent < item.Size; sent += 256 * 1024)
            {
                await StepAsync(pause, ct);
                // Example: a 600 KB item is sent as 256 KB, 256 KB and then the remaining 88 KB.
                progress.AddBytes(Math.Min(256 * 1024, item.Size - sent));
            }
            store.SetState(item.Id, UploadState.Done, "demo-" + item.Id);
            progress.Uploaded();
        }

        // Read after the upload loop, so the only items still ready are the manual unconfirmed
        // ones.
        var awaiting = store.Get(UploadState.Ready).Where(i => !i.Confirmed && i.Source == UploadStore.SourceManual).ToList();
        progress.AwaitingConfirmation = awaiting.Count;
        progress.AwaitingBytes = awaiting.Sum(i => i.Size);
        progress.CurrentFile = null;
        progress.Phase = awaiting.Count > 0 ? UploadPhase.WaitingForConfirmation : UploadPhase.Done;
        progress.Message = awaiting.Count > 0 ? Lang.T("Проверка готова — подтвердите загрузку.") : Lang.T("Загрузка завершена.");
    }

    /// <summary>Изображает резервную копию: список, план, копирование, готово.</summary>
    public static async Task SimulateBackupAsync(BackupProgress progress, PauseGate pause, CancellationToken ct)
    {
        // 120 files of 3 MiB each, 40 of which are copied. 3L << 20 is 3,145,728 bytes.
        const int files = 120, toCopy = 40;
        const long fileSize = 3L << 20;
        progress.Phase = BackupPhase.Listing;
        progress.Message = Lang.T("Получаем список файлов с сервера…");
        await StepAsync(pause, ct);
        progress.TotalFiles = files;

        progress.Phase = BackupPhase.Planning;
        progress.Message = Lang.T("Сравниваем с копией…");
        // The 80 unchanged files are counted as skipped one at a time, so the skip counter
        // advances the way a real plan does.
        for (var i = 0; i < files - toCopy; i++) progress.FileSkipped();
        progress.FilesToCopy = toCopy;
        progress.BytesToCopy = toCopy * fileSize;

        progress.Phase = BackupPhase.Copying;
        progress.Message = Lang.T("Копируем файлы…");
        for (var i = 0; i < toCopy; i++)
        {
            progress.CurrentFile = $"IMG_{1000 + i}.jpg";
            // Each file goes out in four quarter-sized chunks, about 200 ms per file without
            // pauses, so the 40 files take about 8 seconds.
            for (var part = 0; part < 4; part++)
            {
                await StepAsync(pause, ct);
                progress.AddBytes(fileSize / 4);
            }
            progress.FileCopied(isNew: true);
        }
        progress.CurrentFile = null;
        // The final backup size counts all 120 files, not only the 40 that were copied.
        progress.BackupBytes = files * fileSize;
        progress.Phase = BackupPhase.Done;
        progress.Message = Lang.T("Копия готова.");
    }

    static async Task StepAsync(PauseGate pause, CancellationToken ct)
    {
        await pause.WaitAsync(ct).ConfigureAwait(false);
        // The delay also takes the token, so cancellation can interrupt a step partway through.
        await Task.Delay(50, ct).ConfigureAwait(false);
    }
}
