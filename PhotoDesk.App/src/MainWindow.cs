/*
 * Hosts the application's main window: a sidebar, a content frame, a custom title bar with a
 * search box, and a status strip. The constructor sets up the window chrome and subscribes to
 * connection, library, backup and upload events, which all lead into UpdateStatus. Root_Loaded
 * then applies the theme, opens the last user's cached library and starts the background services.
 * After that it runs demo mode, shows the welcome wizard, or connects and opens the home page. The
 * _syncingSelection flag keeps sidebar selection and frame navigation in step, so selecting a menu
 * item from code does not navigate a second time. Window bounds are restored at startup and saved
 * on close, and closing also shuts the whole process down.
 */
#nullable enable
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using PhotoDesk.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;

namespace PhotoDesk;

/// <summary>Главное окно: боковое меню, страницы и строка состояния подключения.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Order matters here: InitializeComponent must run first because every named element below
    /// (TitleBar, TitleLogo, Nav, Root) comes from the XAML. Placement is restored before the event
    /// handlers are attached, so the initial MoveAndResize is captured only by the explicit
    /// RememberNormalBounds call inside RestorePlacement.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Mica is used where the system supports it; otherwise the desktop acrylic backdrop is the
        // fallback, so the window is never left without a backdrop.
        SystemBackdrop = MicaController.IsSupported() ? new MicaBackdrop() : new DesktopAcrylicBackdrop();
        // With content extended into the title bar, the XAML element passed to SetTitleBar becomes
        // the drag area. The caption buttons get transparent backgrounds so the backdrop shows
        // through behind them.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        // Runs before AppWindow.Changed is subscribed, so the normal bounds are recorded by
        // RestorePlacement itself rather than by the change handler.
        RestorePlacement();
        // Auto-album results arrive through a static event; ShowAutoAlbumNotice turns them into
        // the dismissible notice bar.
        AutoAlbumService.Filled += ShowAutoAlbumNotice;

        // Иконка окна и логотип в заголовке — из папки Assets
        string assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        AppWindow.SetIcon(Path.Combine(assets, "AppIcon.ico"));
        TitleLogo.Source = new BitmapImage(new Uri(Path.Combine(assets, "AppIcon.png")));

        // Connection changes are queued onto this window's dispatcher before UpdateStatus runs.
        // The other three status events call UpdateStatus directly.
        AppServices.Connection.Changed += (_, _) => DispatcherQueue.TryEnqueue(UpdateStatus);
        AppServices.Library.StatusChanged += UpdateStatus;
        AppServices.Backup.Updated += UpdateStatus;
        AppServices.Upload.Updated += UpdateStatus;

        // Saved searches are filled once the NavigationView exists. Library changes rebuild the
        // sidebar albums, and the change key inside LoadSidebarAlbumsAsync makes repeated calls
        // cheap.
        Nav.Loaded += (_, _) => RefreshSavedSearches();
        AppServices.Library.LibraryChanged += () => LoadSidebarAlbumsAsync();
        Root.Loaded += Root_Loaded;

        // Кнопки мыши 4/5 и Alt+←/→ — назад/вперёд по страницам, в любом месте окна
        Root.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(Root_PointerPressed), handledEventsToo: true);
        // Hidden placement stops the Alt+arrow accelerators from appearing in tooltips of the root
        // element.
        Root.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        AddNavigationShortcut(Windows.System.VirtualKey.Left, GoBack);
        AddNavigationShortcut(Windows.System.VirtualKey.Right, GoForward);

        // The Closing handler can cancel the close while an upload or backup is running. Closed
        // runs only once the window really closes.
        AppWindow.Closing += AppWindow_Closing;
        AppWindow.Changed += (_, e) =>
        {
            // Presenter changes are included so that leaving the maximized state stores the
            // restored rectangle straight away.
            if (e.DidPositionChange || e.DidSizeChange || e.DidPresenterChange)
            {
                // развёрнутое и свёрнутое окно — не «обычные» размеры, в них норму не запоминаем
                RememberNormalBounds();
            }
        };
        // Placement is saved while the window data is still available, and then ExitProcess
        // schedules the forced exit.
        Closed += (_, _) =>
        {
            SavePlacement();
            ExitProcess();
        };
    }

    /// <summary>
    /// The sidebar shows at most this many recent albums under the Albums item.
    /// </summary>
    private const int SidebarAlbums = 10;
    /// <summary>
    /// While true, Nav_SelectionChanged ignores selection changes. This is set whenever code
    /// changes Nav.SelectedItem to mirror the current page, so the change does not trigger a second
    /// navigation.
    /// </summary>
    private bool _syncingSelection;

    /// <summary>
    /// Both properties are false when the presenter is not an OverlappedPresenter, which lets
    /// RememberNormalBounds record the bounds in that case.
    /// </summary>
    private bool IsMaximized =>
        AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Maximized;

    private bool IsMinimized =>
        AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized;

    // обычный (не развёрнутый и не свёрнутый) прямоугольник — его и восстанавливаем
    private RectInt32? _normalBounds;

    /// <summary>
    /// Records position and size only in the normal state. A maximized or minimized window keeps
    /// the last normal rectangle, and that rectangle is what SavePlacement stores.
    /// </summary>
    private void RememberNormalBounds()
    {
        if (!IsMaximized && !IsMinimized)
        {
            _normalBounds = new(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
        }
    }

    /// <summary>
    /// Demo mode ignores saved placement. A saved rectangle is used only if it is at least 400 by
    /// 300 and overlaps the display nearest to it. Otherwise the window gets a default size of 1440
    /// by 920.
    /// </summary>
    private void RestorePlacement()
    {
        WindowPlacement? placement = DemoMode.IsOn ? null : AppServices.Settings.Load().Window;
        RectInt32? bounds = placement is { Width: >= 400, Height: >= 300 }
            ? new RectInt32(placement.X, placement.Y, placement.Width, placement.Height)
            : null;

        // DisplayArea.GetFromRect with the Nearest fallback always returns some display. The
        // Overlaps check on its outer bounds is what rejects rectangles lying fully outside it,
        // for example on a display that is no longer attached.
        if (bounds is { } b
            && DisplayArea.GetFromRect(b, DisplayAreaFallback.Nearest) is { } display
            && Overlaps(b, display.OuterBounds))
        {
            // монитор мог отключиться: окно возвращается в видимую область
            RectInt32 area = display.WorkArea;
            // Keeps at least 120 px of the window horizontally inside the work area. Example: a
            // work area with X=0 and width 1920 and a saved window 1000 wide at X=3000 clamps to
            // X=1800, leaving 120 px visible. At X=-2000 it clamps to -880, again leaving 120 px
            // visible. Because the width is at least 400, the lower bound never exceeds the upper
            // one.
            int x = Math.Clamp(b.X, area.X - b.Width + 120, area.X + area.Width - 120);
            // The top edge is kept inside the work area and at least 60 px above its bottom, so
            // the title bar stays reachable.
            int y = Math.Clamp(b.Y, area.Y, area.Y + area.Height - 60);
            // Width and height are also capped at the work area size, so a rectangle saved on a
            // larger display fits the current one.
            AppWindow.MoveAndResize(new RectInt32(x, y, Math.Min(b.Width, area.Width), Math.Min(b.Height, area.Height)));
        }
        else
        {
            AppWindow.Resize(new SizeInt32(1440, 920));
        }

        // Records the restored or default rectangle before maximizing, so a later save still has
        // normal bounds to store.
        RememberNormalBounds();
        // The window is maximized only when the saved rectangle was accepted; a rejected or
        // missing placement always opens in the normal state.
        if (placement?.Maximized == true && bounds is not null && AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Maximize();
        }
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only touch do not overlap. Example: a =
    /// (0,0,100,100) and b = (100,0,50,50) gives 100 &lt; 100, which is false.
    /// </summary>
    private static bool Overlaps(RectInt32 a, RectInt32 b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    /// <summary>
    /// Called from Closed. It does nothing in demo mode, and nothing if no normal bounds were ever
    /// recorded.
    /// </summary>
    private void SavePlacement()
    {
        if (DemoMode.IsOn)
        {
            return;
        }

        // Picks up the final rectangle if the window is in the normal state; when maximized, the
        // last normal rectangle from _normalBounds is kept.
        RememberNormalBounds();
        if (_normalBounds is not { } b)
        {
            return;
        }

        try
        {
            // The normal rectangle is stored together with the maximized flag, so RestorePlacement
            // can reopen at the normal size and then maximize.
            AppServices.Settings.Current.Window = new WindowPlacement(b.X, b.Y, b.Width, b.Height, IsMaximized);
            AppServices.Settings.Save();
        }
        catch (Exception)
        {
            // не сохранилось — в следующий раз откроемся с размерами по умолчанию, не страшно
        }
    }

    /// <summary>
    /// Закрытие, пока идёт загрузка или резервное копирование, — только после вопроса. В простое
    /// окно закрывается сразу, как любая другая программа.
    /// </summary>
    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Both flags are read once, so the dialog text and the decision use the same snapshot.
        bool uploading = AppServices.Upload.IsRunning;
        bool backing = AppServices.Backup.IsRunning;
        // No dialog is shown when the user already confirmed, when nothing is running, or when the
        // XAML root is gone; in those cases the close proceeds.
        if (!_closeConfirmed && (uploading || backing) && Root.XamlRoot is not null)
        {
            args.Cancel = true;
            // A second close attempt while the dialog is open stays cancelled and does not open
            // another dialog.
            if (_closeDialogOpen)
            {
                return;
            }

            // The message names whichever jobs are running: both jobs, only the upload, or only
            // the backup.
            string work = uploading && backing ? "Идут загрузка фото и резервное копирование"
                : uploading ? "Идёт загрузка фото в Immich" : "Идёт резервное копирование";
            ContentDialog dialog = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Прервать и выйти?",
                Content = work + ". Если закрыть PhotoDesk сейчас, работа остановится и продолжится "
                    + "с того же места при следующем запуске.",
                PrimaryButtonText = "Прервать и выйти",
                CloseButtonText = "Продолжить работу",
                DefaultButton = ContentDialogButton.Close,
            };
            // The flag is cleared in finally, so a failing ShowAsync cannot block later close
            // attempts.
            _closeDialogOpen = true;
            ContentDialogResult answer;
            try
            {
                answer = await dialog.ShowAsync();
            }
            finally
            {
                _closeDialogOpen = false;
            }

            // Any answer other than the primary button, including dismissing the dialog, leaves
            // the window open and the work running.
            if (answer == ContentDialogResult.Primary)
            {
                AppServices.Upload.Stop();
                AppServices.Backup.Stop();
                // Set before Close so the confirmation check is skipped if the close comes back
                // through this handler.
                _closeConfirmed = true;
                Close();
            }
        }
    }

    /// <summary>Всем работам — просьба остановиться, затем выход: если одна застряла, процесс
    /// всё равно закроется через 1,5 сек.</summary>
    private static void ExitProcess()
    {
        // Stop requests are sent to upload, backup, prefetch and stamps. An exception from any of
        // them is swallowed, so the exit below is always scheduled.
        try
        {
            AppServices.Upload.Stop();
            AppServices.Backup.Stop();
            AppServices.Library.CancelPrefetch();
            AppServices.Stamps.Stop();
        }
        catch (Exception)
        {
            // остановка не удалась — процесс всё равно завершится ниже
        }

        // The exit runs on the thread pool after 1500 ms whether or not the jobs have finished,
        // which gives them a short window to stop on their own.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            Environment.Exit(0);
        });
    }

    /// <summary>
    /// All page changes in the window go through this frame navigation; ContentFrame_Navigated then
    /// updates the sidebar selection.
    /// </summary>
    public void Navigate(Type page, object? parameter = null) => ContentFrame.Navigate(page, parameter);

    /// <summary>
    /// Set only after the user agrees to stop running work. It lets the next close pass
    /// AppWindow_Closing without asking again.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// True while the close confirmation dialog is shown; it prevents a second dialog from being
    /// stacked on top.
    /// </summary>
    private bool _closeDialogOpen;

    /// <summary>
    /// Album of the first auto-album result, opened by the notice's action button.
    /// </summary>
    private string? _noticeAlbumId;
    /// <summary>
    /// One-shot timer that hides the notice; it is created on first use and reused afterwards.
    /// </summary>
    private DispatcherQueueTimer? _noticeTimer;

    /// <summary>
    /// Expects at least one result, because the first result's album is kept for the action button.
    /// Example with two results, A with 3 added and B with 5: "В альбом «A» добавлено
    /// &lt;Ru.Photos(3)&gt;, в «B» — &lt;Ru.Photos(5)&gt;." Only the first part carries the full
    /// phrase.
    /// </summary>
    private void ShowAutoAlbumNotice(IReadOnlyList<AutoAlbumResult> results)
    {
        string parts = string.Join(", ", results.Select((r, i) =>
            i == 0 ? "В альбом «" + r.AlbumName + "» добавлено " + Ru.Photos(r.Added)
                : "в «" + r.AlbumName + "» — " + Ru.Photos(r.Added)));
        NoticeBar.Title = "";
        NoticeBar.Message = parts + ".";
        _noticeAlbumId = results[0].AlbumId;
        NoticeAction.Visibility = Visibility.Visible;
        NoticeBar.IsOpen = true;
        _noticeTimer ??= CreateNoticeTimer();
        // Stopping before starting restarts the countdown, so each new notice stays for a full 8
        // seconds.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private DispatcherQueueTimer CreateNoticeTimer()
    {
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(8);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => NoticeBar.IsOpen = false;
        return timer;
    }

    /// <summary>
    /// The album is looked up again by id at click time. If it is no longer in the library, the
    /// notice simply closes.
    /// </summary>
    private async void NoticeAction_Click(object sender, RoutedEventArgs e)
    {
        NoticeBar.IsOpen = false;
        string? id = _noticeAlbumId;
        if (id is null)
        {
            return;
        }

        AlbumDto? album = (await AppServices.Library.GetAlbumsAsync()).FirstOrDefault(a => a.Id == id);
        if (album is not null)
        {
            Navigate(typeof(TimelinePage), TimelineArgs.ForAlbum(album));
        }
    }

    /// <summary>Сначала назад внутри страницы (если она это умеет), иначе — назад по истории.</summary>
    public void GoBack()
    {
        // The page gets the first chance, for example to step back inside its own state. The frame
        // history is used only when the page cannot handle the step or is not an IBackHandler.
        if (ContentFrame.Content is IBackHandler { } page && page.TryGoBack())
        {
            return;
        }

        if (ContentFrame.CanGoBack)
        {
            ContentFrame.GoBack();
        }
    }

    /// <summary>Сначала вперёд внутри страницы (если она это умеет), иначе — вперёд по истории.</summary>
    public void GoForward()
    {
        // Mirrors GoBack, with the page first and then frame history.
        if (ContentFrame.Content is IBackHandler { } page && page.TryGoForward())
        {
            return;
        }

        if (ContentFrame.CanGoForward)
        {
            ContentFrame.GoForward();
        }
    }

    /// <summary>
    /// X button 1 is the mouse back button and X button 2 is forward. The event is marked handled
    /// only when one of them was pressed, so other presses continue routing normally.
    /// </summary>
    private void Root_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        Microsoft.UI.Input.PointerPointProperties props = e.GetCurrentPoint(Root).Properties;
        if (props.IsXButton1Pressed)
        {
            GoBack();
        }
        else if (props.IsXButton2Pressed)
        {
            GoForward();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Adds an Alt+key accelerator on the root, so the shortcut works wherever focus is inside the
    /// window.
    /// </summary>
    private void AddNavigationShortcut(Windows.System.VirtualKey key, Action action)
    {
        Microsoft.UI.Xaml.Input.KeyboardAccelerator accelerator = new()
        {
            Key = key,
            Modifiers = Windows.System.VirtualKeyModifiers.Menu,
        };
        accelerator.Invoked += (_, e) =>
        {
            action();
            // Marking the event handled keeps the key press from reaching focused controls as
            // well.
            e.Handled = true;
        };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>system / light / dark — элементы страниц светлеют и темнеют вместе с окном.</summary>
    public void ApplyTheme(string theme)
    {
        // Any value other than "light" or "dark" falls back to the system theme.
        Root.RequestedTheme = theme switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };

        // кнопки свернуть/развернуть/закрыть перекрашиваются вместе с темой окна
        bool dark = Root.ActualTheme == ElementTheme.Dark;
        AppWindowTitleBar tb = AppWindow.TitleBar;
        tb.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
        tb.ButtonHoverForegroundColor = dark ? Colors.White : Colors.Black;
        // Hover and pressed backgrounds are translucent overlays: white at alpha 32 and 48 on
        // dark, black at alpha 24 and 40 on light. The inactive foreground uses alpha 128.
        tb.ButtonHoverBackgroundColor = dark ? ColorHelper.FromArgb(32, 255, 255, 255) : ColorHelper.FromArgb(24, 0, 0, 0);
        tb.ButtonPressedForegroundColor = dark ? Colors.White : Colors.Black;
        tb.ButtonPressedBackgroundColor = dark ? ColorHelper.FromArgb(48, 255, 255, 255) : ColorHelper.FromArgb(40, 0, 0, 0);
        tb.ButtonInactiveForegroundColor = dark ? ColorHelper.FromArgb(128, 255, 255, 255) : ColorHelper.FromArgb(128, 0, 0, 0);
    }

    /// <summary>«Погружение»: боковое меню на время скрыто.</summary>
    public void SetImmersive(bool immersive)
    {
        // Only the pane is hidden; the frame and its navigation history are left as they are.
        Nav.IsPaneVisible = !immersive;
    }

    /// <summary>
    /// Подключиться с сохранёнными настройками. При успехе запоминает пользователя и открывает
    /// его библиотеку. null — успех, иначе текст ошибки.
    /// </summary>
    public async Task<string?> ConnectAsync()
    {
        // The status is set to orange "connecting" before the await. UpdateStatus at the end
        // replaces it with the real route.
        SettingsStore store = AppServices.Settings;
        StatusText.Text = "Подключение…";
        StatusDot.Fill = new SolidColorBrush(Colors.Orange);
        // Returns null on success, or the error text otherwise. The user's library is opened only
        // when the connection also reports a user.
        string? error = await AppServices.Connection.ConnectAsync(store.Current, store.GetCredentials());
        if (error is null && AppServices.Connection.User is { } u)
        {
            // последний пользователь — его библиотека откроется при следующем запуске ещё до подключения
            if (store.Current.LastUserId != u.Id)
            {
                store.Current.LastUserId = u.Id;
                store.Save();
            }

            AppServices.Library.OpenForUser(u.Id);
            await LoadSidebarAlbumsAsync();
        }

        UpdateStatus();
        return error;
    }

    /// <summary>
    /// Runs once the root has loaded. It applies the theme and starts the services before any page
    /// is shown, then picks the first page.
    /// </summary>
    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        // Needs the XamlRoot and layout, which are available now, to size the caption column and
        // the search box's passthrough region.
        UpdateTitleBarRegions();

        AppSettings settings = AppServices.Settings.Load();
        ApplyTheme(settings.Theme);

        // системная тема подхватывается, пока выбрано «как в системе»
        Root.ActualThemeChanged += (_, _) => ApplyTheme(AppServices.Settings.Current.Theme);
        Ratings.Start();

        string? userId = settings.LastUserId;
        if (userId is not null)
        {
            // Opens the cached library of the last user before connecting, so data is available
            // even offline.
            AppServices.Library.OpenForUser(userId);
        }

        // Every service is started with this window's dispatcher. The preview limit check is
        // fire-and-forget.
        AppServices.Library.Start(DispatcherQueue);
        AppServices.Backup.Start(DispatcherQueue);
        AppServices.Upload.Start(DispatcherQueue);
        AppServices.Stamps.Start(DispatcherQueue);
        _ = AppServices.Library.EnforcePreviewLimitAsync();

        // Demo mode skips the update check, credentials and connection entirely.
        if (DemoMode.IsOn)
        {
            await StartDemoAsync();
            return;
        }

        // A setup counts as configured only with stored credentials and at least one of the local
        // or external URLs. Otherwise the welcome wizard opens.
        bool configured = !AppServices.Settings.GetCredentials().IsEmpty
            && (!string.IsNullOrWhiteSpace(settings.LocalUrl) || !string.IsNullOrWhiteSpace(settings.ExternalUrl));
        // Fire-and-forget: the update check waits 8 seconds and then repeats daily for the life of
        // the window.
        _ = CheckForUpdateAsync();
        if (!configured)
        {
            UpdateStatus();
            ShowWelcome();
            return;
        }

        string? error = await ConnectAsync();
        // A failed connect still opens the home page when cached data exists.
        if (error is not null && !AppServices.Library.HasData)
        {
            // подключиться не удалось, а кэша ещё нет — сразу в настройки
            Navigate(typeof(SettingsPage));
            return;
        }

        await LoadSidebarAlbumsAsync();
        Navigate(typeof(HomePage));
        // Sync runs only after a successful connect; offline, the cached data is shown as it is.
        if (error is null)
        {
            await AppServices.Library.SyncNowAsync();
        }
    }

    /// <summary>Мастер первого запуска: меню и поиск скрыты.</summary>
    public void ShowWelcome()
    {
        // The sidebar pane and search box are hidden so the wizard cannot be left through them;
        // FinishWelcomeAsync brings both back.
        Nav.IsPaneVisible = false;
        SearchBox.Visibility = Visibility.Collapsed;
        Navigate(typeof(WelcomePage));
    }

    /// <summary>Мастер закончил: обычный интерфейс и главная страница.</summary>
    public async Task FinishWelcomeAsync()
    {
        Nav.IsPaneVisible = true;
        SearchBox.Visibility = Visibility.Visible;
        await LoadSidebarAlbumsAsync();
        Navigate(typeof(HomePage));

        // кнопкой «назад» в мастер не вернуться
        ContentFrame.BackStack.Clear();
    }

    /// <summary>Тихая проверка новой версии при старте и раз в сутки; диалога нет — баннер наверху, пропущенная версия не показывается.</summary>
    private async Task CheckForUpdateAsync()
    {
        // Without a configured update source the loop never starts.
        if (!AppServices.Updates.IsConfigured)
        {
            return; // в комплекте нет адреса обновлений — тихо, ошибок не бывает
        }

        await Task.Delay(TimeSpan.FromSeconds(8));
        while (true)
        {
            try
            {
                UpdateInfo? info = await AppServices.Updates.CheckAsync();
                // Only the exact version stored as skipped is suppressed; any other version is
                // shown again.
                if (info is not null && info.Version != AppServices.Settings.Current.SkippedUpdate)
                {
                    ShowUpdate(info);
                }
            }
            catch (Exception)
            {
                // нет связи — следующая попытка через сутки
            }

            // The 24-hour wait follows every attempt, whether it succeeded, found nothing or
            // failed.
            await Task.Delay(TimeSpan.FromHours(24));
        }
    }

    /// <summary>
    /// The offered update, read by the install and skip buttons.
    /// </summary>
    private UpdateInfo? _update;

    /// <summary>
    /// Resets every part of the bar, since an earlier failed install may have left it in the error
    /// state with the skip button hidden.
    /// </summary>
    public void ShowUpdate(UpdateInfo info)
    {
        _update = info;
        UpdateBar.Title = "Доступна новая версия PhotoDesk " + info.Version;
        // Falls back to a generic message when the release notes are empty.
        UpdateBar.Message = info.Notes.Length > 0 ? info.Notes : "Обновление займёт около минуты, программа перезапустится сама.";
        UpdateBar.Severity = InfoBarSeverity.Informational;
        UpdateButton.IsEnabled = true;
        SkipUpdateButton.Visibility = Visibility.Visible;
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateBar.IsOpen = true;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if no update has been offered.
        if (_update is not { } info)
        {
            return;
        }

        // Disabling the button and hiding skip prevents a second install or a skip during the
        // download.
        UpdateButton.IsEnabled = false;
        SkipUpdateButton.Visibility = Visibility.Collapsed;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateBar.Message = "Загрузка обновления…";
        try
        {
            // Progress values are written straight to the bar's Value.
            await AppServices.Updates.InstallAsync(info, new Progress<double>(v => UpdateProgress.Value = v));
            UpdateBar.Message = "Устанавливается — PhotoDesk сейчас закроется и запустится снова.";
            await Task.Delay(800);
            // After a short pause to show the message, the window closes, which saves placement
            // and exits the process through the Closed handler.
            Close();
        }
        catch (Exception ex)
        {
            // On failure the button is enabled again for a retry, while skip stays hidden until
            // the next ShowUpdate.
            UpdateBar.Severity = InfoBarSeverity.Error;
            UpdateBar.Message = "Не удалось обновить: " + ex.Message;
            UpdateButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void SkipUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_update is { } info)
        {
            // The version is stored so CheckForUpdateAsync stops offering it; the bar closes in
            // either case.
            AppServices.Settings.Current.SkippedUpdate = info.Version;
            AppServices.Settings.Save();
        }

        UpdateBar.IsOpen = false;
    }

    /// <summary>Демо-режим: минуя мастер и настройки, сразу открывается выбранный экран на демо-архиве.</summary>
    private async Task StartDemoAsync()
    {
        // Opens a fixed demo user's library and switches the connection into demo mode before any
        // page loads, so the status strip already shows the demo state.
        Title = "PhotoDesk (демо)";
        AppServices.Library.OpenForUser("d0e1a2b3-0000-4000-8000-000000000001");
        AppServices.Connection.UseDemo();
        UpdateStatus();
        await LoadSidebarAlbumsAsync();
        // Each value of DemoMode.StartPage maps to one page and its arguments. An unknown value
        // opens the home page.
        switch (DemoMode.StartPage)
        {
            case "photos":
                Navigate(typeof(TimelinePage), TimelineArgs.AllPhotos);
                break;
            case "search":
                Navigate(typeof(SearchPage), new SearchArgs(new SearchFilter(), null));
                break;
            case "map":
                Navigate(typeof(MapPage));
                break;
            case "albums":
                Navigate(typeof(AlbumsPage));
                break;
            case "birthdays":
                Navigate(typeof(BirthdaysPage));
                break;
            case "settings":
                Navigate(typeof(SettingsPage));
                break;
            case "card":
                Navigate(typeof(BirthdayCardPage));
                break;
            case "datefix":
                Navigate(typeof(DateFixPage));
                break;
            case "stamps":
                Navigate(typeof(DateFixPage), DateFixPage.StampsMode);
                break;
            case "duplicates":
                Navigate(typeof(DuplicatesPage));
                break;
            case "finder":
                Navigate(typeof(FinderPage));
                break;
            case "people":
                Navigate(typeof(PeoplePage));
                break;
            case "people-dups":
                Navigate(typeof(PeoplePage), PeoplePage.DuplicatesTab);
                break;
            case "gift-album":
                // первый человек из сводки
                PersonSummary? person = (await AppServices.Library.GetPeopleSummaryAsync(1)).FirstOrDefault();
                Navigate(typeof(GiftAlbumPage), person?.Id);
                break;
            case "desk":
            case "desk-picture":
                // воспоминания «в этот день»
                IEnumerable<MemoryDto> memories = await AppServices.Library.GetOnThisDayAsync(DateOnly.FromDateTime(DateTime.Now));
                // Keeps only memories that have both a year and at least one asset. They are
                // turned into pairs of year and asset ids, and the desk page opens at index 0.
                var desk = memories.Where(m => m.Data.Year is not null && m.Assets.Count > 0)
                    .Select(m => (Year: m.Data.Year!.Value,
                                  Assets: (IReadOnlyList<string>)m.Assets.Select(a => a.Id).ToList()))
                    .ToList();
                Navigate(typeof(DeskPage), new DeskArgs(desk, 0, ShowPicture: DemoMode.StartPage == "desk-picture"));
                break;
            case "scan":
            case "scan-results":
                Navigate(typeof(ScanPage));
                break;
            case "upload":
                Navigate(typeof(UploadPage));
                // Upload and backup are started without awaiting, so the page is shown while they
                // run.
                AppServices.Upload.RunAsync();
                break;
            case "backup":
                Navigate(typeof(BackupPage));
                AppServices.Backup.StartBackupAsync();
                break;
            case "viewer":
            case "cull":
            case "crop":
            case "enhance":
                var assets = (await AppServices.Library.QueryTimelineAsync(TimelineQuery.AllPhotos)).Select(a => a.Id).ToList();
                if (DemoMode.StartPage == "cull")
                {
                    // Culling uses at most the first 40 photos of the timeline.
                    Navigate(typeof(CullPage), new CullArgs(assets.Take(40).ToList(), "Фото"));
                }
                else
                {
                    // кадр, с которого открывается просмотр, можно задать файлом demo-showcase.txt
                    string showcasePath = Path.Combine(SettingsStore.DataDir, "demo-showcase.txt");
                    // The file holds an asset id. If the file is missing or the id is not among
                    // the assets, IndexOf gives -1 and Math.Max turns it into 0. Example: an id
                    // found at position 12 opens the viewer at 12.
                    int startIndex = File.Exists(showcasePath) ? assets.IndexOf(File.ReadAllText(showcasePath).Trim()) : -1;
                    Navigate(typeof(ViewerPage), new ViewerArgs(assets, Math.Max(0, startIndex)));
                }

                break;
            default:
                Navigate(typeof(HomePage));
                break;
        }
    }

    /// <summary>
    /// Re-measures whenever the title bar resizes, since the search box can move or change size.
    /// </summary>
    private void TitleBar_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateTitleBarRegions();

    /// <summary>
    /// Works in two coordinate spaces. AppWindow insets and non-client regions use physical pixels,
    /// while XAML layout uses scaled units.
    /// </summary>
    private void UpdateTitleBarRegions()
    {
        if (TitleBar.XamlRoot is null)
        {
            return;
        }

        // Example: a RightInset of 276 physical pixels at scale 1.5 gives a 184-unit column,
        // reserving exactly the caption buttons' width.
        double scale = TitleBar.XamlRoot.RasterizationScale;
        CaptionButtonsColumn.Width = new GridLength(AppWindow.TitleBar.RightInset / scale);

        // поле поиска принимает щелчки, а не перетаскивает окно
        Windows.Foundation.Rect box = SearchBox.TransformToVisual(null)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, SearchBox.ActualWidth, SearchBox.ActualHeight));
        var search = new Windows.Graphics.RectInt32(
            (int)Math.Round(box.X * scale), (int)Math.Round(box.Y * scale),
            (int)Math.Round(box.Width * scale), (int)Math.Round(box.Height * scale));
        // Registering the box as the only passthrough rectangle lets it take clicks while the rest
        // of the title bar still drags the window.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(
            NonClientRegionKind.Passthrough, [search]);
    }

    private async void SearchBox_TextChanged(
        AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Text set by code, for example the clear after a submitted query, does not trigger a
        // suggestion lookup.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        string text = sender.Text;
        List<Suggestion> items = await AppServices.Library.SuggestAsync(text);
        // Example: if the user types "mo" and then "mos", results for "mo" that arrive after the
        // change are dropped, and only the matching lookup fills the list.
        if (sender.Text == text)
        {
            sender.ItemsSource = items; // только если текст за время запроса не сменился
        }
    }

    private void SearchBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
    }

    private async void SearchBox_QuerySubmitted(
        AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Closes the suggestion list before navigating.
        sender.ItemsSource = null;
        // A chosen suggestion takes precedence over the typed text. Persons become a person filter
        // and places a city filter, while albums are looked up by id and are skipped if they are
        // gone.
        if (args.ChosenSuggestion is Suggestion suggestion)
        {
            switch (suggestion.Kind)
            {
                case SuggestionKind.Person:
                    Navigate(typeof(SearchPage), new SearchArgs(new SearchFilter { PersonIds = [suggestion.Id] }));
                    break;
                case SuggestionKind.Place:
                    Navigate(typeof(SearchPage), new SearchArgs(new SearchFilter { City = suggestion.Id }));
                    break;
                case SuggestionKind.Album:
                    AlbumDto? album = (await AppServices.Library.GetAlbumsAsync()).FirstOrDefault(a => a.Id == suggestion.Id);
                    if (album is not null)
                    {
                        Navigate(typeof(TimelinePage), TimelineArgs.ForAlbum(album));
                    }

                    break;
            }
        }
        else if (!string.IsNullOrWhiteSpace(args.QueryText))
        {
            // Free text is trimmed; a blank or whitespace-only query does not navigate.
            Navigate(typeof(SearchPage), new SearchArgs(new SearchFilter { Text = args.QueryText.Trim() }));
        }

        sender.Text = ""; // следующий поиск начинается с пустого поля
    }

    /// <summary>Сохранённые поиски под пунктом «Поиск» — собственный список, берётся из настроек.</summary>
    public void RefreshSavedSearches(string? selectTag = null)
    {
        SearchItem.MenuItems.Clear();
        foreach (SavedSearch saved in AppServices.Settings.Current.SavedSearches.OrderBy(s => s.Name))
        {
            SearchItem.MenuItems.Add(new NavigationViewItem
            {
                Content = saved.Name,
                Tag = "saved:" + saved.Name,
                DataContext = saved,
                Icon = new FontIcon { Glyph = "\xE734" }, // избранное
            });
        }

        // свернуть и развернуть — чтобы подменю перерисовалось
        SearchItem.IsExpanded = false;
        SearchItem.IsExpanded = true;
        if (selectTag is not null && FindItem(Nav.MenuItems, selectTag) is { } item)
        {
            // The flag stops Nav_SelectionChanged from navigating again when the item is selected
            // from code.
            _syncingSelection = true;
            Nav.SelectedItem = item;
            _syncingSelection = false;
        }
    }

    // ----- строка состояния: подключение + синхронизация -----

    private void UpdateStatus()
    {
        ConnectionManager connection = AppServices.Connection;
        LibraryService library = AppServices.Library;

        (string text, Brush dot) = connection.Route switch
        {
            ConnectionRoute.Local => ("Локальная сеть", new SolidColorBrush(ColorHelper.FromArgb(255, 63, 185, 80))),
            ConnectionRoute.External => ("Через интернет", new SolidColorBrush(ColorHelper.FromArgb(255, 59, 130, 246))),
            _ => library.HasData
                ? ("Офлайн · из кэша", new SolidColorBrush(Colors.Orange))
                : ("Нет подключения", new SolidColorBrush(Colors.Gray)),
        };
        StatusText.Text = text;
        StatusDot.Fill = dot;

        // The spinner starts from library activity. When the library is idle and no sync error is
        // set, UploadStatusText and then possibly BackupStatusText may overwrite it from their own
        // pause state.
        StatusBusy.IsActive = library.Activity != LibraryActivity.Idle;
        // Priority order: sync, thumbnail prefetch, last sync error, upload status, backup status.
        // The backup status and its overdue badge are reached only when nothing before them
        // produced text.
        StatusActivity.Text = library.Activity switch
        {
            LibraryActivity.Syncing => library.HasData ? "Синхронизация…" : $"Первая синхронизация: {library.SyncedRecords:N0}",
            LibraryActivity.Prefetching => $"Миниатюры {library.PrefetchDone:N0} из {library.PrefetchTotal:N0}",
            _ => library.LastError is not null ? "⚠ Синхронизация не удалась"
                : UploadStatusText() is { Length: > 0 } u ? u : BackupStatusText(),
        };
        // The activity line is hidden when the chosen text is empty.
        StatusActivity.Visibility = Ui.Visible(StatusActivity.Text.Length > 0);
        // The full error text appears as a tooltip; when LastError is null the tooltip is cleared.
        ToolTipService.SetToolTip(StatusActivity, library.LastError);

        UserCard.Visibility = connection.User is null ? Visibility.Collapsed : Visibility.Visible;
        UserName.Text = connection.User?.Name ?? "";
        UserPicture.DisplayName = connection.User?.Name ?? "";
        ServerText.Text = connection.User is null
            ? "" : $"{connection.User.Email} · Immich {connection.ServerVersion}";
    }

    /// <summary>
    /// Returns an empty string rather than null when there is nothing to report, so the caller's
    /// length check falls through to backup.
    /// </summary>
    private string? UploadStatusText()
    {
        UploadService upload = AppServices.Upload;
        if (!upload.IsRunning)
        {
            int awaiting = upload.Progress.Snapshot().AwaitingConfirmation;
            // A stopped upload still reports files waiting for confirmation, if there are any.
            return awaiting > 0 ? $"Загрузка: ждёт подтверждения ({awaiting:N0})" : "";
        }

        StatusBusy.IsActive = !upload.Pause.IsPaused;
        var progress = upload.Progress.Snapshot();
        if (upload.Pause.IsPaused)
        {
            return "Загрузка на паузе";
        }

        // A total of zero or less is shown as the file-checking phase. Otherwise it shows uploaded
        // out of total, for example "Загрузка 120 из 400".
        return progress.ToUpload <= 0 ? "Проверка файлов для загрузки…" : $"Загрузка {progress.Uploaded:N0} из {progress.ToUpload:N0}";
    }

    // ----- перетаскивание файлов на окно — сразу к загрузке -----

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for dragged files or folders; other data gets no accepted
        // operation.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Загрузить в Immich";
        }
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        // The deferral keeps the drop pending while the items are read asynchronously.
        DragOperationDeferral deferral = e.GetDeferral();
        IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
        deferral.Complete();
        // Items without a file-system path are skipped; if none remain, nothing happens.
        var paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (paths.Count > 0)
        {
            Navigate(typeof(UploadPage), new UploadArgs(paths));
        }
    }

    /// <summary>
    /// Also updates the overdue badge, which shows only when the backup is overdue and not running.
    /// </summary>
    private string? BackupStatusText()
    {
        BackupService backup = AppServices.Backup;
        BackupBadge.Visibility = Ui.Visible(backup.IsOverdue && !backup.IsRunning);
        if (!backup.IsRunning)
        {
            return "";
        }

        StatusBusy.IsActive = !backup.Pause.IsPaused;
        BackupProgress progress = backup.Progress;
        // Whole percent of bytes copied. Example: 512 of 2048 bytes gives " 25%". With nothing to
        // copy, no percentage is shown.
        string percent = progress.BytesToCopy > 0 ? $" {100.0 * progress.BytesCopied / progress.BytesToCopy:0}%" : "";
        return backup.Pause.IsPaused
            ? "Резервная копия на паузе"
            : backup.Job == BackupJob.Verify ? "Проверка копии…" + percent : "Резервная копия" + percent;
    }

    // ----- боковое меню -----

    private string? _sidebarAlbumsKey;

    /// <summary>Последние альбомы из кэша по дате изменения: недавно пополненные наверху.</summary>
    private async Task LoadSidebarAlbumsAsync()
    {
        List<AlbumDto> albums;
        try
        {
            // Sorts by the latest asset change, falling back to the album's update time. Albums
            // with neither timestamp use DateTime.MinValue and sort last.
            albums = (await AppServices.Library.GetAlbumsAsync())
                .OrderByDescending(a => a.LastModifiedAssetTimestamp ?? a.UpdatedAt ?? DateTime.MinValue)
                .Take(SidebarAlbums).ToList();
        }
        catch (Exception)
        {
            return; // кэш недоступен — меню без альбомов
        }

        // меню перестраиваем, только когда набор альбомов действительно изменился
        string key = string.Join("|", albums.Select(a => a.Id + a.AlbumName + a.AlbumThumbnailAssetId));
        if (key == _sidebarAlbumsKey)
        {
            return;
        }

        _sidebarAlbumsKey = key;
        AlbumsItem.MenuItems.Clear();
        foreach (AlbumDto album in albums)
        {
            // The placeholder icon and the cover share one grid cell. The icon shows until the
            // cover loads, and it stays if the album has no cover.
            var cover = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            var coverHost = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new(6),
                Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
                Child = new Grid
                {
                    Children =
                    {
                        new FontIcon { Glyph = "\xE8B9", FontSize = 14, Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"] },
                        cover,
                    },
                },
            };
            var row = new Grid
            {
                ColumnSpacing = 12,
                Margin = new(-8, 4, 0, 4),
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                Children =
                {
                    coverHost,
                    new TextBlock { Text = album.AlbumName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            };
            // Puts the album name in the star-sized second column next to the cover.
            Grid.SetColumn((TextBlock)row.Children[1], 1);
            var item = new NavigationViewItem
            {
                Content = row,
                Tag = "album:" + album.Id,
                DataContext = album,
            };
            ToolTipService.SetToolTip(item, album.AlbumName); // ужатый заголовок всплывает целиком
            AlbumsItem.MenuItems.Add(item);
            // Covers load fire-and-forget, so the menu appears without waiting for the thumbnails.
            _ = LoadAlbumCoverAsync(cover, album);
        }

        // развёрнутое подменю сворачиваем и разворачиваем заново, чтобы оно перерисовалось
        if (AlbumsItem.IsExpanded)
        {
            AlbumsItem.IsExpanded = false;
            AlbumsItem.IsExpanded = true;
        }
    }

    /// <summary>
    /// Albums without a thumbnail id keep the placeholder. Otherwise the thumbnail bytes are
    /// fetched and passed to ImageLoader with 96.
    /// </summary>
    private static async Task LoadAlbumCoverAsync(Image cover, AlbumDto album)
    {
        if (album.AlbumThumbnailAssetId is not { } id)
        {
            return;
        }

        cover.Source = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(id, MediaKind.Thumbnail), 96);
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selections made by code to mirror the current page are ignored here, so they do not
        // navigate again.
        if (_syncingSelection)
        {
            return;
        }

        if (args.IsSettingsSelected)
        {
            Navigate(typeof(SettingsPage));
            return;
        }

        // Items without a string tag, such as a group header, do nothing.
        if (args.SelectedItem is not NavigationViewItem { Tag: string tag } selectedItem)
        {
            return;
        }

        switch (tag)
        {
            case "home":
                Navigate(typeof(HomePage));
                break;
            case "photos":
                Navigate(typeof(TimelinePage), TimelineArgs.AllPhotos);
                break;
            case "favorites":
                Navigate(typeof(TimelinePage), TimelineArgs.Favorites);
                break;
            case "archive":
                Navigate(typeof(TimelinePage), TimelineArgs.Archive);
                break;
            case "trash":
                Navigate(typeof(TimelinePage), TimelineArgs.Trash);
                break;
            case "backup":
                Navigate(typeof(BackupPage));
                break;
            case "albums":
                Navigate(typeof(AlbumsPage));
                break;
            case "search":
                Navigate(typeof(SearchPage), new SearchArgs(new SearchFilter()));
                break;
            case "map":
                Navigate(typeof(MapPage));
                break;
            case "people":
                Navigate(typeof(PeoplePage));
                break;
            case "upload":
                Navigate(typeof(UploadPage));
                break;
            case "scan":
                Navigate(typeof(ScanPage));
                break;
            case "sharing":
                Navigate(typeof(PlaceholderPage), Placeholders.Sharing);
                break;
            case "utilities":
                Navigate(typeof(UtilitiesPage));
                break;
            case "locked":
                Navigate(typeof(PlaceholderPage), Placeholders.Locked);
                break;
            default:
                // Dynamic items use the object in their DataContext. A prefix match with the wrong
                // DataContext type leads to no navigation.
                if (tag.StartsWith("album:", StringComparison.Ordinal)
                    && selectedItem.DataContext is AlbumDto album)
                {
                    Navigate(typeof(TimelinePage), TimelineArgs.ForAlbum(album));
                }
                else if (tag.StartsWith("saved:", StringComparison.Ordinal)
                    && selectedItem.DataContext is SavedSearch saved)
                {
                    Navigate(typeof(SearchPage), new SearchArgs(saved.Filter, saved.Name));
                }

                break;
        }
    }

    /// <summary>Выделенный пункт меню — по тому, какая страница сейчас показана (кнопки назад/вперёд, прямой вход).</summary>
    private void ContentFrame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        if (e.SourcePageType == typeof(ViewerPage))
        {
            return; // просмотр открывается поверх и закрывается, пункт не меняет
        }

        // A parameter that implements INavTarget decides the tag, for example a specific album or
        // saved search. Otherwise the page type decides. Related pages share an item: the birthday
        // card goes under utilities, and restore pages go under backup.
        string? selected = e.Parameter is INavTarget { } target ? target.NavTag
            : e.SourcePageType == typeof(HomePage) ? "home"
            : e.SourcePageType == typeof(AlbumsPage) ? "albums"
            : e.SourcePageType == typeof(MapPage) ? "map"
            : e.SourcePageType == typeof(UploadPage) ? "upload"
            : e.SourcePageType == typeof(ScanPage) ? "scan"
            : e.SourcePageType == typeof(UtilitiesPage) || e.SourcePageType == typeof(BirthdayCardPage) ? "utilities"
            : e.SourcePageType == typeof(BackupPage) || e.SourcePageType == typeof(RestorePage) || e.SourcePageType == typeof(RestoreWizardPage) ? "backup"
            : e.SourcePageType == typeof(TimelinePage) ? "photos"
            : null;

        // The flag covers both assignments, so Nav_SelectionChanged does not push a second
        // navigation. If nothing matches, the previous selection stays.
        _syncingSelection = true;
        if (e.SourcePageType == typeof(SettingsPage))
        {
            Nav.SelectedItem = Nav.SettingsItem;
        }
        else if (selected is not null && FindItem(Nav.MenuItems, selected) is { } item)
        {
            Nav.SelectedItem = item;
        }

        _syncingSelection = false;
    }

    /// <summary>
    /// Depth-first search through menu items and their submenus; a parent is checked before its
    /// children, and the first match wins.
    /// </summary>
    private static NavigationViewItem? FindItem(
        IList<object> items, string tag)
    {
        foreach (NavigationViewItem item in items.OfType<NavigationViewItem>())
        {
            if (item.Tag as string == tag)
            {
                return item;
            }

            if (FindItem(item.MenuItems, tag) is { } child)
            {
                return child;
            }
        }

        return null;
    }
}
