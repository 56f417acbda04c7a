/*
 * Finds photos on the checked drives and added folders, shows what an earlier search stored, and
 * labels each place with its search state. On the first navigation the page builds one row per
 * ready fixed or removable drive and per added folder, then loads the stored findings for the
 * checked roots off the UI thread. A 300 ms dispatcher timer refreshes progress and, on every
 * fifth tick, drains batches queued by the background search. UpdatePlaces merges stored place
 * records with the live progress and then picks the start button text. Keyboard shortcuts drive
 * the triage preview and act only while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PhotoDesk.Core;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Finder;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;
using Windows.UI.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace PhotoDesk.Views;

public sealed partial class FinderPage : Page
{
    /// <summary>
    /// Static, so every instance of the page works with the same database file in the settings data
    /// directory.
    /// </summary>
    private static readonly FinderStore Store = new(Path.Combine(SettingsStore.DataDir, "finder.db"));
    private readonly HashSet<FoundKind> _kinds = [FoundKind.Camera, FoundKind.Messenger, FoundKind.Screenshot, FoundKind.Scan, FoundKind.Picture];
    private List<FoundPhoto> _all = [];
    /// <summary>
    /// Case-insensitive, so two paths that differ only in letter case land on the same entry.
    /// </summary>
    private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase); // путь → место в _all
    /// <summary>
    /// A concurrent queue lets batches be added from outside the UI thread while the timer tick on
    /// the UI thread drains them.
    /// </summary>
    private readonly ConcurrentQueue<IReadOnlyList<FoundPhoto>> _incoming = new(); // то, что принёс поиск, пока UI занят другим
    private readonly DispatcherQueueTimer _timer;
    private readonly ObservableCollection<FinderFolderRow> _folderRows = [];
    private ObservableCollection<FinderPhotoTile> _tiles = [];
    private readonly Dictionary<string, (TextBlock Text, ProgressBar Bar)> _placeViews = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _runRoots = [];           // каталоги, которые сейчас идут
    private DateTime _runStarted;                  // только папки, обработанные ПОСЛЕ этого момента, — «готово»
    private string _folder = "";
    private FoundStatus? _status = FoundStatus.New;
    private Dictionary<string, PersonalAssessment> _assessments = new(StringComparer.OrdinalIgnoreCase);   // путь → оценка
    private Dictionary<string, bool> _decisions = new(StringComparer.OrdinalIgnoreCase);   // путь → явное решение: true = личное, false = спам
    private int _ticks;
    private bool _rescoring;
    private bool _opened;
    /// <summary>
    /// Only a starting value: the constructor replaces it with the saved setting, clamped to
    /// 30..90.
    /// </summary>
    private int _strictness = 60;
    private FinderLane? _lane = null;
    private CancellationTokenSource? _cts;
    private PauseGate? _pause;
    private FinderProgress? _progress;
    private DateTime? _searchedAt;     // когда каталоги смотрели в последний раз
    private readonly DispatcherQueueTimer _tapTimer;
    private FinderPhotoTile? _tapped;

    /// <summary>
    /// Returns the system double-click interval in milliseconds; the tap timer uses it as an upper
    /// bound.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();
    private List<FoundPhoto> _triage = [];
    /// <summary>
    /// Each entry pairs a triage position with a photo path so that TriageUndo can step back.
    /// </summary>
    private readonly Stack<(int Index, string Path)> _triageUndo = new();
    private int _triageIndex;
    private int _triageVersion;

    public FinderPage()
    {
        InitializeComponent();
        // Created on the page's DispatcherQueue, so Tick runs on the UI thread; the constructor
        // does not start it.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(300);
        // ShowProgress runs on every tick, so progress refreshes every 300 ms, while the queue
        // drain waits for every fifth tick and is skipped when nothing has arrived.
        _timer.Tick += async (_, _) =>
        {
            ShowProgress();
            // Каждые полторы секунды — пачка папок из фонового сканирования.
            if (++_ticks % 5 == 0 && !_incoming.IsEmpty) await TakeIncomingAsync();
        };
        FolderList.ItemsSource = _folderRows;
        _tapTimer = DispatcherQueue.CreateTimer();
        // Non-repeating delay before a single tap is toggled: a 500 ms system double-click time
        // gives 350 ms, and a 200 ms one gives 200 ms.
        _tapTimer.Interval = TimeSpan.FromMilliseconds(Math.Min(GetDoubleClickTime(), 350));
        _tapTimer.IsRepeating = false;
        _tapTimer.Tick += (_, _) => ToggleTapped();
        // A stored 10 becomes 30 and a stored 95 becomes 90; the slider and its label both show
        // the clamped value, with digits in invariant culture.
        _strictness = Math.Clamp(Settings.FinderStrictness, 30, 90);
        StrictSlider.Value = _strictness;
        StrictText.Text = _strictness.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Space passes true (personal) and Delete passes false (spam) to TriageDecide; the arrows
        // move one position, Z undoes, and Escape closes.
        AddKey(VirtualKey.Space, () => TriageDecide(true));
        AddKey(VirtualKey.Delete, () => TriageDecide(false));
        AddKey(VirtualKey.Right, () => TriageShow(_triageIndex + 1));
        AddKey(VirtualKey.Left, () => TriageShow(_triageIndex - 1));
        AddKey(VirtualKey.Z, TriageUndo);
        AddKey(VirtualKey.Escape, CloseTriage);
    }

    /// <summary>
    /// Registers a page-level shortcut; when triage is hidden the handler returns before setting
    /// Handled, so the key still reaches other controls.
    /// </summary>
    private void AddKey(VirtualKey key, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key };
        accelerator.Invoked += (_, e) =>
        {
            if (Triage.Visibility != Visibility.Visible) return;   // только в предосмотре
            action();
            e.Handled = true;
        };
        // Hidden placement keeps accelerator tooltips from appearing; each call sets the same
        // value.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Read through AppServices on every access, so it always reflects the current settings object.
    /// </summary>
    private static AppSettings Settings => AppServices.Settings.Current;

    /// <summary>Порядок чипов вида находки.</summary>
    private static readonly FoundKind[] Kinds = Enum.GetValues<FoundKind>();
    /// <summary>Сколько превью декодируется одновременно.</summary>
    private static readonly SemaphoreSlim ThumbGate = new(4);
    /// <summary>Папки, имя которых ничего не говорит об альбоме.</summary>
    private static readonly HashSet<string> NoAlbumFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "DCIM", "Camera", "Pictures", "Photos", "Images", "Downloads", "Desktop", "Documents", "Screenshots",
        "WhatsApp Images", "Telegram", "Telegram Desktop", "Viber", "Изображения", "Загрузки", "Рабочий стол",
        "Документы", "Фото", "Фотографии", "Новая папка",
    };
    /// <summary>Безликие имена: номера, «100CANON», «New folder (2)», «Новая папка 3».</summary>
    private static readonly System.Text.RegularExpressions.Regex NoAlbumName = new(
        @"^(\d+|\d{3}[A-Z_]{5}|New folder.*|Новая папка.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static void Trace(Exception ex, string what) => App.Log($"Поиск фото, {what}: {ex.Message}");

    /// <summary>Год снимка: дата съёмки, иначе дата из имени файла, иначе дата файла.</summary>
    private static int YearOf(FoundPhoto f, DateTime now)
        => f.Taken?.Year ?? Core.Library.FileNameDates.Parse(f.Name, now)?.Date.Year ?? f.Modified.ToLocalTime().Year;

    /// <summary>Дата возьмётся из имени файла: в самом файле её нет, а имя её содержит.</summary>
    private static bool DateFromName(FoundPhoto f, DateTime now)
        => f.Taken is null && Core.Library.FileNameDates.Parse(f.Name, now) is not null;

    /// <summary>Id своего альбома с этим именем; если такого нет — создаёт и запоминает.</summary>
    private static async Task<string> EnsureAlbumAsync(Core.Immich.ImmichClient client, Dictionary<string, string> albums, string name)
    {
        // Names already in the dictionary reuse their id; otherwise an album is created with an
        // empty asset list and its id cached, so later calls with the same name create nothing.
        if (albums.TryGetValue(name, out var id)) return id;
        var album = await client.CreateAlbumAsync(name, []);
        albums[name] = album.Id;
        return album.Id;
    }
    private static void SaveSettings()
    {
        if (!Core.Demo.DemoMode.IsOn) AppServices.Settings.Save();   // в демо-режиме настройки не сохраняются
    }

    // ---------------------------------------------------------------- старт

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Only the first navigation loads anything; returning to the page keeps the results
        // already on screen.
        if (_opened) return;
        _opened = true;

        BuildPlaces();
        var roots = CheckedRoots();
        if (roots.Count == 0)
        {
            StatusText.Text = "Отметьте диски или добавьте папки и нажмите «Искать фото».";
            return;
        }

        // Что нашли раньше — сразу на экран.
        try
        {
            // The load runs on the thread pool so a large database does not freeze the UI; nothing
            // is searched here.
            var earlier = await Task.Run(() => Store.Load(roots));
            await SetResultsAsync(earlier);
            // Max over nullable dates skips nulls and gives null when no stored place matches the
            // roots, so _searchedAt stays null for roots never searched.
            _searchedAt = Store.Places().Where(x => roots.Contains(x.Path, StringComparer.OrdinalIgnoreCase))
                               .Select(x => x.SearchedAt).Max();
        }
        catch (Exception) { SetAll([]); }

        // Also reached after a failed load, which leaves an empty list on screen.
        ShowResults(false);
    }

    /// <summary>Метки дисков Windows читает сама, папки — те, что вы добавили.</summary>
    private void BuildPlaces()
    {
        // Clearing both lets a rebuild start without duplicate rows or view entries from an
        // earlier build.
        PlacesPanel.Children.Clear();
        _placeViews.Clear();
        var flags = Settings.FinderChecked.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready and drive types other than fixed or removable are
                // skipped.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.DriveType == DriveType.Removable ? "Съёмный диск" : "Локальный диск"
                    : drive.VolumeLabel;
                // Decimal gigabytes: 500e9 total with 120e9 free reads as "занято 380 из 500 ГБ".
                var used = (drive.TotalSize - drive.TotalFreeSpace) / 1e9;
                // drive.Name such as "C:\" is trimmed to "C:" before the label is appended.
                PlacesPanel.Children.Add(Place(drive.RootDirectory.FullName,
                    drive.Name.TrimEnd('\\') + "  " + label,
                    $"занято {used:0} из {drive.TotalSize / 1e9:0} ГБ", flags, false));
            }
            catch (IOException) { }                        // пустой привод
        }

        foreach (var path in Settings.FinderFolders)
        {
            // "D:\Photos\" shows as "Photos"; a bare root such as "E:\" has no last segment, so
            // the full path is shown.
            PlacesPanel.Children.Add(Place(path, Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } n ? n : path,
                path, flags, true));
        }

        UpdatePlaces();
    }

    /// <summary>
    /// Под каждой папкой — что с ней сейчас: «ещё не искали», «готово · 4 284 фото
    /// · 12 марта» или живая черта прогресса с процентом.
    /// </summary>
    private void UpdatePlaces()
    {
        Dictionary<string, PlaceState> states;
        // If the store cannot be read, every place falls through to "ещё не искали".
        try { states = Store.Places().ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { states = new(StringComparer.OrdinalIgnoreCase); }

        var ru = CultureInfo.GetCultureInfo("ru-RU");
        foreach (var (path, (text, bar)) in _placeViews)
        {
            states.TryGetValue(path, out var state);
            // Capped at 99 so an unfinished place never shows 100 %: 3e9 of 4e9 bytes gives 75; -1
            // means the total size is unknown.
            var savedPercent = state is { TotalBytes: > 0 } ? Math.Min(99, (int)(100 * state.DoneBytes / state.TotalBytes)) : -1;

            // The bar is hidden by default on each pass, and only the branches that need it show
            // it again.
            bar.Visibility = Visibility.Collapsed;

            // Live numbers apply only while a run is active and only to the place it is working
            // on; with an unknown total the bar turns indeterminate and the text shows gigabytes
            // done.
            if (_cts != null && _progress is { } p && p.CurrentPlace.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                var percent = p.TotalBytes > 0 ? Math.Min(99, (int)(100 * p.DoneBytes / p.TotalBytes)) : -1;
                text.Text = percent >= 0 ? $"идёт поиск · {percent} %" : $"идёт поиск · {p.DoneBytes / 1e9:0.0} ГБ";
                bar.Visibility = Visibility.Visible;
                bar.IsIndeterminate = percent < 0;
                bar.Value = Math.Max(percent, 0);
                continue;
            }

            // Идёт поиск по другим папкам, а до этой очередь ещё не дошла — «готово»
            // только у тех, что обработаны ПОСЛЕ этого запуска.
            if (_cts != null && _runRoots.Contains(path, StringComparer.OrdinalIgnoreCase)
                && !(state is { Done: true, SearchedAt: { } s } && s >= _runStarted))
            {
                text.Text = "в очереди";
                continue;
            }

            // With no live progress, the stored record decides: no record, stopped partway with
            // its saved percent, or finished with its date and photo count.
            if (state is null)
            {
                text.Text = "ещё не искали";
            }
            else if (!state.Done)
            {
                text.Text = (savedPercent >= 0 ? $"остановлен на {savedPercent} %" : "остановлен")
                            + $" · {Ru.Photos(state.Photos)}";
                bar.Visibility = Visibility.Visible;
                bar.IsIndeterminate = false;
                bar.Value = Math.Max(savedPercent, 0);
            }
            else
            {
                var when = state.SearchedAt?.ToLocalTime();
                text.Text = "готово"
                    + (when is { } d ? d.Date == DateTime.Today ? $" сегодня в {d:HH:mm}" : $" {d.ToString("d MMMM", ru)}" : "")
                    + $" · {Ru.Photos(state.Photos)}";
            }
        }
        // Passes the dictionary already read so the store is not queried a second time.
        UpdateStartButton(states);
    }

    /// <summary>«Продолжить поиск», пока есть хоть одна неоконченная папка, и «Искать
    /// снова», когда все отмеченные проверены.</summary>
    private void UpdateStartButton(Dictionary<string, PlaceState>? states = null)
    {
        // The store is read only when the caller passed no states.
        try { states ??= Store.Places().ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { states = new(StringComparer.OrdinalIgnoreCase); }

        var roots = CheckedRoots();
        // Counts checked roots that have any stored record, finished or not.
        var done = roots.Where(states.ContainsKey).ToList();
        // With three checked roots, two finished records and one root never searched, neither
        // condition holds and the text is "Искать фото".
        StartText.Text = roots.Any(r => states.TryGetValue(r, out var s) && !s.Done) ? "Продолжить поиск"
                         : roots.Count > 0 && done.Count == roots.Count ? "Искать снова"
                         : "Искать фото";
        ToolTipService.SetToolTip(StartButton, done.Count > 0 ? "Папки, где ничего не менялось с прошлого раза, не перечитываются" : null);
        // The full-search button appears only when at least one checked root has a record and no
        // search is running.
        FullButton.Visibility = Ui.Visible(done.Count > 0 && _cts is null);
    }
}
