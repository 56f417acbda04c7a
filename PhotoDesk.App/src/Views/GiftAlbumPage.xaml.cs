/*
 * Builds a gift album from the photo library. The user picks a person, an album or hand-picked
 * photos; the page fetches matching assets, thins them evenly by capture time and shows them with
 * editable captions and a cover. Spec turns the grid's order, captions, cover and the title fields
 * into a GiftAlbumSpec. GiftAlbumService then either builds it into a chosen folder, or builds it,
 * uploads it and returns a link shown with a QR code. Long jobs run through RunAsync, which owns
 * the shared _work token: while it is set, the save buttons stay disabled, and leaving the page
 * cancels it.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Services;
using Windows.ApplicationModel.DataTransfer;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using PhotoDesk.Core;
using PhotoDesk.Core.Gift;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using QRCoder;

namespace PhotoDesk.Views;

/// <summary>Альбом в подарок близкому: фото из Immich получают подписи, порядок и выглядят открыткой.</summary>
public sealed partial class GiftAlbumPage : Page
{
    /// <summary>
    /// The grid's own item source, so its order is the album order. The handlers below keep the
    /// cover flag on one item whenever the grid is not empty.
    /// </summary>
    private readonly ObservableCollection<GiftPhotoView> _photos = [];
    /// <summary>
    /// Loaded once per page instance. Hidden and unnamed people are left out because suggestions
    /// and lookups match on the name.
    /// </summary>
    private List<PersonDto> _people = [];
    /// <summary>
    /// Set only by an exact name match or a chosen suggestion; PickAsync refuses person mode while
    /// it is null.
    /// </summary>
    private PersonDto? _person;
    /// <summary>
    /// Non-null only while RunAsync is running; UpdateCount reads it to keep the upload and folder
    /// buttons off during a job.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// The link the QR code was last drawn for; SaveQr redraws from it at a larger scale.
    /// </summary>
    private string? _qrUrl;

    public GiftAlbumPage()
    {
        InitializeComponent();
        // Because the grid is bound to this collection, drag reordering and removals change
        // _photos directly, and Spec reads the final order from it.
        PhotoGrid.ItemsSource = _photos;
        // Index 0 is person mode, 1 is album mode, 2 is the hand-picked list.
        SourceChoice.SelectedIndex = 0; // «По человеку»
        // Every add, remove or clear refreshes the count, the help text and the save buttons.
        _photos.CollectionChanged += (_, _) => UpdateCount();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Refreshed on each arrival because the upload key and the pick list can change on other
        // pages.
        UpdateKeyHint();
        UpdatePicks();
        UpdateCount();
        // Есть отобранные фото, а альбом пуст — сразу предлагаем взять отобранные.
        if (e.Parameter is not string && GiftPicks.Count > 0 && _photos.Count == 0)
            SourceChoice.SelectedIndex = 2;

        // Rebuilds the list of uploaded albums from settings on every visit.
        ShowMyAlbums();

        // Списки для подсказок — один раз; повтор превратит каждый приход сюда в запрос к серверу.
        if (_people.Count == 0)
        {
            try
            {
                var people = await AppServices.Library.GetPeopleAsync();
                // Sorting by name here keeps the suggestion list alphabetical, since it takes the
                // first twelve matches in this order.
                _people = [.. people.Where(p => !p.IsHidden && p.Name.Length > 0).OrderBy(p => p.Name)];
                // Albums are loaded in the same try, after people, so a failure in either shows a
                // single error bar.
                AlbumBox.ItemsSource = (await AppServices.Library.GetAlbumsAsync()).OrderBy(a => a.AlbumName).ToList();
                AlbumBox.DisplayMemberPath = nameof(AlbumDto.AlbumName);
            }
            catch (Exception ex) { Show(InfoBarSeverity.Error, ex.Message); }
        }

        // Пришли со страницы человека — готовый альбом о нём.
        if (e.Parameter is string personId
            && _people.FirstOrDefault(p => p.Id == personId) is { } person)
        {
            // When the page is entered with a person id, that person is preselected; the search
            // only runs if the grid is empty, so returning here does not throw away an album being
            // edited.
            ChoosePerson(person);
            if (_photos.Count == 0) await PickAsync();
        }
    }

    /// <summary>
    /// Stops a running build or upload; RunAsync swallows the resulting OperationCanceledException,
    /// so no error bar appears.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) => _work?.Cancel();

    /// <summary>Виды подбора взаимно исключают друг друга — показывается только то, что касается выбранного.</summary>
    private void SourceChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        bool byPerson = SourceChoice.SelectedIndex == 0;
        bool byAlbum = SourceChoice.SelectedIndex == 1;
        bool picks = SourceChoice.SelectedIndex == 2;

        PersonBox.Visibility = Ui.Visible(byPerson);
        AlbumBox.Visibility = Ui.Visible(byAlbum);
        PicksPanel.Visibility = Ui.Visible(picks);
        // Favorites, rating and limit only feed the search filter, so they are hidden in picks
        // mode.
        FavoritesBox.Visibility = RatingBox.Visibility = LimitBox.Visibility = Ui.Collapsed(picks);
        PickText.Text = picks ? "Взять отобранные фото" : "Подобрать фото";

        UpdatePicks();
    }

    private void UpdatePicks()
    {
        int n = GiftPicks.Count;
        PicksText.Text = n == 0
            ? "Пока ничего не отобрано."
            : $"Отобрано {Ru.Photos(n)}.";
        ClearPicksButton.IsEnabled = n > 0;
    }

    private async void ClearPicks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Очистить отбор?",
            Content = $"Из отобранных уберутся все {Ru.Photos(GiftPicks.Count)}. "
                + "Сами фото и уже собранный здесь альбом не затрагиваются.",
            PrimaryButtonText = "Очистить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default button, so pressing Enter does not clear the picks.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Only the pick list is emptied; photos already in the grid stay.
            GiftPicks.Clear();
            UpdatePicks();
        }
    }

    // ---------- подбор фото ----------

    private void PersonBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // ChoosePerson sets Text in code; ignoring those changes keeps the suggestion list from
        // reopening.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        var text = sender.Text.Trim();
        sender.ItemsSource = text.Length == 0
            ? null
            : _people.Where(p => p.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
                .Take(12).Select(p => p.Name).ToList();
        // Any text that is not an exact name, case ignored, resets _person to null; with duplicate
        // names the first in sorted order wins.
        _person = _people.FirstOrDefault(p => string.Equals(p.Name, text, StringComparison.CurrentCultureIgnoreCase));
    }

    private void PersonBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // Suggestions are plain names, so the person is found again by name with the same
        // first-match rule.
        if (_people.FirstOrDefault(p => p.Name == (string)args.SelectedItem) is { } person)
            ChoosePerson(person);
    }

    private void ChoosePerson(PersonDto person)
    {
        _person = person;
        SourceChoice.SelectedIndex = 0;  // «По человеку»
        PersonBox.Text = person.Name;
        // Only the placeholder is set, so a title the user typed is never overwritten; Spec falls
        // back to the placeholder when the title is empty.
        if (TitleBox.Text.Length == 0) TitleBox.PlaceholderText = person.Name;
    }

    private async void Pick_Click(object sender, RoutedEventArgs e) => await PickAsync();

    private async Task PickAsync()
    {
        if (SourceChoice.SelectedIndex == 2)
        {
            await TakePicksAsync();
            return;
        }
        bool byAlbum = SourceChoice.SelectedIndex == 1;
        var album = AlbumBox.SelectedItem as AlbumDto;
        // Album mode needs a selected album and person mode a resolved person; the message names
        // the one that is missing.
        if (byAlbum ? album == null : _person == null)
        {
            Show(InfoBarSeverity.Warning, byAlbum ? "Выберите альбом." : "Выберите человека из подсказок.");
            return;
        }

        // Exactly one of PersonIds and AlbumId constrains the search; videos are always excluded.
        var filter = new SearchFilter
        {
            PersonIds = byAlbum ? [] : [_person!.Id],
            AlbumId = byAlbum ? album!.Id : null,
            IsVideo = false,
            FavoritesOnly = FavoritesBox.IsChecked ?? false,
            // 0 — «любая», иначе пункт и есть число звёзд.
            MinRating = RatingBox.SelectedIndex switch { 1 => 3, 2 => 4, 3 => 5, _ => null }
        };
        try
        {
            PickButton.IsEnabled = false;
            // Берём всё подходящее и разводим равномерно по времени съёмки.
            var assets = await AppServices.Library.SearchAsync(filter);
            // The number box reports NaN when it is empty; 60 is then used as the limit.
            int limit = double.IsNaN(LimitBox.Value) ? 60 : (int)LimitBox.Value;
            var chosen = Spread(
                [.. assets.OrderBy(a => a.LocalDateTime, StringComparer.Ordinal)], limit);
            await ShowPhotosAsync(chosen);
            // In album mode the album name becomes the default title unless one was typed.
            if (TitleBox.Text.Length == 0 && byAlbum) TitleBox.PlaceholderText = album!.AlbumName;
            if (_photos.Count == 0)
                Show(InfoBarSeverity.Informational, "Под эти условия не подошло ни одного фото.");
        }
        catch (Exception ex) { Show(InfoBarSeverity.Error, ex.Message); }
        finally { PickButton.IsEnabled = true; }
    }

    /// <summary>Фото, которые хозяин отобрал сам, — самый точный отбор: ничего лишнего.</summary>
    private async Task TakePicksAsync()
    {
        if (GiftPicks.Count == 0)
        {
            Show(InfoBarSeverity.Warning,
                "Пока ничего не отобрано. Дважды щёлкните фото в ленте или в просмотре — оно попадёт сюда.");
            return;
        }
        try
        {
            PickButton.IsEnabled = false;
            // Fetches the picked ids; the result may hold fewer assets than were picked.
            var assets = await AppServices.Library.GetAssetsAsync(GiftPicks.All);
            await ShowPhotosAsync([.. assets.Where(a => !a.IsVideo).OrderBy(a => a.LocalDateTime, StringComparer.Ordinal)]);
            // Counts every pick not shown, videos included. With 10 picks, 2 no longer found and 1
            // video, 7 are shown and gone is 3.
            int gone = GiftPicks.Count - _photos.Count;
            if (_photos.Count == 0)
                Show(InfoBarSeverity.Informational,
                    "Отобранных фото больше нет в библиотеке — возможно, они удалены.");
            else if (gone > 0)
                Show(InfoBarSeverity.Informational, $"{Ru.Photos(gone)} из отобранных уже нет в библиотеке — они пропущены.");
        }
        catch (Exception ex) { Show(InfoBarSeverity.Error, ex.Message); }
        finally { PickButton.IsEnabled = true; }
    }

    private async Task ShowPhotosAsync(List<LibraryAsset> chosen)
    {
        // Descriptions are fetched before the grid is cleared, so if this call throws, the
        // previous album stays intact.
        var descriptions = await AppServices.Library.GetDescriptionsAsync(chosen.Select(a => a.Id).ToList());
        _photos.Clear();
        foreach (var asset in chosen)
            _photos.Add(new GiftPhotoView(asset) { Caption = descriptions.GetValueOrDefault(asset.Id, "") });
        // A fresh set always starts with the first photo as its cover.
        if (_photos.Count > 0) _photos[0].IsCover = true;
        // A new set of photos makes the previous result message and link stale.
        ResultBar.IsOpen = false;
        LinkPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Оставляет не первые по порядку, а равномерно по всему отобранному, чтобы
    /// в альбоме не оказался один день и одно настроение.</summary>
    private static List<LibraryAsset> Spread(List<LibraryAsset> all, int limit)
    {
        // Nothing to thin; the sorted list is returned as is.
        if (all.Count <= limit) return all;
        // Takes index floor(i * count / limit). With 200 photos and a limit of 60, this gives 0,
        // 3, 6, 10, … 196. The long cast keeps i * count from overflowing int.
        return [.. Enumerable.Range(0, limit).Select(i => all[(int)((long)i * all.Count / limit)])];
    }

    private async void PhotoGrid_ContainerContentChanging(
        ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are leaving view, so no thumbnail is loaded for them.
        if (args.InRecycleQueue) return;
        if (args.Item is not GiftPhotoView photo || photo.Requested) return;

        // Marked before the await, so a container realised again during the download does not
        // request the same thumbnail twice.
        photo.Requested = true;
        photo.Thumb = await ImageLoader.FromBytesAsync(
            await AppServices.Media.GetAsync(photo.Asset.Id, MediaKind.Thumbnail), 368);
    }

    private void MakeCover_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the photo it belongs to.
        if ((sender as FrameworkElement)?.Tag is not GiftPhotoView photo) return;
        // Clearing every other flag keeps exactly one cover.
        foreach (var p in _photos) p.IsCover = p == photo;
    }

    private void RemovePhoto_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GiftPhotoView photo) return;
        bool wasCover = photo.IsCover;
        _photos.Remove(photo);
        // When the cover is removed, the new first photo becomes the cover; otherwise Spec would
        // find no cover and pass -1.
        if (wasCover && _photos.Count > 0) _photos[0].IsCover = true;
    }

    private void UpdateCount()
    {
        CountText.Text = _photos.Count == 0 ? "Фото альбома" : $"В альбоме {Ru.Photos(_photos.Count)}";
        HelpText.Text = _photos.Count == 0
            ? "Выберите человека или альбом и нажмите «Подобрать фото» — или возьмите фото, отобранные двойным щелчком (вариант «Отобранные»)."
            : "Порядок меняется перетаскиванием. ✕ убирает фото, ☆ делает его обложкой. Под фото — подпись: взята из описания в Immich, её можно изменить. У каждого фото в альбоме — время года и год съёмки: «лето 1987».";
        // Saving needs at least one photo and no job in progress.
        UploadButton.IsEnabled = FolderButton.IsEnabled = _photos.Count > 0 && _work == null;
    }

    // ---------- сохранение ----------

    private GiftAlbumSpec Spec()
    {
        var items = _photos.Select(p => new GiftPhoto(p.Asset, p.Caption)).ToList();
        // Copied to a List for FindIndex; if no photo is the cover, this is -1.
        int cover = _photos.ToList().FindIndex(p => p.IsCover);
        // An empty title falls back to the placeholder, which holds a person or album name once
        // one was chosen.
        string title = TitleBox.Text.Trim().Length > 0 ? TitleBox.Text.Trim() : TitleBox.PlaceholderText;
        // Item 1 is light, item 2 warm, and anything else dark.
        string theme = ThemeChoice.SelectedIndex switch { 1 => "light", 2 => "warm", _ => "dark" };
        // An empty subtitle becomes the photo count text.
        string subtitle = SubtitleBox.Text.Trim().Length > 0 ? SubtitleBox.Text.Trim() : Ru.Photos(items.Count);
        return new GiftAlbumSpec(title, subtitle, theme, items, cover);
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Upload needs the key from settings; saving to a folder works without it.
        if (AppServices.Settings.GetGiftAlbumKey() == null)
        {
            Show(InfoBarSeverity.Warning,
                "Чтобы альбом появился на сайте, нужен ключ загрузки: «Параметры», раздел «Фотоальбомы». "
                + "Без ключа альбом можно сохранить в папку.");
            return;
        }
        // Taken before the job starts, so edits made during the build do not change what is built.
        var spec = Spec();
        // A fixed work folder is reused by every upload.
        var folder = Path.Combine(GiftAlbumService.WorkFolder, "upload");
        await RunAsync(async ct =>
        {
            ProgressText.Text = "Готовлю фото…";
            await GiftAlbumService.BuildAsync(
                spec, folder, PhotoProgress("Готовлю фото"), ct);
            // The number of files the build wrote into the p subfolder is passed to the upload as
            // the photo count.
            int files = Directory.GetFiles(Path.Combine(folder, "p")).Length;
            var record = await GiftAlbumService.UploadAsync(
                folder, spec.Title, files,
                new Progress<(int done, int total)>(p =>
                {
                    Progress.Value = 100.0 * p.done / p.total;
                    ProgressText.Text = $"Загружаю на сайт: {p.done} из {p.total} файлов";
                }), ct);
            // Deleted only after a successful upload; if a step fails, the folder stays.
            Directory.Delete(folder, true);  // копия на сайте есть; локальная больше не нужна
            ShowLink(record.Url);
            // Reloads the list from settings after the upload.
            ShowMyAlbums();
            Show(InfoBarSeverity.Success, $"Альбом «{record.Title}» готов: {Ru.Photos(files)}. Ссылка и QR-код — ниже.");
        });
    }

    private async void Folder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        // The folder picker needs at least one file type filter, even though only a folder is
        // returned.
        picker.FileTypeFilter.Add("*");
        // Pickers in a desktop WinUI app need the window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var root = await picker.PickSingleFolderAsync();
        if (root == null) return;
        var spec = Spec();
        // Characters that are not valid in file names become underscores, so "Mom/Dad" gives the
        // folder "Mom_Dad".
        string name = string.Concat(spec.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var target = Path.Combine(root.Path, name.Length > 0 ? name : "Фотоальбом");
        // An existing non-empty folder is never written into; a date and minute suffix gives a new
        // folder name instead.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            target += " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        await RunAsync(async ct =>
        {
            await GiftAlbumService.BuildAsync(spec, target, PhotoProgress("Готовлю фото"), ct);
            Show(InfoBarSeverity.Success,
                $"Альбом сохранён в папку «{target}». Его можно выложить на любой сайт как есть — откроется index.html.");
        });
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the UI thread's context when it is created, so these callbacks
    /// can update the controls directly.
    /// </summary>
    private IProgress<(int done, int total)> PhotoProgress(string what) =>
        new Progress<(int done, int total)>(p =>
        {
            Progress.Value = 100.0 * p.done / p.total;
            ProgressText.Text = $"{what}: {p.done} из {p.total}";
        });

    /// <summary>Общий каркас для обеих кнопок: блокировка, прогресс, понятные сообщения об ошибках.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        // _work is set before anything else so that UpdateCount, called during the job, keeps the
        // save buttons disabled.
        _work = new CancellationTokenSource();
        UploadButton.IsEnabled = FolderButton.IsEnabled = PickButton.IsEnabled = false;
        ResultBar.IsOpen = false;
        Progress.Value = 0;
        Progress.Visibility = ProgressText.Visibility = Visibility.Visible;
        try { await work(_work.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Messages from the site service and InvalidOperationException are shown as they are.
            // Network errors get a fixed hint, and anything else is prefixed.
            Show(InfoBarSeverity.Error, ex is GiftAlbumSiteException or InvalidOperationException ? ex.Message
                : LibraryService.IsNetworkError(ex) ? "Нет связи с сайтом. Проверьте интернет и попробуйте ещё раз."
                : "Не получилось: " + ex.Message);
        }
        finally
        {
            // Cleared before UpdateCount so that the save buttons can turn on again.
            _work = null;
            Progress.Visibility = ProgressText.Visibility = Visibility.Collapsed;
            PickButton.IsEnabled = true;
            UpdateCount();
        }
    }

    // ---------- результат ----------

    private async void ShowLink(string url)
    {
        LinkBox.Text = url;
        LinkPanel.Visibility = Visibility.Visible;
        _qrUrl = url;
        // Drawn at 12 pixels per module for the screen; the saved file uses 20 for printing.
        QrImage.Source = await ImageLoader.FromBytesAsync(QrPng(url, 12), 0);
        LinkPanel.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
    }

    private static byte[] QrPng(string text, int pixelsPerModule)
    {
        // Error correction level M lets the code still be read with about 15% of it damaged.
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e) => Copy(LinkBox.Text);

    private async void OpenLink_Click(object sender, RoutedEventArgs e) =>
        await Launcher.LaunchUriAsync(new Uri(LinkBox.Text));

    private async void SaveQr_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to save until a link has been shown.
        if (_qrUrl == null) return;
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, SuggestedFileName = "QR-код альбома" };
        picker.FileTypeChoices.Add("PNG", [".png"]);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var file = await picker.PickSaveFileAsync();
        if (file == null) return;
        // Drawn again from the stored link at a larger module size, rather than from the on-screen
        // image.
        await File.WriteAllBytesAsync(file.Path, QrPng(_qrUrl, 20));
        Show(InfoBarSeverity.Success, "QR-код сохранён — его можно вставить в открытку или распечатать.");
    }

    private static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        // The package holds only text, so paste targets receive the bare link.
        Clipboard.SetContent(package);
    }

    // ---------- ранее созданные ----------

    /// <summary>Загруженные ранее альбомы хранятся в параметрах программы — их адреса видны здесь.</summary>
    private void ShowMyAlbums()
    {
        var albums = AppServices.Settings.Current.GiftAlbums;
        // Each row wraps a stored album record; its buttons carry the URL or id in Tag.
        MyAlbumsList.ItemsSource = albums.Select(a => new GiftAlbumRow(a)).ToList();
        // The empty-list hint shows only when settings hold no albums.
        MyAlbumsEmpty.Visibility = Ui.Visible(albums.Count == 0);
    }

    private async void RowOpen_Click(object sender, RoutedEventArgs e)
    {
        // Open and Copy buttons carry the album URL in Tag; Delete carries the album id.
        if ((sender as FrameworkElement)?.Tag is not string url) return;
        await Launcher.LaunchUriAsync(new Uri(url));
    }

    private void RowCopy_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string url) Copy(url);
    }

    private async void RowDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string id) return;
        // The id is looked up again in settings; if the record is gone, nothing happens.
        var album = AppServices.Settings.Current.GiftAlbums.FirstOrDefault(a => a.Id == id);
        if (album == null) return;

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Удалить альбом с сайта?",
            Content = $"«{album.Title}» перестанет открываться по ссылке у всех, кому вы её отправили. "
                + "Фото в Immich не затрагиваются.",
            PrimaryButtonText = "Удалить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        // Anything but an explicit Delete, including Escape, leaves the album online.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            await GiftAlbumService.DeleteAsync(album);
            // Reloads the list from settings after a successful delete.
            ShowMyAlbums();
            Show(InfoBarSeverity.Success, $"Альбом «{album.Title}» удалён с сайта.");
        }
        catch (Exception ex)
        {
            // Site errors are shown as they are; other errors are prefixed.
            Show(InfoBarSeverity.Error, ex is GiftAlbumSiteException ? ex.Message : "Не удалось удалить: " + ex.Message);
        }
    }

    // ---------- ключ загрузки ----------

    private void UpdateKeyHint() => KeyHint.Text = AppServices.Settings.GetGiftAlbumKey() == null
        ? "Для ссылки нужен ключ загрузки на сайт photo-gifts.example — «Параметры», раздел «Фотоальбомы». "
          + "Сохранить в папку можно и без него."
        : "Альбом загрузится на photo-gifts.example; ссылку знаете только вы и те, кому вы её отправите.";

    /// <summary>
    /// One info bar serves the whole page, so each message replaces the previous one.
    /// </summary>
    private void Show(InfoBarSeverity severity, string text)
    {
        ResultBar.Severity = severity;
        ResultBar.Message = text;
        ResultBar.IsOpen = true;
    }
}
