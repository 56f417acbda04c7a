/*
 * A full-screen culling session for a set of library assets: it loads the assets and their
 * ratings, shows one frame at a time, and maps keys to rating, favorite, reject, navigation, undo
 * and compare commands. Each change is applied to the local CullItem first and then sent as a
 * LibraryOp whose task is kept in _sends. Before each change, the item's previous state is pushed
 * onto the undo stack. Compare mode swaps the single view for up to four synchronised panes built
 * from the shooting burst around the current frame. Finishing waits for every pending send, then
 * asks what to do with rejected frames and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using Windows.System;

namespace PhotoDesk.Views;

/// <summary>
/// Просмотр и отбор фото. Клавиши: ←/→ навигация, 1–5 рейтинг, 0 — снять рейтинг,
/// X — отклонить, F — избранное, Пробел — к следующей неразобранной, Z — отмена.
/// Режим сравнения (C): до четырёх кадров одной серии, синхронный зум, 1–4 — лучший.
/// </summary>
public sealed partial class CullPage : Page, IBackHandler
{
    /// <summary>Следующий кадр позже этого промежутка — уже не та же пачка.</summary>
    private const double BurstGapSeconds = 3;
    /// <summary>Столько кадров максимум идут в сравнение разом.</summary>
    private const int MaxCompare = 4;

    /// <summary>Соседи, на которые грузится превью вперёд и назад.</summary>
    private const int PrefetchRadius = 2;

    /// <summary>
    /// Entries are pushed before a change, so popping one restores the state that existed before
    /// it. A compare pick pushes one entry per burst item, so undoing it takes that many presses.
    /// </summary>
    private readonly Stack<UndoEntry> _undo = new();
    /// <summary>
    /// Every request task started by Send ends up here so that FinishAsync can await them all.
    /// </summary>
    private readonly List<Task> _sends = [];

    private List<CullItem> _items = [];
    /// <summary>
    /// A non-null value means compare mode is on, and most single-view commands check it and return
    /// early.
    /// </summary>
    private List<CullItem>? _compare;
    /// <summary>
    /// It is -1 until the first Show, and Current is null while it is out of range.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Show increments this before each await and compares it afterwards, so images that arrive for
    /// a frame the user already left are dropped.
    /// </summary>
    private int _version;

    /// <summary>Прокрутки панелей сравнения: зум и сдвиг в них синхронны.</summary>
    private List<ScrollViewer> _compareScrollers = [];

    /// <summary>
    /// Set while SyncZoom pushes a view to the other panes, because their ChangeView raises
    /// ViewChanged and would call SyncZoom again.
    /// </summary>
    private bool _syncingZoom;
    /// <summary>
    /// Escape, the back handler and the Finish button can all start FinishAsync, and this flag
    /// keeps only one run active.
    /// </summary>
    private bool _finishing;

    public CullPage()
    {
        InitializeComponent();

        // VirtualKey.Number0 + n depends on the digit keys being consecutive enum values. The copy
        // into stars is needed because a for-loop variable is shared across iterations, so without
        // it every lambda would see 6.
        for (var n = 1; n <= 5; n++)
        {
            var stars = n;
            AddShortcut(VirtualKey.Number0 + n, () => OnDigit(stars));
            AddShortcut(VirtualKey.NumberPad0 + n, () => OnDigit(stars));
        }

        // Clearing a rating leaves the view on the same frame even when auto-advance is on.
        AddShortcut(VirtualKey.Number0, () => SetRating(null, advance: false));
        AddShortcut(VirtualKey.NumberPad0, () => SetRating(null, advance: false));
        AddShortcut(VirtualKey.F, ToggleFavorite);
        AddShortcut(VirtualKey.X, ToggleReject);
        AddShortcut(VirtualKey.Right, () => Step(1));
        AddShortcut(VirtualKey.Left, () => Step(-1));
        AddShortcut(VirtualKey.Space, NextUnreviewed);
        AddShortcut(VirtualKey.Z, Undo);
        // Z is registered twice so that both plain Z and Ctrl+Z undo.
        AddShortcut(VirtualKey.Z, Undo, VirtualKeyModifiers.Control);
        AddShortcut(VirtualKey.C, ToggleCompare);
        // Escape first leaves compare mode, and only a second press finishes the session.
        AddShortcut(VirtualKey.Escape, () =>
        {
            if (_compare is not null) { ExitCompare(); } else { _ = FinishAsync(); }
        });

        // Та же физика, что у ленты главной: страница в фокусе, не рамка кнопки.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        // Focus is requested once the page is loaded, so that key presses reach the page's
        // accelerators.
        Loaded += (_, _) => Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// This is async void because it overrides a void method. Assets are loaded only when the
    /// navigation parameter is a CullArgs.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        App.Window?.SetImmersive(true);
        if (e.Parameter is CullArgs args)
        {
            await LoadAsync(args);
        }
    }

    /// <summary>
    /// Turns immersive mode back off, mirroring OnNavigatedTo.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) =>
        App.Window?.SetImmersive(false);

    /// <summary>Ускоритель для страницы целиком — окрестные списки внутри его не глушат.</summary>
    private void AddShortcut(VirtualKey key, Action action, VirtualKeyModifiers modifiers = VirtualKeyModifiers.None)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, e) =>
        {
            action();
            // Marking the event handled stops the same key from also being processed by other
            // handlers.
            e.Handled = true;
        };
        // Hidden keeps accelerator hints out of tooltips. The mode is set again on every call to
        // the same value.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    private async Task LoadAsync(CullArgs args)
    {
        TitleText.Text = "Отбор · " + args.Title;
        AutoAdvanceToggle.IsChecked = AppServices.Settings.Current.CullAutoAdvance;

        var assets = await AppServices.Library.GetAssetsAsync(args.Ids);
        // If the library returns no assets, each requested id gets a placeholder asset built from
        // the id alone, so the session still opens.
        if (assets.Count == 0)
        {
            assets = args.Ids.Select(id => new LibraryAsset(id, "", false, false, 1, null)).ToList();
        }

        var ratings = await AppServices.Library.GetRatingsAsync(args.Ids);
        // Ids without a stored rating start with a null rating.
        _items = [.. assets.Select(a => new CullItem(a, ratings.TryGetValue(a.Id, out var r) ? r : null))];
        // Undo entries from a previous session refer to items that are no longer in the list, so
        // the stack is cleared.
        _undo.Clear();

        Strip.ItemsSource = _items;
        // The session opens on the first unreviewed frame, or on frame 0 when every frame is
        // already reviewed.
        var firstUnreviewed = _items.FindIndex(i => !i.IsReviewed);
        Show(firstUnreviewed >= 0 ? firstUnreviewed : 0);
    }

    private CullItem? Current => _index >= 0 && _index < _items.Count ? _items[_index] : null;

    /// <summary>Переход в одиночный просмотр с превью вместо ожидания оригинала.</summary>
    private async void Show(int index)
    {
        if (_items.Count == 0)
        {
            return;
        }

        if (Current is { } previous)
        {
            previous.IsCurrent = false;
        }

        // The clamp also covers IndexOf misses: -1 becomes 0, and with 8 items a requested index
        // of 10 becomes 7.
        _index = Math.Clamp(index, 0, _items.Count - 1);
        var item = _items[_index];
        item.IsCurrent = true;
        Strip.ScrollIntoView(item);
        UpdateBadges();
        UpdateProgress();

        // Новый кадр — без зума и без прокрутки.
        Scroller.ChangeView(0, 0, 1, true);

        var version = ++_version;
        var preview = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(item.Id, MediaKind.Thumbnail));
        // If another Show started during the await, this call stops and leaves Photo to the newer
        // call.
        if (version != _version)
        {
            return;
        }
        // A null preview leaves the previous picture in place until the original arrives.
        if (preview is not null)
        {
            Photo.Source = preview;
        }

        var original = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(item.Id, MediaKind.Original));
        if (version != _version)
        {
            return;
        }
        if (original is not null)
        {
            Photo.Source = original;
        }

        // Соседям — оригинал вперёд по ходу перелистывания: ←/→ без пустого кадра.
        for (var distance = 1; distance <= PrefetchRadius; distance++)
        {
            // Prefetch runs only after the current original has loaded. With _index 5 it requests
            // items 6, 4, 7 and 3, skipping indexes outside the list.
            if (_index + distance < _items.Count)
            {
                AppServices.Media.Prefetch(_items[_index + distance].Id, MediaKind.Original);
            }

            if (_index - distance >= 0)
            {
                AppServices.Media.Prefetch(_items[_index - distance].Id, MediaKind.Original);
            }
        }
    }

    private void UpdateBadges()
    {
        if (Current is not { } item)
        {
            return;
        }

        RejectBadge.Visibility = Ui.Visible(item.IsRejected);
        StarsBadge.Visibility = Ui.Visible(item.IsRated);
        StarsText.Text = item.StarsText;
        FavoriteBadge.Visibility = Ui.Visible(item.IsFavorite);
    }

    private void UpdateProgress()
    {
        // All four counts are recomputed over the whole list on every call.
        var reviewed = _items.Count(i => i.IsReviewed);
        var rated = _items.Count(i => i.IsRated);
        var favorites = _items.Count(i => i.IsFavorite);
        var rejected = _items.Count(i => i.IsRejected);
        // Shows the position 1-based, so _index 0 is displayed as 1.
        ProgressText.Text = $"{_index + 1:N0} из {_items.Count:N0} · " +
                            $"разобрано {reviewed:N0} · ★ {rated:N0} · ♥ {favorites:N0} · ✕ {rejected:N0}";
    }

    /// <summary>
    /// Moves by delta, and when the unreviewed-only toggle is on it skips reviewed frames. If
    /// nothing qualifies in that direction, the view stays where it is.
    /// </summary>
    private void Step(int delta)
    {
        if (_compare is not null)
        {
            return;
        }

        var unreviewedOnly = UnreviewedToggle.IsChecked == true;
        for (var candidate = _index + delta; candidate >= 0 && candidate < _items.Count; candidate += delta)
        {
            if (!unreviewedOnly || !_items[candidate].IsReviewed)
            {
                Show(candidate);
                return;
            }
        }
    }

    private void NextUnreviewed()
    {
        // The search wraps around the list and checks the current frame last. With 5 items and
        // _index 3, the candidates are 4, 0, 1, 2 and 3.
        for (var offset = 1; offset <= _items.Count; offset++)
        {
            var candidate = (_index + offset) % _items.Count;
            if (!_items[candidate].IsReviewed)
            {
                Show(candidate);
                return;
            }
        }
        // The message is reached only when no frame is unreviewed, including when the list is
        // empty.
        ProgressText.Text = "Всё разобрано. Нажмите «Завершить».";
    }

    /// <summary>1–5 с клавиатуры: рейтинг, а в сравнении — выбор лучшего.</summary>
    private void OnDigit(int n)
    {
        if (_compare is not null)
        {
            PickInCompare(n);
        }
        else
        {
            SetRating(n);
        }
    }

    private void ToggleReject()
    {
        if (Current is { } item)
        {
            // A rating of -1 marks a frame as rejected, so pressing X again clears the rating to
            // null. Like a star rating, this may auto-advance.
            SetRating(item.IsRejected ? null : -1);
        }
    }

    private void SetRating(int? rating, bool advance = true)
    {
        if (Current is not { } item || _compare is not null)
        {
            return;
        }

        // The snapshot must be taken before ApplyRating changes the item, otherwise undo would
        // restore the new state.
        Remember(item);
        ApplyRating([item], rating);
        UpdateBadges();
        UpdateProgress();
        // Only star ratings and rejects advance; clearing a rating passes advance false.
        if (advance && AutoAdvanceToggle.IsChecked == true)
        {
            Step(1);
        }
    }

    private void ToggleFavorite()
    {
        if (Current is not { } item || _compare is not null)
        {
            return;
        }

        // Favorites never auto-advance. The op carries the new value, not a toggle.
        Remember(item);
        item.IsFavorite = !item.IsFavorite;
        item.Touched = true;
        Send(new LibraryOp("favorite", [item.Id], item.IsFavorite, null));
        UpdateBadges();
        UpdateProgress();
    }

    /// <summary>Один вызов Immich — весь набор: и набор сравнения, и одиночный просмотр.</summary>
    private void ApplyRating(IReadOnlyList<CullItem> items, int? rating)
    {
        // Local state changes first and then a single op covers every id. The rating travels as
        // text, and null clears it.
        foreach (var item in items)
        {
            item.SetRating(rating);
            item.Touched = true;
        }

        Send(new LibraryOp("rating", [.. items.Select(i => i.Id)],
            null, rating?.ToString()));
    }

    private void Send(LibraryOp op)
    {
        // _sends не даёт завершить отбор раньше, чем закончатся все запросы.
        _sends.Add(SendCore(op));
    }

    /// <summary>
    /// Failures are caught and shown in ProgressText, so the task still completes normally and
    /// FinishAsync's WhenAll does not throw because of it.
    /// </summary>
    private async Task SendCore(LibraryOp op)
    {
        try
        {
            await AppServices.Library.ApplyAsync(op);
        }
        catch (Exception ex)
        {
            ProgressText.Text = $"Не удалось сохранить: {ex.Message}";
        }
    }

    private void Remember(CullItem item) =>
        _undo.Push(new UndoEntry(item, item.GetRating(), item.IsFavorite, item.Touched));

    /// <summary>
    /// Ignored in compare mode. A request is sent only for a field whose current value differs from
    /// the snapshot, Touched is restored locally only, and the view jumps back to the affected
    /// frame.
    /// </summary>
    private void Undo()
    {
        if (_compare is not null || !_undo.TryPop(out var entry))
        {
            return;
        }

        var item = entry.Item;
        if (item.GetRating() != entry.Rating)
        {
            item.SetRating(entry.Rating);
            Send(new LibraryOp("rating", [item.Id], null, entry.Rating?.ToString()));
        }

        if (item.IsFavorite != entry.IsFavorite)
        {
            item.IsFavorite = entry.IsFavorite;
            Send(new LibraryOp("favorite", [item.Id], entry.IsFavorite, null));
        }

        item.Touched = entry.Touched;
        Show(_items.IndexOf(item));
    }

    private void Compare_Click(object sender, RoutedEventArgs e) => ToggleCompare();

    private void ToggleCompare()
    {
        if (_compare is not null)
        {
            ExitCompare();
        }
        else
        {
            EnterCompare();
        }
    }

    private List<CullItem> BurstAroundCurrent()
    {
        // Frames without a capture time are never close, so they end a burst on either side.
        static bool Close(CullItem a, CullItem b) =>
            a.GetTaken() is { } ta && b.GetTaken() is { } tb &&
            Math.Abs((ta - tb).TotalSeconds) <= BurstGapSeconds;

        var start = _index;
        var end = _index;
        // The range grows left and then right while each neighbouring pair is at most
        // BurstGapSeconds apart.
        while (start > 0 && Close(_items[start - 1], _items[start]))
        {
            start--;
        }

        while (end < _items.Count - 1 && Close(_items[end], _items[end + 1]))
        {
            end++;
        }

        // Если пачка не нашлась (например, нет даты съёмки) —
        // сравнение берёт текущий кадр и следующий.
        if (end - start + 1 < 2)
        {
            // On the last frame, end stays at _index, the range stays one frame long and
            // EnterCompare does nothing.
            end = Math.Min(_items.Count - 1, _index + 1);
        }

        if (end - start + 1 > MaxCompare)
        {
            // The window starts at the current frame unless that would run past the burst's end.
            // For a burst 0–9: with _index 2 the window is 2..5, and with _index 8 it is 6..9.
            start = Math.Max(start, Math.Min(_index, end - MaxCompare + 1));
            end = start + MaxCompare - 1;
        }

        return _items.GetRange(start, end - start + 1);
    }

    private void EnterCompare()
    {
        if (Current is null)
        {
            return;
        }

        // Fewer than two frames leave compare mode off.
        var burst = BurstAroundCurrent();
        if (burst.Count < 2)
        {
            return;
        }

        _compare = burst;
        // Reset before the panes are built, because BuildComparePane appends each new scroller to
        // this list.
        _compareScrollers = [];
        CompareView.Children.Clear();
        CompareView.ColumnDefinitions.Clear();

        for (var i = 0; i < burst.Count; i++)
        {
            // Star widths give every pane an equal share of the width.
            CompareView.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });

            var pane = BuildComparePane(burst[i], i + 1);
            Grid.SetColumn(pane, i);
            CompareView.Children.Add(pane);
        }

        SingleView.Visibility = Visibility.Collapsed;
        CompareView.Visibility = Visibility.Visible;
        CompareHint.Visibility = Visibility.Visible;
    }

    private Grid BuildComparePane(CullItem item, int number)
    {
        var pane = new Grid
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(ColorHelper.FromArgb(34, 255, 255, 255)),
        };

        // Рамка картинки — размером с окно просмотра: при зуме 1 кадр виден целиком.
        var host = new Grid();
        var image = new Image { Stretch = Stretch.Uniform };
        host.Children.Add(image);

        var scroller = new ScrollViewer
        {
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = 1,
            MaxZoomFactor = 8,
            IsTabStop = false,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = host,
        };

        // Matching the host to the viewport makes zoom factor 1 show the whole frame.
        scroller.SizeChanged += (_, e) =>
        {
            host.Width = e.NewSize.Width;
            host.Height = e.NewSize.Height;
        };
        // Any zoom or pan in one pane is copied to the others.
        scroller.ViewChanged += (_, _) => SyncZoom(scroller);
        _compareScrollers.Add(scroller);
        pane.Children.Add(scroller);

        // Номер на кнопке совпадает с клавишей выбора.
        var pick = new Button { Content = $"{number} · Лучший" };
        pick.HorizontalAlignment = HorizontalAlignment.Center;
        pick.VerticalAlignment = VerticalAlignment.Bottom;
        pick.Margin = new Thickness(12);
        pick.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        pick.Click += (_, _) => PickInCompare(number);
        pane.Children.Add(pick);

        // A badge is added only for rejected or rated frames, and rejected takes priority over
        // stars.
        if (item.IsRejected || item.IsRated)
        {
            pane.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10),
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(item.IsRejected
                    ? ColorHelper.FromArgb(229, 209, 52, 56)
                    : ColorHelper.FromArgb(170, 0, 0, 0)),
                Child = new TextBlock { Text = item.IsRejected ? "✕ Отклонено" : item.StarsText },
            });
        }

        // Loaded in the background, so the pane appears before its image.
        _ = LoadPaneImageAsync(image, item.Id);
        return pane;
    }

    private static async Task LoadPaneImageAsync(Image image, string id)
    {
        // The thumbnail result is assigned even when null. The original replaces it only when it
        // loads.
        image.Source = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(id, MediaKind.Thumbnail));
        var original = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(id, MediaKind.Original));
        if (original is not null)
        {
            image.Source = original;
        }
    }

    private void SyncZoom(ScrollViewer source)
    {
        if (_syncingZoom)
        {
            return;
        }

        _syncingZoom = true;
        foreach (var other in _compareScrollers.Where(s => s != source))
        {
            // Copies offset and zoom to every other pane without animation, so they move together.
            other.ChangeView(source.HorizontalOffset, source.VerticalOffset, source.ZoomFactor,
                disableAnimation: true);
        }

        _syncingZoom = false;
    }

    private void PickInCompare(int number)
    {
        // number is 1-based, matching the pane button labels and the digit keys. Out-of-range
        // numbers are ignored.
        if (_compare is not { } burst || number < 1 || number > burst.Count)
        {
            return;
        }

        var best = burst[number - 1];
        foreach (var item in burst)
        {
            Remember(item);
        }

        // A rejected pick is cleared to no rating, while an already rated pick keeps its stars.
        if (best.IsRejected)
        {
            ApplyRating([best], null);
        }

        best.Touched = true;
        // Every other frame in the burst is rejected with a single op.
        ApplyRating(burst.Where(i => i != best).ToList(), -1);

        // Moves to the frame after the burst. For a burst at 4..7 that is 8, and if 7 is the last
        // frame, the Min keeps 7.
        var next = _items.IndexOf(burst[^1]) + 1;
        ExitCompare();
        Show(Math.Min(next, _items.Count - 1));
    }

    /// <summary>
    /// Refreshes badges and progress because a pick may have changed the current frame's state.
    /// </summary>
    private void ExitCompare()
    {
        _compare = null;
        _compareScrollers = [];
        CompareView.Children.Clear();
        CompareView.Visibility = Visibility.Collapsed;
        CompareHint.Visibility = Visibility.Collapsed;
        SingleView.Visibility = Visibility.Visible;
        UpdateBadges();
        UpdateProgress();
    }

    private async void Finish_Click(object sender, RoutedEventArgs e) => await FinishAsync();

    /// <summary>
    /// Returns true in both cases. The actual navigation happens through Frame.GoBack inside
    /// FinishAsync.
    /// </summary>
    public bool TryGoBack()
    {
        if (_compare is not null)
        {
            ExitCompare();
        }
        else
        {
            _ = FinishAsync();
        }

        return true;
    }

    private async Task FinishAsync()
    {
        if (_finishing)
        {
            return;
        }

        // Without the early return above, a second call would await the same sends and show a
        // second dialog.
        _finishing = true;
        try
        {
            // Сначала дожидаемся всех отправленных изменений, чтобы итог
            // считался по уже сохранённым пометкам.
            await Task.WhenAll(_sends);
            // With no rejected frames, no dialog is shown and the page goes straight back.
            try
            {
                var rejected = _items.Where(i => i.IsRejected).Select(i => i.Id).ToArray();
                var reviewed = _items.Count(i => i.IsReviewed);

                if (rejected.Length > 0)
                {
                    var dialog = new ContentDialog
                    {
                        XamlRoot = XamlRoot,
                        RequestedTheme = ElementTheme.Default,
                        Title = "Отбор завершён",
                        Content = $"Разобрано {Ru.Photos(reviewed)} из {_items.Count:N0}. " +
                                  $"Отклонено {Ru.Photos(rejected.Length)} — что с ними сделать?\n\n" +
                                  "«Оставить» сохранит пометку «отклонено» в Immich: такие фото можно будет найти позже.",
                        PrimaryButtonText = "В корзину",
                        SecondaryButtonText = "В архив",
                        CloseButtonText = "Оставить",
                        DefaultButton = ContentDialogButton.Close,
                    };

                    // Close is the default and sends nothing, so the reject marks stay as they
                    // are.
                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        await AppServices.Library.ApplyAsync(new LibraryOp("trash", rejected, null, null));
                    }
                    else if (result == ContentDialogResult.Secondary)
                    {
                        await AppServices.Library.ApplyAsync(
                            new LibraryOp("visibility", rejected, null, "archive"));
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the page stays open, and the finally block resets _finishing so the
                // user can retry.
                ProgressText.Text = $"Не получилось: {ex.Message}";
                return;
            }

            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
        finally
        {
            _finishing = false;
        }
    }

    private void Strip_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Strip clicks are ignored while comparing, so the compare set and the current frame stay
        // in step.
        if (e.ClickedItem is CullItem item && _compare is null)
        {
            Show(_items.IndexOf(item));
        }
    }

    /// <summary>Миниатюра ленты грузится, когда элемент попадает в контейнер.</summary>
    private void Strip_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped, so only items that are about to be shown load their
        // thumbnails.
        if (!args.InRecycleQueue && args.Item is CullItem item)
        {
            item.Load();
        }
    }

    private void UnreviewedToggle_Click(object sender, RoutedEventArgs e)
    {
        // Turning the filter on while standing on a reviewed frame jumps to the next unreviewed
        // one.
        if (UnreviewedToggle.IsChecked == true && Current is { IsReviewed: true })
        {
            NextUnreviewed();
        }
    }

    private void AutoAdvanceToggle_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved on every click and used by the next session's LoadAsync.
        AppServices.Settings.Current.CullAutoAdvance = AutoAdvanceToggle.IsChecked == true;
        AppServices.Settings.Save();
    }

    /// <summary>Рамка картинки — размером с окно просмотра: при зуме 1 кадр виден целиком.</summary>
    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The same sizing rule as the compare panes, applied to the single view.
        ImageHost.Width = e.NewSize.Width;
        ImageHost.Height = e.NewSize.Height;
    }

    /// <summary>Запись отбора для «Шаг назад»: состояние до шага, не после.</summary>
    private sealed record UndoEntry(CullItem Item, int? Rating, bool IsFavorite, bool Touched);
}
