/*
 * Code-behind for the page where the user queues photos and videos for upload, confirms or cancels
 * the queued batch, pauses or stops the job and manages watched folders. On navigation it
 * subscribes Render to the upload service's Updated event, loads the album list, draws the watched
 * folders and current state, then queues any paths passed as the navigation parameter. Files from
 * the file picker, the folder picker and drag-and-drop all go through AddAsync to the service's
 * AddManualAsync. Render redraws everything from one progress snapshot and throttles the queue
 * list reload. _albums is shared by the main album box and the watch dialog, with entry 0 standing
 * for no album.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core;
using PhotoDesk.Core.Settings;
using PhotoDesk.Core.Upload;
using PhotoDesk.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoDesk.Views;

public sealed partial class UploadPage : Page
{
    /// <summary>
    /// Caps the queue list; active items are listed before finished ones, so the finished ones are
    /// the first to be cut.
    /// </summary>
    private const int QueueRows = 300;

    /// <summary>
    /// Used for the duplicate and error counters; the other N0 interpolations format with the
    /// current culture.
    /// </summary>
    private static readonly CultureInfo RuCulture = new("ru-RU");

    /// <summary>
    /// Starting at MinValue makes the first Render's throttle check pass and reload the queue.
    /// </summary>
    private DateTime _queueRefreshed = DateTime.MinValue;
    /// <summary>
    /// Indices line up with the items of AlbumBox and of the watch dialog's combo box; entry 0 is
    /// (null, "Без альбома").
    /// </summary>
    private List<(string? Id, string Name)> _albums = new();

    public UploadPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Without this the handler stays attached to a page that is no longer shown, and a return
        // to the page adds a second one.
        AppServices.Upload.Updated -= Render;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Render is subscribed while the page is shown and removed in OnNavigatedFrom.
        AppServices.Upload.Updated += Render;
        // Awaited first so _albums and AlbumBox are filled before Render and before any paths are
        // queued.
        await LoadAlbumsAsync();
        RenderWatched();
        Render();

        // Only a parameter with a non-empty Paths list queues anything; a null parameter or an
        // empty list is skipped.
        if (e.Parameter is UploadArgs { Paths: { Count: > 0 } } a)
            await AddAsync(a.Paths);
    }

    private async Task LoadAlbumsAsync()
    {
        // A server that fails to answer leaves only "Без альбома" in the list.
        List<PhotoDesk.Core.Immich.AlbumDto> albums;
        // Any exception here falls back to an empty list instead of failing navigation.
        try { albums = await AppServices.Library.GetAlbumsAsync(); }
        catch (Exception) { albums = []; }
        // "Shared with me" albums aren't uploadable targets.
        _albums = [(null, "Без альбома"),
            .. albums.Where(a => !a.Shared).OrderBy(a => a.AlbumName).Select(a => ((string?)a.Id, a.AlbumName))];
        // The box shows names only; SelectedAlbumId maps the selected index back into _albums.
        AlbumBox.ItemsSource = _albums.Select(a => a.Name).ToList();
        AlbumBox.SelectedIndex = 0;
    }

    private async Task AddAsync(IReadOnlyList<string> paths)
    {
        MessageText.Text = "Ищем фото и видео…";
        // A count of zero means nothing new was queued; otherwise the searching text stays until
        // Render next replaces it.
        int queued = await AppServices.Upload.AddManualAsync(paths);
        if (queued == 0)
            MessageText.Text = "Новых файлов не найдено: всё выбранное уже в очереди или уже загружено.";
    }

    // MARK: - Picking and dropping

    private async void PickFiles_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (var ext in UploadEngine.Extensions) picker.FileTypeFilter.Add(ext);   // a filter key is required
        // Desktop WinUI pickers must be tied to the owner window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled picker returns no files, so nothing is queued.
        if (files.Count > 0) await AddAsync(files.Select(f => f.Path).ToList());
    }

    private async void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = await PickFolderAsync();
        // The folder path is passed as a single entry.
        if (folder != null) await AddAsync([folder]);
    }

    private static async Task<string?> PickFolderAsync()
    {
        // FolderPicker needs at least one entry in FileTypeFilter.
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        // Returns null when the user cancels.
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    private void Page_DragOver(object sender, DragEventArgs e)
    {
        // Data without storage items is left unaccepted, so such drops are refused.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Загрузить в Immich";
        e.Handled = true;
    }

    private async void Page_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.Handled = true;
        // The deferral keeps the drag data readable across the await and is completed before
        // queueing, so the drop ends without waiting for the scan.
        var deferral = e.GetDeferral();
        var items = await e.DataView.GetStorageItemsAsync();
        deferral.Complete();
        // Storage items with no file-system path are dropped from the list.
        await AddAsync(items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList());
    }

    /// <summary>
    /// Index 0 (no album) and -1 (nothing selected) both give a null album id.
    /// </summary>
    private string? SelectedAlbumId =>
        AlbumBox.SelectedIndex > 0 ? _albums[AlbumBox.SelectedIndex].Id : null;

    // MARK: - Upload

    private async void Confirm_Click(object sender, RoutedEventArgs e) =>
        await AppServices.Upload.ConfirmAsync(SelectedAlbumId);

    private async void CancelWaiting_Click(object sender, RoutedEventArgs e) =>
        await AppServices.Upload.CancelWaitingAsync();

    private void Render()
    {
        var service = AppServices.Upload;
        // Every progress field below is read from this one Snapshot() call.
        var p = service.Progress.Snapshot();
        bool running = service.IsRunning;

        // While running it shows paused or working; once stopped, a pending confirmation takes
        // priority over "Готово".
        StateText.Text = running
            ? (service.Pause.IsPaused ? "⏸ На паузе" : "Идёт работа…")
            : (p.AwaitingConfirmation > 0 ? "Ждёт подтверждения" : "Готово");
        PhaseText.Text = p.Phase switch
        {
            UploadPhase.Preparing => "Проверка файлов",
            UploadPhase.Uploading => "Загрузка",
            UploadPhase.WaitingForConfirmation => "Проверка завершена",
            UploadPhase.Done => "Загрузка завершена",
            UploadPhase.Stopped => "Остановлено",
            UploadPhase.Failed => "Не удалось",
            _ => "Нет активной загрузки"
        };
        // An empty progress message falls back to the hint about adding files.
        MessageText.Text = p.Message.Length > 0
            ? p.Message
            : "Добавьте файлы или папки — или настройте отслеживаемые папки ниже.";

        // The ready-count card.
        ConfirmCard.Visibility = Ui.Visible(!running && p.AwaitingConfirmation > 0);
        // The text is filled even while the card is hidden during a run, so it is current once the
        // card appears.
        if (p.AwaitingConfirmation > 0)
        {
            // With 120 hashed, 20 duplicates and 3 unsupported, the card reads "Проверено файлов:
            // 120. Уже есть в Immich: 20, не поддерживаются: 3." and then the new-file count and
            // size.
            ConfirmText.Text = $"Проверено файлов: {p.Hashed:N0}. Уже есть в Immich: {p.Duplicates:N0}"
                               + (p.Unsupported > 0 ? $", не поддерживаются: {p.Unsupported:N0}" : "")
                               + $".\nНовых к загрузке: {p.AwaitingConfirmation:N0} ({BackupPage.Size(p.AwaitingBytes)}).";
            ConfirmButtonText.Text = "Загрузить " + Ru.Photos(p.AwaitingConfirmation);
        }

        // Pause / resume.
        PauseButton.Visibility = StopButton.Visibility = Ui.Visible(running);
        PauseIcon.Glyph = service.Pause.IsPaused ? "\uE768" : "\uE769";
        // The label names the action the button will take, so it reads "Продолжить" while paused.
        PauseText.Text = service.Pause.IsPaused ? "Продолжить" : "Пауза";

        // Retry the given-up files.
        RetryButton.Visibility = Ui.Visible(!running && p.Failed > 0);

        // The statistics.
        Bar.IsIndeterminate = running && p.Phase == UploadPhase.Preparing;
        Bar.ShowPaused = service.Pause.IsPaused;
        // For example 30 MB sent of 120 MB gives 0.25, and Min keeps it at most 1; with nothing to
        // send, only Done shows a full bar.
        Bar.Value = p.BytesToSend > 0 ? Math.Min(1, (double)p.BytesSent / p.BytesToSend)
            : p.Phase == UploadPhase.Done ? 1 : 0;
        // Shows uploaded/total once an upload count exists, hashed/total during preparing, and a
        // dash otherwise.
        FilesValue.Text = p.ToUpload > 0 ? $"{p.Uploaded:N0} / {p.ToUpload:N0}"
            : p.Phase == UploadPhase.Preparing ? $"{p.Hashed:N0} / {p.ToPrepare:N0}" : "—";
        BytesValue.Text = BackupPage.Size(p.BytesSent);
        BytesLabel.Text = p.BytesToSend > 0 ? "из " + BackupPage.Size(p.BytesToSend) : "отправлено";
        // Speed is only shown while a run is in the uploading phase.
        SpeedValue.Text = running && p.Phase == UploadPhase.Uploading ? $"{service.AverageSpeed(3):0.0} МБ/с" : "—";
        // Remaining is nullable; with no estimate, or when not running, a dash is shown.
        EtaValue.Text = running && service.Remaining is { } t ? Duration(t) : "—";
        DupValue.Text = p.Duplicates.ToString("N0", RuCulture);
        ErrValue.Text = p.Failed.ToString("N0", RuCulture);
        CurrentText.Text = p.CurrentFile is { } cur ? "Сейчас: " + cur : "";
        SpeedChart.Draw(service.SpeedHistory, 180);

        ErrorsExpander.Visibility = Ui.Visible(p.RecentErrors.Length > 0);
        ErrorsExpander.Header = $"Ошибки ({p.Failed})";
        // Errors are listed in the reverse of RecentErrors' order; the header counts p.Failed,
        // which may differ from the number of listed lines.
        ErrorsList.ItemsSource = p.RecentErrors.Reverse()
            .Select(e => new TextBlock { Text = e, TextWrapping = TextWrapping.Wrap, FontSize = 12 }).ToList();

        // The local queue list, across every source.
        if (DateTime.UtcNow - _queueRefreshed > TimeSpan.FromSeconds(2) || !running) _ = RefreshQueueAsync();
    }

    /// <summary>
    /// Render starts this without awaiting; stamping the time first stops updates within the next 2
    /// s from starting another reload while running, but every Render after the job stops reloads.
    /// </summary>
    private async Task RefreshQueueAsync()
    {
        _queueRefreshed = DateTime.UtcNow;
        // Store.Get runs on the thread pool; after the await the list is bound back on the UI
        // thread.
        var items = await Task.Run(() => AppServices.Upload.Store.Get());
        // Pending, ready, uploading and failed items come first in store order, then finished
        // items not from the "watch" source, newest id first; with 250 active and 100 finished,
        // 250 plus the 50 newest finished are shown.
        var rows = items.Where(i => i.State is UploadState.Pending or UploadState.Ready or UploadState.Uploading or UploadState.Failed)
            .Concat(items.Where(i => i.State is UploadState.Done or UploadState.Duplicate or UploadState.Unsupported && i.Source != "watch")
                .OrderByDescending(i => i.Id))
            .Take(QueueRows)
            .Select(i => new QueueRow(i))
            .ToList();
        QueueList.ItemsSource = rows;
        QueueEmpty.Visibility = Ui.Visible(rows.Count == 0);
    }

    public sealed class QueueRow
    {
        public QueueRow(UploadItem item)
        {
            // GetDirectoryName returns null for a root path, which becomes an empty folder string.
            Name = Path.GetFileName(item.Path);
            Folder = Path.GetDirectoryName(item.Path) ?? "";
            // Pending and Ready fall to the default glyph.
            Glyph = item.State switch
            {
                UploadState.Done => "\uE73E",   // uploaded
                UploadState.Duplicate => "\uE8C8",   // duplicate
                UploadState.Failed or UploadState.Unsupported => "\uE783",
                UploadState.Uploading => "\uE898",   // in-progress
                _ => "\uE823",                        // clock
            };
            // A ready manual item waits for confirmation until Confirmed is set; ready items from
            // other sources count as queued. Failed and any other state fall to the error text.
            var status = item.State switch
            {
                UploadState.Pending => "проверка",
                UploadState.Ready => item.Confirmed || item.Source != "manual" ? "в очереди" : "ждёт подтверждения",
                UploadState.Uploading => "загружается",
                UploadState.Done => "загружено",
                UploadState.Duplicate => "уже в Immich",
                UploadState.Unsupported => "формат не поддерживается",
                _ => "ошибка: " + item.Error
            };
            // For example "загружено · " followed by the formatted file size.
            Status = status + " · " + BackupPage.Size(item.Size);
        }

        public string Name { get; }
        public string Folder { get; }
        public string Glyph { get; }
        public string Status { get; }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Toggles according to the current pause state, so repeated clicks alternate pause and
        // resume.
        if (AppServices.Upload.Pause.IsPaused) AppServices.Upload.ResumeJob();
        else AppServices.Upload.PauseJob();
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => AppServices.Upload.Stop();

    private async void Retry_Click(object sender, RoutedEventArgs e) => await AppServices.Upload.RetryFailedAsync();

    private async void ClearFinished_Click(object sender, RoutedEventArgs e)
    {
        await Task.Run(AppServices.Upload.Store.ClearFinished);
        // Reloaded directly so cleared items disappear without waiting for an update event.
        await RefreshQueueAsync();
    }

    private void RenderWatched()
    {
        // The list is rebuilt in full on each call from the current settings.
        var folders = AppServices.Settings.Current.WatchedFolders;
        // Scanning is disabled when there are no watched folders.
        ScanNowButton.IsEnabled = folders.Count > 0;
        WatchedList.ItemsSource = folders.Count == 0
            ? new List<UIElement> { new TextBlock { Text = "Пока нет отслеживаемых папок.", Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] } }
            : folders.Select(BuildWatchedRow).ToList<UIElement>();
    }

    private UIElement BuildWatchedRow(WatchedFolder folder)
    {
        // Three columns: auto icon, star path text, auto remove button.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 16 });   // folder

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = folder.Path, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = (Directory.Exists(folder.Path) || Core.Demo.DemoMode.IsOn ? "" : "⚠ папка недоступна · ")
                   + (folder.AlbumName != null ? "в альбом «" + folder.AlbumName + "»" : "без альбома"),
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var remove = new Button { Content = "Убрать" };
        // The handler captures this row's folder; RenderWatched rebuilds all rows after removal.
        remove.Click += (_, _) => { AppServices.Upload.RemoveWatchedFolder(folder.Path); RenderWatched(); };
        Grid.SetColumn(remove, 2);
        row.Children.Add(remove);

        return row;
    }

    private async void AddWatched_Click(object sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync();
        if (path == null) return;

        // Built from the same _albums list, so its indices map back into it.
        var albumBox = new ComboBox { ItemsSource = _albums.Select(a => a.Name).ToList(), SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Отслеживать папку",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Новые фото из этой папки добавлять в альбом:" },
                    albumBox
                }
            },
            PrimaryButtonText = "Отслеживать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        // Closing or cancelling the dialog saves nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Index 0 (or no selection) yields a tuple with null id and name.
        var album = albumBox.SelectedIndex > 0 ? _albums[albumBox.SelectedIndex] : (Id: (string?)null, Name: (string?)null);
        // The album name is only stored together with an id.
        AppServices.Upload.AddWatchedFolder(new WatchedFolder(path, album.Id, album.Id == null ? null : album.Name));
        RenderWatched();
    }

    private async void ScanNow_Click(object sender, RoutedEventArgs e) =>
        await AppServices.Upload.ScanWatchedFoldersAsync();

    /// <summary>
    /// For example 65 minutes gives "1 ч 5 мин", 90 seconds gives "1 мин", and 0.4 seconds is
    /// raised to "1 с".
    /// </summary>
    private static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} ч {t.Minutes} мин"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} мин"
        : $"{Math.Max(1, (int)t.TotalSeconds)} с";
}
