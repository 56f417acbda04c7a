/*
 * Fills the home page with a greeting, the date, two widgets and an all-photos timeline. Each time
 * the page is navigated to, it decides what needs reloading. If there is no server client and the
 * library holds no data, it shows only the connection bar. Otherwise it reloads the memories and
 * birthday widgets when the client instance, the library-data flag or the calendar day has
 * changed. It also loads the timeline if it is not already showing, then awaits all of these
 * together. Timeline state events drive the photo counter and error bar, and item clicks navigate
 * to other pages.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Controls;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;
using System.Globalization;

namespace PhotoDesk.Views;

/// <summary>
///     Главный экран — «Обзор». Приветствие, виджеты воспоминаний и ближайших дней рождения и лента всех
///     фотографий.
/// </summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// Used for both the date text and its capitalisation, so the weekday and month names come out
    /// in Russian.
    /// </summary>
    private static readonly CultureInfo RuCulture = new("ru-RU");

    /// <summary>На сколько дней вперёд показывать дни рождения.</summary>
    private const int BirthdayHorizonDays = 30;

    // С каким сервером, с каким источником и за какой день виджеты уже загружены: перезагружаются они,
    // только если что-то из этого сменилось.
    private ImmichClient? _widgetsLoadedFrom;
    private DateOnly _widgetsDay;
    private bool _widgetsFromLibrary;

    /// <summary>
    /// Set in MemoriesList_Loaded; until then it is null and the arrow and scroll methods do
    /// nothing.
    /// </summary>
    private ScrollViewer? _memoriesScroller;

    public HomePage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);

        // Takes the first whitespace-separated token of the user's name, so "Anna Petrova" gives
        // "Anna". With no user, or a blank name, this is null and the greeting has no comma
        // suffix.
        var firstName = AppServices.Connection.User?.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        Greeting.Text = GreetingFor(now.Hour) + (firstName is null ? "" : $", {firstName}");
        DateText.Text = Capitalize(today.ToString("dddd, d MMMM yyyy", RuCulture));

        var client = AppServices.Connection.Client;
        // The page counts as offline only when both sources are missing, so library data alone is
        // enough to continue without a client.
        var offline = client is null && !AppServices.Library.HasData;
        ConnectionBar.IsOpen = offline;
        if (offline)
        {
            // Neither loader runs on this path, so both widget spinners are switched off here
            // directly.
            MemoriesBusy.IsActive = BirthdaysBusy.IsActive = false;
            return;
        }

        var reload = new List<Task>();

        // ReferenceEquals means a reconnect that creates a new client counts as a change. Passing
        // midnight also forces a reload, because both widgets depend on today's date.
        if (!ReferenceEquals(_widgetsLoadedFrom, client)
            || _widgetsFromLibrary != AppServices.Library.HasData
            || _widgetsDay != today)
        {
            // The markers are updated before the loads start and are not reset on failure, so a
            // failed widget keeps its error text until one of the three inputs changes.
            _widgetsLoadedFrom = client;
            _widgetsFromLibrary = AppServices.Library.HasData;
            _widgetsDay = today;
            reload.Add(LoadMemoriesAsync(today));
            reload.Add(LoadBirthdaysAsync(today));
        }

        // Лента фотографий — главное содержимое страницы: загружается всегда, когда её ещё нет на экране.
        if (!Timeline.IsShowing(TimelineQuery.AllPhotos))
        {
            reload.Add(Timeline.LoadAsync(TimelineQuery.AllPhotos));
        }

        await Task.WhenAll(reload);
    }

    private async Task LoadMemoriesAsync(DateOnly today)
    {
        MemoriesBusy.IsActive = true;
        try
        {
            var onThisDay = await AppServices.Library.GetOnThisDayAsync(today);

            // Memories with no assets are dropped. The year comes from the memory's data, then
            // from the first asset's local date, then from today, and cards are sorted newest
            // first. For example, in 2025 a 2022 memory gets a title of Ru.Years(3) plus the "ago"
            // suffix and a subtitle of "2022 · " plus the photo count.
            var memories = onThisDay
                .Where(m => m.Assets.Count > 0)
                .Select(m => (Year: m.Data?.Year ?? m.Assets[0].LocalDateTime?.Year ?? today.Year, m.Assets))
                .OrderByDescending(m => m.Year)
                .Select(m => new MemoryCard(m.Year,
                    Ru.Years(today.Year - m.Year) + " назад",
                    $"{m.Year} · {Ru.Photos(m.Assets.Count)}",
                    m.Assets.Select(a => a.Id).ToList()))
                .ToList();

            MemoriesList.ItemsSource = memories;
            foreach (var card in memories)
            {
                // Load is called on every card after the list has been given its items.
                card.Load();
            }
            ShowEmpty(MemoriesEmpty, MemoriesEmptyText, memories.Count == 0,
                "Сегодня воспоминаний нет. Immich собирает их ночной задачей — если библиотека загружена недавно, они появятся позже.");
        }
        catch (Exception ex)
        {
            ShowEmpty(MemoriesEmpty, MemoriesEmptyText, true, $"Не удалось загрузить воспоминания: {ex.Message}");
        }
        finally
        {
            MemoriesBusy.IsActive = false;
            // Showing the list is tied to the empty panel, so exactly one of the two is visible
            // after success or failure.
            MemoriesList.Visibility = MemoriesEmpty.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private async Task LoadBirthdaysAsync(DateOnly today)
    {
        BirthdaysBusy.IsActive = true;
        try
        {
            var people = await AppServices.Library.GetPeopleAsync();
            // Keeps people whose birthday falls within the next BirthdayHorizonDays days;
            // DaysUntil of 0 marks a birthday today.
            var upcoming = Birthdays.Upcoming(people, today, BirthdayHorizonDays)
                .Select(b => new BirthdayItem(b.Person.Id, b.Person.Name, Birthdays.Describe(b), b.DaysUntil == 0))
                .ToList();

            BirthdaysList.ItemsSource = upcoming;
            foreach (var item in upcoming)
            {
                item.Load();
            }

            // Separates "nobody has a birth date at all" from "no birthdays in the window", so the
            // empty message can say which case applies.
            var withDate = people.Count(p => p.BirthDate is not null);
            ShowEmpty(BirthdaysEmpty, BirthdaysEmptyText, upcoming.Count == 0,
                withDate == 0
                    ? "Ни у кого из людей не указана дата рождения. Её можно задать в Immich на странице человека."
                    : $"В ближайшие {Ru.Days(BirthdayHorizonDays)} именинников нет.");
        }
        catch (Exception ex)
        {
            ShowEmpty(BirthdaysEmpty, BirthdaysEmptyText, true, $"Не удалось загрузить людей: {ex.Message}");
        }
        finally
        {
            BirthdaysBusy.IsActive = false;
        }
    }

    private void Timeline_StateChanged(object sender, TimelineState state)
    {
        PhotosBusy.IsActive = state.IsLoading;
        CountText.Text = Ru.Photos(state.Total);
        CountPill.Visibility = state.Total > 0 ? Visibility.Visible : Visibility.Collapsed;

        PhotosError.Message = state.Error;
        // The error bar opens only when a client exists, so a timeline error without a connection
        // is not shown here.
        PhotosError.IsOpen = state.Error is not null && AppServices.Connection.Client is not null;
    }

    /// <summary>
    /// Hours 0–4 give night, 5–11 morning, 12–17 day and 18–23 evening; for example, hour 17 maps
    /// to "Добрый день".
    /// </summary>
    private static string GreetingFor(int hour) => hour switch
    {
        < 5 => "Доброй ночи",
        < 12 => "Доброе утро",
        < 18 => "Добрый день",
        _ => "Добрый вечер",
    };

    private static void ShowEmpty(FrameworkElement container, TextBlock text, bool show, string message)
    {
        text.Text = message;
        container.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The ru-RU weekday name comes out lowercase, so only the first character is raised; an empty
    /// string is returned unchanged.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], RuCulture) + s[1..];

    private void Timeline_PhotoInvoked(object sender, ViewerArgs? args) => Frame.Navigate(typeof(ViewerPage), args);

    private void MemoriesList_Loaded(object sender, RoutedEventArgs e)
    {
        _memoriesScroller = VisualTree.FindDescendant<ScrollViewer>(MemoriesList);
        if (_memoriesScroller is null)
        {
            return;
        }

        // LayoutUpdated is included alongside ViewChanged and SizeChanged, so the arrows also
        // react when the content width changes after the cards load.
        _memoriesScroller.ViewChanged += (_, _) => UpdateMemoryArrows();
        _memoriesScroller.SizeChanged += (_, _) => UpdateMemoryArrows();
        _memoriesScroller.LayoutUpdated += (_, _) => UpdateMemoryArrows();
    }

    private void UpdateMemoryArrows()
    {
        var scroller = _memoriesScroller;
        if (scroller is null)
        {
            return;
        }

        // The 1-pixel margin absorbs fractional offsets. When the cards fit, ScrollableWidth is 0,
        // so offset 0 is not below -1 and the next arrow is hidden.
        var prev = scroller.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
        var next = scroller.HorizontalOffset < scroller.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
        // Properties are written only when their value differs, because this runs on every layout
        // pass.
        if (MemoriesPrev.Visibility != prev) MemoriesPrev.Visibility = prev;
        if (MemoriesNext.Visibility != next) MemoriesNext.Visibility = next;
    }

    private void MemoriesPrev_Click(object sender, RoutedEventArgs e) => ScrollMemories(-1);

    private void MemoriesNext_Click(object sender, RoutedEventArgs e) => ScrollMemories(1);

    private void ScrollMemories(int direction)
    {
        var scroller = _memoriesScroller;
        // Each click moves 80% of the viewport width. With a viewport of 1000 and an offset of
        // 500, the next button targets offset 1300, leaving part of the last visible cards on
        // screen.
        scroller?.ChangeView(scroller.HorizontalOffset + direction * scroller.ViewportWidth * 0.8, null, null);
    }

    private void Memory_Click(object sender, ItemClickEventArgs e)
    {
        // If ItemsSource is not a sequence of MemoryCard, only the clicked card is sent.
        // ShowPicture is false so the desk opens on the stack rather than on a picture.
        if (e.ClickedItem is MemoryCard card)
        {
            // На стол уходят все воспоминания карусели, открывается выбранный год.
            var stacks = MemoriesList.ItemsSource is IEnumerable<MemoryCard> cards
                ? cards.Select(c => (c.Year, c.AssetIds)).ToList()
                : [(card.Year, card.AssetIds)];

            Frame.Navigate(typeof(DeskPage), new DeskArgs(stacks, card.Year, ShowPicture: false));
        }
    }

    private void Birthday_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is BirthdayItem item)
        {
            // Opens a timeline filtered to that person, with the name passed along for display.
            Frame.Navigate(typeof(TimelinePage), TimelineArgs.ForPerson(item.PersonId, item.Name));
        }
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SettingsPage));

    private void AllBirthdays_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(BirthdaysPage));
}
