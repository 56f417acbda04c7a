/*
 * Finds groups of duplicate photos through DuplicateService, shows them with thumbnails, lets the
 * user mark copies, moves the marked ones to the Immich trash and can undo the last removal.
 * SearchAsync is the central step: it runs on navigation, on refresh and after every remove or
 * undo, and it rebuilds _groups and the summary. The _removing flag blocks photo toggling, back
 * navigation and the remove button while a removal is in progress. Thumbnails load lazily as list
 * containers are prepared.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

/// <summary>Поиск копий фото в библиотеке и уборка лишних в корзину.</summary>
public sealed partial class DuplicatesPage : Page, IBackHandler
{
    /// <summary>
    /// A new source replaces this one on each search, and it is cancelled when leaving the page. A
    /// superseded search then ends with OperationCanceledException and its results are discarded.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _removing;
    /// <summary>
    /// These are the groups currently bound to the list. UpdateSummary, Photo_Click and
    /// Remove_Click all read marks from this list.
    /// </summary>
    private List<DupGroupView> _groups = new();

    public DuplicatesPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        await SearchAsync();
    }

    /// <summary>
    /// Only the search token is cancelled here. RemoveAsync and UndoLastAsync receive no token.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) => _cts?.Cancel();

    /// <summary>Во время удаления копий свайп не должен уводить со страницы.</summary>
    public bool TryGoBack() => _removing;

    private async Task SearchAsync()
    {
        // The previous search is cancelled before a new source is created, so only the latest
        // search fills the list.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        Busy.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = RemoveButton.IsEnabled = false;
        SummaryText.Text = "Ищем копии…";

        // Progress<T> created on the UI thread posts callbacks back to it, so controls can be
        // updated directly. Reports with Total 0 are ignored, so the bar never gets Maximum 0.
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            if (p.Total == 0) return;
            Progress.Visibility = Visibility.Visible;
            Progress.Maximum = p.Total;
            Progress.Value = p.Done;
            SummaryText.Text = $"Читаем миниатюры: {p.Done:N0} из {p.Total:N0} (только в первый раз)…";
        });

        try
        {
            var groups = await DuplicateService.FindAsync(progress, token);
            _groups = groups.Select(g => new DupGroupView(g)).ToList();
            // Toggling Remove on any photo recomputes the summary and the enabled state of the
            // remove button.
            foreach (var p in _groups.SelectMany(g => g.Photos))
                p.PropertyChanged += (_, a) =>
                {
                    if (a.PropertyName == nameof(DupPhotoView.Remove)) UpdateSummary();
                };
            List.ItemsSource = _groups;
        }
        catch (OperationCanceledException)
        {
            // A cancelled search returns without resetting Busy or RefreshButton, because the
            // newer search that cancelled it resets them itself. The finally block still hides the
            // bar.
            return;
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Не удалось найти копии: " + ex.Message);
        }
        finally
        {
            Progress.Visibility = Visibility.Collapsed;
        }
        // This is reached after both success and a reported error.
        Busy.Visibility = Visibility.Collapsed;
        RefreshButton.IsEnabled = true;

        UpdateUndo();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        if (!AppServices.Library.HasData)
        {
            SummaryText.Text = "Библиотека ещё не загружена — дождитесь окончания синхронизации.";
            return;
        }

        // For example, two marked photos of 2097152 and 1048576 bytes give 3145728 / 1048576 = 3,
        // shown as "3 МБ".
        var marked = _groups.SelectMany(g => g.Photos).Where(p => p.Remove).ToList();
        SummaryText.Text = _groups.Count == 0
            ? "Копий не найдено."
            : $"Групп копий: {_groups.Count:N0}. В корзину отмечено: {marked.Count:N0} " +
              $"({marked.Sum(p => p.Photo.FileSize) / 1048576.0:N0} МБ).";
        // The button stays disabled during a removal even if marks change.
        RemoveButton.IsEnabled = !_removing && marked.Count > 0;
    }

    private void UpdateUndo()
    {
        var last = DuplicateService.LastRemoval();
        UndoButton.Visibility = last == null ? Visibility.Collapsed : Visibility.Visible;
        UndoText.Text = last == null ? "" : $"Вернуть убранные ({last.Value.Count})";
    }

    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the element's DataContext is a photo with a non-null Group.
        if (sender is not FrameworkElement { DataContext: DupPhotoView { Group: { } g } p } || _removing)
            return;
        // В каждой группе хотя бы одно фото нужно оставить.
        if (p.Remove || g.Photos.Count(x => !x.Remove) > 1)
            p.Remove = !p.Remove;
    }

    /// <summary>
    /// ThumbRequested is set before each await, so a container that is prepared again does not
    /// request the same thumbnail twice. Photos in a group load one after another.
    /// </summary>
    private async void List_ContainerContentChanging(ListViewBase _, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue || args.Item is not DupGroupView g) return;
        foreach (var p in g.Photos.Where(p => !p.ThumbRequested))
        {
            p.ThumbRequested = true;
            var data = await AppServices.Media.GetAsync(p.Photo.Id, MediaKind.Thumbnail);
            p.Thumb = await ImageLoader.FromBytesAsync(data, 400);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Each group is paired as its first unmarked photo (the keeper) plus the list of marked
        // photos. Example: group A with a2 and a3 marked and group B with nothing marked gives one
        // entry after the filter on the next line, and total = 2.
        var choice = _groups.Select(g =>
            (Keep: g.Photos.First(p => !p.Remove).Photo,
             Remove: g.Photos.Where(p => p.Remove).Select(p => p.Photo).ToList())).ToList();
        choice = choice.Where(c => c.Remove.Count > 0).ToList();
        var total = choice.Sum(c => c.Remove.Count);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Убрать копии в корзину?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"{total:N0} фото уйдут в корзину Immich. Их альбомы, избранное, оценка и описание перейдут к оставленным фото. " +
                       "Вернуть их можно кнопкой «Вернуть убранные» или из корзины."
            },
            PrimaryButtonText = "Убрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default button, so dismissing the dialog cancels the removal.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        // _removing is set only after the user confirms.
        _removing = true;
        RefreshButton.IsEnabled = UndoButton.IsEnabled = RemoveButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.Maximum = total;
        Progress.Value = 0;
        ResultBar.IsOpen = false;
        try
        {
            // Each progress report is the number of photos removed so far, placed directly on the
            // bar.
            var removed = await DuplicateService.RemoveAsync(choice,
                new Progress<int>(n => Progress.Value = n));
            ShowResult(InfoBarSeverity.Success,
                $"Убрано в корзину: {removed:N0} фото. Альбомы и отметки перенесены на оставленные.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Не удалось: " + ex.Message);
        }
        finally
        {
            _removing = false;
            // Whether the undo button is shown is decided again by UpdateUndo in the search that
            // follows.
            UndoButton.IsEnabled = true;
            Progress.Visibility = Visibility.Collapsed;
        }
        // The list is searched again whether or not the removal succeeded, so the groups and the
        // undo state match what the service now reports.
        await SearchAsync();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // A null result means there is nothing to undo, so the method returns without showing the
        // dialog.
        var last = DuplicateService.LastRemoval();
        if (last == null) return;
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Вернуть убранные копии?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"{last.Value.Count:N0} фото вернутся из корзины Immich в ленту."
            },
            PrimaryButtonText = "Вернуть",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            var restored = await DuplicateService.UndoLastAsync();
            ShowResult(InfoBarSeverity.Success, $"Возвращено из корзины: {restored:N0} фото.");
        }
        catch (Exception ex)
        {
            ShowResult(InfoBarSeverity.Error, "Не удалось вернуть: " + ex.Message);
        }
        // A new search after restoring lets the returned photos appear in their groups again.
        await SearchAsync();
    }

    /// <summary>
    /// One InfoBar is reused for every outcome. Remove_Click closes it before starting, so an old
    /// message is not left over.
    /// </summary>
    private void ShowResult(InfoBarSeverity severity, string message)
    {
        ResultBar.Severity = severity;
        ResultBar.Message = message;
        ResultBar.IsOpen = true;
    }
}
