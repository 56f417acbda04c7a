/*
 * Shows one timeline, chosen by the query passed in on navigation, under a header that also covers
 * an album's auto-fill rule. Each navigation refreshes the auto-album strip first. The timeline
 * reloads, and the title, empty text and star filter reset, only when the query differs from the
 * one already shown. Timeline state events drive the busy ring, photo count, cull button and error
 * bar. The auto-album buttons change the rule and then redraw the strip through the same refresh
 * method.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

/// <summary>
/// Один кадр на всё приложение: и «Фото», и «Видео», и избранное, и альбом — разница только запроса.
/// </summary>
public sealed partial class TimelinePage : Page
{
    private string? _albumId;
    private AlbumDto? _album;
    private string _emptyText = "";

    public TimelinePage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // A missing parameter or one of another type falls back to the all-photos timeline.
        var args = e.Parameter as TimelineArgs ?? TimelineArgs.AllPhotos;
        _albumId = args.Query.AlbumId;
        // This runs before the early return, so the auto-album strip stays current even when the
        // same query is shown again.
        await ShowAutoAsync();

        // When the query is unchanged, the loaded items, title and star filter stay as they were.
        if (Timeline.IsShowing(args.Query))
        {
            return;
        }

        TitleText.Text = args.Title;
        Timeline.EmptyText = _emptyText = args.EmptyText;
        // Новый фильтр — с чистой ленты, без прежнего отбора по звёздам.
        RatingBox.SelectedIndex = 0;
        Timeline.MinRating = null;
        await Timeline.LoadAsync(args.Query);
    }

    private void RatingBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Timeline is null)
        {
            return;
        }
        // Index 1 maps to at least 3 stars, 2 to 4 and 3 to 5. Index 0 or any other index clears
        // the filter.
        Timeline.MinRating = RatingBox.SelectedIndex switch { 1 => 3, 2 => 4, 3 => 5, _ => null };
        // With no star filter, the empty text falls back to the one saved from the navigation
        // arguments.
        Timeline.EmptyText = Timeline.MinRating is { } r
            ? (r == 5 ? "Фото с оценкой 5 ★ здесь нет." : $"Фото с оценкой от {r} ★ здесь нет.")
            : _emptyText;
    }

    // === Автоматический альбом ===
    private async Task ShowAutoAsync()
    {
        // The album is null when the query has no album id or no album matches it.
        _album = _albumId is { } id
            ? (await AppServices.Library.GetAlbumsAsync()).FirstOrDefault(a => a.Id == id)
            : null;
        // Auto rules are looked up only for albums that are not shared.
        var rule = _album is not null && !_album.Shared ? AutoAlbumService.Get(_album.Id) : null;
        // The enable button appears only for an own album without a rule, and the strip only when
        // a rule exists.
        AutoButton.Visibility = Ui.Visible(_album is not null && !_album.Shared && rule is null);
        AutoStrip.Visibility = Ui.Visible(rule is not null);
        if (rule is null)
        {
            return;
        }
        // Rule people missing from the first 2000 summaries add no name.
        var names = (await AppServices.Library.GetPeopleSummaryAsync(2000))
            .Where(p => rule.PersonIds.Contains(p.Id)).Select(p => p.Name).ToList();
        // With RequireAll and the names A and B, this gives "A и B", otherwise "A, B". An empty
        // list falls back to a generic phrase.
        var who = names.Count == 0 ? "выбранных людей" : string.Join(rule.RequireAll ? " и " : ", ", names);
        var text = rule.RequireAll && names.Count > 1
            ? "Пополняется автоматически фото, где вместе: " + who
            : "Пополняется автоматически фото: " + who;
        if (rule.LastAddedUtc is { } stamp)
        {
            text += " · последнее пополнение " + When(stamp.ToLocalTime()) + ", +" + Ru.Photos(rule.LastAdded);
        }
        AutoText.Text = text;
    }

    private static string When(DateTime t)
        => t.Date == DateTime.Today ? $"сегодня в {t:HH:mm}"
         : t.Date == DateTime.Today.AddDays(-1) ? $"вчера в {t:HH:mm}"
         : t.ToString("d MMMM в HH:mm", new System.Globalization.CultureInfo("ru-RU"));

    private async void Auto_Click(object sender, RoutedEventArgs e)
    {
        if (_album is null)
        {
            return;
        }
        if (await AutoAlbumDialog.ShowAsync(XamlRoot, _album))
        {
            await ShowAutoAsync();
            Timeline.MarkNew(AutoAlbumService.RecentlyAdded(_album.Id));
        }
    }

    private async void AutoOff_Click(object sender, RoutedEventArgs e)
    {
        if (_album is null)
        {
            return;
        }
        // The default button is Close, so dismissing the dialog keeps the rule.
        var ask = await new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Выключить автопополнение?",
            Content = "Фото, которые уже в альбоме, останутся. Новые фото добавляться не будут.",
            PrimaryButtonText = "Выключить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();
        if (ask == ContentDialogResult.Primary)
        {
            // Only the rule is removed. The refresh then hides the strip and offers the enable
            // button again.
            AutoAlbumService.Remove(_album.Id);
            await ShowAutoAsync();
        }
    }

    /// <summary>Шапка следит за лентой: загрузка, число кадров, ошибка.</summary>
    private void Timeline_StateChanged(object sender, Controls.TimelineState state)
    {
        Busy.IsActive = state.IsLoading;
        CountText.Text = Ru.Photos(state.Total);
        // The count pill and the cull button stay hidden while the timeline has no photos.
        CountPill.Visibility = Ui.Visible(state.Total > 0);
        CullButton.Visibility = Ui.Visible(state.Total > 0);
        ErrorBar.Message = state.Error;
        ErrorBar.IsOpen = state.Error is not null;
    }

    private void Timeline_PhotoInvoked(object sender, ViewerArgs args)
        => Frame.Navigate(typeof(ViewerPage), args);

    private void Cull_Click(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(CullPage), new CullArgs(Timeline.AllIds, TitleText.Text));
}
