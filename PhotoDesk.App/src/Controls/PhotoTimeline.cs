/*
 * Shows a vertically scrolling photo grid split into month groups, with each group laid out in
 * justified rows that fill the control's width, a year scrubber beside it, multi-selection and
 * bulk actions on the selection. Content arrives by one of three paths: the local library snapshot
 * (LoadFromLibraryAsync into Fill), the server bucket by bucket when no snapshot exists (LoadAsync
 * into AddGroup), or a ready-made set (ShowAssets into Fill). Every path fills _groups, _all and
 * _index, and RebuildRows/AppendRows turn those into header and photo rows plus the section
 * records the scrubber reads. _index must be rebuilt whenever _all changes, because range
 * selection and opening the viewer look positions up in it. Static service events are subscribed
 * only while the control is loaded, and one-shot dispatcher timers delay relayout, scrubber
 * redraw, library reloads, toast closing and the single-tap open.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using PhotoDesk.Core;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using PhotoDesk.Views;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace PhotoDesk.Controls;

/// <summary>
/// Лента фотографий: группы по месяцам раскладываются в растянутые до ширины строки, прокручиваемые вертикально,
/// с полосой прокрутки по годам. Разметка — в PhotoTimeline.xaml, здесь только код.
/// </summary>
public sealed partial class PhotoTimeline : UserControl
{
    /// <summary>
    /// Groups in display order; their items appear in _all in exactly the same order.
    /// </summary>
    private readonly List<PhotoGroup> _groups = new();
    /// <summary>
    /// Flat list of every shown item in display order; its indexes drive Shift range selection and
    /// the start index passed to the viewer.
    /// </summary>
    private readonly List<PhotoItem> _all = new();
    /// <summary>
    /// Position of each item in _all, kept in step by AddGroup, Fill and RemoveItems; an item
    /// missing here (from a replaced load) is ignored by ToggleSelection and OpenPending.
    /// </summary>
    private readonly Dictionary<PhotoItem, int> _index = new();
    /// <summary>
    /// Selected items; each item's IsSelected flag is kept equal to membership here by SetSelected
    /// and ClearSelection.
    /// </summary>
    private readonly HashSet<PhotoItem> _selected = new();
    /// <summary>
    /// One record per laid-out group, added by AppendRows in layout order, so RowIndex and Offset
    /// only grow along the list; the scrubber searches it linearly.
    /// </summary>
    private readonly List<Section> _sections = new();
    /// <summary>
    /// Replaced by a new collection on each rebuild and each server load; AddGroup appends to
    /// whatever collection is current.
    /// </summary>
    private ObservableCollection<TimelineRow> _rows = new();
    /// <summary>
    /// Index in _all of the last singly toggled item, or -1 when there is none, in which case
    /// Shift-tap falls back to a single toggle.
    /// </summary>
    private int _anchor = -1;
    /// <summary>
    /// One-shot timers created in the constructor; their intervals are fixed there.
    /// </summary>
    private readonly DispatcherQueueTimer _relayoutTimer;
    private readonly DispatcherQueueTimer _scrubberTimer;
    private readonly DispatcherQueueTimer _toastTimer;
    private readonly DispatcherQueueTimer _libraryReloadTimer;
    private readonly DispatcherQueueTimer _openTimer;
    /// <summary>
    /// Tile waiting for the double-click interval to pass, with the image that serves as the source
    /// of the open animation.
    /// </summary>
    private (PhotoItem Item, Image? Image)? _pendingOpen;
    /// <summary>
    /// Unfiltered assets last given to Fill, so changing MinRating can re-filter without reloading.
    /// </summary>
    private IReadOnlyList<LibraryAsset> _source = Array.Empty<LibraryAsset>();
    private bool _fromLibrary;
    /// <summary>
    /// Cancels the previous server load; LoadAsync also compares it by reference at the end so only
    /// the latest load reports its final state.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Bumped by every library load and by ShowAssets; a library load that finds the number changed
    /// after its await drops its result.
    /// </summary>
    private int _libraryLoadVersion;
    /// <summary>
    /// Client and query of the current content; IsShowing and ReloadFromLibraryAsync read them, and
    /// _loadedQuery is null for ready-made sets.
    /// </summary>
    private ImmichClient? _loadedFrom;
    private TimelineQuery? _loadedQuery;
    /// <summary>
    /// Width and row height of the current layout; width stays 0 until the first layout, and
    /// AddGroup does not build rows before then.
    /// </summary>
    private double _layoutWidth;
    private double _layoutRowHeight;
    private ScrollViewer? _scroller;
    /// <summary>
    /// Pixel height of the laid-out content: HeaderRowHeight per group plus each photo row's height
    /// and Spacing; the scrubber maps offsets through it.
    /// </summary>
    private double _totalHeight;
    /// <summary>
    /// True only while the scrubber holds pointer capture, so moves scroll the list instead of just
    /// showing the bubble.
    /// </summary>
    private bool _scrubbing;
    /// <summary>
    /// Non-null means the content is one flat group with this title instead of month groups.
    /// </summary>
    private string? _sourceTitle;
    /// <summary>показывать только снимки от заданной оценки (звёзд); null — все</summary>
    private int? _minRating;
    /// <summary>
    /// Static, so a Ctrl+wheel zoom in one timeline also changes the others on their next rebuild.
    /// </summary>
    private static double s_rowHeight = 220;
    private static readonly CultureInfo RuCulture = new("ru-RU");
    /// <summary>имя точки подключения анимации открытия (главная → просмотр)</summary>
    public const string OpenAnimationKey = "PhotoOpen";
    private const int ParallelBuckets = 4; // сколько месяцев грузится одновременно
    private const double Spacing = 4;     // просвет между фото в строке
    /// <summary>
    /// Bounds for Ctrl+wheel zoom: from 220 six steps up reach 400, and the seventh gives 430,
    /// clamped to 420; three steps down reach 130, and the next gives 100, clamped to 120.
    /// </summary>
    private const double MinRowHeight = 120;
    private const double MaxRowHeight = 420;
    private const double RowHeightStep = 30;
    /// <summary>
    /// Counted into _totalHeight for each header, so scrubber positions include the headers.
    /// </summary>
    private const double HeaderRowHeight = 67;

    /// <summary>
    /// Win32 call returning the system double-click interval in milliseconds.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDoubleClickTime();

    public PhotoTimeline()
    {
        InitializeComponent();
        // Initial binding; every later layout or load assigns a fresh collection the same way.
        RowsList.ItemsSource = _rows;

        // Width changes and zoom steps rebuild rows only when this timer ticks, not on each event.
        _relayoutTimer = CreateTimer(120, () => RebuildRows());
        _scrubberTimer = CreateTimer(200, RedrawScrubber); // не перерисовывать на каждое добавление группы
        _toastTimer = CreateTimer(3500, () => Toast.IsOpen = false);
        _libraryReloadTimer = CreateTimer(400, () => _ = ReloadFromLibraryAsync());
        // Single taps wait this long for a possible second tap: the system interval capped at 350
        // ms, so the common 500 ms default becomes 350.
        _openTimer = CreateTimer(Math.Min(GetDoubleClickTime(), 350), OpenPending);
        // Service subscriptions follow the control's presence in the visual tree; see
        // AttachServiceEvents.
        Loaded += (_, _) => AttachServiceEvents();
        Unloaded += (_, _) => DetachServiceEvents();
        // колесо мыши при удержании Ctrl — увеличить/уменьшить высоту строки
        AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnPointerWheelChanged), true);
        // Returns false when nothing is selected, so Escape is left unhandled for other handlers.
        AddShortcut(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        {
            if (_selected.Count == 0) return false;
            ClearSelection();
            return true;
        }); // то же, что кнопка ✕ в панели действий
        AddShortcut(VirtualKey.A, VirtualKeyModifiers.Control, () =>
        {
            // While a text box has focus, Ctrl+A is left to it.
            if (FocusManager.GetFocusedElement(XamlRoot) is TextBox or AutoSuggestBox) return false; // в поиске — выделение текста
            if (_all.Count == 0) return false;
            SelectAll();
            return true;
        });
    }

    /// <summary>
    /// _serviceEventsWereDetached becomes true at the first detach and stays true, so every later
    /// attach refreshes the data.
    /// </summary>
    private bool _serviceEventsAttached;
    private bool _serviceEventsWereDetached;

    // Подписки на статические события держим, только пока лента в дереве, иначе они удерживают её в памяти.
    private void AttachServiceEvents()
    {
        // Guards against subscribing twice if Loaded fires again without Unloaded.
        if (_serviceEventsAttached) return;
        _serviceEventsAttached = true;
        AppServices.Library.LibraryChanged += OnLibraryChanged;
        EditService.AssetEdited += OnAssetEdited;
        GiftPicks.Changed += OnGiftPicksChanged;
        Ratings.Changed += OnRatingsChanged;
        AppServices.FavoritesChanged += OnFavoritesChanged;
        // On the first attach nothing was missed, so the catch-up refresh below is skipped.
        if (!_serviceEventsWereDetached) return;
        // пока ленты не было в дереве, изменения до неё не доходили — подтянуть актуальное
        _libraryReloadTimer.Start();
        OnGiftPicksChanged();
        OnRatingsChanged();
    }

    private void DetachServiceEvents()
    {
        if (!_serviceEventsAttached) return;
        _serviceEventsAttached = false;
        _serviceEventsWereDetached = true;
        AppServices.Library.LibraryChanged -= OnLibraryChanged;
        EditService.AssetEdited -= OnAssetEdited;
        GiftPicks.Changed -= OnGiftPicksChanged;
        Ratings.Changed -= OnRatingsChanged;
        AppServices.FavoritesChanged -= OnFavoritesChanged;
        // A reload still waiting on the timer is dropped while the control is out of the tree; the
        // next attach starts it again.
        _libraryReloadTimer.Stop();
    }

    /// <summary>
    /// The library reload runs on the timer tick, not inside the event.
    /// </summary>
    private void OnLibraryChanged() => _libraryReloadTimer.Start();

    private void OnAssetEdited(string id)
    {
        // Unload then Load forces a fresh thumbnail; it is called for every matching item, whether
        // or not its row is realized.
        foreach (var item in _all.Where(i => i.Id == id)) { item.Unload(); item.Load(); } // миниатюра перегружается из кэша, которого больше нет
    }

    private void OnGiftPicksChanged()
    {
        // Re-evaluates the gift flag of every item, since the event carries no ids.
        foreach (var item in _all) item.IsGiftPick = GiftPicks.Contains(item.Id);
    }

    private void OnRatingsChanged()
    {
        foreach (var item in _all) item.Rating = Ratings.Get(item.Id);
    }

    // избранное могли изменить на телефоне или в веб-версии — сетка должна показывать актуальное
    private void OnFavoritesChanged(IEnumerable<string> ids, bool isFavorite)
    {
        // Copied into a set so each item's lookup is constant time.
        var changed = ids.ToHashSet();
        foreach (var item in _all.Where(i => changed.Contains(i.Id))) item.IsFavorite = isFavorite;
    }

    /// <summary>показывать в шапке группы галку выбора всего месяца</summary>
    public bool MonthSelection { get; set; }

    /// <summary>все фото в ленте выбраны</summary>
    public bool AllSelected => _all.Count > 0 && _selected.Count >= _all.Count && _all.All(i => i.IsSelected);

    /// <summary>выбрать все фото ленты</summary>
    public void SelectAll()
    {
        // Sets flags item by item, then refreshes the bar and header checks once.
        foreach (var item in _all) SetSelected(item, true);
        UpdateSelectionBar();
    }

    public void UnselectAll() => ClearSelection();

    /// <summary>отметить как новые фото с заданными id, с остальных отметку снять</summary>
    public void MarkNew(IReadOnlyCollection<string> ids)
    {
        // Reuses the collection when it is already a set instead of copying it.
        var set = ids as ISet<string> ?? ids.ToHashSet();
        foreach (var item in _all) item.IsNew = set.Contains(item.Id);
    }

    /// <summary>выбрать или снять все фото периода за один щелчок — удобно за месяц, а за год это сотни кликов</summary>
    private void HeaderCheck_Tapped(object sender, TappedRoutedEventArgs e)
    {
        e.Handled = true;
        // Only headers carrying a non-empty group react; Group is set only when MonthSelection was
        // on at layout time.
        if (sender is not FrameworkElement { DataContext: HeaderRow { Group: { Count: > 0 } g } }) return;
        // Toggles the whole group: if 3 of 10 are selected, all 10 become selected; if all 10 are,
        // all are cleared.
        var select = !g.All(i => i.IsSelected);
        foreach (var item in g) SetSelected(item, select);
        // Reset so a following Shift-tap does not extend a range from an anchor set before this
        // bulk change.
        _anchor = -1;
        UpdateSelectionBar();
    }

    public object? Header { get => RowsList.Header; set => RowsList.Header = value; }
    public string? EmptyText { get => EmptyTextBlock.Text; set => EmptyTextBlock.Text = value; }

    public event EventHandler? SelectionChanged;

    /// <summary>нажатие по снимку — открыть его в просмотре</summary>
    public event EventHandler<PhotoDesk.ViewModels.ViewerArgs>? PhotoInvoked;

    /// <summary>показывать только снимки с оценкой не ниже заданной (в звёздах; 0 — без оценки); null — все</summary>
    public int? MinRating
    {
        // Setting the same value does nothing; a new value refills from _source and scrolls to the
        // top, creating new items.
        get => _minRating;
        set
        {
            if (_minRating == value) return;
            _minRating = value;
            // Refills only when some content has been shown: a library load, a flat set, or a
            // non-empty source.
            if (_fromLibrary || _sourceTitle is not null || _source.Count > 0) Fill(_source, keepPosition: false, flatTitle: _sourceTitle);
        }
    }

    /// <summary>доступен и работает ли в этом окне фильтр по оценкам (нужен снимок библиотеки с записанными оценками)</summary>
    public bool CanFilterByRating => AppServices.Library.HasData;

    /// <summary>сообщается о смене содержимого или состояния (загрузка / готово / пусто / ошибка)</summary>
    public event EventHandler<TimelineState>? StateChanged;

    /// <summary>Показана ли уже эта подборка — чтобы не перезагружать при возврате на вкладку.</summary>
    public bool IsShowing(TimelineQuery query)
        => _loadedQuery == query && (_fromLibrary ? AppServices.Library.HasData : _loadedFrom is not null && _loadedFrom == AppServices.Connection.Client);

    /// <summary>
    /// Prefers the local snapshot: cancels any running server load and reads the library instead,
    /// with no network calls.
    /// </summary>
    public async Task LoadAsync(TimelineQuery query)
    {
        // есть локальные данные — ими и живём, без сети
        if (AppServices.Library.HasData) { _loadCts?.Cancel(); await LoadFromLibraryAsync(query); return; }
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        var ct = cts.Token;

        // Full reset before the first bucket arrives; the new row collection makes the old rows
        // vanish at once.
        _groups.Clear(); _all.Clear(); _index.Clear(); _selected.Clear(); _sections.Clear(); _totalHeight = 0;
        _rows = new(); RowsList.ItemsSource = _rows;
        EmptyState.Visibility = Visibility.Collapsed;
        UpdateSelectionBar();

        // The client and query are recorded even when there is no client, so IsShowing can compare
        // later.
        var client = AppServices.Connection.Client;
        _loadedFrom = client;
        _loadedQuery = query;
        _fromLibrary = false; // подтянули с сервера
        if (client is null)
        {
            StateChanged?.Invoke(this, new TimelineState(false, 0, "Нет подключения к серверу. Проверьте настройки."));
            return;
        }
        StateChanged?.Invoke(this, new TimelineState(true, 0, null));

        int total = 0;
        string? error = null;
        try
        {
            // Bucket summaries come first, so the total count and the empty state are known before
            // any photos arrive.
            var buckets = await client.GetTimeBucketsAsync(query, ct);
            total = buckets.Sum(b => b.Count);
            StateChanged?.Invoke(this, new TimelineState(true, total, null));
            EmptyState.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;

            // At most ParallelBuckets (4) bucket requests run at once; ToList starts every task
            // immediately, and each waits at the gate.
            using var gate = new SemaphoreSlim(ParallelBuckets);
            var pending = buckets.Select(async b =>
            {
                await gate.WaitAsync(ct);
                try { return await client.GetTimeBucketAsync(b.TimeBucket, query, ct); }
                finally { gate.Release(); }
            }).ToList();

            // Awaiting in bucket order keeps groups in order: a later bucket that finishes first
            // waits until the earlier ones are added.
            for (int i = 0; i < buckets.Count; i++)
            {
                var assets = await pending[i]; // добавляем группы строго по порядку, без обгона
                if (ct.IsCancellationRequested) return;
                AddGroup(buckets[i], assets);
            }

        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex) { error = "Не удалось загрузить фото: " + ex.Message; }

        // Reports the final state only if no newer server load has replaced _loadCts meanwhile.
        if (ReferenceEquals(_loadCts, cts))
            StateChanged?.Invoke(this, new TimelineState(false, total, error));
    }

    /// <summary>
    /// Appends one server bucket: each asset becomes an item in _all and _index, and missing
    /// parallel values fall back to image (not video), not favorite and no thumbhash.
    /// </summary>
    private void AddGroup(TimeBucketDto bucket, TimeBucketAssetsDto assets)
    {
        var items = new List<PhotoItem>(assets.Id.Count);
        for (int i = 0; i < assets.Id.Count; i++)
        {
            double ratio = JustifiedLayout.ClampRatio(i < assets.Ratio.Count ? assets.Ratio[i] : null);
            var item = new PhotoItem(assets.Id[i], !At(assets.IsImage, i, true), At(assets.IsFavorite, i, false), ratio, i < assets.Thumbhash.Count ? assets.Thumbhash[i] : null);
            _index[item] = _all.Count;
            _all.Add(item);
            items.Add(item);
        }

        // Takes the first 10 characters as yyyy-MM-dd; a shorter or malformed bucket throws, and
        // LoadAsync reports it as a load error.
        var month = DateTime.ParseExact(bucket.TimeBucket[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var title = MonthTitle(month);
        var group = new PhotoGroup(title, items) { Month = month };
        _groups.Add(group);

        // группа пришла после раскладки — дорисовать только её строки
        if (_layoutWidth > 0) { AppendRows(_rows, group); _scrubberTimer.Start(); }
    }

    /// <summary>
    /// Reads an optional per-asset flag, using fallback when the list is shorter than the asset
    /// list.
    /// </summary>
    private static bool At(List<bool> list, int i, bool fallback) => i < list.Count ? list[i] : fallback;

    /// <summary>
    /// Formats the month name and year in Russian and upper-cases the first letter.
    /// </summary>
    private static string MonthTitle(DateTime month)
    {
        var s = month.ToString("MMMM yyyy", RuCulture); // «Октябрь 2020»
        return char.ToUpper(s[0], RuCulture) + s[1..];
    }

    /// <summary>Ленту из снимка сервера: всё сразу, без сети и без запросов по группам</summary>
    private async Task LoadFromLibraryAsync(TimelineQuery query, bool keepPosition = false)
    {
        int version = ++_libraryLoadVersion; // более поздняя загрузка отменяет результат этой
        if (!keepPosition) StateChanged?.Invoke(this, new TimelineState(true, _all.Count, null));
        IReadOnlyList<LibraryAsset> assets;
        try { assets = await AppServices.Library.QueryTimelineAsync(query); }
        catch (Exception ex) { StateChanged?.Invoke(this, new TimelineState(false, 0, "Не удалось прочитать библиотеку: " + ex.Message)); return; }
        // A newer library load or ShowAssets ran during the query, so this result is stale and
        // dropped.
        if (version != _libraryLoadVersion) return;
        Fill(assets, keepPosition);
        _loadedQuery = query;
        _fromLibrary = true;
    }

    /// <summary>Показать готовый набор: альбом, вкладка людей и т. п.</summary>
    public void ShowAssets(IReadOnlyList<LibraryAsset> assets, string? flatTitle = null)
    {
        _loadCts?.Cancel();
        _libraryLoadVersion++; // запущенная раньше загрузка из локальной БД не должна перезаписать этот набор
        _loadedQuery = null;
        _loadedFrom = null;
        _fromLibrary = false;
        Fill(assets, flatTitle: flatTitle);
    }

    /// <summary>
    /// Rebuilds groups and items from an asset list: filter by rating, group by month (or one flat
    /// group), reuse or create items, rebuild rows and report the new count.
    /// </summary>
    private void Fill(IReadOnlyList<LibraryAsset> assets, bool keepPosition = false, string? flatTitle = null)
    {
        _source = assets;
        _sourceTitle = flatTitle;
        // Keeps only assets rated at least min; with min 3, assets rated 3, 4 and 5 stay.
        if (_minRating is int min) assets = assets.Where(a => Ratings.Get(a.Id) is var r && r >= min).ToList(); // выставленные фотографом оценки

        // старые PhotoItem переиспользуем, чтобы открытие фото не теряло избранное и готовую миниатюру
        var oldById = keepPosition ? _all.ToDictionary(i => i.Id) : new Dictionary<string, PhotoItem>();

        // Runs before _all is cleared so the old items lose their selected flag.
        ClearSelection();
        _groups.Clear(); _all.Clear(); _index.Clear();

        // In flat mode there is a single group whose Month is the minimum date; a single section
        // never shows the scrubber.
        PhotoGroup? g = flatTitle is null ? null : new PhotoGroup(flatTitle, Array.Empty<PhotoItem>()) { Month = DateTime.MinValue };
        if (g is not null) _groups.Add(g);
        string? month = null;
        foreach (var a in assets)
        {
            if (flatTitle is null)
            {
                // группа — месяц: первые 7 символов даты («yyyy-MM»)
                var ym = a.LocalDateTime.Length >= 7 ? a.LocalDateTime[..7] : "0001-01";
                // Starts a new group whenever the yyyy-MM prefix differs from the previous
                // asset's, so "2020-10-05…" followed by "2020-09-30…" opens a September group;
                // assets from one month that are not adjacent form separate groups.
                if (ym != month || g is null)
                {
                    month = ym;
                    // Unparseable prefixes give the minimum date, shown as year 1.
                    var date = DateTime.TryParseExact(ym, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
                    g = new PhotoGroup(MonthTitle(date), Array.Empty<PhotoItem>()) { Month = date };
                    _groups.Add(g);
                }
            }

            // Reused items keep their thumbnail and get fresh favorite and rating values; unknown
            // ids get new items.
            if (!oldById.TryGetValue(a.Id, out var item))
                item = new PhotoItem(a.Id, a.IsVideo, a.IsFavorite, JustifiedLayout.ClampRatio(a.Ratio), a.Thumbhash);
            else
            {
                item.IsFavorite = a.IsFavorite;
                item.Rating = Ratings.Get(a.Id);
            }
            _index[item] = _all.Count;
            _all.Add(item);
            g!.Add(item);
        }
        // набор без снимков — пустую шапку не показываем
        if (flatTitle is not null && _all.Count == 0) _groups.Clear();

        EmptyState.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Without keepPosition the list jumps to the top; with it the relative scroll position is
        // restored.
        RebuildRows(force: true, keepScroll: keepPosition); // перерисовка без возврата наверх — изменения видны сразу
        StateChanged?.Invoke(this, new TimelineState(false, _all.Count, null));
    }

    private async Task ReloadFromLibraryAsync()
    {
        // Only query-based content reloads, and only while the snapshot exists.
        if (_loadedQuery is not { } query || !AppServices.Library.HasData) return; // готовые наборы (альбомы, люди) не перезагружаются
        await LoadFromLibraryAsync(query, keepPosition: true);
    }

    public void Clear()
    {
        // ShowAssets with an empty list shows the empty state, so it is hidden again here: a
        // cleared control shows neither photos nor the empty text.
        ShowAssets(Array.Empty<LibraryAsset>());
        EmptyState.Visibility = Visibility.Collapsed;
    }

    // ===== горячие клавиши =====

    private void AddShortcut(VirtualKey key, VirtualKeyModifiers modifiers, Func<bool> action)
    {
        // The action's return value becomes Handled, so a shortcut that declines lets the key pass
        // on.
        var acc = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        acc.Invoked += (_, e) => e.Handled = action();
        // Keeps accelerator tooltips from appearing on the control.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(acc);
    }

    /// <summary>
    /// Creates a non-repeating timer on this control's dispatcher queue, so tick runs on the UI
    /// thread.
    /// </summary>
    private DispatcherQueueTimer CreateTimer(int milliseconds, Action tick)
    {
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(milliseconds);
        t.IsRepeating = false;
        t.Tick += (_, _) => tick();
        return t;
    }

    // ===== макет: строки, растянутые до ширины =====

    private void AppendRows(IList<TimelineRow> rows, PhotoGroup group)
    {
        // Records the group's section at the current row count and height before its header is
        // added, so RowIndex points at the header row.
        _sections.Add(new Section(group, group.Month.Year, rows.Count, _totalHeight));
        rows.Add(new HeaderRow(group.Title, Core.Ru.Photos(group.Count), MonthSelection ? group : null));
        _totalHeight += HeaderRowHeight;

        // Photo rows come from the justified layout of this group's aspect ratios at the current
        // width and target row height.
        foreach (var row in JustifiedLayout.Compute(group.Select(i => i.Ratio).ToList(), _layoutWidth, _layoutRowHeight, Spacing))
        {
            double height = Math.Floor(row.Height);
            var tiles = new List<PhotoTile>(row.Count);
            for (int i = row.Start; i < row.Start + row.Count; i++)
                tiles.Add(new PhotoTile(group[i], Math.Floor(group[i].Ratio * row.Height), height));
            rows.Add(new PhotoRow(tiles, height));
            // Each photo row adds its height plus the gap to the running total.
            _totalHeight += height + Spacing;
        }
    }

    private void RebuildRows(bool force = false, bool keepScroll = true)
    {
        // Available width is the list width minus its padding and 2 px more.
        double width = RowsList.ActualWidth - RowsList.Padding.Left - RowsList.Padding.Right - 2;
        if (width <= 0) return;
        // Skips the rebuild unless forced, the width changed by at least 1 px, or the zoom height
        // changed.
        if (!force && Math.Abs(width - _layoutWidth) < 1 && _layoutRowHeight == s_rowHeight) return;

        _scroller ??= VisualTree.FindDescendant<ScrollViewer>(RowsList);
        // Keeps the relative position: offset 1500 of 6000 scrollable gives 0.25, and if the new
        // layout is 8000 scrollable the list returns to 2000.
        double fraction = keepScroll && _scroller is { ScrollableHeight: > 0 } s ? s.VerticalOffset / s.ScrollableHeight : 0;

        // Scrolls to the top before the rows are swapped when the position is not kept.
        if (!keepScroll) _scroller?.ChangeView(null, 0, null, disableAnimation: true);

        _layoutWidth = width;
        _layoutRowHeight = s_rowHeight;
        _sections.Clear();
        _totalHeight = 0;
        var rows = new List<TimelineRow>();
        foreach (var group in _groups) AppendRows(rows, group);

        // Assigns a new collection rather than clearing and refilling the old one.
        _rows = new ObservableCollection<TimelineRow>(rows);
        RowsList.ItemsSource = _rows;
        RedrawScrubber();

        if (fraction > 0 && _scroller is { } ss)
        {
            // Forces layout so ScrollableHeight reflects the new rows before the saved fraction is
            // applied.
            ss.UpdateLayout();
            ss.ChangeView(null, fraction * ss.ScrollableHeight, null, disableAnimation: true);
        }
    }

    private void RowsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes are ignored; only a width change of at least 1 px leads to relayout.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1) return; // высота меняется при прокрутке
        // The very first layout runs at once; later width changes wait for the timer.
        if (_layoutWidth <= 0) { RebuildRows(); return; } // первый раз — без задержки
        _relayoutTimer.Start();
    }

    // Подгружаем фото, только когда ряд создают, и отпускаем, когда возвращают на переиспользование.
    private void RowsList_Loaded(object? sender, RoutedEventArgs e)
    {
        _scroller ??= VisualTree.FindDescendant<ScrollViewer>(RowsList);
        // Moves the scrubber marker on every view change of the list's scroller.
        if (_scroller is not null) _scroller.ViewChanged += (_, _) => UpdateScrubberMarker();
    }

    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // Only Ctrl+wheel zooms; a plain wheel is left to scrolling.
        if (!e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) return;
        int delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        // Moves one step of 30 px in the wheel's direction, whatever the delta size, clamped to
        // 120..420.
        s_rowHeight = Math.Clamp(s_rowHeight + Math.Sign(delta) * RowHeightStep, MinRowHeight, MaxRowHeight);
        e.Handled = true;
        _relayoutTimer.Start();
    }

    private void RowsList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Header rows have no photos; photo rows load their thumbnails when realized and unload
        // them when their container goes to the recycle queue.
        if (args.Item is not PhotoRow row) return;
        foreach (var tile in row.Tiles)
        {
            if (args.InRecycleQueue) tile.Item.Unload();
            else tile.Item.Load();
        }
    }

    private void Tile_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PhotoTile tile }) return;
        e.Handled = true;
        // Opens the context menu at the tap point, passing the photo id and whether it is a video.
        PhotoClipboard.ShowMenu((FrameworkElement)sender, e.GetPosition((FrameworkElement)sender), tile.Item.Id, tile.Item.VideoVisibility == Visibility.Visible);
    }

    // Один щелчок ждёт, нет ли второго: двойной щелчок (если будет) должен добавить фото в подарок, а не открыть просмотр.
    private void Tile_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not Panel { DataContext: PhotoTile tile } panel) return;

        // Once anything is selected, or with Ctrl or Shift held, a tap changes the selection
        // instead of opening the viewer.
        if (_selected.Count > 0 || IsKeyDown(VirtualKey.Control) || IsKeyDown(VirtualKey.Shift))
        {
            ToggleSelection(tile.Item);
            return;
        }

        // The child image tagged "photo" is remembered as the source of the connected open
        // animation.
        _pendingOpen = (tile.Item, panel.Children.OfType<Image>().FirstOrDefault(i => i.Tag as string == "photo")); // картинка — источник анимации открытия
        // Stop then Start restarts the wait, so a tap on another tile replaces the pending one.
        _openTimer.Stop();
        _openTimer.Start();
    }

    private void OpenPending()
    {
        // If the pending item is no longer in _index because the content was replaced, nothing
        // opens.
        if (_pendingOpen is not { } pending || !_index.TryGetValue(pending.Item, out int index)) return;
        var image = pending.Image;
        _pendingOpen = null;
        if (image is not null)
            try { ConnectedAnimationService.GetForCurrentView().PrepareToAnimate(OpenAnimationKey, image); } catch { }
        // The viewer receives the ids of all shown items and the tapped item's position in _all.
        PhotoInvoked?.Invoke(this, new ViewerArgs(_all.Select(i => i.Id).ToList(), index));
    }

    private void Tile_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Acts only when the second tap hits the tile whose open is pending; in selection mode
        // nothing is pending, so double taps do nothing here.
        if (_pendingOpen is { Item: var item } && sender is Panel { DataContext: PhotoTile tile } && tile.Item == item)
        {
            _openTimer.Stop();
            _pendingOpen = null;
            e.Handled = true; // просмотр от второго щелчка не открывать
            // Videos are rejected with a notice; photos are toggled in or out of the gift album.
            if (item.VideoVisibility == Visibility.Visible) { ShowToast("В фотоальбом в подарок попадают только фото, не видео.", InfoBarSeverity.Informational); return; }
            var added = GiftPicks.Toggle(item.Id);
            ShowToast(GiftPicks.Message(added) + (added ? ". Альбом собирается в «Утилиты → Фотоальбом в подарок»." : "."), InfoBarSeverity.Success);
        }
    }

    private void Check_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Marked handled so the routed tap does not travel further up the tree.
        if (sender is FrameworkElement { DataContext: PhotoTile tile }) ToggleSelection(tile.Item);
        e.Handled = true;
    }

    private void Tile_PointerEntered(object sender, PointerRoutedEventArgs e) => SetHover(sender, true);
    private void Tile_PointerExited(object sender, PointerRoutedEventArgs e) => SetHover(sender, false);

    private static void SetHover(object sender, bool on)
    {
        // Children tagged "hover" show only while hovered; the "check" child also stays visible
        // when its item is selected.
        if (sender is not Panel { DataContext: PhotoTile tile } panel) return;
        foreach (var child in panel.Children.OfType<FrameworkElement>())
            if (child.Tag as string == "hover") child.Opacity = on ? 1 : 0;
            else if (child.Tag as string == "check") child.Opacity = on || tile.Item.IsSelected ? 1 : 0;
    }

    // ===== выбор =====

    private static bool IsKeyDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void ToggleSelection(PhotoItem item)
    {
        // Items outside the current content are ignored.
        if (!_index.TryGetValue(item, out int index)) return;
        // Shift with a valid anchor selects the inclusive range: anchor 5 and a tap on 2 select 2
        // through 5; the range only adds, and the anchor stays put.
        if (IsKeyDown(VirtualKey.Shift) && _anchor >= 0 && _anchor < _all.Count)
        {
            for (int i = Math.Min(_anchor, index); i <= Math.Max(_anchor, index); i++) SetSelected(_all[i], true);
        }
        else
        {
            SetSelected(item, !item.IsSelected);
            // A single toggle sets the anchor for the next Shift-tap.
            _anchor = index;
        }
        UpdateSelectionBar();
    }

    /// <summary>
    /// Keeps the item flag and the _selected set in step.
    /// </summary>
    private void SetSelected(PhotoItem item, bool on)
    {
        item.IsSelected = on;
        if (on) _selected.Add(item); else _selected.Remove(item);
    }

    private void ClearSelection()
    {
        // Clears only the flags of selected items, not every item in _all.
        foreach (var item in _selected) item.IsSelected = false;
        _selected.Clear();
        _anchor = -1;
        UpdateSelectionBar();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e) => ClearSelection();

    /// <summary>id всех фото ленты по порядку, без заголовков групп</summary>
    public IReadOnlyList<string> AllIds => _all.Select(i => i.Id).ToList();

    // ===== действия =====

    // В фотоальбом в подарок отбираются только фото, видео пропускаются.
    private void Gift_Click(object sender, RoutedEventArgs e)
    {
        // Only selected photos are offered; videos are filtered out.
        var ids = _all.Where(i => i.IsSelected && i.VideoVisibility != Visibility.Visible).Select(i => i.Id).ToList();
        // The difference is the number of selected videos.
        int skipped = _selected.Count - ids.Count; // видео
        int added = GiftPicks.Add(ids);
        ClearSelection();

        string message;
        // When every pick now in the gift album came from this add, the message gives just the
        // count; otherwise it adds the new total.
        if (added > 0 && added == GiftPicks.Count)
            message = "В фотоальбом в подарок отобрано " + Ru.Photos(added) + ".";
        else if (added > 0)
            message = $"В фотоальбом в подарок отобрано ещё {Ru.Photos(added)} — всего {Ru.Photos(GiftPicks.Count)}.";
        else
            message = ids.Count > 0 ? "Эти фото уже отобраны в фотоальбом в подарок." : "В фотоальбом в подарок попадают только фото, не видео.";
        // The video note is added only when some photos were sent too; an all-video selection
        // already got its own message.
        if (skipped > 0 && ids.Count > 0) message += " Видео пропущены.";
        ShowToast(message, InfoBarSeverity.Success);
    }

    private void Cull_Click(object sender, RoutedEventArgs e)
    {
        // Passes the selected ids and a count label to the cull page, clearing the selection
        // first.
        var ids = _all.Where(i => i.IsSelected).Select(i => i.Id).ToList();
        ClearSelection();
        App.Window?.Navigate(typeof(CullPage), new CullArgs(ids, Ru.Photos(ids.Count)));
    }

    private void UpdateSelectionBar()
    {
        // галка в шапке месяца — выбраны ли все его фото
        if (MonthSelection && _rows is not null)
            foreach (var header in _rows.OfType<HeaderRow>())
                header.IsSelected = header.Group is { Count: > 0 } g && g.All(i => i.IsSelected);

        // Raised before the early return, so listeners also hear when the selection becomes empty.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        SelectionBar.Visibility = _selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_selected.Count == 0) return;
        SelectionText.Text = "Выбрано: " + _selected.Count.ToString("N0", RuCulture);

        // Ready-made sets have no query and get the all-photos button layout.
        var query = _loadedQuery ?? TimelineQuery.AllPhotos;
        bool inTrash = query.IsTrashed;
        // The selection is non-empty here, so this is true only if every selected item is a
        // favorite.
        bool allFavorite = _all.Where(i => i.IsSelected).All(i => i.IsFavorite);
        FavoriteButton.Visibility = Ui.Collapsed(inTrash);
        GiftButton.Visibility = Ui.Collapsed(inTrash); // в корзине собирать нечего
        FavoriteIcon.Glyph = allFavorite ? "\uEB52" : "\uEB51"; // повторное нажатие снимает избранное у всех выбранных
        FavoriteText.Text = allFavorite ? "Убрать из избранного" : "В избранное";
        AlbumButton.Visibility = Ui.Collapsed(inTrash);
        // Removing from an album is offered only while an album's query is loaded.
        RemoveFromAlbumButton.Visibility = Ui.Visible(query.AlbumId is not null);
        // обложку меняют у одного выбранного снимка из открытого альбома — в библиотеке обложки нет
        AlbumCoverButton.Visibility = Ui.Visible(query.AlbumId is not null && _selected.Count == 1);
        ArchiveButton.Visibility = Ui.Collapsed(inTrash);
        // In the archive view the same button takes photos back out of the archive.
        ArchiveText.Text = query.Visibility == "archive" ? "Вернуть из архива" : "В архив";
        TrashButton.Visibility = Ui.Collapsed(inTrash); // в корзине только «Восстановить»
        RestoreButton.Visibility = Ui.Visible(inTrash);
    }

    /// <summary>
    /// Sends one library operation over the selected ids through RunAsync.
    /// </summary>
    private Task RunActionAsync(string kind, string doneMessage, bool removeFromView, bool? flag = null, string? value = null)
        => RunAsync(ids => AppServices.Library.ApplyAsync(new LibraryOp(kind, ids, flag, value)), doneMessage, removeFromView);

    /// <summary>
    /// Snapshots the selection before awaiting and disables the bar until done; on failure the
    /// selection stays so the user can retry.
    /// </summary>
    private async Task RunAsync(Func<string[], Task> action, string doneMessage, bool removeFromView)
    {
        if (_selected.Count == 0) return;
        var items = _selected.ToList();
        SelectionBar.IsHitTestVisible = false;
        try
        {
            await action(items.Select(i => i.Id).ToArray());
            // With no client the operation is reported as pending until connected.
            bool offline = AppServices.Connection.Client is null;
            ShowToast(doneMessage + (offline ? " (отправится на сервер при подключении)" : ""), InfoBarSeverity.Success);
            // Removed items leave the grid and layout; otherwise only the selection is cleared.
            if (removeFromView) RemoveItems(items);
            else ClearSelection();
        }
        catch (Exception ex)
        {
            ShowToast("Не получилось: " + ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SelectionBar.IsHitTestVisible = true;
        }
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        // Three selected with two already favorite means add; only when all are favorite does the
        // button remove.
        bool add = !_all.Where(i => i.IsSelected).All(i => i.IsFavorite); // в избранное, если хоть одно фото не избранное; иначе — убрать
        int count = _selected.Count;
        // Items leave the view only when favorites are removed while the favorites query is shown.
        await RunActionAsync("favorite", add ? Ru.Photos(count) + " добавлено в избранное" : Ru.Photos(count) + " убрано из избранного", removeFromView: (_loadedQuery?.IsFavorite ?? false) && !add, flag: add);
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        var query = _loadedQuery ?? TimelineQuery.AllPhotos;
        // Leaves the grid when unarchiving from the archive or archiving from the main timeline;
        // other views keep the items.
        bool unarchive = query.Visibility == "archive"; // в архиве — вернуть в ленту, в ленте — в архив
        int count = _selected.Count;
        await RunActionAsync("visibility", unarchive ? Ru.Photos(count) + " возвращено в ленту" : Ru.Photos(count) + " перенесено в архив", removeFromView: unarchive || query.Visibility == "timeline", value: unarchive ? "timeline" : "archive");
    }

    private async void Trash_Click(object sender, RoutedEventArgs e)
    {
        int count = _selected.Count;
        // Asks for confirmation first, with Cancel as the default button.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Переместить в корзину?", Content = Ru.Photos(count) + " будет перемещено в корзину Immich. Их можно восстановить, пока корзина не очищена.", PrimaryButtonText = "В корзину", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunActionAsync("trash", Ru.Photos(count) + " перемещено в корзину", removeFromView: true);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        int count = _selected.Count;
        await RunActionAsync("restore", Ru.Photos(count) + " восстановлено", removeFromView: true);
    }

    private async void AlbumCover_Click(object sender, RoutedEventArgs e)
    {
        // Only one selected photo in an open album can become the cover.
        if (_loadedQuery?.AlbumId is not { } albumId || _selected.Count != 1) return;
        await RunActionAsync("album-cover", "Обложка альбома обновлена", false, value: albumId); // одно фото, альбом не меняется
    }

    private async void RemoveFromAlbum_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedQuery?.AlbumId is not { } albumId) return;
        int count = _selected.Count;
        // For an automatic album the removal is recorded before the request so its rule will not
        // add the photos back.
        bool auto = AutoAlbumService.IsAuto(albumId);
        // запомнить: иначе правило автоальбома вернёт фото на место
        if (auto) AutoAlbumService.MarkRemoved(albumId, _selected.Select(i => i.Id));
        await RunActionAsync("album-remove", Ru.Photos(count) + " убрано из альбома" + (auto ? " и больше не будет добавляться автоматически" : ""), true, value: albumId);
    }

    private async void AlbumFlyout_Opening(object? sender, object e)
    {
        // The menu is rebuilt on every opening; "New album" is disabled without a server
        // connection.
        AlbumFlyout.Items.Clear();
        var create = new MenuFlyoutItem { Text = "Новый альбом…" };
        create.Icon = new FontIcon { Glyph = "\uE710" };
        create.IsEnabled = AppServices.Connection.Client is not null;
        create.Click += async (_, _) => await CreateAlbumAsync();
        AlbumFlyout.Items.Add(create);
        try
        {
            // свои альбомы: общие (чужие) в список добавления не нужны; свежие первыми
            var albums = (await AppServices.Library.GetAlbumsAsync())
                .Where(a => !a.Shared).OrderByDescending(a => a.LastModifiedAssetTimestamp ?? a.UpdatedAt ?? DateTime.MinValue)
                .Take(15).ToList();
            if (albums.Count > 0) AlbumFlyout.Items.Add(new MenuFlyoutSeparator());
            foreach (var album in albums)
            {
                var item = new MenuFlyoutItem { Text = album.AlbumName };
                item.Click += async (_, _) =>
                {
                    // The count is taken at click time, matching the selection the action will
                    // use.
                    int count = _selected.Count;
                    await RunActionAsync("album-add", Ru.Photos(count) + " добавлено в «" + album.AlbumName + "»", false, value: album.Id);
                };
                AlbumFlyout.Items.Add(item);
            }
        }
        catch (Exception) { /* список не успели показать — «Новый альбом» уже есть */ }
    }

    private async Task CreateAlbumAsync()
    {
        var box = new TextBox { PlaceholderText = "Название альбома" };
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Новый альбом", Content = box, PrimaryButtonText = "Создать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary };
        // Cancel or a blank name stops here; the name is trimmed before use.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text)) return;
        string name = box.Text.Trim();
        int count = _selected.Count;
        await RunAsync(async ids =>
        {
            // Album creation needs the server client; without one it throws, and RunAsync shows
            // the error notice.
            var client = AppServices.Connection.Client ?? throw new InvalidOperationException("нужна связь с сервером");
            await client.CreateAlbumAsync(name, ids);
            AppServices.Library.SyncNowAsync();
        }, $"Создан альбом «{name}» ({Ru.Photos(count)})", false);
    }

    private void RemoveItems(IReadOnlyCollection<PhotoItem> items)
    {
        // Removes the items from their groups, drops groups left empty, and renumbers _index:
        // removing b from [a, b, c] moves c to position 1.
        var removed = items.ToHashSet();
        foreach (var group in _groups) group.RemoveAll(removed.Contains);
        _groups.RemoveAll(g => g.Count == 0);
        _all.RemoveAll(removed.Contains);
        _index.Clear();
        for (int i = 0; i < _all.Count; i++) _index[_all[i]] = i;
        ClearSelection();
        // Forced rebuild that keeps the relative scroll position.
        RebuildRows(force: true);
        EmptyState.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        StateChanged?.Invoke(this, new TimelineState(false, _all.Count, null));
    }

    private void ShowToast(string message, InfoBarSeverity severity)
    {
        Toast.Severity = severity;
        Toast.Message = message;
        Toast.IsOpen = true;
        // Restarting the timer gives each new notice the full 3.5 seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    // ===== полоса прокрутки по годам =====

    private void Scrubber_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawScrubber();

    private void RedrawScrubber()
    {
        // Visible only with more than one section, content taller than twice the viewport, and a
        // track of positive height.
        double trackHeight = RowsList.ActualHeight - Scrubber.Margin.Top - Scrubber.Margin.Bottom;
        bool visible = _sections.Count > 1 && _totalHeight > RowsList.ActualHeight * 2 && trackHeight > 0;
        Scrubber.Visibility = Ui.Visible(visible);
        ScrubberLabels.Children.Clear();
        if (!visible) return;

        int lastYear = int.MinValue;
        double lastTop = double.NegativeInfinity;
        foreach (var section in _sections)
        {
            // One label per year, at the first section of that year.
            if (section.Year == lastYear) continue;
            lastYear = section.Year;
            // Proportional position, kept 16 px above the track's end: offset 3000 of 60000 on a
            // 600 px track gives 30.
            double top = Math.Min(section.Offset / _totalHeight * trackHeight, trackHeight - 16);
            // A year within 18 px of the previous label is skipped, so dense years do not overlap.
            if (top - lastTop < 18) continue; // слишком близко к предыдущей подписи
            lastTop = top;

            var label = new TextBlock
            {
                Text = section.Year.ToString(CultureInfo.InvariantCulture),
                Width = 56,
                TextAlignment = TextAlignment.Right,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            };
            Canvas.SetTop(label, top);
            ScrubberLabels.Children.Add(label);
        }
        // The marker is repositioned after the labels are redrawn.
        UpdateScrubberMarker();
    }

    private void UpdateScrubberMarker()
    {
        if (_sections.Count == 0 || _totalHeight <= 0) return;
        if (RowsList.ItemsPanelRoot is not ItemsStackPanel panel) return;
        // FirstVisibleIndex can be -1 when no row is realized; it is treated as row 0.
        int row = Math.Max(panel.FirstVisibleIndex, 0);
        var section = SectionForRow(row);
        double trackHeight = RowsList.ActualHeight - Scrubber.Margin.Top - Scrubber.Margin.Bottom;
        // The marker sits at the top of the section that holds the first visible row.
        ScrubberMarkerOffset.Y = section.Offset / _totalHeight * trackHeight;
    }

    /// <summary>
    /// Returns the last section whose header row is at or before rowIndex, falling back to the
    /// first section.
    /// </summary>
    private Section SectionForRow(int rowIndex)
    {
        var section = _sections[0];
        foreach (var s in _sections) { if (s.RowIndex > rowIndex) break; section = s; }
        return section;
    }

    private Section SectionAt(double y)
    {
        // Maps y to a content offset: y 150 on a 600 px scrubber with 40000 px of content gives
        // 10000, and the last section starting at or before that wins.
        double offset = Math.Clamp(y / Scrubber.ActualHeight, 0, 1) * _totalHeight;
        var section = _sections[0];
        foreach (var s in _sections) { if (s.Offset > offset) break; section = s; }
        return section;
    }

    private void Scrubber_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Scrubbing mode starts only if pointer capture succeeded; the press itself always jumps.
        _scrubbing = Scrubber.CapturePointer(e.Pointer);
        ScrubTo(e.GetCurrentPoint(Scrubber).Position.Y, jump: true);
        e.Handled = true;
    }

    private void Scrubber_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // A hover without capture only moves the bubble; a captured drag also scrolls the list.
        ScrubTo(e.GetCurrentPoint(Scrubber).Position.Y, jump: _scrubbing);
    }

    private void Scrubber_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _scrubbing = false;
        Scrubber.ReleasePointerCapture(e.Pointer);
    }

    private void Scrubber_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => _scrubbing = false;

    private void Scrubber_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // The bubble stays visible while a drag continues outside the scrubber.
        if (!_scrubbing) ScrubberBubble.Visibility = Visibility.Collapsed;
    }

    private void ScrubTo(double y, bool jump)
    {
        if (_sections.Count == 0) return;
        var section = SectionAt(y);
        ScrubberBubbleText.Text = section.Group.Title;
        ScrubberBubble.Visibility = Visibility.Visible;
        // Centers the 32 px bubble on the pointer, clamped inside the scrubber.
        ScrubberBubbleOffset.Y = Math.Clamp(y - 16, 0, Math.Max(0, Scrubber.ActualHeight - 32));
        // The index check guards against a row collection replaced since the sections were built.
        if (jump && section.RowIndex < _rows.Count)
            RowsList.ScrollIntoView(_rows[section.RowIndex], ScrollIntoViewAlignment.Leading);
    }

    /// <summary>
    /// RowIndex is the header row's index in the row collection; Offset is the content height above
    /// that header.
    /// </summary>
    private sealed record Section(PhotoGroup Group, int Year, int RowIndex, double Offset);
}
