/*
 * Drives the backup screen: it reads the shared backup service and settings on every render and
 * writes user choices back to settings. While the page is shown, each Updated event from the
 * service triggers Render, and a summary refresh once no job is running. RefreshSummaryAsync loads
 * the heavier summary off the UI thread; it runs on navigation, after a folder is picked, and
 * after jobs end. Start, pause, verify and repair calls go to the service, and the page redraws
 * through the same event. The static helpers turn sizes, durations, dates and statuses into
 * Russian display text.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Backup;
using PhotoDesk.Services;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoDesk.Views;

/// <summary>Резервная копия Immich: запуск, пауза, ход копирования, ошибки, история.</summary>
public sealed partial class BackupPage : Page
{
    /// <summary>
    /// Passed explicitly for month names and digit grouping; interpolated strings without it use
    /// the current culture instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo RuCulture = new("ru-RU");
    /// <summary>
    /// _filling stops control change events from saving while FillSettings loads values, and
    /// _summaryLoading stops a second summary refresh from starting while one is in flight.
    /// </summary>
    private bool _filling, _summaryLoading;

    public BackupPage()
    {
        InitializeComponent();
    }

    private void OnBackupUpdated()
    {
        // The summary is skipped while a job runs, so frequent progress updates redraw only the
        // live figures and do not rescan the backup on each tick.
        Render();
        if (!AppServices.Backup.IsRunning)
            _ = RefreshSummaryAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribing keeps the service from calling back into a page that is no longer shown.
        AppServices.Backup.Updated -= OnBackupUpdated;
        base.OnNavigatedFrom(e);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Removing the handler first means repeated navigation to the page never leaves two
        // subscriptions.
        AppServices.Backup.Updated -= OnBackupUpdated;
        AppServices.Backup.Updated += OnBackupUpdated;
        FillSettings();
        Render();
        await RefreshSummaryAsync();
    }

    // ---------- Рендер ----------

    private void Render()
    {
        var svc = AppServices.Backup;
        var settings = AppServices.Settings.Current;
        var snap = svc.Progress.Snapshot();
        var running = svc.IsRunning;
        // Job keeps its value after the job ends, so the finished labels below still say whether
        // the last run was a verify or a copy.
        var verifying = svc.Job == BackupJob.Verify;

        // Состояние
        StateText.Text = running
            ? (svc.Pause.IsPaused ? "⏸ На паузе" : verifying ? "Проверка…" : "Идёт копирование…")
            : settings.LastBackupUtc is { } last ? "Последняя копия: " + Ago(last) : "Копий ещё не было";
        PhaseText.Text = running ? (verifying ? "Проверка целостности" : PhaseName(snap.Phase))
            : snap.Phase switch
            {
                BackupPhase.Done => verifying ? "Проверка завершена" : "Копирование завершено",
                BackupPhase.Failed => "Не удалось",
                BackupPhase.Stopped => "Остановлено",
                _ => "Готово к работе"
            };
        // An empty service message falls back to the fixed explanation of automatic daily runs.
        MessageText.Text = snap.Message.Length > 0 ? snap.Message
            : "Копия обновляется автоматически раз в сутки, пока открыт PhotoDesk. Можно запустить и вручную.";

        StartButton.Visibility = Ui.Collapsed(running);
        // Start is shown only when idle, and it can only be pressed once a folder is set.
        StartButton.IsEnabled = settings.BackupFolder != null;
        PauseButton.Visibility = StopButton.Visibility = Ui.Visible(running);
        PauseIcon.Glyph = svc.Pause.IsPaused ? "\uE768" : "\uE769";
        PauseText.Text = svc.Pause.IsPaused ? "Продолжить" : "Пауза";
        VerifyButton.IsEnabled = !running && settings.BackupFolder != null;
        // Repair is offered only when idle and the last check left damaged files.
        RepairButton.Visibility = Ui.Visible(!running && svc.DamagedFiles.Count > 0);
        RepairText.Text = $"Перекачать повреждённые ({svc.DamagedFiles.Count})";

        // Живая панель
        var live = running || (snap.Phase is BackupPhase.Done or BackupPhase.Failed or BackupPhase.Stopped)
                   && snap.TotalFiles > 0;
        LivePanel.Visibility = Ui.Visible(live);
        if (live)
        {
            // Example: 3 GB copied of 4 GB gives 0.75. The value is capped at 1, and with no byte
            // total the bar is full only for Done.
            Bar.Value = snap.BytesToCopy > 0 ? Math.Min(1, (double)snap.BytesCopied / snap.BytesToCopy)
                        : snap.Phase == BackupPhase.Done ? 1 : 0;
            // Listing and Planning do not know the total yet, so the bar only spins during those phases
            // while running.
            Bar.IsIndeterminate = running && snap.Phase is BackupPhase.Listing or BackupPhase.Planning;
            Bar.ShowPaused = svc.Pause.IsPaused;

            if (verifying)
            {
                FilesValue.Text = $"{snap.CheckedFiles:N0} / {snap.TotalFiles:N0}";
                FilesLabel.Text = "файлов проверено";
            }
            else
            {
                FilesValue.Text = $"{snap.CopiedFiles:N0} / {snap.FilesToCopy:N0}";
                FilesLabel.Text = "файлов скопировано";
            }
            BytesValue.Text = Size(snap.BytesCopied);
            BytesLabel.Text = snap.BytesToCopy > 0 ? "из " + Size(snap.BytesToCopy) : "передано";

            // The short window feeds the large figure and the longer window feeds the label, and
            // both show only while running.
            var speed = svc.AverageSpeed(3);
            SpeedValue.Text = running ? $"{speed:0.0} МБ/с" : "—";
            SpeedLabel.Text = running ? $"скорость (средняя {svc.AverageSpeed(60):0.0})" : "скорость";
            EtaValue.Text = running && svc.Remaining is { } eta ? Duration(eta) : "—";

            ErrorsValue.Text = snap.ErrorFiles.ToString("N0", RuCulture);
            TotalText.Text = snap.TotalFiles.ToString("N0", RuCulture);
            SkippedText.Text = snap.SkippedFiles.ToString("N0", RuCulture);
            NewText.Text = $"{snap.NewFiles:N0} / {snap.UpdatedFiles:N0}";
            DumpsText.Text = snap.DumpsTotal == 0 ? "—" : $"{snap.DumpsDownloaded} из {snap.DumpsTotal}";
            DeletedText.Text = snap.DeletedMoved.ToString("N0", RuCulture);
            CurrentText.Text = snap.CurrentFile ?? "—";

            SpeedChart.Draw(svc.SpeedHistory, 180);
        }

        // Ошибки
        ErrorsExpander.Visibility = Ui.Visible(snap.RecentErrors.Length > 0);
        // The header counts all failed files, which can be more than the RecentErrors lines listed
        // below it.
        ErrorsExpander.Header = $"Ошибки ({snap.ErrorFiles})";
        // The list is reversed so that the last entry in RecentErrors appears at the top.
        ErrorsList.ItemsSource = snap.RecentErrors.Reverse().Select(e => new TextBlock
        {
            Text = e,
            TextWrapping = TextWrapping.WrapWholeWords,
            FontSize = 12
        }).ToList();

        // Предупреждения
        WarningBar.IsOpen = true;
        // Only one warning is shown, checked in this order: no folder, then a reason the job
        // cannot start now, then an overdue copy. Otherwise the bar closes. CanRunNow is called
        // only when idle.
        if (settings.BackupFolder == null)
        {
            WarningBar.Severity = InfoBarSeverity.Informational;
            WarningBar.Title = "Выберите папку для копии";
            WarningBar.Message = "Нужно около 70 ГБ свободного места (оригиналы ≈ 66 ГБ плюс дампы базы) " +
                                 "и запас на рост библиотеки.";
        }
        else if (!running && !svc.CanRunNow(out var reason))
        {
            WarningBar.Severity = InfoBarSeverity.Warning;
            WarningBar.Title = "Сейчас копирование не запустится";
            WarningBar.Message = reason;
        }
        else if (svc.IsOverdue && !running)
        {
            WarningBar.Severity = InfoBarSeverity.Warning;
            WarningBar.Title = "Давно не было копии";
            WarningBar.Message = settings.LastBackupUtc is { } l
                ? "Последняя успешная копия — " + Ago(l) + "."
                : "Успешной копии ещё не было.";
        }
        else WarningBar.IsOpen = false;
    }

    private async Task RefreshSummaryAsync()
    {
        // A call made during a refresh is dropped, not queued. The finally block clears the flag
        // even when GetSummary throws, so later refreshes still run.
        if (_summaryLoading) return;
        _summaryLoading = true;
        try
        {
            var settings = AppServices.Settings.Current;
            FolderText.Text = settings.BackupFolder ?? "Не выбрана";
            // Open is enabled only when the saved folder still exists on disk.
            OpenFolderButton.IsEnabled = settings.BackupFolder != null && Directory.Exists(settings.BackupFolder);
            LastValue.Text = settings.LastBackupUtc is { } lt ? Ago(lt) : "никогда";

            // GetSummary runs on the thread pool, and the lines after the await set controls back
            // on the UI thread.
            var summary = await Task.Run(AppServices.Backup.GetSummary);
            SumFilesValue.Text = summary.Files.ToString("N0", RuCulture);
            SumBytesValue.Text = Size(summary.Bytes);
            FreeValue.Text = summary.FreeSpace is { } f ? Size(f) : "—";
            SumDumpsValue.Text = summary.Dumps.Count.ToString(RuCulture);
            // The first entry of Dumps is the one labelled as the latest.
            SumDumpsLabel.Text = summary.Dumps.Count > 0
                ? "дампов базы, последний " + DumpDate(summary.Dumps[0].Name)
                : "дампов базы";

            RestoreText.Text = summary.DeletedOnServer > 0
                ? $"В копии есть {summary.DeletedOnServer:N0} фото, которые удалены на сервере. " +
                  "Их можно вернуть в Immich вместе с альбомами, избранным и рейтингом."
                : "Удалённых на сервере фото в копии нет. Мастер полного восстановления поможет поднять библиотеку на новом сервере.";
            // Restoring needs both deleted-on-server photos in the copy and a live server client.
            PointRestoreButton.IsEnabled = summary.DeletedOnServer > 0 && AppServices.Connection.Client != null;

            // Each run becomes one line, such as "30 ноября, 03:30 — ✓ готово · новых 12,
            // обновлено 0, без изменений 500". The error count, size and duration parts are added
            // only when they are nonzero or known.
            HistoryList.ItemsSource = summary.Runs.Select(r => new TextBlock
            {
                TextWrapping = TextWrapping.WrapWholeWords,
                Text = r.Started.ToLocalTime().ToString("d MMMM, HH:mm", RuCulture) +
                       $" — {RunStatus(r.Status)}" +
                       $" · новых {r.FilesNew:N0}, обновлено {r.FilesUpdated:N0}, без изменений {r.FilesSkipped:N0}" +
                       (r.FilesErrors > 0 ? $", ошибок {r.FilesErrors:N0}" : "") +
                       (r.Bytes > 0 ? " · " + Size(r.Bytes) : "") +
                       (r.Finished is { } end ? " · " + Duration(end - r.Started) : "")
            }).ToList();
            // An empty history shows a single placeholder line in the secondary text colour.
            if (summary.Runs.Count == 0)
                HistoryList.ItemsSource = new[]
                {
                    new TextBlock { Text = "Пока пусто.", Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] }
                };
        }
        finally { _summaryLoading = false; }
    }

    // ---------- Настройки ----------

    private void FillSettings()
    {
        // Setting IsOn and Value here raises the change handlers, and the flag makes SaveSettings
        // ignore them.
        _filling = true;
        var s = AppServices.Settings.Current;
        AutoToggle.IsOn = s.BackupAuto;
        LocalOnlyToggle.IsOn = s.BackupLocalOnly;
        KeepDeletedBox.Value = s.BackupKeepDeletedDays;
        KeepDumpsBox.Value = s.BackupKeepDumps;
        _filling = false;
    }

    /// <summary>
    /// Toggles and number boxes share SaveSettings, which writes all four values at once.
    /// </summary>
    private void Settings_Changed(object sender, RoutedEventArgs e) => SaveSettings();
    private void Number_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args) => SaveSettings();

    private void SaveSettings()
    {
        if (_filling) return;
        var s = AppServices.Settings.Current;
        s.BackupAuto = AutoToggle.IsOn;
        s.BackupLocalOnly = LocalOnlyToggle.IsOn;
        // A cleared NumberBox reports NaN, which leaves the stored value unchanged. Other values
        // are truncated, so 2.7 becomes 2.
        if (!double.IsNaN(KeepDeletedBox.Value)) s.BackupKeepDeletedDays = (int)KeepDeletedBox.Value;
        if (!double.IsNaN(KeepDumpsBox.Value)) s.BackupKeepDumps = (int)KeepDumpsBox.Value;
        AppServices.Settings.Save();
        // Rendering after the save lets the buttons and warnings reflect the new settings right
        // away.
        Render();
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add("*");
        // The picker is tied to the app window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        var folder = await picker.PickSingleFolderAsync();
        if (folder == null) return;
        // Если папка не пуста и это не прежняя копия, копию кладём в отдельную подпапку «Immich-Backup».
        var path = folder.Path;
        // An empty folder, or one that already holds manifest.db, is used directly. Any other
        // non-empty folder gets an Immich-Backup subfolder, and CreateDirectory does nothing if it
        // already exists.
        if (Directory.EnumerateFileSystemEntries(path).Any() && !File.Exists(Path.Combine(path, "manifest.db")))
        {
            path = Path.Combine(path, "Immich-Backup");
            Directory.CreateDirectory(path);
        }
        AppServices.Settings.Current.BackupFolder = path;
        AppServices.Settings.Save();
        Render();
        await RefreshSummaryAsync();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = AppServices.Settings.Current.BackupFolder;
        // The path is quoted so that folders with spaces reach explorer.exe as one argument.
        if (folder != null && Directory.Exists(folder))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    // ---------- Управление ----------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Progress reaches the page through the Updated event, not from this await.
        await AppServices.Backup.StartBackupAsync();
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // One button both pauses and resumes, based on the current pause state.
        if (AppServices.Backup.Pause.IsPaused) AppServices.Backup.ResumeJob();
        else AppServices.Backup.PauseJob();
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => AppServices.Backup.Stop();

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Backup.StartVerifyAsync();
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Backup.RepairAsync();
    }

    private void PointRestore_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(RestorePage));
    private void FullRestore_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(RestoreWizardPage));

    // ---------- Тексты ----------

    private static string PhaseName(BackupPhase phase) => phase switch
    {
        BackupPhase.Listing => "Получение списка файлов",
        BackupPhase.Database => "Дампы базы данных",
        BackupPhase.Planning => "Сравнение с копией",
        BackupPhase.Copying => "Копирование файлов",
        BackupPhase.Cleanup => "Удалённые на сервере",
        BackupPhase.Verifying => "Проверка целостности",
        _ => ""
    };

    /// <summary>
    /// A stored "running" status means that run never finished, so it shows as interrupted. Any
    /// unknown status shows as an error.
    /// </summary>
    private static string RunStatus(string status) => status switch
    {
        "ok" => "✓ готово",
        "stopped" => "остановлено",
        "running" => "прервано",
        _ => "✕ ошибка"
    };

    // ---------- Формат ----------

    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} ГБ",
        >= 10L << 20 => $"{bytes / (double)(1L << 20):0} МБ",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} МБ",
        > 0 => $"{Math.Max(1, bytes >> 10):0} КБ",
        _ => "0 МБ"
    };

    /// <summary>
    /// Examples: 90 minutes gives "1 ч 30 мин", 45 seconds gives "45 с", and anything under a
    /// second, including zero, gives "1 с".
    /// </summary>
    private static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} ч {t.Minutes} мин" :
        t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} мин" : $"{Math.Max(1, (int)t.TotalSeconds)} с";

    private static string Ago(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // The count is of calendar days, not elapsed hours. A copy made at 23:59 and seen at 00:01
        // counts as yesterday.
        var days = (DateTime.Now.Date - local.Date).Days;
        return days switch
        {
            0 => "сегодня, " + local.ToString("HH:mm", RuCulture),
            1 => "вчера, " + local.ToString("HH:mm", RuCulture),
            _ => local.ToString("d MMMM, HH:mm", RuCulture) + " (" + Ru.Days(days) + " назад)"
        };
    }

    /// <summary>Из имени дампа <c>immich-20251130T033000-v2.5.1-pg16.dump</c> — в дату.</summary>
    private static string DumpDate(string name)
    {
        // From the example name, the segment "20251130T033000" is picked. With no match, stamp is
        // null, parsing fails, and the raw name is returned.
        var stamp = name.Split('-').FirstOrDefault(x => x.Length == 15 && x[8] == 'T');
        // The stamp is read as UTC and shown as a local date, such as "30 ноября".
        return DateTime.TryParseExact(stamp, "yyyyMMdd'T'HHmmss",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("d MMMM", RuCulture)
            : name;
    }
}
