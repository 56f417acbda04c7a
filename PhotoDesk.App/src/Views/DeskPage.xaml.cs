/*
 * Shows one day's photos as prints scattered on a desk, with a button per year, and composes
 * chosen prints into one fixed-size picture to copy or save. OnNavigatedTo reads DeskArgs and
 * builds the year buttons. ShowAsync filters the ids, LayDeskAsync loads thumbnails into Print
 * objects, and Arrange places them using fractions that Scatter assigns. Dragging a print onto the
 * red folder adds its id to Hidden, which is kept in settings unless demo mode is on. The picture
 * path goes through OpenPictureAsync, RenderPicture and RunAsync. It uses separate Print copies
 * and larger images cached in _big, so the desk layout is never touched by it.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using PhotoDesk.Core;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using WinRT.Interop;
using Windows.Foundation;

namespace PhotoDesk.Views;

/// <summary>
/// "В этот день" как стол с фотографиями, разложёнными кучкой — можно подвинуть
/// каждое, убрать неудачное в сторону, а понравившиеся собрать в картинку.
///
/// Картинка собирается из того же расклада, что на столе: берёте понравившиеся
/// фото, передвигаете — и то самое складывается в одну картинку. Раскладку можно
/// мгновенно перемешать, а подпись дня и фон — переключить. Сохраняется в любом
/// размере: 1080×1080 для Instagram и MAX, 1080×1920 для Stories.
/// </summary>
public sealed partial class DeskPage : Page, IBackHandler
{
    /// <summary>
    /// Used for the "d MMMM" day-and-month text in both the page title and the picture caption.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Russian = new("ru-RU");

    /// <summary>
    /// Builds a fresh Print for the picture, so Scatter can rewrite Cx, Cy and Angle without moving
    /// the desk prints. It takes the image from _big, and the aspect falls back to 4:3 when that
    /// image is missing or has no size. For example, a 1080×720 image gives an aspect of 1.5.
    /// </summary>
    private Print PrintFor(string id) => new(id, _yearOf.GetValueOrDefault(id))
    {
        Image = _big.GetValueOrDefault(id),
        Aspect = _big.GetValueOrDefault(id) is { PixelWidth: > 0, PixelHeight: > 0 } b ? (double)b.PixelWidth / b.PixelHeight : 4d / 3,
    };
    /// <summary>
    /// Upper limit used by PictureIds; a larger selection is kept, but only its first entries go
    /// into the picture.
    /// </summary>
    private const int MaxPicture = 12;
    /// <summary>
    /// Indexed by SizeBox.SelectedIndex through PictureSize, with the index clamped to this array's
    /// bounds.
    /// </summary>
    private static readonly (int W, int H)[] Sizes = [(1080, 1080), (1080, 1920)];

    private static readonly List<string> DemoHidden = new();
    /// <summary>
    /// In demo mode this is an in-memory list shared by every page instance; otherwise it is the
    /// settings list, which HideAsync and the folder menu save after each change.
    /// </summary>
    private static List<string> Hidden => DemoMode.IsOn ? DemoHidden : AppServices.Settings.Current.DeskHidden;

    /// <summary>
    /// Only years that have ids, newest first; every entry has at least one id, which OnNavigatedTo
    /// relies on when it reads Ids[0].
    /// </summary>
    private List<(int Year, IReadOnlyList<string> Ids)> _years = [];
    /// <summary>
    /// Null means all years are on the desk at once.
    /// </summary>
    private int? _year;
    /// <summary>
    /// Ids currently on the desk, in the order the viewer page pages through them.
    /// </summary>
    private List<string> _ids = [];
    /// <summary>
    /// Maps each id to the first year it appears in. Its key set is also the whole day's ids, which
    /// the folder logic counts against Hidden.
    /// </summary>
    private readonly Dictionary<string, int> _yearOf = [];
    /// <summary>
    /// Desk prints; after Scatter their order is also the order the views are added to Table, so it
    /// is the stacking order.
    /// </summary>
    private readonly List<Print> _prints = [];

    private bool _selecting;
    /// <summary>
    /// Selection in click order; PictureIds takes the front of this list.
    /// </summary>
    private readonly List<string> _selected = [];
    /// <summary>
    /// Larger picture images keyed by id. Only successful loads are stored, so a failed id is
    /// retried the next time the picture opens.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> _big = [];

    /// <summary>
    /// False makes the next Arrange run Scatter; true makes Arrange only resize and reposition from
    /// the stored fractions.
    /// </summary>
    private bool _scattered;
    /// <summary>
    /// Column and row count from the last desk Scatter, used by Arrange to size the cells.
    /// </summary>
    private (int Cols, int Rows) _grid = (1, 1);
    /// <summary>
    /// Bumped by every LayDeskAsync call; a load that finishes after a newer call has started
    /// discards its results.
    /// </summary>
    private int _version;
    private readonly Random _random = new();
    /// <summary>
    /// Rising z-index handed to each pressed print so it lands on top; Arrange resets every print
    /// to 0 after a new scatter.
    /// </summary>
    private int _z;

    /// <summary>
    /// Seed for the picture's own Random, so redrawing after an option change keeps the same layout
    /// until Reshuffle_Click bumps it.
    /// </summary>
    private int _pictureSeed = Environment.TickCount;

    // Перетаскивание фото по столу.
    private Print? _dragged;
    /// <summary>
    /// Pointer position at press, in Table coordinates, as are all positions compared with it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Canvas position of the print at press; the drag offset is added to these.
    /// </summary>
    private double _dragLeft, _dragTop;
    /// <summary>
    /// Becomes true once the pointer passes the 5-pixel threshold in Move; after that the release
    /// counts as a drop, not a click.
    /// </summary>
    private bool _moved;
    private bool _overFolder;
    /// <summary>
    /// Id and TickCount64 time of the last plain click, used to detect a double click on the same
    /// print.
    /// </summary>
    private string? _clickedId;
    private long _clickedAt;

    // двойной щелчок: SystemParameters.DoubleClickTime есть только у WPF
    [DllImport("user32.dll")]
    private static extern int GetDoubleClickTime();
    /// <summary>
    /// Gives the folder a ThemeShadow lifted 40 units on Z so it appears to sit above the desk, and
    /// repaints the desk whenever the theme changes.
    /// </summary>
    public DeskPage()
    {
        InitializeComponent();
        Folder.Shadow = new ThemeShadow();
        Folder.Translation = new System.Numerics.Vector3(0, 0, 40);
        ActualThemeChanged += (_, _) => PaintDesk();
        PaintDesk();
    }

    /// <summary>
    /// Async void navigation handler that resets the page from DeskArgs. Returning with Back while
    /// years are already loaded keeps the existing layout, selection and folder state untouched.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Вернулись из просмотра фото — стол на месте, заново раскладывать нечего.
        if (e.NavigationMode == NavigationMode.Back && _years.Count > 0) return;
        if (e.Parameter is not DeskArgs args) return;

        // Empty years are dropped and the rest are sorted newest first; the year buttons and the
        // ShowPicture shortcut both follow this order.
        _years = args.Years.Where(y => y.Ids.Count > 0).OrderByDescending(y => y.Year).ToList();
        _yearOf.Clear();
        // TryAdd keeps the first, that is newest, year for an id that appears under several years.
        foreach (var (year, ids) in _years)
            foreach (var id in ids) _yearOf.TryAdd(id, year);

        _selected.Clear();
        _big.Clear();
        // Also hides the check marks and refreshes the selection text.
        SetSelecting(false);
        Composer.Visibility = Visibility.Collapsed;
        TitleText.Text = "В этот день · " + DateTime.Now.ToString("d MMMM", Russian);

        BuildYearButtons(args.Year);
        // If the requested year is not among the non-empty years, every year is shown, and
        // ShowAsync then checks the "all years" button if it exists.
        await ShowAsync(_years.Any(y => y.Year == args.Year) ? args.Year : null);

        // Открыли кнопку, а не разложенный стол: берём по первому снимку из первых четырёх лет и сразу к картинке.
        if (args.ShowPicture)
        {
            // Takes the first id of each of the newest four years, leaving selection mode off; the
            // Ids[0] access is valid because empty years were filtered out above.
            _selected.AddRange(_years.Select(y => y.Ids[0]).Take(4));
            await OpenPictureAsync();
        }
    }

    /// <summary>Кнопка «Назад»: сначала уходим с картинки, потом из режима выбора.</summary>
    public bool TryGoBack()
    {
        if (Composer.Visibility == Visibility.Visible) { Composer.Visibility = Visibility.Collapsed; return true; }
        if (_selecting) { SetSelecting(false); return true; }
        return false;
    }

    // ---------- годы ----------

    private void BuildYearButtons(int chosen)
    {
        YearsPanel.Children.Clear();
        var now = DateTime.Now.Year;
        var buttons = _years.Select(y => (Year: (int?)y.Year, Label: Ru.Years(now - y.Year) + " назад", Hint: $"{y.Year} · {Ru.Photos(y.Ids.Count)}")).ToList();
        if (_years.Count > 1)
            buttons.Add((null, "Все годы", Ru.Photos(_years.Sum(y => y.Ids.Count))));

        foreach (var (year, label, hint) in buttons)
        {
            var button = new ToggleButton { Content = label, Tag = year, IsChecked = year == chosen, CornerRadius = new CornerRadius(14) };
            ToolTipService.SetToolTip(button, hint);
            // A ToggleButton flips its own state on click, but ShowAsync resets every toggle from
            // Tag, so clicking the already-chosen year leaves it checked.
            button.Click += async (_, _) => await ShowAsync(year);
            YearsPanel.Children.Add(button);
        }
        YearsPanel.Visibility = buttons.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Records the shown year, syncs the toggles by comparing each Tag with it, recomputes the
    /// folder count and re-lays the desk.
    /// </summary>
    private async Task ShowAsync(int? year)
    {
        _year = year;
        foreach (var button in YearsPanel.Children.OfType<ToggleButton>())
            button.IsChecked = (int?)button.Tag == year;

        // Убранные в папку снимки на стол не выкладываем.
        _ids = _years.Where(y => year == null || y.Year == year).SelectMany(y => y.Ids).Distinct().Where(id => !Hidden.Contains(id)).ToList();
        UpdateFolder();

        await LayDeskAsync();
    }

    /// <summary>Фон стола: тёплая однотонная заливка под светлую или тёмную тему.</summary>
    private void PaintDesk()
    {
        var dark = ActualTheme == ElementTheme.Dark;
        DeskArea.Background = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(255, 59, 50, 41) : Windows.UI.Color.FromArgb(255, 230, 216, 195));
        EmptyText.Foreground = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(204, 242, 234, 222) : Windows.UI.Color.FromArgb(204, 58, 46, 30));
    }

    /// <summary>Выкладывает фото столом; каждое можно потом передвинуть.</summary>
    private async Task LayDeskAsync()
    {
        var version = ++_version;
        Table.Children.Clear();
        _prints.Clear();
        EmptyText.Visibility = _ids.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // This text is only visible when _ids is empty. The folder hint is chosen when at least
        // one of the day's photos is hidden.
        EmptyText.Text = _yearOf.Keys.Any(Hidden.Contains)
            ? "Все фото убраны в красную папку. Щёлкните по ней, чтобы вернуть их на стол."
            : "Фото этого дня не нашлось.";
        if (_ids.Count == 0) return;

        Busy.IsActive = true;

        // New Print objects each time, so any positions from an earlier layout are discarded.
        var batch = _ids.Select(id => new Print(id, _yearOf.GetValueOrDefault(id))).ToList();
        // Decode size handed to ImageLoader: smaller when more than 30 photos go on the desk.
        var decode = batch.Count > 30 ? 400 : 640;
        var gate = new SemaphoreSlim(6);
        try
        {
            await Task.WhenAll(batch.Select(async print =>
            {
                // The semaphore caps concurrent thumbnail loads at six; the finally frees the slot
                // even when a load throws.
                await gate.WaitAsync();
                try
                {
                    print.Image = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(print.Id, MediaKind.Thumbnail), decode);
                    // A print whose image is not a BitmapImage with a positive size keeps the
                    // default 4:3 aspect.
                    if (print.Image is BitmapImage { PixelWidth: > 0, PixelHeight: > 0 } image) print.Aspect = (double)image.PixelWidth / image.PixelHeight;
                }
                finally { gate.Release(); }
            }));
        }
        finally
        {
            // Disposed only after WhenAll completes, when no task is still waiting on the gate.
            gate.Dispose();
        }
        // Busy is left alone here because the newer call that superseded this one now owns it.
        if (version != _version) return; // пока грузились, открыли другой день

        Busy.IsActive = false;
        _prints.AddRange(batch);
        // Forces the Arrange below to run Scatter for the freshly loaded prints.
        _scattered = false;
        foreach (var print in _prints) Table.Children.Add(MakeDeskPrint(print));
        // If DeskArea has no size yet, Arrange does nothing and the later SizeChanged event lays
        // the prints out.
        Arrange();
    }

    /// <summary>Раскладывает фото по клеткам стола с небольшим разбросом и поворотом; возвращает число столбцов и рядов.</summary>
    private static (int Cols, int Rows) Scatter(List<Print> prints, double aspect, Random random)
    {
        var count = prints.Count;
        if (count == 0) return (1, 1);

        // Клетки повторяют форму стола, чтобы фото было где раскинуться.
        int cols = Math.Clamp((int)Math.Ceiling(Math.Sqrt(count * Math.Max(0.3, aspect))), 1, count);
        int rows = (int)Math.Ceiling((double)count / cols);

        // Random sort keys shuffle which print gets which cell.
        var shuffled = prints.OrderBy(_ => random.Next()).ToList();
        for (int i = 0; i < count; i++)
        {
            var col = i % cols;
            var row = i / cols;

            // Недозаполненный ряд выравниваем по середине стола.
            var inRow = Math.Min(cols, count - row * cols);
            var rowShift = (cols - inRow) / 2.0;
            shuffled[i].Cx = ((col + 0.5 + rowShift + (random.NextDouble() - 0.5) * 0.5) / cols);
            shuffled[i].Cy = ((row + 0.5 + (random.NextDouble() - 0.5) * 0.5) / rows);
            shuffled[i].Angle = (random.NextDouble() - 0.5) * (count == 1 ? 6 : 16);
        }
        // Порядок наложения тоже перемешиваем — чтобы новая перекладка тасовалась заново.
        var order = prints.OrderBy(_ => random.Next()).ToList();
        // The caller's list is reordered in place, because its order becomes the drawing order.
        prints.Clear();
        prints.AddRange(order);
        return (cols, rows);
    }

    /// <summary>Размер фото в ячейке: вписываем снимок в ячейку с сохранением пропорций.</summary>
    private static (double W, double H) PhotoSize(Print print, double cellWidth, double cellHeight, double scale)
    {
        double width = cellWidth * scale * 0.9, height = cellHeight * scale * 0.8;
        return print.Aspect > width / height
            ? (width, width / print.Aspect)
            : (height * print.Aspect, height);
    }

    /// <summary>
    /// Adds the check mark as the tile's second child and wires the pointer events into the drag
    /// code. Losing capture for any reason ends the drag.
    /// </summary>
    private Grid MakeDeskPrint(Print print)
    {
        var tile = MakePrint(print, liveShadow: true);

        // Пометка выбора не ловит щелчки: щёлкают по самой фотографии.
        var check = new Grid { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Visibility = _selecting ? Visibility.Visible : Visibility.Collapsed, IsHitTestVisible = false };
        tile.Children.Add(check);

        print.View = tile;
        print.Check = check;
        UpdateCheck(print);

        tile.PointerPressed += (_, e) => Press(print, e);
        tile.PointerMoved += (_, e) => Move(e);
        tile.PointerReleased += (_, e) => Release(print, e);
        tile.PointerCaptureLost += (_, _) => EndDrag();
        tile.RightTapped += (_, e) => PhotoClipboard.ShowMenu(tile, e.GetPosition(tile), print.Id, false);
        return tile;
    }

    /// <summary>Фотография как отпечаток на столе: белая рамка, год внизу, чуть повёрнута.</summary>
    private static Grid MakePrint(Print print, bool liveShadow)
    {
        var paper = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Child = new Grid
            {
                Children =
                {
                    new Microsoft.UI.Xaml.Controls.Image { Source = print.Image, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top },
                    new TextBlock { Text = print.Year > 0 ? print.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", FontFamily = new FontFamily("Segoe Print"), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 74, 42)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom },
                },
            },
        };
        if (liveShadow) { paper.Shadow = new ThemeShadow(); paper.Translation = new System.Numerics.Vector3(0, 0, 16); }
        // The rotation centre is still zero here; SizePrint moves it to the middle once the size
        // is known.
        return new Grid { RenderTransform = new CompositeTransform { Rotation = print.Angle }, Children = { paper } };
    }

    /// <summary>Подгоняет рамку под размер фото; возвращает размер отпечатка вместе с рамкой.</summary>
    private static (double W, double H) SizePrint(Grid view, double w, double h)
    {
        var paper = (Border)view.Children[0];
        var inner = (Grid)paper.Child;
        var photo = (Microsoft.UI.Xaml.Controls.Image)inner.Children[0];
        var year = (TextBlock)inner.Children[1];

        var margin = Math.Max(6, Math.Min(w, h) * 0.05);
        var footer = margin * 3.4;
        photo.Width = w; photo.Height = h;
        paper.Padding = new Thickness(margin, margin, margin, 0);
        year.FontSize = Math.Max(11, footer * 0.42);
        year.Margin = new Thickness(0, 0, 0, footer * 0.12);
        inner.Height = h + footer;

        var width = w + margin * 2 + 2;
        var height = h + footer + margin + 2;
        view.Width = width;
        view.Height = height;
        // Centres the rotation so the tilt turns the print about its middle rather than its
        // corner.
        if (view.RenderTransform is CompositeTransform pivot) { pivot.CenterX = width / 2; pivot.CenterY = height / 2; }

        // Only desk tiles have a check mark; it is pushed inside the paper margin so it sits on
        // the photo.
        if (view.Children.Count > 1 && view.Children[1] is Microsoft.UI.Xaml.Controls.Grid check)
            check.Margin = new Thickness(0, margin + 8, margin + 8, 0);
        return (width, height);
    }

    /// <summary>Раскладывает фото по текущему размеру стола и в текущем порядке.</summary>
    private void Arrange()
    {
        var width = DeskArea.ActualWidth;
        var height = DeskArea.ActualHeight;
        if (width <= 0 || height <= 0) return;

        if (!_scattered)
        {
            _grid = Scatter(_prints, width / height, _random);
            _scattered = true;
            Table.Children.Clear();
            foreach (var print in _prints)
            {
                if (print.View is not { } view) continue;
                Canvas.SetZIndex(view, 0);
                if (view.RenderTransform is CompositeTransform t) t.Rotation = print.Angle;
                Table.Children.Add(view);
            }
        }
        // Clips the canvas to the desk, so prints dragged partly off the edge are cut at its
        // border.
        Table.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, width, height) };

        // Снимки крупнее, когда их много, иначе на кучке не остаётся стола.
        var scale = 1.12 + Math.Clamp((_prints.Count - 15) / 60.0, 0, 0.4);
        foreach (var print in _prints)
        {
            if (print.View is not { } photo) continue;
            var (photoWidth, photoHeight) = PhotoSize(print, width / _grid.Cols, height / _grid.Rows, scale);
            var (displayWidth, displayHeight) = SizePrint(photo, photoWidth, photoHeight);
            // Keeps each print 4 pixels inside the desk; the Max keeps the clamp valid when a
            // print is wider than the desk, pinning it at 4.
            Canvas.SetLeft(photo, Math.Clamp(print.Cx * width - displayWidth / 2, 4, Math.Max(4, width - displayWidth - 4)));
            Canvas.SetTop(photo, Math.Clamp(print.Cy * height - displayHeight / 2, 4, Math.Max(4, height - displayHeight - 4)));
        }
    }

    /// <summary>
    /// Only resizes and repositions from the stored fractions; a resize never reshuffles the
    /// layout.
    /// </summary>
    private void DeskArea_SizeChanged(object sender, SizeChangedEventArgs e) => Arrange();

    /// <summary>
    /// Re-scatters the existing views and images without reloading; with no prints it reloads the
    /// desk instead.
    /// </summary>
    private async void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        if (_prints.Count == 0) { await LayDeskAsync(); return; }
        _scattered = false;
        Arrange();
    }

    // ---------- перетаскивание ----------

    private void Press(Print print, PointerRoutedEventArgs e)
    {
        if (print.View is not { } view || !e.GetCurrentPoint(view).Properties.IsLeftButtonPressed) return;

        _dragged = print;
        _dragStart = e.GetCurrentPoint(Table).Position;
        _dragLeft = Canvas.GetLeft(view);
        _dragTop = Canvas.GetTop(view);
        _moved = false;

        Canvas.SetZIndex(view, ++_z);
        view.CapturePointer(e.Pointer);
        if (view.RenderTransform is CompositeTransform t) t.ScaleX = t.ScaleY = 1.03;
        e.Handled = true;
    }

    /// <summary>
    /// Movement is measured as the sum of the X and Y distances. A print does not move until that
    /// sum reaches 5 pixels, so a slightly shaky click still counts as a click.
    /// </summary>
    private void Move(PointerRoutedEventArgs e)
    {
        if (_dragged?.View is not { } view) return;

        var at = e.GetCurrentPoint(Table).Position;
        var distance = Math.Abs(at.X - _dragStart.X) + Math.Abs(at.Y - _dragStart.Y);
        if (!_moved && distance < 5) return;
        _moved = true;
        // Фото можно вытащить за край стола, но не больше чем наполовину.
        Canvas.SetLeft(view, Math.Clamp(_dragLeft + (at.X - _dragStart.X), -view.Width * 0.5, Table.ActualWidth - view.Width * 0.5));
        Canvas.SetTop(view, Math.Clamp(_dragTop + (at.Y - _dragStart.Y), -view.Height * 0.5, Table.ActualHeight - view.Height * 0.5));
        // Highlights the folder while the pointer, not the print, is over it.
        SetOverFolder(IsOverFolder(at));
        e.Handled = true;
    }

    /// <summary>
    /// Ignores releases meant for other prints. A moved print dropped on the folder is hidden, and
    /// any other moved print keeps its new place. An unmoved release either toggles the selection
    /// or counts toward a double click.
    /// </summary>
    private void Release(Print print, PointerRoutedEventArgs e)
    {
        if (_dragged != print || print.View is not { } view) return;
        var moved = _moved;
        // Read before EndDrag, which clears the drag state.
        var hidden = moved && IsOverFolder(e.GetCurrentPoint(Table).Position);
        // Releasing capture can raise PointerCaptureLost and run EndDrag a second time; once
        // _dragged is null that second run changes nothing.
        view.ReleasePointerCapture(e.Pointer);
        EndDrag();
        e.Handled = true;

        if (hidden) { _ = HideAsync(print); return; }

        if (moved)   // запомнить, куда переложили, чтобы кучка была той же
        {
            // Stores the centre as a fraction of the table, so a later resize keeps the print
            // where it was dropped.
            print.Cx = (Canvas.GetLeft(view) + view.Width / 2) / Math.Max(1, Table.ActualWidth);
            print.Cy = (Canvas.GetTop(view) + view.Height / 2) / Math.Max(1, Table.ActualHeight);
            return;
        }

        // In selection mode, clicks only toggle the check, so double clicks never open the viewer.
        if (_selecting)
        {
            ToggleSelected(print);
            return;
        }

        // Двойной щелчок по фотографии открывает её крупно — и можно перелистывать.
        if (_clickedId == print.Id && Environment.TickCount64 - _clickedAt <= GetDoubleClickTime())
        {
            _clickedId = null;
            Frame.Navigate(typeof(ViewerPage), new ViewerArgs(_ids, Math.Max(0, _ids.IndexOf(print.Id))));
            return;
        }
        _clickedId = print.Id;
        _clickedAt = Environment.TickCount64;
    }

    /// <summary>
    /// Restores the folder and the print's opacity before _dragged is cleared, because
    /// SetOverFolder needs _dragged to reach the print.
    /// </summary>
    private void EndDrag()
    {
        SetOverFolder(false);
        if (_dragged?.View?.RenderTransform is CompositeTransform t) t.ScaleX = t.ScaleY = 1;
        _dragged = null;
    }

    // ---------- красная папка ----------

    private bool IsOverFolder(Point at) => Folder.ActualWidth > 0 && Folder.TransformToVisual(Table).TransformBounds(new Rect(0, 0, Folder.ActualWidth, Folder.ActualHeight)).Contains(at);

    /// <summary>
    /// Acts only on a change, so the animation-like scale and tilt updates are not repeated on
    /// every pointer move.
    /// </summary>
    private void SetOverFolder(bool over)
    {
        if (over == _overFolder) return;
        _overFolder = over;
        FolderTransform.ScaleX = FolderTransform.ScaleY = over ? 1.15 : 1;
        FolderTransform.Rotation = over ? 0 : -4;
        if (_dragged?.View is { } view) view.Opacity = over ? 0.6 : 1;   // видно, что снимок «падает» в папку
    }

    /// <summary>
    /// Counts hidden ids across the whole day, regardless of which year button is chosen.
    /// </summary>
    private void UpdateFolder()
    {
        // Считаю только фото этого дня.
        var count = _yearOf.Keys.Count(Hidden.Contains);
        FolderCount.Text = count > 0 ? Ru.Photos(count) : "пусто";
    }

    /// <summary>Убирает фото в папку: в следующий раз на стол оно не попадёт.</summary>
    private async Task HideAsync(Print print)
    {
        if (print.View is { } tile) tile.Opacity = 1;
        Hidden.Add(print.Id);
        if (!DemoMode.IsOn) AppServices.Settings.Save();
        _ids.Remove(print.Id);
        _selected.Remove(print.Id);
        _prints.Remove(print);
        if (print.View is not null) Table.Children.Remove(print.View);
        UpdateFolder();
        UpdateSelectionText();
        if (_prints.Count == 0) await LayDeskAsync();
    }

    /// <summary>
    /// Opens a menu with a disabled header showing the folder's count for this day. "Return all"
    /// removes only this day's ids from Hidden, saves and re-lays the desk with a fresh scatter.
    /// </summary>
    private void Folder_Tapped(object sender, TappedRoutedEventArgs e)
    {
        var hidden = _yearOf.Keys.Where(Hidden.Contains).ToList();
        var menu = new MenuFlyout();
        menu.Items.Add(new MenuFlyoutItem
        {
            Text = hidden.Count == 0
                ? "Папка пуста: сюда можно перетащить ненужное фото"
                : "В папке " + Ru.Photos(hidden.Count) + " этого дня",
            IsEnabled = false,
        });
        if (hidden.Count > 0)
        {
            var allBack = new MenuFlyoutItem { Text = "Вернуть все на стол", Icon = new FontIcon { Glyph = "\uE7A7" } };
            // Только фото этого дня: остальные прятали на других днях.
            allBack.Click += async (_, _) => { Hidden.RemoveAll(hidden.Contains); if (!DemoMode.IsOn) AppServices.Settings.Save(); await ShowAsync(_year); };
            menu.Items.Add(allBack);
        }
        menu.ShowAt(Folder);
    }

    // ---------- выбор для картинки ----------

    private void SelectToggle_Click(object sender, RoutedEventArgs e) => SetSelecting(SelectToggle.IsChecked == true);

    /// <summary>
    /// Shows or hides every print's check mark, swaps the selection bar for the hint, and keeps the
    /// toggle in sync when selection mode is left through Back or Cancel.
    /// </summary>
    private void SetSelecting(bool on)
    {
        _selecting = on;
        SelectToggle.IsChecked = on;
        SelectionBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        HintText.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        foreach (var print in _prints)
            if (print.Check is { } check) check.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelectionText();
    }

    /// <summary>
    /// Remove returns false when the id is absent, and only then is it added, so the list keeps
    /// click order without duplicates.
    /// </summary>
    private void ToggleSelected(Print print)
    {
        if (!_selected.Remove(print.Id)) _selected.Add(print.Id);
        UpdateCheck(print);
        UpdateSelectionText();
    }

    /// <summary>
    /// Redraws the mark from scratch: an empty ring for every print, with an accent disc and a
    /// check glyph over it when the print is chosen.
    /// </summary>
    private void UpdateCheck(Print print)
    {
        if (print.Check is not { } check) return;
        var chosen = _selected.Contains(print.Id);
        check.Children.Clear();
        check.Children.Add(new Ellipse { Stroke = new SolidColorBrush(Microsoft.UI.Colors.White), StrokeThickness = 2, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(68, 0, 0, 0)) });
        if (!chosen) return;
        check.Children.Add(new Ellipse { Fill = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"], Stroke = new SolidColorBrush(Microsoft.UI.Colors.White), StrokeThickness = 2 });
        check.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 13, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) });
    }

    private void UpdateSelectionText()
    {
        // Three cases: nothing chosen, up to MaxPicture chosen, or more than fit in the picture.
        SelectionText.Text = _selected.Count switch
        {
            0 => "Щёлкайте по фото, чтобы отметить их, — из них получится картинка.",
            <= MaxPicture => "Выбрано " + Ru.Photos(_selected.Count),
            _ => $"Выбрано {Ru.Photos(_selected.Count)} — в картинку войдут первые {MaxPicture}.",
        };
    }

    /// <summary>
    /// Clears the choices and refreshes every mark before leaving selection mode, so no stale
    /// checks remain when it is entered again.
    /// </summary>
    private void CancelSelection_Click(object sender, RoutedEventArgs e)
    {
        _selected.Clear();
        foreach (var print in _prints) UpdateCheck(print);
        SetSelecting(false);
    }

    /// <summary>На картинку фото хватит столько, чтобы лица ещё были видны.</summary>
    private List<string> PictureIds => _selected.Take(MaxPicture).ToList();

    // ---------- картинка ----------

    private async void Make_Click(object sender, RoutedEventArgs e)
    {
        if (_selected.Count == 0) { SelectionText.Text = "Сначала отметьте хотя бы одно фото."; return; }
        await OpenPictureAsync();
    }

    /// <summary>Открывает картинку из отмеченного: подгружает снимки покрупнее и рисует заново.</summary>
    private async Task OpenPictureAsync()
    {
        Composer.Visibility = Visibility.Visible;
        StatusText.Text = "";
        PictureRoot.Children.Clear();

        PictureBusy.IsActive = true;
        // Для картинки снимки нужны крупнее, чем на столе: до 1080 точек.
        foreach (var id in PictureIds.Where(id => !_big.ContainsKey(id)))
            if (await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(id, MediaKind.Thumbnail), 1080) is { } image) _big[id] = image;
        PictureBusy.IsActive = false;

        RenderPicture();
    }

    /// <summary>
    /// Handler for the picture option controls. RenderPicture ignores calls while the composer is
    /// hidden.
    /// </summary>
    private void Picture_Changed(object sender, object e) => RenderPicture();

    private void Picture_Click(object sender, RoutedEventArgs e) => RenderPicture();

    /// <summary>Та же кучка фотографий — в другом порядке: если в первый раз не зацепило.</summary>
    private void Reshuffle_Click(object sender, RoutedEventArgs e)
    {
        _pictureSeed++;
        RenderPicture();
    }

    /// <summary>
    /// Falls back to the first size while SizeBox is still null.
    /// </summary>
    private (int W, int H) PictureSize => Sizes[Math.Clamp(SizeBox?.SelectedIndex ?? 0, 0, Sizes.Length - 1)];

    /// <summary>
    /// Redraws the whole picture on a new canvas at the chosen size. The photo area has 56-pixel
    /// margins and loses 230 pixels at the bottom when the caption is on. For example, 1080×1080
    /// with a caption gives an area of 968×738 starting at (56, 56).
    /// </summary>
    private void RenderPicture()
    {
        if (PictureRoot is null || Composer?.Visibility != Visibility.Visible) return;

        var (width, height) = PictureSize;
        PictureRoot.Width = width;
        PictureRoot.Height = height;
        PictureRoot.Children.Clear();

        // Index 1 is light paper, index 2 is dark, and any other index uses the desk colour; the
        // accent colour is used for the caption text.
        var (background, accent) = (BackgroundBox?.SelectedIndex ?? 0) switch
        {
            1 => (Windows.UI.Color.FromArgb(255, 251, 248, 243), Windows.UI.Color.FromArgb(255, 74, 58, 40)),
            2 => (Windows.UI.Color.FromArgb(255, 34, 32, 30), Windows.UI.Color.FromArgb(255, 242, 234, 222)),
            _ => (Windows.UI.Color.FromArgb(255, 230, 216, 195), Windows.UI.Color.FromArgb(255, 74, 58, 40)),
        };
        PictureRoot.Background = new SolidColorBrush(background);

        var desk = (LayoutChoice?.SelectedIndex ?? 0) == 0; // первый — на столе, второй — в коллаж
        var caption = CaptionBox?.IsChecked == true;
        var captionHeight = caption ? 230.0 : 0.0; // снизу есть отступ, не срезает фото
        var area = new Windows.Foundation.Rect(56, 56, width - 112, height - 112 - captionHeight);

        // Картинка своя, фиксированный размер — ею не трогается экранная раскладка.
        var canvas = new Microsoft.UI.Xaml.Controls.Canvas { Width = width, Height = height };
        PictureRoot.Children.Add(canvas);
        // Fresh prints in the same order each time, so together with the fixed seed, repeated
        // renders give the same layout.
        var prints = PictureIds.Select(PrintFor).ToList();

        if (desk) LayPictureDesk(canvas, prints, area);
        else LayPictureCollage(canvas, prints, area);

        if (caption)
        {
            // With no years the subtitle is just the date; with one year it adds that year and how
            // long ago it was; with several it lists them ascending, joining the last with "и".
            var sortedYears = prints.Select(p => p.Year).Where(y => y > 0).Distinct().Order().ToList();
            var date = DateTime.Now.ToString("d MMMM", Russian);
            string subtitle = sortedYears.Count switch
            {
                0 => date,
                1 => $"{date} {sortedYears[0]} · {Ru.Years(DateTime.Now.Year - sortedYears[0])} назад",
                _ => $"{date} · {string.Join(", ", sortedYears.SkipLast(1))} и {sortedYears[^1]}",
            };
            var captionPanel = new StackPanel
            {
                Width = width,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "В этот день", FontFamily = new FontFamily(desk ? "Segoe Print" : "Segoe UI Variable Display"), FontWeight = desk ? FontWeights.Normal : FontWeights.SemiBold, FontSize = 72, Foreground = new SolidColorBrush(accent), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = subtitle, FontSize = 38, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(176, accent.R, accent.G, accent.B)), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = width - 112 },
                },
            };
            // Ниже всех снимков, но с тем же полем: не у самого края картинки.
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(captionPanel, height - 56 - captionHeight + 30);
            canvas.Children.Add(captionPanel);
        }
    }

    /// <summary>Стол: фото лежат как попало, чуть под разными углами.</summary>
    private void LayPictureDesk(Microsoft.UI.Xaml.Controls.Canvas canvas, List<Print> prints, Windows.Foundation.Rect area)
    {
        var (cols, rows) = Scatter(prints, area.Width / area.Height, new Random(_pictureSeed));
        foreach (var print in prints)
        {
            // Одно фото — чуть меньше своей клетки, несколько — крупнее, с нахлёстом.
            var (photoWidth, photoHeight) = PhotoSize(print, area.Width / cols, area.Height / rows, prints.Count == 1 ? 0.9 : 1.25);

            var photo = MakePrint(print, liveShadow: false);
            var (width, height) = SizePrint(photo, photoWidth, photoHeight);
            var left = Math.Clamp(area.X + print.Cx * area.Width - width / 2, area.X, Math.Max(area.X, area.Right - width));
            var top = Math.Clamp(area.Y + print.Cy * area.Height - height / 2, area.Y, Math.Max(area.Y, area.Bottom - height));
            // Мягкая тень под снимком: живой тени на картинке нет.
            for (int i = 3; i >= 1; i--)
            {
                var glow = new Border
                {
                    Width = width + i * 6, Height = height + i * 6,
                    CornerRadius = new CornerRadius(4 + i * 3),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(16 + (3 - i) * 10), 0, 0, 0)),
                    RenderTransform = new CompositeTransform { Rotation = print.Angle, CenterX = (width + i * 6) / 2, CenterY = (height + i * 6) / 2 },
                };
                Canvas.SetLeft(glow, left - i * 3 + 6);
                Canvas.SetTop(glow, top - i * 3 + 10);
                canvas.Children.Add(glow);
            }
            Canvas.SetLeft(photo, left);
            Canvas.SetTop(photo, top);
            canvas.Children.Add(photo);
        }
    }

    /// <summary>Коллаж: ровные ряды одинаковых плиток — без перекрытий.</summary>
    private static void LayPictureCollage(Microsoft.UI.Xaml.Controls.Canvas canvas, List<Print> prints, Windows.Foundation.Rect area)
    {
        var count = prints.Count;
        // В вертикальной картинке строк больше, чтобы снимки не раздувало.
        var perRow = area.Height > area.Width * 1.3
            ? (count <= 8 ? (count is 1 or 2 ? 1 : 2) : 3)
            : (count <= 4 ? (count == 1 ? 1 : 2) : (count <= 9 ? 3 : 4));
        var rows = (int)Math.Ceiling((double)count / perRow);
        const double gap = 14;
        var rowHeight = (area.Height - gap * (rows - 1)) / rows;

        for (int r = 0; r < rows; r++)
        {
            var rowPrints = prints.Skip(r * perRow).Take(perRow).ToList();
            var tileWidth = (area.Width - gap * (rowPrints.Count - 1)) / rowPrints.Count;
            for (int i = 0; i < rowPrints.Count; i++)
            {
                var print = rowPrints[i];
                var tile = new Grid { Width = tileWidth, Height = rowHeight, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(32, 128, 128, 128)) };
                // UniformToFill crops each photo to fill its tile instead of leaving bars.
                tile.Children.Add(new Microsoft.UI.Xaml.Controls.Image { Source = print.Image, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                if (print.Year > 0)
                    tile.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(12, 2, 12, 4),
                        Margin = new Thickness(14),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Child = new TextBlock { Text = print.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 26, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) },
                    });
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(tile, area.X + i * (tileWidth + gap));
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(tile, area.Y + r * (rowHeight + gap));
                canvas.Children.Add(tile);
            }
        }
    }

    /// <summary>
    /// Uses hyphens instead of colons in the time because colons are not allowed in Windows file
    /// names.
    /// </summary>
    private string FileName() => $"В этот день {DateTime.Now:yyyy-MM-dd HH-mm}";

    private void BackToDesk_Click(object sender, RoutedEventArgs e) => Composer.Visibility = Visibility.Collapsed;

    private async void Copy_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Скопировано — вставьте в мессенджер (Ctrl+V).", async image => await CardService.CopyToClipboardAsync(image));

    /// <summary>
    /// The picker must be bound to the app window's handle before it can open from a desktop WinUI
    /// app. Cancelling returns without rendering. The encoder is told whether the chosen type is
    /// anything other than PNG.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary, SuggestedFileName = FileName() };
        picker.FileTypeChoices.Add("JPEG", new List<string> { ".jpg" });
        picker.FileTypeChoices.Add("PNG", new List<string> { ".png" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;

        await RunAsync($"Сохранено: {file.Path}", async image =>
            await File.WriteAllBytesAsync(file.Path, await CardService.EncodeAsync(image, !file.FileType.Equals(".png", StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Disables both buttons so renders cannot overlap, renders PictureRoot at the chosen size and
    /// passes the result to the action. Any exception is shown in the status line, and the finally
    /// re-enables the buttons even on failure.
    /// </summary>
    private async Task RunAsync(string done, Func<(byte[] Png, int W, int H), Task> action)
    {
        CopyButton.IsEnabled = SaveButton.IsEnabled = false;
        try
        {
            var (width, height) = PictureSize;
            await action(await CardService.RenderAsync(PictureRoot, width, height));
            StatusText.Text = done;
        }
        catch (Exception error) { StatusText.Text = "Не получилось: " + error.Message; }
        finally { CopyButton.IsEnabled = SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Per-photo state. Cx and Cy are the centre as fractions of the area, Angle is in degrees, and
    /// View and Check are set only for desk prints.
    /// </summary>
    private sealed class Print(string id, int year)
    {
        public string Id { get; } = id;
        public int Year { get; } = year;
        public ImageSource? Image { get; set; }
        public double Aspect { get; set; } = 4d / 3;
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double Angle { get; set; }
        public Grid? View { get; set; }
        public Grid? Check { get; set; }
    }
}
