using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core;
using PhotoDesk.Core.Backup;
using PhotoDesk.Services;
using System.Globalization;

namespace PhotoDesk.Views;

/// <summary>
/// Экран «Удалённые фото» — то, что PhotoDesk убрал с диска и было в нашей резервной копии.
/// Возвращает выбранное в Immich: докачивает оставшееся и собирает
/// фото из архива, а сервер становится живой копией. Дальше телефон сам убирает такие фото
/// с себя на экране «Очистить хранилище» — это тот же механизм, что и в Google Photos.
/// </summary>
public sealed partial class RestorePage : Page
{
    private static readonly CultureInfo RuCulture = new("ru-RU");

    public RestorePage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        Busy.IsActive = true;

        // The backup summary is read off the UI thread; the page then waits for it before filling
        // the grid.
        var summary = await Task.Run(AppServices.Backup.GetSummary);
        var root = AppServices.Backup.Folder;
        // A missing deleted list becomes an empty grid, and the newest deletions come first.
        Files.ItemsSource = (summary.Deleted ?? [])
            .OrderByDescending(f => f.DeletedAt)
            .Select(f => new DeletedPhoto(f, root))
            .ToList();

        Busy.IsActive = false;
        UpdateSelection();
    }

    /// <summary>Миниатюры подгружаются лениво — только когда плитка попала во вьюпорт.</summary>
    private void Files_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped so a tile leaving the viewport does not start a load.
        if (!args.InRecycleQueue && args.Item is DeletedPhoto photo)
            photo.Load();
    }

    private void Files_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

    private void UpdateSelection()
    {
        var selected = Files.SelectedItems.Count;
        // Zero when nothing is loaded yet, so the text reads "0 of 0".
        var total = (Files.ItemsSource as IList<DeletedPhoto>)?.Count ?? 0;

        SelectionText.Text = $"Выбрано: {selected:N0} из {total:N0}";
        // The button stays off while a load or restore is running, even with a selection.
        RestoreButton.IsEnabled = selected > 0 && !Busy.IsActive;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => Files.SelectAll();

    /// <summary>
    /// Возвращаем по одному: каждый архив забирается и распаковывается целиком.
    /// Счётчик идёт по реальным закачкам, а не по таймеру.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing restored items from the grid changes
        // SelectedItems during the loop.
        var selected = Files.SelectedItems.OfType<DeletedPhoto>().ToList();

        Busy.IsActive = true;
        RestoreButton.IsEnabled = false;

        var done = 0;
        var failed = new List<string>();

        // Photos are restored one at a time, so a failure on one is recorded and the rest still
        // run.
        foreach (var photo in selected)
        {
            ProgressText.Text = $"Загружаем {done + 1} из {selected.Count}: {photo.Name}";
            try
            {
                await AppServices.Backup.RestoreToServerAsync(photo.File);
                done++;

                // A restored photo leaves the grid at once; failed ones stay visible and
                // selectable for another try.
                if ((Files.ItemsSource as IList<DeletedPhoto>) is { } inGrid)
                    inGrid.Remove(photo);
            }
            catch (Exception ex)
            {
                failed.Add(photo.Name + ": " + ex.Message);
            }
        }

        // A fresh list is assigned because the grid is not notified when items are removed from
        // the plain list.
        Files.ItemsSource = (Files.ItemsSource as IList<DeletedPhoto>)?.ToList();

        Busy.IsActive = false;
        ProgressText.Text = "";
        UpdateSelection();

        ResultBar.Severity = failed.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        ResultBar.Message = "Возвращено в Immich: " + Ru.Photos(done) + "."
                            + (failed.Count > 0 ? "\nНе удалось: " + string.Join("; ", failed.Take(5)) : "");
        ResultBar.IsOpen = true;

        // Свежий срез — чтобы возвращённое сразу появилось и в библиотеке на телефоне.
        _ = AppServices.Library.SyncNowAsync();
    }

    /// <summary>Одно удалённое фото: снимок из индекса + файл копии на диске.</summary>
    public sealed partial class DeletedPhoto : ObservableObject
    {
        private readonly string _backupRoot;

        public DeletedPhoto(BackupFile file, string backupRoot)
        {
            _backupRoot = backupRoot;
            File = file;
        }

        /// <summary>Запись индекса — для восстановления нужны её id и путь к данным.</summary>
        public BackupFile File { get; }

        public string Name => File.FileName;

        public string Details
        {
            get
            {
                var taken = File.Taken?.ToLocalTime().ToString("d MMM yyyy", RuCulture) ?? "без даты";
                var deleted = File.DeletedAt is { } d ? " · удалено " + d.ToLocalTime().ToString("d MMM", RuCulture) : "";
                return taken + deleted;
            }
        }

        public async void Load()
        {
            // Runs at most once per photo, and never without a path for the backup copy.
            if (Thumbnail is not null || File.DeletedPath is null)
                return;

            var path = Path.Combine(_backupRoot, File.DeletedPath);
            if (!System.IO.File.Exists(path))
                return;

            try
            {
                // Decoded at 320, which covers a 140-pixel tile on high-DPI screens; a read error
                // leaves the icon showing.
                Thumbnail = await PhotoDesk.Services.ImageLoader.FromBytesAsync(await System.IO.File.ReadAllBytesAsync(path), 320);
            }
            catch (Exception) { }
        }

        [ObservableProperty] private ImageSource? _thumbnail;
    }
}
