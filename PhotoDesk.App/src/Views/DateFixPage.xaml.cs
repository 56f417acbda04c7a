/*
 * Finds library photos whose date taken disagrees with a date found elsewhere, lets the user
 * choose which to correct, writes the new dates and can write the old ones back. The navigation
 * parameter selects the mode: dates parsed from file names come from the library, and stamped
 * dates come from the background stamp search, which is rebuilt into the same DateFix list.
 * LoadAsync builds the rows and keeps earlier selections, and UpdateSummary and SetButtons keep
 * the counts and buttons in step. Fix_Click saves a JSON journal of old and new dates before
 * WriteAsync starts, and Undo_Click replays the newest journal's old dates. While a write runs,
 * _writing is set, and other handlers check it before acting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;

namespace PhotoDesk.Views;

/// <summary>
/// Две проблемы с датами, одна страница.
///
/// <b>Даты в именах файлов</b> («IMG_2021-08-03_10-15.jpg») почти всегда совпадают со съёмкой;
/// здесь показаны снимки, у которых дата в библиотеке другая.
/// <b>Даты, впечатанные на снимках</b>: плёночные фотоаппараты клеймили оранжевыми цифрами
/// («'02 4 20»), цифровые — жёлтыми (2004.03.13), так у отсканированных распечаток дата
/// оказывается днём сканирования, а не съёмки. Этот поиск идёт в фоне (<see cref="StampSearchService"/>),
/// пока программа открыта; результат тот же, что у поиска по именам: список с предложением даты,
/// «Исправить выбранные», журнал и возврат.
///
/// Исправление записывает предложенную дату съёмки; прежняя дата сохраняется в журнале,
/// кнопка «Вернуть прежние даты» записывает её обратно.
/// </summary>
public sealed partial class DateFixPage : Page, IBackHandler
{
    /// <summary>
    /// Navigation parameter value that switches the page into stamp mode; any other parameter, or
    /// none, gives file-name mode.
    /// </summary>
    public const string StampsMode = "stamps";

    /// <summary>
    /// Rows currently bound to the list. Each LoadAsync replaces this list entirely, so row event
    /// handlers are dropped along with the old rows.
    /// </summary>
    private List<DateFixRow> _rows = new();
    /// <summary>
    /// Non-null only while WriteAsync runs. TryGoBack, UpdateSummary, Stamps_Changed and Stop_Click
    /// read it as the "writing in progress" flag.
    /// </summary>
    private CancellationTokenSource? _writing;

    // Страница работает в двух режимах: поиск по именам файлов и даты на снимках; у каждого свой журнал.
    private bool _stamps;

    // Время последней загрузки списка: по ходу поиска список обновляется не чаще раза в 3 секунды.
    private DateTime _lastLoad;

    public DateFixPage() => InitializeComponent();

    /// <summary>
    /// Used only to print the month name in the undo confirmation.
    /// </summary>
    private static readonly CultureInfo Ru = new("ru-RU");

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Read again on every navigation, so the same page instance can switch modes between
        // visits.
        _stamps = e.Parameter is string mode && mode == StampsMode;
        if (_stamps)
        {
            PageTitle.Text = "Даты на фотографиях";
            DescriptionText.Text = "Плёночные фотоаппараты впечатывали дату оранжевыми цифрами («'02 4 20»), цифровые — жёлтыми (2004.03.13). " +
                "PhotoDesk ищет такие даты на фото в фоне, пока программа открыта, и показывает те, что расходятся с датой в библиотеке больше " +
                "чем на сутки — например, у отсканированных снимков, датированных днём сканирования. В библиотеке ничего не меняется, пока вы " +
                "не нажмёте «Исправить выбранные».";
            SearchPanel.Visibility = Visibility.Visible;
            // Subscribed before the search panel is filled, so progress reported during that await
            // still updates the panel.
            AppServices.Stamps.Changed += Stamps_Changed;
            await InitSearchPanelAsync();
        }
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Страницы не уничтожаются при уходе, этот обработчик пережил бы весь сеанс программы.
        if (_stamps)
        {
            AppServices.Stamps.Changed -= Stamps_Changed;
        }
    }

    /// <summary>
    /// True only while a write is running, and WriteAsync clears _writing in its finally block, so
    /// this cannot stay stuck after a failed write.
    /// </summary>
    public bool TryGoBack()
    {
        // Идёт исправление: страница остаётся.
        return _writing is not null;
    }

    private async Task LoadAsync()
    {
        Busy.Visibility = Visibility.Visible;
        SummaryText.Text = _stamps ? "Собираем найденное…" : "Ищем даты в именах файлов…";
        SetButtons(false);
        // Set when loading starts, not when it ends: Stamps_Changed measures its 3-second gap from
        // this moment.
        _lastLoad = DateTime.Now;

        // Повторный запуск: выбор, который уже сделали, не должен сбрасываться на «все неверные».
        var wasSelected = _rows.ToDictionary(r => r.Fix.Id, r => r.IsSelected);

        var fixes = _stamps ? await FindStampFixesAsync() : await AppServices.Library.FindDateFixesAsync();

        // Within each group the newest library date comes first, then file name ignoring case. For
        // example, two confident rows dated 2021 and 2019 come before any doubtful row, whatever
        // its date.
        _rows = fixes
            .OrderBy(f => f.Doubt is not null) // уверенные — вверху, сомнительные — в конце
            .ThenByDescending(f => f.Current)
            .ThenBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(f => new DateFixRow(f))
            .ToList();

        foreach (var row in _rows)
        {
            // Rows missing from the previous list keep the selection DateFixRow gives them.
            if (wasSelected.TryGetValue(row.Fix.Id, out var selected))
            {
                row.IsSelected = selected;
            }
            // Keeps the summary and the Fix button in step when a single checkbox is ticked in the
            // list.
            row.PropertyChanged += (_, a) =>
            {
                if (a.PropertyName == nameof(DateFixRow.IsSelected))
                {
                    UpdateSummary();
                }
            };
        }

        List.ItemsSource = _rows;
        Busy.Visibility = Visibility.Collapsed;
        SetButtons(true);
        // The journal is looked up under the current mode's prefix, so the undo button only
        // appears for fixes made in this mode.
        UndoButton.Visibility = LatestLog() is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Checked first: with no library data, an empty list would wrongly look like "nothing
        // found".
        if (!AppServices.Library.HasData)
        {
            SummaryText.Text = "Библиотека ещё не загружена — дождитесь окончания синхронизации.";
            return;
        }
        if (_rows.Count == 0)
        {
            // In stamp mode the message separates three cases: search never started; stamps read
            // but all within a day of the library; and no stamps read yet.
            SummaryText.Text = !_stamps ? "Фото с неверной датой по именам файлов не найдено."
                : !AppServices.Stamps.HasStarted ? "Найденное будет появляться здесь."
                : AppServices.Stamps.Found.Count > 0 ? "Даты на снимках совпадают с библиотекой."
                : "Дат на снимках пока не найдено.";
            FixButton.IsEnabled = false;
            return;
        }

        var doubt = _rows.Count(r => r.Fix.Doubt is not null);
        var selected = _rows.Count(r => r.IsSelected);
        SummaryText.Text = $"Найдено: {_rows.Count}" + (doubt > 0 ? $", из них сомнительных: {doubt}" : "") + $". Выбрано: {selected}.";
        // A running write keeps the button off even with rows selected.
        FixButton.IsEnabled = _writing is null && selected > 0;
    }

    private void SetButtons(bool enabled)
    {
        SelectAllButton.IsEnabled = enabled;
        SelectSureButton.IsEnabled = enabled;
        SelectNoneButton.IsEnabled = enabled;
        UndoButton.IsEnabled = enabled;
        // Fix also needs at least one selected row, unlike the other buttons.
        FixButton.IsEnabled = enabled && _rows.Any(r => r.IsSelected);
    }

    /// <summary>
    /// Overwrites every row's selection, then refreshes the summary once. Each row change also
    /// fires the per-row handler.
    /// </summary>
    private void Select(Func<DateFixRow, bool> which)
    {
        foreach (var row in _rows)
        {
            row.IsSelected = which(row);
        }
        UpdateSummary();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => Select(_ => true);
    private void SelectSure_Click(object sender, RoutedEventArgs e) => Select(r => r.Fix.Doubt is null);
    private void SelectNone_Click(object sender, RoutedEventArgs e) => Select(_ => false);

    private async void List_ContainerContentChanging(
        Microsoft.UI.Xaml.Controls.ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // ThumbRequested is set before the first await, so scrolling the same row into view again
        // while loading does not start a second load.
        if (args.InRecycleQueue || args.Item is not DateFixRow row || row.ThumbRequested)
        {
            return;
        }
        row.ThumbRequested = true;
        var picture = row.Fix.Picture;
        // Only stamp rows carry a Picture path (the crop saved by the stamp search); file-name
        // rows skip straight to the thumbnail.
        if (picture is not null && File.Exists(picture))
        {
            row.Picture = await ImageLoader.FromBytesAsync(await File.ReadAllBytesAsync(picture), decodeWidth: 0);
        }
        row.Thumb = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(row.Fix.Id, MediaKind.Thumbnail), decodeWidth: 112);
    }

    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        // The Fix objects are captured before the dialog, so a reload while it is open does not
        // change what gets written.
        var selected = _rows.Where(r => r.IsSelected).Select(r => r.Fix).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Исправить даты?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"Дата съёмки {selected.Count} фото будет заменена на дату из имени файла — в Immich и в ленте. " +
                    "Прежние даты сохранятся: их можно будет вернуть кнопкой «Вернуть прежние даты».",
            },
            PrimaryButtonText = "Исправить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The journal is written before any date changes, so even a stopped or failed write can be
        // undone. Undo then writes Old to every entry, including those not yet changed.
        SaveLog(selected.Select(f => new LogEntry(f.Id, f.FileName, f.Current, f.Proposed)).ToList());
        await WriteAsync(selected.Select(f => (f.Id, f.Proposed)).ToList(), "Исправлено");
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        var logPath = LatestLog();
        if (logPath is null)
        {
            return;
        }

        List<LogEntry> entries;
        try
        {
            var log = await File.ReadAllTextAsync(logPath);
            // A file whose JSON is the literal null gives an empty list, and the undo then writes
            // nothing.
            entries = JsonSerializer.Deserialize<List<LogEntry>>(log) ?? new List<LogEntry>();
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, $"Не удалось прочитать список прежних дат: {ex.Message}");
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Вернуть прежние даты?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"Последнее исправление ({File.GetCreationTime(logPath).ToString("d MMMM, HH:mm", Ru)}) затронуло {entries.Count} фото. " +
                    "Им вернутся даты, которые были до исправления.",
            },
            PrimaryButtonText = "Вернуть",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The journal is only retired after a complete, error-free write, so a stopped or failed
        // undo can be retried from the same journal.
        var done = await WriteAsync(entries.Select(x => (x.Id, x.Old)).ToList(), "Возвращено");
        if (done)
        {
            // For example, fix-20210803-101500.json becomes fix-20210803-101500.undone.json.
            // LatestLog skips that name, so the next undo goes back to the fix before it.
            File.Move(logPath, Path.ChangeExtension(logPath, ".undone.json"), overwrite: true);
            UndoButton.Visibility = LatestLog() is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns true only when there was no error and every date was written. The list is reloaded
    /// in all cases so rows show the new library dates.
    /// </summary>
    private async Task<bool> WriteAsync(List<(string Id, DateTime DateTaken)> dates, string doneWord)
    {
        _writing = new CancellationTokenSource();
        ResultBar.IsOpen = false;
        ProgressPanel.Visibility = Visibility.Visible;
        StopButton.IsEnabled = true;
        WriteProgress.Maximum = dates.Count;
        WriteProgress.Value = 0;
        ProgressText.Text = $"0 из {dates.Count}";
        SetButtons(false);

        // Progress<T> posts to the context it was created on, so these updates run on the UI
        // thread even if the library reports from a worker.
        var progress = new Progress<int>(n =>
        {
            WriteProgress.Value = n;
            ProgressText.Text = $"{n} из {dates.Count}";
        });

        // Stays 0 when SetDatesTakenAsync throws, because the assignment never happens; the error
        // message then reports 0 done.
        var done = 0;
        string? error = null;
        try
        {
            done = await AppServices.Library.SetDatesTakenAsync(dates, progress, _writing.Token);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Cleared before the result is shown and LoadAsync runs, so the summary and buttons
            // see the page as idle again.
            _writing.Dispose();
            _writing = null;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }

        if (error is not null)
        {
            ShowResult(InfoBarSeverity.Error, $"Ошибка: {error}. {doneWord} до ошибки: {done}.");
        }
        else if (done < dates.Count)
        {
            ShowResult(InfoBarSeverity.Warning, $"Остановлено. {doneWord}: {done} из {dates.Count}.");
        }
        else
        {
            ShowResult(InfoBarSeverity.Success, $"{doneWord}: {done} фото. Лента уже обновлена.");
        }

        await LoadAsync();
        return error is null && done == dates.Count;
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so repeated clicks do nothing; WriteAsync enables it again on the next
        // write.
        StopButton.IsEnabled = false;
        _writing?.Cancel();
    }

    private void ShowResult(InfoBarSeverity severity, string message)
    {
        ResultBar.Severity = severity;
        ResultBar.Message = message;
        ResultBar.IsOpen = true;
    }

    private static string LogDir => Path.Combine(SettingsStore.DataDir, "date-fixes");

    /// <summary>
    /// Each mode has its own journal prefix in the shared folder, so undo in one mode never touches
    /// the other mode's fixes.
    /// </summary>
    private string LogPrefix => _stamps ? StampsLogPrefix : DatesLogPrefix;
    private const string DatesLogPrefix = "fix-";
    private const string StampsLogPrefix = "stamps-";

    private void SaveLog(List<LogEntry> entries)
    {
        Directory.CreateDirectory(LogDir);
        // The timestamp sorts by time as plain text, which LatestLog relies on.
        File.WriteAllText(Path.Combine(LogDir, $"{LogPrefix}{DateTime.Now:yyyyMMdd-HHmmss}.json"), JsonSerializer.Serialize(entries));
    }

    private string? LatestLog()
    {
        // Sorting full paths in descending order works because all candidates share the folder and
        // prefix, leaving the yyyyMMdd-HHmmss part to decide.
        return !Directory.Exists(LogDir) ? null
            : Directory.GetFiles(LogDir, $"{LogPrefix}*.json")
                .Where(p => !p.EndsWith(".undone.json", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p)
                .FirstOrDefault();
    }

    private static async Task<List<DateFix>> FindStampFixesAsync()
    {
        var finds = AppServices.Stamps.Found;
        // No stamps read yet, or no database open: no rows.
        if (finds.Count == 0 || AppServices.Library.Db is not { } db)
        {
            return new List<DateFix>();
        }
        // The database lookup runs off the UI thread in one batch for all found ids.
        var current = await Task.Run(() => db.GetFileNamesAndDates(finds.Select(f => f.Id).ToList()));

        var fixes = new List<DateFix>();
        foreach (var f in finds)
        {
            if (!current.TryGetValue(f.Id, out var library))
            {
                continue; // файла уже нет в библиотеке
            }
            // The stamp gives only a day, so noon is used as the proposed time.
            var onPhoto = new DateTime(f.Year, f.Month, f.Day, 12, 0, 0);
            // Only calendar days are compared, so library time of day does not matter. For
            // example, library 2023-05-10 09:00 and stamp 2023-05-11 differ by 1 day and are
            // skipped, while a scan dated 2023-05-10 with stamp 2004-03-13 is kept.
            if (Math.Abs((library.DateTaken.Date - onPhoto.Date).TotalDays) <= 1)
            {
                continue;
            }
            fixes.Add(new DateFix(
                f.Id,
                library.FileName,
                library.DateTaken,
                onPhoto,
                "на снимке: «" + f.Text + "»",
                onPhoto > library.DateTaken ? "на снимке позже, чем в библиотеке" : null,
                Path.Combine(StampSearchService.PicturesDir, f.Id + ".png")));
        }
        return fixes;
    }

    private async Task InitSearchPanelAsync()
    {
        // Both counts are taken on a worker thread. With no database both are 0 and the labels
        // show "минута".
        var counts = AppServices.Library.Db is { } db
            ? await Task.Run(() => (WithoutCamera: db.GetPhotoIdsForStampSearch(true).Count, All: db.GetPhotoIdsForStampSearch(false).Count))
            : (WithoutCamera: 0, All: 0);
        ScopeNoCamera.Content = $"Фото без данных камеры — сканы, копии, фото из мессенджеров ({counts.WithoutCamera:N0}, около {Minutes(counts.WithoutCamera)})";
        ScopeAll.Content = $"Вся библиотека ({counts.All:N0}, около {Minutes(counts.All)})";
        // Index 0 is the no-camera scope and index 1 the whole library; Search_Click reads the
        // choice back the same way.
        ScopeChoice.SelectedIndex = AppServices.Stamps.WithoutCameraOnly ? 0 : 1;
        UpdateSearchPanel();
    }

    /// <summary>
    /// Assumes about 600 photos per minute, using integer division. For example, 1,500 photos gives
    /// "2 мин", and anything under 600 gives "минута".
    /// </summary>
    private static string Minutes(int photos) => photos < 600 ? "минута" : $"{photos / 600} мин";

    private void UpdateSearchPanel()
    {
        var stamps = AppServices.Stamps;
        var running = stamps.IsRunning;
        var paused = running && stamps.Pause.IsPaused;
        // The scope cannot change while a search runs; it takes effect on the next start.
        ScopeChoice.IsEnabled = !running;
        SearchText.Text = !running ? (stamps.IsFinished ? "Искать снова" : stamps.HasStarted ? "Продолжить поиск" : "Начать поиск")
            : paused ? "Продолжить" : "Пауза";
        SearchIcon.Glyph = running && !paused ? "\uE769" : "\uE768"; // Pause / Play
        AutomationProperties.SetName(SearchButton, SearchText.Text);
        SearchStopButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        // Restart is offered only for a search that was started, stopped, and not finished.
        SearchRestartButton.Visibility = !running && stamps.HasStarted && !stamps.IsFinished ? Visibility.Visible : Visibility.Collapsed;
        SearchProgress.Visibility = stamps.HasStarted || running ? Visibility.Visible : Visibility.Collapsed;
        // At least 1, so the bar has a usable range before Total is known.
        SearchProgress.Maximum = Math.Max(1, stamps.Total);
        SearchProgress.Value = stamps.Checked;
        SearchProgress.ShowPaused = paused;
        var found = stamps.Found.Count;
        SearchInfo.Text = stamps.LastError is { } error ? "Поиск прерван: " + error
            : !stamps.HasStarted && !running ? "Поиск идёт в фоне — можно перейти на другие страницы; если закрыть программу, он продолжится со следующего запуска."
            : $"Проверено {stamps.Checked:N0} из {stamps.Total:N0}, дат на снимках прочитано: {found}." +
                (stamps.IsFinished ? " Поиск закончен." : paused ? " Пауза." : running ? "" : " Остановлено — можно продолжить.");
    }

    private void Stamps_Changed()
    {
        UpdateSearchPanel();
        var found = AppServices.Stamps.Found.Count;
        // The list reloads only when the number of finds changed, no write is running, and more
        // than 3 seconds have passed since the last load began.
        if (found != _shownFinds && _writing is null && (DateTime.Now - _lastLoad).TotalSeconds > 3)
        {
            _shownFinds = found;
            _ = LoadAsync(); // список обновляется по мере нахождения — можно смотреть, что уже найдено
        }
    }

    // -1 — список ещё не строили с текущим поиском: первое построение не нужно проверять на лишнее обновление.
    private int _shownFinds = -1;

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        var stamps = AppServices.Stamps;
        if (stamps.IsRunning)
        {
            // Пауза, не останов: поиск продолжается с того же места.
            if (stamps.Pause.IsPaused)
            {
                stamps.Pause.Resume();
            }
            else
            {
                stamps.Pause.Pause();
            }
            UpdateSearchPanel();
            return;
        }
        // Anything but index 1, including no selection (-1), means photos without camera data
        // only.
        var withoutCameraOnly = ScopeChoice.SelectedIndex != 1;
        // Continuing with the same scope resumes where the search stopped; a different scope would
        // mix results, so it starts over.
        if (stamps.HasStarted && withoutCameraOnly != stamps.WithoutCameraOnly)
        {
            stamps.Reset(withoutCameraOnly); // сменили круг — новый поиск
        }
        await stamps.RunAsync(withoutCameraOnly);
        // Runs after RunAsync's task completes, so the final list is shown even if the 3-second
        // limit skipped the last change.
        await LoadAsync();
    }

    private void SearchStop_Click(object sender, RoutedEventArgs e) => AppServices.Stamps.Stop();

    private async void SearchRestart_Click(object sender, RoutedEventArgs e)
    {
        var withoutCameraOnly = ScopeChoice.SelectedIndex != 1;
        // Unlike Search_Click, this resets even when the scope is unchanged.
        AppServices.Stamps.Reset(withoutCameraOnly);
        await AppServices.Stamps.RunAsync(withoutCameraOnly);
        await LoadAsync();
    }

    /// <summary>
    /// One journal line: the photo id and name, plus the dates before and after the fix. Undo
    /// writes Old back.
    /// </summary>
    private sealed record LogEntry(string Id, string FileName, DateTime Old, DateTime New);
}
