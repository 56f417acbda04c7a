/*
 * Shows one asset at a time, full screen, from a list of ids passed in on navigation. From here
 * the user can page through the list, rate, favorite, trash with undo, pick for a gift album,
 * copy, play video, edit the capture date, description and comments, and rotate, crop or enhance.
 * OnNavigatedTo fills _ids, and ShowAsync loads a thumbnail and then a preview while
 * LoadDetailsAsync runs alongside it. That call fills _detail, which drives the buttons, the stars
 * and the info panel. Each ShowAsync bumps _version so late responses for an earlier photo are
 * dropped, and _enhanceVersion does the same for enhance renders. While the crop or enhance layer
 * is visible, stepping and most commands return early, and _editing keeps server edits from
 * overlapping.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Controls;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Scan;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace PhotoDesk.Views;

/// <summary>Полноэкранный просмотр фото из библиотеки Immich: зум, плавный переход из сетки, сведения и правка.</summary>
public sealed partial class ViewerPage : Page, IBackHandler
{
    /// <summary>
    /// Used for every date, month name and weekday shown in the UI. It is static, so all page
    /// instances share one culture object.
    /// </summary>
    private static readonly CultureInfo RuCulture = new("ru-RU");

    /// <summary>Сколько соседних фото с каждой стороны заранее подгружать в превью.</summary>
    private const int PrefetchRadius = 2;

    // Открытая панель сведений запоминается между показами.
    private static bool s_infoOpen;

    /// <summary>
    /// Ordered ids being browsed. Trashing, undo and saving an enhanced copy each build a new list
    /// and assign it here; none of them changes the old list in place.
    /// </summary>
    private IReadOnlyList<string> _ids = Array.Empty<string>();
    /// <summary>
    /// Position of the shown asset in _ids. ShowAsync clamps it to 0.._ids.Count-1, and it only
    /// means something while _ids is non-empty, which is why handlers check _ids.Count before
    /// indexing.
    /// </summary>
    private int _index;
    /// <summary>
    /// Only ShowAsync increments it. After each await, ShowAsync and LoadDetailsAsync compare their
    /// captured copy with it.
    /// </summary>
    private int _version; // чтобы отбросить ответ, пришедший после перехода к другому фото
    /// <summary>
    /// Details of the current asset. LoadDetailsAsync sets it to null before loading, so favorite,
    /// rating and gift pick do nothing until the details for the shown photo arrive.
    /// </summary>
    private AssetDetailDto? _detail;

    // Анимация перехода ИЗ сетки: её забирают при переходе и запускают, когда есть изображение.
    private ConnectedAnimation? _openAnimation;

    // Оценка, которую сейчас показывают звёзды.
    private int? _shownRating;

    // Корзина без диалога: фото уходит сразу, а «Отменить» возвращает его и вставляет на прежнее место (id, позиция).
    private (string Id, int Index)? _trashed;
    /// <summary>
    /// Created on the first trash and reused. Each trash restarts it, so the bar stays open eight
    /// seconds after the latest one.
    /// </summary>
    private DispatcherQueueTimer? _trashBarTimer; // полоска «в корзине» закрывается сама

    // _liveOnly: играет видеочасть живого фото — без панели управления, по окончании снова виден снимок.
    private bool _liveOnly;

    // Улучшение фото ("Улучшить") — панель внутри страницы, как обрезка.
    private PixelImage? _enhanceBase; // превью, на котором считаются ползунки
    /// <summary>
    /// Slider panel of the open enhance session. Its Value is read both by each render and by the
    /// save, and its change callback restarts the debounce timer.
    /// </summary>
    private EnhanceControls? _enhanceControls;
    /// <summary>
    /// One-shot 120 ms debounce. Every slider change restarts it, so a render runs only after the
    /// sliders have been still for 120 ms.
    /// </summary>
    private DispatcherQueueTimer? _enhanceTimer;
    private ImageSource? _enhanceOriginalSource; // оригинал — для сравнения
    /// <summary>
    /// Latest rendered result; it is put back on screen when the Compare button is released.
    /// </summary>
    private ImageSource? _enhanceResultSource;
    private int _enhanceVersion; // устаревший ответ перерисовки отбрасывается
    private string? _enhanceId; // id фото, открытого улучшением (страницу могли уже сменить)

    // Идёт правка или сохранение — повторные команды игнорируются.
    private bool _editing;

    // Обрезка: фото, его правки на сервере и размеры — исходные и показанные.
    private string? _cropId;
    /// <summary>
    /// Server edit state read when crop opens. ApplyCropAsync returns early without it and uses its
    /// Angle to turn the selection back into unrotated coordinates.
    /// </summary>
    private EditState? _cropState;
    /// <summary>
    /// Width and height returned by EditService.GetStateAsync; they are passed unchanged to
    /// SetCropAsync.
    /// </summary>
    private int _cropWidth;
    private int _cropHeight;
    /// <summary>
    /// Width-to-height ratio the crop frame is locked to, or null for a free frame.
    /// CropRotate_Click inverts it.
    /// </summary>
    private double? _cropAspect;
    /// <summary>
    /// Size of the bitmap shown in the cropper, after rotation by the stored angle. Both start at 1
    /// rather than 0, so the ratio in AspectBox_SelectionChanged stays finite.
    /// </summary>
    private int _cropShownWidth = 1;
    private int _cropShownHeight = 1;

    // Пропорции рамки обрезки: null — свободно, -1 — как у фото.
    private static readonly (string Label, double? Aspect)[] AspectPresets =
    [
        ("Свободно", null),
        ("Как у фото", -1),
        ("1:1", 1),
        ("4:3", 4.0 / 3),
        ("3:2", 1.5),
        ("16:9", 16.0 / 9),
        ("3:4", 0.75),
        ("2:3", 2.0 / 3),
        ("9:16", 0.5625),
    ];

    /// <summary>
    /// Registers a hidden keyboard accelerator for each command, builds the five rating star
    /// buttons and makes the page focusable. The GiftPicks.Changed handler is added on Loaded and
    /// removed on Unloaded, so it is attached only while the page is in the tree.
    /// </summary>
    public ViewerPage()
    {
        InitializeComponent();

        // Escape and Backspace both go through GoBack, which closes an open crop or enhance layer
        // before leaving the page.
        AddShortcut(Windows.System.VirtualKey.Escape, GoBack);
        AddShortcut(Windows.System.VirtualKey.Back, GoBack);
        // Step ignores these keys while crop or enhance is open, and ignores positions outside the
        // list.
        AddShortcut(Windows.System.VirtualKey.PageDown, () => Step(1));
        AddShortcut(Windows.System.VirtualKey.PageUp, () => Step(-1));
        // Стрелки листают через PreviewKeyDown: так они работают и тогда, когда фокус внутри проигрывателя.
        PreviewKeyDown += OnPreviewKeyDown;
        // Home and End jump to the ends of the list. With an empty list, End passes -1, but
        // ShowAsync returns before using it.
        AddShortcut(Windows.System.VirtualKey.Home, () => ShowAsync(0));
        AddShortcut(Windows.System.VirtualKey.End, () => ShowAsync(_ids.Count - 1));

        // The panel state is static, so toggling it here also decides whether the next viewer
        // opens with the panel shown.
        AddShortcut(Windows.System.VirtualKey.I, () => SetInfoOpen(!s_infoOpen));
        AddShortcut(Windows.System.VirtualKey.F, ToggleFavorite);
        AddShortcut(Windows.System.VirtualKey.Delete, TrashCurrent);
        // G toggles the gift pick; ToggleGiftPick skips videos, trashed photos and photos whose
        // details have not loaded.
        AddShortcut(Windows.System.VirtualKey.G, ToggleGiftPick);
        // Оценка: 1–5, 0 — снять.
        for (var n = 0; n <= 5; n++)
        {
            // A for loop has one shared variable, so each lambda copies the digit into its own
            // local; otherwise every key would see the final value 6.
            var stars = n;
            // Zero removes the rating.
            AddShortcut(Windows.System.VirtualKey.Number0 + n, () => SetRating(stars == 0 ? null : stars, fromKey: true));
            // Top-row and numpad digits do the same thing. With fromKey: true, SetRating ignores a
            // digit equal to the current rating instead of clearing it, unlike a click on a star,
            // which toggles.
            AddShortcut(Windows.System.VirtualKey.NumberPad0 + n, () => SetRating(stars == 0 ? null : stars, fromKey: true));
        }
        // StarsPanel comes from the XAML, so the stars can only be added after InitializeComponent
        // has run.
        BuildStars();
        // Only the most recent trash is remembered, so Ctrl+Z can restore one photo.
        AddShortcut(Windows.System.VirtualKey.Z, UndoTrash, Windows.System.VirtualKeyModifiers.Control);
        AddShortcut((Windows.System.VirtualKey)219, () => RotateAsync(-90));   // [ — против часовой
        AddShortcut((Windows.System.VirtualKey)221, () => RotateAsync(90));    // ] — по часовой
        // Plain C opens crop and Ctrl+C copies; the modifier on the later registration tells the
        // two apart.
        AddShortcut(Windows.System.VirtualKey.C, () => OpenCropAsync());
        AddShortcut(Windows.System.VirtualKey.E, () => OpenEnhanceAsync());
        AddShortcut(Windows.System.VirtualKey.C, CopyToClipboard, Windows.System.VirtualKeyModifiers.Control);
        AddShortcut(Windows.System.VirtualKey.Space, ToggleVideo);
        // Enter only applies a crop while the crop layer is visible; otherwise the shortcut does
        // nothing.
        AddShortcut(Windows.System.VirtualKey.Enter, () => { if (IsCropping) ApplyCropAsync(); });

        // Страница должна быть фокусируемой, иначе клавиши до неё не доходят.
        IsTabStop = true;
        // System focus visuals are off, so focusing the whole page draws no frame around it.
        UseSystemFocusVisuals = false;
        // Focus is taken on load so shortcuts work right away without a click.
        Loaded += (_, _) => Focus(FocusState.Programmatic);
        // Кнопка отбора следит за изменениями списка отобранных фото.
        Loaded += (_, _) => GiftPicks.Changed += UpdateGiftButton;
        // Removing the handler on Unloaded pairs it with the Loaded subscription above.
        Unloaded += (_, _) => GiftPicks.Changed -= UpdateGiftButton;
    }

    /// <summary>
    /// Switches the window to immersive mode, takes the PhotoOpen connected animation, restores the
    /// shared info-panel state and subscribes to edit notifications, which OnNavigatedFrom removes
    /// again. Only a ViewerArgs parameter supplies the ids and starting index.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        App.Window?.SetImmersive(true);
        // Анимацию надо забрать сразу при переходе, даже если показывать её ещё нечего.
        try { _openAnimation = ConnectedAnimationService.GetForCurrentView().GetAnimation("PhotoOpen"); }
        catch (Exception) { _openAnimation = null; }
        // Applies the remembered panel state. _detail is still null here, so nothing is rendered
        // until the details load.
        SetInfoOpen(s_infoOpen);
        EditService.AssetEdited += OnAssetEdited;
        // With any other parameter _ids stays empty, so every command sees Count 0 and returns.
        if (e.Parameter is ViewerArgs args)
        {
            _ids = args.Ids;
            // Navigation handlers are not async, so the task is discarded and runs on its own.
            _ = ShowFirstAsync(args.Index);
        }
    }

    /// <summary>В демо-режиме стартовая страница может сразу открыть сведения, обрезку или улучшение.</summary>
    private async Task ShowFirstAsync(int index)
    {
        // The demo actions wait for the first ShowAsync, since crop and enhance read _ids[_index].
        // Details may still be loading, so the info panel opened here is filled later by
        // LoadDetailsAsync.
        await ShowAsync(index);
        if (Core.Demo.DemoMode.StartPage == "viewer")
            SetInfoOpen(true);
        else if (Core.Demo.DemoMode.StartPage == "crop")
            await OpenCropAsync();
        else if (Core.Demo.DemoMode.StartPage == "enhance")
            await OpenEnhanceAsync();
    }

    /// <summary>
    /// Undoes what OnNavigatedTo set up: stops video, cancels an animation that never started,
    /// unsubscribes and leaves immersive mode.
    /// </summary>
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        StopVideo();
        _openAnimation?.Cancel();
        EditService.AssetEdited -= OnAssetEdited;
        App.Window?.SetImmersive(false);
    }

    /// <summary>Esc сначала выводит видео из полноэкранного режима; стрелки влево и вправо листают фото,
    /// кроме режимов обрезки и улучшения и полей ввода.</summary>
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While a video is visible, the first Escape leaves full-window playback and a second one
        // goes back.
        if (e.Key == Windows.System.VirtualKey.Escape && Video.Visibility == Visibility.Visible)
        {
            if (Video.IsFullWindow) Video.IsFullWindow = false;
            else GoBack();
            e.Handled = true;
            return;
        }
        // Arrows are left alone in text boxes so the caret still moves, and while crop or enhance
        // is open.
        var isArrow = e.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right;
        if (!isArrow || IsCropping || IsEnhancing || FocusManager.GetFocusedElement(XamlRoot) is TextBox or RichEditBox)
            return;
        // Marked handled so the same arrow does not also scroll or move focus elsewhere.
        Step(e.Key == Windows.System.VirtualKey.Right ? 1 : -1);
        e.Handled = true;
    }

    // --- Отбор в фотоальбом в подарок (двойной щелчок по фото, G) -----------------------

    private void Scroller_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Marked handled so the double tap does not travel further up the tree.
        e.Handled = true;
        ToggleGiftPick();
    }

    private void Gift_Click(object sender, RoutedEventArgs e) => ToggleGiftPick();

    /// <summary>Двойной щелчок по фото, G и кнопка: отобрал — убрал.
    /// Недоступно для видео и в корзине.</summary>
    private void ToggleGiftPick()
    {
        // A pick needs loaded details, because videos and trashed photos are excluded and that is
        // only known from _detail.
        if (_ids.Count == 0 || IsCropping || IsEnhancing || _detail is null
            || _detail.Type == "VIDEO" || _detail.IsTrashed) return;
        // Toggle returns the new state, and Message turns it into the toast text.
        PhotoClipboard.Toast(XamlRoot, GiftPicks.Message(GiftPicks.Toggle(_ids[_index])), 2600);
    }

    /// <summary>Кнопка отбора: прячется у видео и в корзине, флажок закрашен, если фото уже отобрано.</summary>
    private void UpdateGiftButton()
    {
        // While details are loading (_detail is null) the button stays visible; it is hidden only
        // once the asset is known to be a video or trashed.
        var shown = _detail is null || (_detail.Type != "VIDEO" && !_detail.IsTrashed);
        GiftButton.Visibility = Ui.Visible(shown);
        // This also runs from the GiftPicks.Changed handler, so it checks the list before indexing
        // it.
        var current = shown && _ids.Count > 0 && GiftPicks.Contains(_ids[_index]);
        GiftIcon.Glyph = current ? "\uE930" : "\uE8B9"; // закрашенный и контурный флажок
        ToolTipService.SetToolTip(GiftButton, current
            ? "Отобрано в фотоальбом в подарок — убрать (двойной щелчок по фото или G)"
            : "В фотоальбом в подарок (двойной щелчок по фото или G)");
    }

    // --- Копирование через буфер обмена -----------------------------------------------

    /// <summary>Правый щелчок по фото открывает меню копирования.</summary>
    private void Scroller_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // There is no copy menu while crop or enhance covers the photo or when nothing is shown.
        if (_ids.Count == 0 || IsCropping || IsEnhancing) return;
        e.Handled = true;
        // The menu opens at the pointer position and is told whether the asset is a video.
        PhotoClipboard.ShowMenu(Scroller, e.GetPosition(Scroller), _ids[_index], _detail?.Type == "VIDEO");
    }

    /// <summary>Копирует текущее фото в буфер обмена (Ctrl+C).</summary>
    private async void CopyToClipboard()
    {
        // Unlike the right-click menu, Ctrl+C does nothing for videos.
        if (_ids.Count == 0 || IsCropping || IsEnhancing || _detail?.Type == "VIDEO") return;
        PhotoClipboard.Toast(XamlRoot, "Копируем фото…", 0);
        try
        {
            await PhotoClipboard.CopyAsync(_ids[_index]);
            // A failure at any point of the copy ends in the error toast below instead.
            PhotoClipboard.Toast(XamlRoot, "Фото скопировано — вставьте его (Ctrl+V) в сообщение, документ или папку", 2600);
        }
        catch (Exception ex)
        {
            PhotoClipboard.Toast(XamlRoot, "Не удалось скопировать: " + ex.Message, 4000);
        }
    }

    /// <summary>
    /// Adds one hidden KeyboardAccelerator to the page. It ignores the key while a TextBox has
    /// focus and leaves the event unhandled, so letters, digits and Enter still reach the
    /// description and comment boxes.
    /// </summary>
    private void AddShortcut(Windows.System.VirtualKey key, Action action, Windows.System.VirtualKeyModifiers modifiers = Windows.System.VirtualKeyModifiers.None)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, e) =>
        {
            if (FocusManager.GetFocusedElement(XamlRoot) is TextBox) return; // в поле «Написать комментарий» свои клавиши
            action();
            e.Handled = true;
        };
        // Hidden placement keeps the shortcuts out of tooltips; the same value is set on every
        // call.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(accelerator);
    }

    // --- Показ позиции -----------------------------------------------------------------

    private async Task ShowAsync(int index)
    {
        // With nothing to show, the method returns before touching _index.
        if (_ids.Count == 0) return;
        // Out-of-range requests are clamped: with 10 ids, index 15 becomes 9 and -3 becomes 0.
        _index = Math.Clamp(index, 0, _ids.Count - 1);
        // The captured value goes stale as soon as another ShowAsync starts, and the checks after
        // each await then stop this call.
        var version = ++_version;
        var id = _ids[_index];

        // N0 groups digits by the current culture, for example "1 234 из 5 678" on a Russian
        // system.
        CounterText.Text = $"{_index + 1:N0} из {_ids.Count:N0}";
        // The date is cleared until LoadDetailsAsync fills it in for the new photo.
        DateText.Text = "";
        PrevButton.Visibility = Ui.Visible(_index > 0);
        NextButton.Visibility = Ui.Visible(_index < _ids.Count - 1);

        // Resets zoom and scroll and removes any rotation from the previous photo, because
        // PhotoTransform only describes the photo on screen.
        Scroller.ChangeView(0, 0, 1f, disableAnimation: true);
        ResetPhotoTransform();
        StopVideo();

        Busy.IsActive = true;
        // Details load in parallel and are not awaited; they carry the same version so a stale
        // result is dropped.
        _ = LoadDetailsAsync(id, version);

        // Сначала быстрая миниатюра, не дожидаясь превью, затем само превью.
        var thumbnail = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(id, MediaKind.Thumbnail), decodeWidth: 0);
        if (version != _version) return; // пока грузилось, листнули дальше
        if (thumbnail is not null)
        {
            Photo.Source = thumbnail;
            // The open animation starts with the first image available, so the thumbnail flies in
            // from the grid without waiting for the preview.
            StartOpenAnimation();
        }
        var preview = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(id, MediaKind.Preview), decodeWidth: 0);
        if (version != _version) return;
        // If the preview fails to decode, the thumbnail stays on screen.
        if (preview is not null) Photo.Source = preview;
        Busy.IsActive = false;
        // When there was no thumbnail, the animation starts here with the preview.
        // StartOpenAnimation clears its field, so it never runs twice.
        StartOpenAnimation();

        // Warms previews of neighbours on both sides: at index 5 of 10 it fetches 6, 4, 7 and 3;
        // at index 0 only 1 and 2.
        for (int offset = 1; offset <= PrefetchRadius; offset++)
        {
            if (_index + offset < _ids.Count) AppServices.Media.Prefetch(_ids[_index + offset], MediaKind.Preview);
            if (_index - offset >= 0) AppServices.Media.Prefetch(_ids[_index - offset], MediaKind.Preview);
        }
    }

    /// <summary>Анимация перехода из сетки запускается один раз — с первым показанным изображением.</summary>
    private void StartOpenAnimation()
    {
        // The field is cleared before starting, so later calls from ShowAsync, including for other
        // photos, find nothing to run.
        var animation = _openAnimation;
        if (animation is null) return;
        _openAnimation = null;
        // Фото должно быть размещено до старта, иначе анимация начнётся от старого положения.
        Photo.UpdateLayout();
        // A direct configuration moves the image straight from its grid position to its place
        // here.
        animation.Configuration = new DirectConnectedAnimationConfiguration();
        animation.TryStart(Photo);
    }

    private async Task LoadDetailsAsync(string id, int version)
    {
        // Clearing first means commands that check _detail cannot act on the previous photo's
        // details while the new ones load.
        _detail = null;
        ShowStars(Ratings.Get(id)); // из кэша — есть и офлайн; точнее позже, по загрузке сведений
        FavoriteIcon.Glyph = "\uEB51"; // контурная звезда = "добавить в избранное"
        UpdateGiftButton();
        // Removes the previous photo's info so it is not shown while the new details load.
        if (s_infoOpen) InfoContent.Children.Clear();
        AssetDetailDto? detail;
        // On failure _detail stays null and the controls keep their neutral state; no message is
        // shown.
        try { detail = await AppServices.Library.GetAssetDetailAsync(id); }
        catch (Exception) { return; }
        if (detail is null || version != _version) return;
        _detail = detail;

        // В корзине кнопка удаления прячется.
        TrashButton.Visibility = Ui.Collapsed(detail.IsTrashed);
        UpdateGiftButton();
        ShowVideoControls(detail);
        // A video starts playing by itself only with a server connection and when no editing layer
        // is open.
        if (detail.Type == "VIDEO" && AppServices.Connection.Client is not null
            && !IsCropping && !IsEnhancing)
            PlayVideo(detail.Id, liveOnly: false);
        FavoriteIcon.Glyph = detail.IsFavorite ? "\uEB52" : "\uEB51"; // закрашенная звезда = уже в Избранном
        // The server's rating replaces the cached one shown above.
        ShowStars(detail.ExifInfo?.Rating);

        // EXIF capture time is preferred, converted to local time; LocalDateTime is used when
        // there is none.
        DateTime? taken = detail.ExifInfo?.DateTimeOriginal?.ToLocalTime() ?? detail.LocalDateTime;
        DateText.Text = taken?.ToString("d MMMM yyyy, HH:mm", RuCulture) ?? "";

        // The panel is filled only when open; SetInfoOpen renders it later if the user opens it.
        if (s_infoOpen) RenderInfo(detail);
    }

    // --- Панель сведений ---------------------------------------------------------------

    private void SetInfoOpen(bool open)
    {
        // Static state, so the next viewer page opens with the same panel state.
        s_infoOpen = open;
        InfoToggle.IsChecked = open;
        InfoPanel.Visibility = Ui.Visible(open);
        // With details not yet loaded, the panel stays empty until LoadDetailsAsync calls
        // RenderInfo.
        if (open && _detail is not null) RenderInfo(_detail);
    }

    private void InfoToggle_Click(object sender, RoutedEventArgs e)
        => SetInfoOpen(InfoToggle.IsChecked == true);

    /// <summary>Сведения о фото: дата, оценка, описание, люди, файл, камера, место, теги и комментарии.</summary>
    private void RenderInfo(AssetDetailDto d)
    {
        // Rebuilds the whole panel from scratch. It runs when the panel opens, after details load
        // and after a date or rating change, so every section reflects _detail at that moment.
        var exif = d.ExifInfo;
        InfoContent.Children.Clear();
        InfoContent.Children.Add(new TextBlock { Text = "Информация", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

        var taken = exif?.DateTimeOriginal?.ToLocalTime() ?? d.LocalDateTime;
        // The date row is skipped when neither EXIF nor LocalDateTime gives a time, but the date
        // editor below is always added.
        if (taken is { } when)
        {
            // Дата — заголовком, время и часовой пояс — подписью.
            AddRow("\uE787", Capitalize(when.ToString("dddd, d MMMM yyyy", RuCulture)),
                when.ToString("HH:mm", RuCulture) + (exif?.TimeZone is { } zone ? " · " + zone : ""));
        }

        // Дату съёмки можно исправить прямо отсюда.
        InfoContent.Children.Add(BuildDateEditor(d.Id, taken));

        // Рейтинг −1 означает, что фото отклонено при отборе.
        if (exif?.Rating is int stars and (>= 1 or -1))
            AddRow("\uE734", stars == -1 ? "Отклонено при отборе" : new string('★', stars) + new string('☆', 5 - stars), "Рейтинг");
        // Описание правится в поле прямо в панели и сохраняется при уходе из поля.
        InfoContent.Children.Add(BuildDescription(d.Id, exif?.Description ?? ""));
        // Only named people are shown; if every detected face is unnamed, the People section is
        // left out.
        if (d.People.Count(p => !string.IsNullOrWhiteSpace(p.Name)) > 0)
            InfoContent.Children.Add(BuildPeople([.. d.People.Where(p => !string.IsNullOrWhiteSpace(p.Name))]));

        // Файл: имя, размер в пикселях, мегапикселях и мегабайтах.
        var dimensions = new List<string>();
        // EXIF dimensions come first and the asset's own Width and Height are the fallback.
        var width = exif?.ExifImageWidth ?? d.Width;
        var height = exif?.ExifImageHeight ?? d.Height;
        // 4000 × 3000 gives "4000 × 3000" and "12 МП"; the 0.# format drops a zero fraction.
        if (width is > 0 && height is > 0)
        {
            dimensions.Add($"{width} × {height}");
            dimensions.Add($"{(double)width.Value * height.Value / 1_000_000:0.#} МП");
        }
        // Binary megabytes: 3 355 443 bytes is 3.2 МБ.
        if (exif?.FileSizeInByte is > 0) dimensions.Add($"{exif.FileSizeInByte.Value / 1024.0 / 1024:0.#} МБ");
        // The file row is always added; AddRow omits the caption when no dimensions or size are
        // known.
        AddRow("\uE91B", d.OriginalFileName, string.Join(" · ", dimensions));

        // The camera row appears only when make or model is present, which also means exif is
        // non-null inside the block, hence the ! operators.
        var camera = string.Join(" ", new[] { exif?.Make, exif?.Model }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (camera.Length > 0)
        {
            var shot = new List<string>();
            // For example an FNumber of 2.8 shows as "f/2.8", and 50 mm as "50 мм".
            if (exif!.FNumber is > 0) shot.Add($"f/{exif.FNumber:0.#}");
            if (!string.IsNullOrWhiteSpace(exif.ExposureTime)) shot.Add(exif.ExposureTime + " с");
            if (exif.FocalLength is > 0) shot.Add($"{exif.FocalLength:0.#} мм");
            if (exif.Iso is > 0) shot.Add("ISO " + exif.Iso);
            var settings = string.Join(" · ", shot);
            // The lens, when known, goes on its own line above the shot settings.
            if (!string.IsNullOrWhiteSpace(exif!.LensModel)) settings = exif.LensModel + (settings.Length > 0 ? "\n" + settings : "");
            AddRow("\uE722", camera, settings);
        }

        // Place parts are joined from city down to country and skip blanks, so "Казань, Россия"
        // when there is no region.
        var place = string.Join(", ", new[] { exif?.City, exif?.State, exif?.Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The row is shown for coordinates alone too, titled "Координаты".
        if (place.Length > 0 || (exif?.Latitude is not null))
        {
            // Both latitude and longitude are needed. Invariant culture keeps the decimal point
            // instead of the Russian comma: "55.75583, 37.6173".
            var coords = exif?.Latitude is { } lat && exif.Longitude is { } lon
                ? string.Create(CultureInfo.InvariantCulture, $"{lat:0.#####}, {lon:0.#####}")
                : "";
            AddRow("\uE707", place.Length > 0 ? place : "Координаты", coords);
        }

        if (d.Tags.Count > 0)
        {
            var tags = new StackPanel { Spacing = 8 };
            tags.Children.Add(new TextBlock { Text = "Теги", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            // Теги — в одну полоску с горизонтальной прокруткой.
            var trail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Each tag shows its Value, falling back to its Name when Value is empty.
            foreach (var tag in d.Tags)
                trail.Children.Add(new Border
                {
                    Style = (Style)Application.Current.Resources["PillStyle"],
                    Child = new TextBlock { Text = string.IsNullOrEmpty(tag.Value) ? tag.Name : tag.Value, FontSize = 12 },
                });
            tags.Children.Add(new ScrollViewer
            {
                Content = trail,
                HorizontalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled,
            });
            InfoContent.Children.Add(tags);
        }

        // The comments panel is added empty at its final position and filled once
        // LoadCommentsAsync finishes, without blocking the rest of the panel.
        var comments = new StackPanel { Spacing = 10 };
        InfoContent.Children.Add(comments);
        LoadCommentsAsync(d.Id, comments);
    }

    // --- Дата съёмки и описание ---------------------------------------------------------

    private static Brush SecondaryBrush => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

    /// <summary>Поле описания фото: изменённый текст сохраняется, когда поле теряет фокус.</summary>
    private Microsoft.UI.Xaml.UIElement BuildDescription(string assetId, string description)
    {
        // saved holds the text last stored on the server, so leaving the box without a change
        // makes no request. It is updated only on success, so a failed save is retried on the next
        // focus loss.
        var saved = description;
        var box = new TextBox { Text = description, PlaceholderText = "Добавить описание…", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MaxHeight = 160 };
        var status = new TextBlock { FontSize = 11, Foreground = SecondaryBrush, Visibility = Visibility.Collapsed };
        box.LostFocus += async (_, _) =>
        {
            // Text is trimmed, so a box holding only spaces clears the description.
            var text = box.Text.Trim();
            if (text == saved) return;
            try { await AppServices.Library.SetDescriptionAsync(assetId, text); saved = text; status.Text = "Описание сохранено"; }
            catch (Exception ex) { status.Text = "Не удалось сохранить: " + ex.Message; }
            // The status line stays hidden until the first save attempt, then shows either the
            // success text or the error.
            status.Visibility = Visibility.Visible;
        };
        return new StackPanel { Spacing = 4, Children = { box, status } };
    }

    /// <summary>
    /// Builds the link that opens the date dialog. Its negative top margin tucks it under the date
    /// row; without a date it reads "Указать дату".
    /// </summary>
    private Microsoft.UI.Xaml.UIElement BuildDateEditor(string assetId, DateTime? current)
    {
        var link = new HyperlinkButton
        {
            Content = current is null ? "Указать дату" : "Изменить дату",
            Padding = new Thickness(0),
            FontSize = 12,
            Margin = new Thickness(38, -12, 0, 0), // под строкой с датой
        };
        // current is captured when the panel is rendered; after a save RenderInfo rebuilds the
        // link with the new date.
        link.Click += async (_, _) => await EditDateAsync(assetId, current);
        return link;
    }

    /// <summary>
    /// Opens a modal dialog with date and time boxes, shows a live reading of what was typed and
    /// validates on Save. On success it updates the local copy of _detail and re-renders the panel
    /// without reloading details from the server.
    /// </summary>
    private async Task EditDateAsync(string assetId, DateTime? current)
    {
        // Prefilled as dd.MM.yyyy; invariant culture keeps the dots.
        var date = new TextBox
        {
            Header = "Дата",
            PlaceholderText = "12.06.1987, 06.1987 или 1987",
            Text = current?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The time box is left empty at exactly 12:00, because a day-only date is stored at noon
        // and noon is treated as an unknown time.
        var time = new TextBox
        {
            Header = "Время (если известно)",
            PlaceholderText = "14:30",
            Text = current is { } c && c.TimeOfDay != TimeSpan.FromHours(12)
                ? c.ToString("HH:mm", CultureInfo.InvariantCulture) : "",
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = SecondaryBrush };
        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };

        // Разбор идёт по мере набора: видно, как будет понята дата (год, месяц или число).
        void ShowInterpretation()
        {
            error.Visibility = Visibility.Collapsed;
            // The hint shows how the input will be read. Per its messages, "1987" lands on 1 July
            // 1987, "06.1987" on 15 June, and a day without time at noon.
            hint.Text = date.Text.Trim().Length == 0
                ? "Можно и словами: «12 июня 1987», «июнь 1987». Если известен только год или месяц — введите только их."
                : TypedDate.TryParse(date.Text, time.Text, out var moment, out var precision)
                    ? precision switch
                    {
                        DatePrecision.Year => $"{moment.Year} год — фото встанет на 1 июля этого года.",
                        DatePrecision.Month => $"{RuCulture.TextInfo.ToTitleCase(moment.ToString("MMMM", RuCulture))} {moment.Year} — фото встанет на 15-е число этого месяца.",
                        DatePrecision.Day => moment.ToString("d MMMM yyyy", RuCulture) + ", время не известно — фото встанет на полдень.",
                        _ => moment.ToString("d MMMM yyyy, HH:mm", RuCulture) + ".",
                    }
                    : "Не похоже на дату. Примеры: 12.06.1987, 06.1987, 1987, 12 июня 1987; время — 14:30.";
        }
        date.TextChanged += (_, _) => ShowInterpretation();
        time.TextChanged += (_, _) => ShowInterpretation();
        // Called once before the dialog opens so the hint is not blank.
        ShowInterpretation();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Дата съёмки",
            Content = new StackPanel { Spacing = 14, MinWidth = 340, Children = { date, time, hint, error } },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Focus and select all, so typing replaces the prefilled date.
        dialog.Opened += (_, _) =>
        {
            date.Focus(FocusState.Programmatic);
            date.SelectAll();
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The text is parsed again on Save, since the hint only informs the user and stores
            // nothing.
            if (!TypedDate.TryParse(date.Text, time.Text, out var typed, out var precision))
            {
                error.Text = date.Text.Trim().Length == 0
                    ? "Введите дату."
                    : "Не получается прочитать дату — посмотрите примеры выше.";
                error.Visibility = Visibility.Visible;
                // Cancel keeps the dialog open so the user can correct the input.
                args.Cancel = true;
                return;
            }
            // Compared with local now; a date later than the current moment is refused.
            if (typed > DateTime.Now)
            {
                error.Text = "Дата не может быть в будущем.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // The deferral makes the dialog wait for the async save before it decides whether to
            // close.
            var deferral = args.GetDeferral();
            try
            {
                await AppServices.Library.SetDateTakenAsync(assetId, typed);
                // The local copy is updated only if the details currently loaded belong to this
                // asset.
                if (_detail?.Id == assetId)
                {
                    _detail.LocalDateTime = typed;
                    if (_detail.ExifInfo is { } exifInfo)
                        exifInfo.DateTimeOriginal = new DateTimeOffset(typed, TimeZoneInfo.Local.GetUtcOffset(typed)).UtcDateTime;
                    DateText.Text = typed.ToString("d MMMM yyyy, HH:mm", RuCulture);
                    RenderInfo(_detail);
                }
            }
            catch (Exception ex)
            {
                error.Text = "Не удалось сохранить: " + ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true; // диалог остаётся, чтобы исправить или отменить
            }
            finally { deferral.Complete(); }
        };
        // The method's task completes when the dialog closes, whether it was saved or cancelled.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Fetches the albums containing the asset and their comments, then rebuilds the panel with the
    /// list, an album picker and an input row. A failed fetch is treated as no albums, so the "add
    /// to album" hint is shown.
    /// </summary>
    private async Task LoadCommentsAsync(string assetId, StackPanel panel)
    {
        List<(string Id, string Name)> albums;
        List<PhotoComment> comments;
        try { (albums, comments) = await AppServices.Library.GetCommentsAsync(assetId); }
        catch (Exception) { albums = []; comments = []; }
        if (_detail?.Id != assetId) return; // пока грузились — уже смотрим другое фото

        // Clearing also removes the old input row when the method runs again after a comment is
        // sent.
        panel.Children.Clear();
        panel.Children.Add(new TextBlock
        {
            Text = comments.Count > 0 ? $"Комментарии ({comments.Count})" : "Комментарии",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });

        // В Immich комментарии привязаны к альбомам: без альбома обсуждать фото негде.
        if (albums.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "В Immich комментарии живут в альбомах. Добавьте фото в альбом, чтобы его обсуждать.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = SecondaryBrush,
            });
            return;
        }

        // The album name is added to each comment only when the photo is in more than one album.
        foreach (var comment in comments)
            panel.Children.Add(BuildComment(comment, showAlbum: albums.Count > 1));

        var albumBox = new ComboBox
        {
            ItemsSource = albums.Select(a => a.Name).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Ui.Visible(albums.Count > 1), // при одном альбоме выбирать незачем
        };
        var input = new TextBox { PlaceholderText = "Написать комментарий…", TextWrapping = TextWrapping.Wrap };
        var send = new Button
        {
            Content = new FontIcon { Glyph = "\uE724", FontSize = 14 },
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        ToolTipService.SetToolTip(send, "Отправить");

        // The button is disabled while sending. On success the panel is rebuilt with a fresh,
        // enabled button; on failure the error goes into the tooltip and the button is enabled
        // again.
        async Task Send()
        {
            var text = input.Text.Trim();
            if (text.Length == 0) return;
            send.IsEnabled = false;
            try
            {
                // Math.Max guards against a SelectedIndex of -1, falling back to the first album.
                await AppServices.Library.AddCommentAsync(albums[Math.Max(0, albumBox.SelectedIndex)].Id, assetId, text);
                await LoadCommentsAsync(assetId, panel); // с сервера, чтобы список совпал с тем, что видят остальные
            }
            catch (Exception ex)
            {
                ToolTipService.SetToolTip(send, "Не удалось отправить: " + ex.Message);
                send.IsEnabled = true;
            }
        }
        send.Click += async (_, _) => await Send();
        // Enter sends. The page's shortcuts ignore keys while a TextBox has focus, so this Enter
        // does not also apply a crop.
        input.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await Send(); } };

        // The input column stretches and the send button takes only its own width.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        Grid.SetColumn(send, 1);
        row.Children.Add(send);

        panel.Children.Add(albumBox);
        panel.Children.Add(row);
    }

    private static UIElement BuildComment(PhotoComment c, bool showAlbum)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new PersonPicture { DisplayName = c.Author, Width = 30, Height = 30, VerticalAlignment = VerticalAlignment.Top });

        var text = new StackPanel { Spacing = 2 };
        // Comments from the current year show day, month and time; older ones show the year
        // instead of the time.
        var when = c.CreatedAt.ToLocalTime().ToString(c.CreatedAt.Year == DateTime.Now.Year ? "d MMM, HH:mm" : "d MMM yyyy", RuCulture);
        // The header is trimmed with an ellipsis, so a long author or album name keeps to one
        // line.
        text.Children.Add(new TextBlock { Text = c.Author + " · " + when + (showAlbum ? " · " + c.AlbumName : ""), FontSize = 11, Foreground = SecondaryBrush, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = c.Text, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Строка сведений: значок, заголовок и подпись.</summary>
    private void AddRow(string glyph, string title, string subtitle)
    {
        // Icon in an auto-width column and text in the remaining width, added straight to
        // InfoContent.
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"] });
        var text = new StackPanel { Spacing = 2 };
        // Title and caption are selectable so values such as coordinates or the file name can be
        // copied.
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, IsTextSelectionEnabled = true });
        // An empty subtitle adds no caption line at all.
        if (!string.IsNullOrEmpty(subtitle)) text.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = SecondaryBrush, IsTextSelectionEnabled = true });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        InfoContent.Children.Add(row);
    }

    private UIElement BuildPeople(List<PersonDto> people)
    {
        // One tile per named person; clicking a tile opens the timeline filtered to that person.
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Люди", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        var wrap = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 78, ItemHeight = 92 };
        foreach (var person in people)
        {
            var face = new PersonPicture { Width = 52, Height = 52, DisplayName = person.Name };
            // Each face loads on its own without being awaited; until it arrives the PersonPicture
            // shows the person's initials from DisplayName.
            _ = LoadFaceAsync(face, person.Id);
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(face);
            stack.Children.Add(new TextBlock { Text = person.Name, FontSize = 12, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2, TextWrapping = TextWrapping.Wrap });
            var tile = new Button
            {
                Content = stack,
                Padding = new Thickness(2),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            ToolTipService.SetToolTip(tile, "Все фото: " + person.Name);
            // Navigates within the same Frame, so Back returns to this viewer.
            tile.Click += (_, _) => Frame.Navigate(typeof(TimelinePage), TimelineArgs.ForPerson(person.Id, person.Name));
            wrap.Children.Add(tile);
        }
        panel.Children.Add(wrap);
        return panel;
    }

    /// <summary>Миниатюра лица человека.</summary>
    private static async Task LoadFaceAsync(PersonPicture picture, string personId)
        => picture.ProfilePicture = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(personId, MediaKind.PersonFace), decodeWidth: 104);

    /// <summary>
    /// Russian weekday names come out lowercase, so "вторник, 12 июня 1987" becomes "Вторник, 12
    /// июня 1987". An empty string is returned as is.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], RuCulture) + s[1..];

    // --- Избранное и корзина -----------------------------------------------------------

    private void Favorite_Click(object sender, RoutedEventArgs e) => ToggleFavorite();

    /// <summary>
    /// Changes the icon at once and sends the change. The detail's flag is set only after the
    /// server accepts it, so on failure the icon is restored from the unchanged flag.
    /// </summary>
    private async void ToggleFavorite()
    {
        if (_detail is not { } detail) return;
        var makeFavorite = !detail.IsFavorite;
        FavoriteIcon.Glyph = makeFavorite ? "\uEB52" : "\uEB51"; // перерисовка сразу, откат при ошибке
        try
        {
            await AppServices.Library.ApplyAsync(new LibraryOp("favorite", new[] { detail.Id }, Flag: makeFavorite));
            detail.IsFavorite = makeFavorite;
        }
        catch (Exception)
        {
            FavoriteIcon.Glyph = detail.IsFavorite ? "\uEB52" : "\uEB51";
        }
    }

    // --- Оценка: звёзды поверх фото, клавиши 0–5 --------------------------------------

    private void BuildStars()
    {
        // Five buttons, one per star. Stars 1–5 are stored in order, so the child index n matches
        // the star value n+1 in ShowStars.
        for (int n = 1; n <= 5; n++)
        {
            // A per-iteration copy, so each click handler sees its own star value.
            var stars = n;
            var star = new Button
            {
                Content = new FontIcon { Glyph = "\uE734", FontSize = 15 },
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0), Padding = new Thickness(3, 6, 3, 6),
                MinWidth = 0, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            };
            AutomationProperties.SetName(star, $"Оценка {stars}");
            ToolTipService.SetToolTip(star, $"Оценка {stars} ★ (клавиша {stars}; ещё щелчок — снять, 0)");
            // Clicking the star that matches the shown rating clears the rating; any other star
            // sets that value.
            star.Click += (_, _) => SetRating(_shownRating == stars ? null : stars);
            StarsPanel.Children.Add(star);
        }
    }

    private void ShowStars(int? rating)
    {
        // Only 1–5 light stars; 0, null and -1 (rejected) all show none. A rating of 3 fills
        // children 0, 1 and 2.
        _shownRating = rating is > 0 and <= 5 ? rating : null;
        var gold = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xD5, 0x4F));
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        for (var n = 0; n < StarsPanel.Children.Count; n++)
            if (StarsPanel.Children[n] is Button { Content: FontIcon icon } )
            {
                // If _shownRating is null, the lifted comparison is false and the star stays
                // unlit.
                var on = n < _shownRating;
                icon.Glyph = on ? "\uE735" : "\uE734";
                icon.Foreground = on ? gold : white;
            }
        // The stars are hidden for trashed photos, matching SetRating's refusal to rate them.
        StarsPanel.Visibility = Ui.Collapsed(_detail?.IsTrashed == true); // в корзине оценку не ставят
    }

    private async void SetRating(int? rating, bool fromKey = false)
    {
        // Rating needs loaded details of a photo that is not in the trash, and no open editing
        // layer.
        if (_ids.Count == 0 || IsCropping || IsEnhancing || _detail is not { IsTrashed: false } detail) return;
        var before = detail.ExifInfo?.Rating;
        // The previous rating is normalised before comparing: -1 and 0 count as null. So pressing
        // 0 on a rejected photo changes nothing, while pressing 3 on a photo rated 3 does nothing
        // either.
        if (fromKey && rating == (before is > 0 ? before : null)) return; // та же оценка с клавиатуры — ничего не меняем
        // The stars change immediately; the catch block puts back the previous value if the server
        // refuses.
        ShowStars(rating); // сразу, откат при ошибке
        try
        {
            await AppServices.Library.ApplyAsync(new LibraryOp("rating", new[] { detail.Id }, Value: rating?.ToString()));
            // The cached EXIF is updated so the info panel and later key comparisons see the new
            // rating without another request.
            if (detail.ExifInfo is { } exif) exif.Rating = rating; // кэш сведений актуален и без отдельного запроса
            if (s_infoOpen && _detail == detail) RenderInfo(detail);
            PhotoClipboard.Toast(XamlRoot, rating is { } set ? "Оценка " + Ratings.Stars(set) : "Оценка снята", 1600);
        }
        catch (Exception ex)
        {
            // Rolls back only if the user is still on the same photo; otherwise the stars already
            // belong to another asset.
            if (_detail == detail) ShowStars(before);
            PhotoClipboard.Toast(XamlRoot, "Не удалось поставить оценку: " + ex.Message, 4000);
        }
    }

    private void Trash_Click(object sender, RoutedEventArgs e) => TrashCurrent();

    private async void TrashCurrent()
    {
        // Trashing is refused for a photo already in the trash; _detail being null (still loading)
        // does not block it.
        if (_ids.Count == 0 || IsCropping || IsEnhancing || _detail?.IsTrashed == true) return;
        var id = _ids[_index];
        StopVideo();
        try
        {
            // The server call comes first, and the list is only changed once it succeeds.
            await AppServices.Library.ApplyAsync(new LibraryOp("trash", new[] { id }));
        }
        catch (Exception ex)
        {
            ShowEditMessage(InfoBarSeverity.Error, "Не получилось переместить в корзину: " + ex.Message);
            return;
        }
        // The position is looked up again by id after the await instead of trusting _index.
        var index = _ids.ToList().IndexOf(id);
        if (index < 0) return;
        // Builds a new list without the trashed id.
        _ids = _ids.Where((_, i) => i != index).ToList();
        // Remembers the id and old position for undo, replacing any earlier trash.
        _trashed = (id, index);
        EditBar.IsOpen = false;
        // Without a client, the message says the trash will reach the server once connected.
        TrashBar.Message = AppServices.Connection.Client is null ? "Фото в корзине (отправится на сервер при подключении)" : "Фото в корзине";
        TrashBar.IsOpen = true;
        _trashBarTimer ??= CreateTrashBarTimer();
        // Restarting the timer gives each new trash a full eight seconds.
        _trashBarTimer.Stop(); _trashBarTimer.Start(); // полоска закрывается сама
        if (_ids.Count == 0) { GoBack(); return; }
        // The next photo moves into the freed slot: trashing index 3 shows the new index 3, and
        // trashing the last of 10 shows index 8.
        await ShowAsync(Math.Min(index, _ids.Count - 1));
    }

    private DispatcherQueueTimer CreateTrashBarTimer()
    {
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(8);
        t.IsRepeating = false;
        t.Tick += (_, _) => TrashBar.IsOpen = false;
        return t;
    }

    private void UndoTrash_Click(object sender, RoutedEventArgs e) => UndoTrash();

    private async void UndoTrash()
    {
        // The remembered trash is cleared before the server call, so if restoring fails this undo
        // cannot be tried again.
        if (_trashed is not (var id, var index) || IsCropping || IsEnhancing) return;
        _trashed = null;
        TrashBar.IsOpen = false;
        try
        {
            await AppServices.Library.ApplyAsync(new LibraryOp("restore", new[] { id }));
        }
        catch (Exception ex)
        {
            ShowEditMessage(InfoBarSeverity.Error, "Не получилось вернуть фото: " + ex.Message);
            return;
        }
        var list = _ids.ToList();
        // The photo returns to its old position, or to the end if the list has since shrunk: old
        // index 9 with 5 ids left goes in at 5.
        var at = Math.Min(index, list.Count);
        list.Insert(at, id);
        _ids = list;
        await ShowAsync(at);
        // Focus returns to the page so shortcuts work after a click on the bar's button.
        Focus(FocusState.Programmatic);
    }

    private void Step(int delta)
    {
        if (IsCropping || IsEnhancing) return; // пока открыта обрезка или улучшение — не листаем
        // Stepping past either end is ignored; the list does not wrap around.
        var at = _index + delta;
        if (at >= 0 && at < _ids.Count) _ = ShowAsync(at);
    }

    /// <summary>Назад сначала закрывает обрезку или улучшение и только потом уходит со страницы.</summary>
    private void GoBack()
    {
        // Back closes the innermost layer first; only with neither open does the frame navigate
        // back.
        if (IsCropping) { CloseCrop(); return; }
        if (IsEnhancing) { CloseEnhance(); return; }
        if (Frame.CanGoBack) Frame.GoBack();
    }

    // --- Видео и живые фото -------------------------------------------------------------

    private void ShowVideoControls(AssetDetailDto detail)
    {
        // The play overlay is shown only while the player itself is hidden, so it never sits over
        // a running video.
        var isVideo = detail.Type == "VIDEO";
        PlayOverlay.Visibility = Ui.Visible(isVideo && Video.Visibility != Visibility.Visible);
        DurationText.Text = FormatDuration(detail.Duration);
        // The duration label disappears when there is no positive duration.
        DurationText.Visibility = Ui.Visible(DurationText.Text.Length > 0);
        // The Live button is shown only for photos with a linked video part.
        LiveButton.Visibility = Ui.Visible(!isVideo && detail.LivePhotoVideoId is not null);
    }

    private static string FormatDuration(long? milliseconds)
    {
        // Missing or zero durations give an empty string. 83 000 ms is "1:23" and 3 723 000 ms is
        // "1:02:03".
        if (milliseconds is not > 0) return "";
        var span = TimeSpan.FromMilliseconds(milliseconds.Value);
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    private void Play_Click(object sender, RoutedEventArgs e)
        => PlayVideo(_ids[_index], liveOnly: false);

    private void Live_Click(object sender, RoutedEventArgs e)
    {
        if (_detail?.LivePhotoVideoId is { } video) PlayVideo(video, liveOnly: true);
    }

    /// <summary>Пробел ставит играющее видео на паузу и продолжает его; если ничего не играет —
    /// запускает видео или видеочасть живого фото.</summary>
    private void ToggleVideo()
    {
        // A visible player means something is loaded, so Space only pauses or resumes it.
        if (Video.Visibility == Visibility.Visible && Video.MediaPlayer is { } player)
        {
            if (player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) player.Pause();
            else player.Play();
        }
        else if (_detail?.Type == "VIDEO") PlayVideo(_ids[_index], liveOnly: false);
        else if (_detail?.LivePhotoVideoId is { } video) PlayVideo(video, liveOnly: true);
    }

    /// <summary>Ролик играет прямо с сервера; у живого фото панели управления нет.</summary>
    private void PlayVideo(string videoId, bool liveOnly)
    {
        // Without a server connection no video is loaded; a message explains why, worded
        // differently in demo mode.
        if (AppServices.Connection.Client is null)
        {
            // Кэш хранит превью, а не ролики: без подключения видео не проиграть.
            ShowEditMessage(InfoBarSeverity.Informational, Core.Demo.DemoMode.IsOn
                ? "В демо-режиме видео не проигрывается."
                : "Видео можно смотреть только при подключении к серверу: в кэше хранятся лишь превью.");
            return;
        }
        // Read by the MediaEnded handler to decide whether to go back to the still photo.
        _liveOnly = liveOnly;
        PlayOverlay.Visibility = Visibility.Collapsed;
        Video.AreTransportControlsEnabled = !liveOnly;
        // The video is streamed from the URL the video service builds for this id.
        Video.Source = MediaSource.CreateFromUri(AppServices.Videos.UrlFor(videoId));
        Video.Visibility = Visibility.Visible;
        if (Video.MediaPlayer is { } player)
        {
            // Removing before adding keeps one subscription even when PlayVideo runs many times on
            // the same player.
            player.MediaEnded -= Player_MediaEnded;
            player.MediaEnded += Player_MediaEnded;
            player.MediaFailed -= Player_MediaFailed;
            player.MediaFailed += Player_MediaFailed;
        }
    }

    /// <summary>Видеочасть живого фото после проигрывания снова уступает место снимку.</summary>
    private void Player_MediaEnded(MediaPlayer sender, object args)
    {
        // MediaPlayer events are raised off the UI thread, so StopVideo, which touches UI
        // elements, is queued to the dispatcher.
        if (_liveOnly) DispatcherQueue.TryEnqueue(StopVideo);
    }

    /// <summary>Ошибка проигрывания: проигрыватель закрывается, причина показывается в полоске.</summary>
    private void Player_MediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
        => DispatcherQueue.TryEnqueue(() =>
        {
            StopVideo();
            ShowEditMessage(InfoBarSeverity.Warning, "Не удалось проиграть видео: " + args.ErrorMessage);
        });

    private void StopVideo()
    {
        // Pausing and clearing the source ends playback and the stream; hiding the element lets
        // the photo show through.
        Video.MediaPlayer?.Pause();
        Video.Source = null;
        Video.Visibility = Visibility.Collapsed;
        // A video asset gets its play overlay back so it can be started again.
        PlayOverlay.Visibility = _detail?.Type == "VIDEO" ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Улучшение фото (кнопка «Улучшить», E) ----------------------------------------
    //
    // Панель внутри страницы, как обрезка: ползунки пересчитывают превью, а кнопка «Сравнить»,
    // пока её удерживают, показывает оригинал.

    private bool IsEnhancing => EnhanceLayer.Visibility == Visibility.Visible;

    /// <summary>
    /// The returned task is discarded; the method handles its own failures.
    /// </summary>
    private void Enhance_Click(object sender, RoutedEventArgs e) => OpenEnhanceAsync();

    private async Task OpenEnhanceAsync()
    {
        // Refused while another edit is saving, while crop is open or when enhance is already
        // open.
        if (_editing || IsCropping || IsEnhancing || _ids.Count == 0) return;
        if (_detail?.Type == "VIDEO") { ShowEditMessage(InfoBarSeverity.Informational, "Видео улучшать нельзя."); return; }

        // The id is kept in a field because the user may leave this photo while the preview loads.
        var id = _enhanceId = _ids[_index];
        EnhanceLayer.Visibility = Visibility.Visible;
        EnhanceBusy.IsActive = true;
        EnhanceStatus.Text = "";
        EnhanceSaveButton.IsEnabled = EnhanceSaveBothButton.IsEnabled = true;

        _enhanceBase = await EnhanceService.LoadPreviewAsync(id);
        // A null preview or a session for another id closes the layer with a warning.
        if (_enhanceBase is null || _enhanceId != id)
        {
            CloseEnhance();
            ShowEditMessage(InfoBarSeverity.Warning, "Не удалось загрузить фото для улучшения.");
            return;
        }
        // The unmodified preview is kept for the Compare button.
        _enhanceOriginalSource = await ScanService.ToImageSourceAsync(_enhanceBase, 0);

        _enhanceTimer ??= CreateEnhanceTimer();
        // The sliders start from Enhancement.Auto. Each change only restarts the debounce timer;
        // rendering happens on its tick.
        _enhanceControls = new EnhanceControls(Enhancement.Auto, _ =>
        {
            _enhanceTimer.Stop();
            _enhanceTimer.Start();
        });
        EnhanceControlsHost.Child = _enhanceControls.View;
        // The first render runs at once so the panel opens with a result.
        await RenderEnhanceAsync();
    }

    private DispatcherQueueTimer CreateEnhanceTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(120);
        timer.IsRepeating = false;
        // A non-repeating timer fires one render per pause in slider movement.
        timer.Tick += async (_, _) => await RenderEnhanceAsync();
        return timer;
    }

    /// <summary>Перерисовка считается в фоне, так что ползунки не тормозят; ответ устаревшей
    /// перерисовки отбрасывается по `_enhanceVersion`.</summary>
    private async Task RenderEnhanceAsync()
    {
        // Nothing is rendered without a loaded base and controls, for example after the layer was
        // closed.
        if (_enhanceBase is not { } source || _enhanceControls is null) return;
        // Each render gets a new number; a result whose number is no longer current is thrown
        // away.
        var version = ++_enhanceVersion;
        var settings = _enhanceControls.Value;
        EnhanceBusy.IsActive = true;
        // The pixel work runs on a thread-pool thread so the sliders stay responsive.
        var result = await Task.Run(() => PhotoEnhancer.Apply(source, settings));
        // A stale result or a closed layer leaves the image as it is; the busy ring is left to the
        // newer render.
        if (version != _enhanceVersion || !IsEnhancing) return;
        _enhanceResultSource = await ScanService.ToImageSourceAsync(result, 0);
        EnhanceImage.Source = _enhanceResultSource;
        EnhanceBusy.IsActive = false;
    }

    /// <summary>Пока кнопка «Сравнить» нажата, виден оригинал.</summary>
    private void EnhanceCompare_Down(object sender, PointerRoutedEventArgs e)
    {
        if (_enhanceOriginalSource is null) return;
        // The original stays on screen until the pointer is released.
        EnhanceImage.Source = _enhanceOriginalSource;
        EnhanceCompareLabel.Visibility = Visibility.Visible;
    }

    private void EnhanceCompare_Up(object sender, PointerRoutedEventArgs e)
    {
        if (_enhanceResultSource is not null) EnhanceImage.Source = _enhanceResultSource;
        EnhanceCompareLabel.Visibility = Visibility.Collapsed;
    }

    private void EnhanceCancel_Click(object sender, RoutedEventArgs e) => CloseEnhance();

    private void CloseEnhance()
    {
        ++_enhanceVersion; // незаконченная перерисовка больше не переключит картинку
        EnhanceLayer.Visibility = Visibility.Collapsed;
        // Clearing the image and controls and the cached sources drops the loaded pixels once
        // enhance closes.
        EnhanceImage.Source = null;
        EnhanceControlsHost.Child = null;
        _enhanceBase = null;
        _enhanceOriginalSource = _enhanceResultSource = null;
        Focus(FocusState.Programmatic);
    }

    private async void EnhanceSave_Click(object sender, RoutedEventArgs e) => await SaveEnhancedAsync(false);

    private async void EnhanceSaveBoth_Click(object sender, RoutedEventArgs e) => await SaveEnhancedAsync(true);

    /// <summary>
    /// Saves the enhanced copy through EnhanceService and puts the returned id where the original
    /// was in _ids. It either keeps the original under it or sends it to the trash, depending on
    /// keepOriginal. Unchanged settings just close the panel, and demo mode only shows a note.
    /// </summary>
    private async Task SaveEnhancedAsync(bool keepOriginal)
    {
        if (_editing || _enhanceId is not { } id || _enhanceControls is null) return;
        var settings = _enhanceControls.Value;
        if (settings.IsIdentity) { CloseEnhance(); return; }
        if (Core.Demo.DemoMode.IsOn)
        {
            EnhanceStatus.Text = "Это демо-режим: здесь ничего не сохраняется. С вашей библиотекой улучшенная копия уйдёт в Immich.";
            return;
        }

        // _editing and the disabled buttons stop a second save from starting while this one runs.
        _editing = true;
        EnhanceSaveButton.IsEnabled = EnhanceSaveBothButton.IsEnabled = false;
        EnhanceBusy.IsActive = true;
        try
        {
            // Progress<T> posts its callback to the context it was created on, so status text from
            // the service lands on the UI thread.
            var progress = new Progress<string>(text => EnhanceStatus.Text = text);
            var result = await EnhanceService.SaveAsync(id, settings, keepOriginal, progress);

            var list = _ids.ToList();
            var at = list.IndexOf(id);
            // If the original id is no longer in the list, the new id is not inserted.
            if (at >= 0) list[at] = result; // улучшенная копия встаёт на место оригинала в ленте
            _ids = list;
            // The new copy's preview is refreshed without waiting for it.
            AppServices.Media.RefreshAsync(result, MediaKind.Preview); // превью новой копии

            CloseEnhance();
            ShowEditMessage(InfoBarSeverity.Success, keepOriginal
                ? "Улучшенное фото сохранено в Immich; оригинал лежит под ним в стопке."
                : "Улучшенное фото сохранено в Immich; оригинал в корзине (его можно восстановить).");
            await Task.Delay(TimeSpan.FromSeconds(3));
            // ShowAsync for the new id runs only after a three-second delay. A missing original
            // (at = -1) shows the first photo.
            await ShowAsync(Math.Max(0, at));
        }
        catch (Exception ex)
        {
            EnhanceStatus.Text = "Не удалось сохранить: " + ex.Message;
            EnhanceSaveButton.IsEnabled = EnhanceSaveBothButton.IsEnabled = true;
            EnhanceBusy.IsActive = false;
        }
        finally { _editing = false; }
    }

    // --- Правка на сервере: повернуть и обрезать ---------------------------------------

    private bool IsCropping => CropLayer.Visibility == Visibility.Visible;

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateAsync(-90);
    private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateAsync(+90);
    private void Crop_Click(object sender, RoutedEventArgs e) => OpenCropAsync();

    private async Task RotateAsync(int degrees)
    {
        // Refused while another edit runs or crop is open.
        if (_editing || IsCropping || _ids.Count == 0) return;
        if (!EditService.IsAvailable)
        {
            ShowEditMessage(InfoBarSeverity.Warning, "Поворот работает только при подключении к серверу.");
            return;
        }

        _editing = true;
        var id = _ids[_index];
        // Показ поворачивается сразу, не дожидаясь ответа сервера.
        PhotoTransform.Rotation += degrees;
        FitRotatedPhoto();
        try
        {
            await EditService.RotateAsync(id, degrees);
            ShowEditMessage(InfoBarSeverity.Informational, "Повёрнуто. Оригинал на сервере не изменён — Immich показывает фото повёрнутым везде.");
        }
        catch (Exception ex)
        {
            // When the server refuses, the rotation is taken back and the scale recomputed.
            PhotoTransform.Rotation -= degrees; // отклонено — вернуть показ к состоянию сервера
            FitRotatedPhoto();
            ShowEditMessage(InfoBarSeverity.Error, "Не удалось повернуть: " + ex.Message);
        }
        finally { _editing = false; }
    }

    private void FitRotatedPhoto()
    {
        var rotation = PhotoTransform.Rotation;
        // Rotation is turned into quarter turns in 0..3 even for negative angles: -90 gives -1,
        // then (-1 + 4) % 4 = 3; 450 gives 5 % 4 = 1.
        var quarters = ((int)Math.Round(rotation / 90) % 4 + 4) % 4;
        double fit = 1;
        // Повёрнутое на 90° или 270° фото уменьшается, чтобы целиком поместиться в окно.
        if (quarters % 2 == 1 && Photo.ActualWidth > 0 && Photo.ActualHeight > 0)
        {
            // For a quarter turn the photo's width and height swap against the viewport. A
            // 1200×800 photo in a 1200×800 viewport gets min(1200/800, 800/1200) = 0.667.
            fit = Math.Min(Scroller.ActualWidth / Photo.ActualHeight, Scroller.ActualHeight / Photo.ActualWidth);
        }
        // Even quarter turns, or a photo not yet laid out, keep a scale of 1.
        PhotoTransform.ScaleX = PhotoTransform.ScaleY = fit;
    }

    private void ResetPhotoTransform()
    {
        // Called for each new photo and after a server edit, because the fresh preview already
        // carries the server's rotation.
        PhotoTransform.Rotation = 0;
        PhotoTransform.ScaleX = PhotoTransform.ScaleY = 1;
    }

    /// <summary>Сервер пересчитал фото после правки — показываем свежее превью.</summary>
    private async void OnAssetEdited(string id)
    {
        // Only edits to the photo on screen matter; notifications for other ids are ignored.
        if (_ids.Count == 0 || _ids[_index] != id) return;
        var image = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(id, MediaKind.Preview), decodeWidth: 0);
        // Checked again after the await in case the user moved to another photo meanwhile.
        if (image is null || _ids[_index] != id) return;
        Photo.Source = image;
        // The transform is reset because the new preview replaces the optimistic on-screen
        // rotation.
        ResetPhotoTransform();
        EditBar.IsOpen = false; // сообщение о правке больше не нужно
    }

    private async Task OpenCropAsync()
    {
        // Crop needs a server connection and no other edit in progress; _editing covers only the
        // loading phase.
        if (_editing || IsCropping || _ids.Count == 0) return;
        if (!EditService.IsAvailable)
        {
            ShowEditMessage(InfoBarSeverity.Warning, "Обрезка работает только при подключении к серверу.");
            return;
        }

        _editing = true;
        // The layer shows at once with a busy ring, and Apply stays disabled until the image and
        // state have loaded.
        CropLayer.Visibility = Visibility.Visible;
        CropBusy.IsActive = true;
        CropApplyButton.IsEnabled = false;
        try
        {
            var id = _cropId = _ids[_index];
            var (state, cropWidth, cropHeight) = await EditService.GetStateAsync(id);
            // Assets with edits this page cannot represent are refused instead of being
            // overwritten.
            if (state.HasUnsupported)
                throw new InvalidOperationException("у фото есть правки из веб-интерфейса Immich (отражение), которые PhotoDesk не умеет менять.");

            // The original is loaded and rotated by the stored angle, so the cropper works in the
            // orientation the user sees.
            var shown = await ImageLoader.FromBytesRotatedAsync(await AppServices.Media.GetAsync(id, MediaKind.Original), state.Angle);
            // A null result ends up in the catch block and closes the layer with an error.
            if (shown is not (var bitmap, var shownWidth, var shownHeight))
                throw new InvalidOperationException("не удалось загрузить фото.");

            _cropState = state;
            _cropWidth = cropWidth;
            _cropHeight = cropHeight;
            _cropShownWidth = shownWidth;
            _cropShownHeight = shownHeight;
            Cropper.SetImage(bitmap, shownWidth, shownHeight);
            // An existing crop is mapped into rotated coordinates; with no crop the whole image is
            // selected.
            Cropper.Selection = EditMath.ToRotated(state.Crop ?? NormRect.Full, state.Angle);

            // Presets are added to the box only once, on the first crop.
            if (AspectBox.Items.Count == 0)
                foreach (var (label, _) in AspectPresets) AspectBox.Items.Add(label);
            _cropAspect = null;
            // Each crop session starts with a free frame.
            AspectBox.SelectedIndex = 0; // свободная область
            CropApplyButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any failure while opening closes the layer and shows the reason in the edit bar.
            CloseCrop();
            ShowEditMessage(InfoBarSeverity.Error, "Не удалось открыть обрезку: " + ex.Message);
        }
        finally
        {
            CropBusy.IsActive = false;
            _editing = false;
        }
    }

    private void AspectBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The event also fires with -1 when the selection is cleared; that case is ignored.
        if (AspectBox.SelectedIndex < 0) return;
        var preset = AspectPresets[AspectBox.SelectedIndex].Aspect;
        // «Как у фото» зависит от показанного фото — -1 в пресетах обозначает её.
        _cropAspect = preset == -1 ? (double)_cropShownWidth / _cropShownHeight : preset;
        Cropper.SetAspect(_cropAspect);
    }

    private void CropRotate_Click(object sender, RoutedEventArgs e)
    {
        // Swaps portrait and landscape, for example 4:3 (1.333) becomes 0.75. A free frame has no
        // ratio and stays free.
        if (_cropAspect is { } aspect) { _cropAspect = 1 / aspect; Cropper.SetAspect(_cropAspect); }
    }

    private void CropReset_Click(object sender, RoutedEventArgs e)
    {
        // Choosing index 0 raises SelectionChanged, which sets the ratio back to free before the
        // selection is widened to the whole image.
        AspectBox.SelectedIndex = 0;
        Cropper.Selection = NormRect.Full;
    }

    private void CropCancel_Click(object sender, RoutedEventArgs e) => CloseCrop();
    private void CropApply_Click(object sender, RoutedEventArgs e) => ApplyCropAsync();

    private async Task ApplyCropAsync()
    {
        // Nothing happens without an open crop session or while another edit is saving.
        if (_cropId is not { } id || _cropState is not { } state || _editing) return;
        _editing = true;
        CropApplyButton.IsEnabled = false;
        CropBusy.IsActive = true;
        try
        {
            // A full selection is sent as null, which removes the crop; otherwise it is mapped
            // back to unrotated coordinates.
            NormRect? crop = Cropper.Selection.IsFull ? null : EditMath.FromRotated(Cropper.Selection, state.Angle);
            await EditService.SetCropAsync(id, state, crop, _cropWidth, _cropHeight);
            // Closes only after the server accepts the crop; on failure the layer stays open for
            // another try.
            CloseCrop();
            ShowEditMessage(InfoBarSeverity.Informational, crop is null
                ? "Обрезка снята. Обновляем превью…"
                : "Обрезано. Оригинал на сервере не изменён. Обновляем превью…");
        }
        catch (Exception ex)
        {
            ShowEditMessage(InfoBarSeverity.Error, "Не удалось сохранить обрезку: " + ex.Message);
            CropApplyButton.IsEnabled = true;
        }
        finally
        {
            CropBusy.IsActive = false;
            _editing = false;
        }
    }

    private void CloseCrop()
    {
        // Only hides the layer and forgets the session; _editing is managed by the callers.
        CropLayer.Visibility = Visibility.Collapsed;
        _cropId = null;
        _cropState = null;
        // Focus goes back to the page so arrows and other shortcuts work again.
        Focus(FocusState.Programmatic);
    }

    private void ShowEditMessage(InfoBarSeverity severity, string message)
    {
        // All edit, trash and video messages share this single bar, so a new message replaces the
        // previous one.
        EditBar.Severity = severity;
        EditBar.Message = message;
        EditBar.IsOpen = true;
    }

    /// <summary>
    /// Both calls report the request as handled even when nothing changes, for example when already
    /// at the last photo.
    /// </summary>
    public bool TryGoBack() { GoBack(); return true; }
    public bool TryGoForward() { Step(+1); return true; }

    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The image host is sized to the viewport, so at zoom 1 the photo fits the window; zooming
        // enlarges it inside the scroller.
        ImageHost.Width = e.NewSize.Width;
        ImageHost.Height = e.NewSize.Height;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();
    /// <summary>
    /// Same range checks as the arrow keys, through Step.
    /// </summary>
    private void Prev_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Step(+1);
}
