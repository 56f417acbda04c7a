using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

/// <summary>
/// Календарь дней рождения. Сетка каждого месяца собирается из <see cref="Grid"/> — по пять недель
/// на месяц; дни, не поместившиеся в них, переносятся в первую строку следующего месяца. На день с
/// родившимся выводится его аватар из Immich, клик ведёт к его таймлайну
/// (<see cref="TimelineArgs.ForPerson"/>). Сколько месяцев стоит в одной строке — зависит от ширины
/// (<see cref="ArrangeMonths"/>): на узком экране в колонку, на широком в ряд.
/// </summary>
public sealed partial class BirthdaysPage : Page
{
    /// <summary>Сколько месяцев с текущего показывать.</summary>
    private const int MonthsAhead = 3;

    /// <summary>Сколько лиц помещается в день календаря, остальные ужимаются в бейдж «+N».</summary>
    private const int FacesPerDay = 2;

    /// <summary>Минимальная ширина одного месяца: если места меньше, месяцы переносятся в следующую строку.</summary>
    private const double MonthMinWidth = 420;

    /// <summary>Сколько недель показано под одним месяцем; так в любом месяце столько же строк.</summary>
    private const int Weeks = 5;

    /// <summary>Высота одной клетки дня, без неё строки схлопывались до своего контента.</summary>
    private const double DayHeight = 78;

    private static readonly CultureInfo RuCulture = new("ru-RU");
    private static readonly string[] WeekDays = ["Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс"];

    /// <summary>
    /// These are genitive forms, because they follow a day number such as "31 янв".
    /// </summary>
    private static readonly string[] ShortMonths =
    ["янв", "фев", "мар", "апр", "мая", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"];

    private int _columns;
    private readonly List<FrameworkElement> _monthCards = [];

    public BirthdaysPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The range starts from the local calendar date, not UTC.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var until = today.AddMonths(MonthsAhead);
        RangeText.Text = $"С {today.ToString("d MMMM", RuCulture)} по {until.ToString("d MMMM yyyy", RuCulture)}";
        try
        {
            var people = await AppServices.Library.GetPeopleAsync();
            var upcoming = Birthdays.Upcoming(people, today, Birthdays.DaysAhead(today, MonthsAhead));
            // Birthdays are grouped by date so each day cell gets all of its people in a single
            // lookup. A date with nobody has no entry.
            var byDay = upcoming.GroupBy(b => b.Date).ToDictionary(g => g.Key, g => g.ToList());

            _monthCards.Clear();
            var first = new DateOnly(today.Year, today.Month, 1);
            var monthsShown = new List<DateOnly>();
            for (var i = 0; i <= MonthsAhead; i++)
            {
                var month = first.AddMonths(i);
                // The month after the last full one (i == MonthsAhead) can hold dates up to
                // `until`. It is shown only if at least one birthday falls in it, so an empty tail
                // month adds no card.
                if (month > until || (i == MonthsAhead && !byDay.Keys.Any(d => d.Year == month.Year && d.Month == month.Month)))
                {
                    break;
                }
                monthsShown.Add(month);
            }
            // Дни, не поместившиеся в сетку месяца, переходят в первую строку следующего.
            var carried = new List<DateOnly>();
            for (var i = 0; i < monthsShown.Count; i++)
            {
                // Each card's overflow becomes the next card's first-row input, so the months must
                // be built in order.
                var (card, nextCarried) = BuildMonth(monthsShown[i], carried, i == monthsShown.Count - 1, today, until, byDay);
                _monthCards.Add(card);
                carried = nextCarried;
            }
            // Resetting the column count makes ArrangeMonths lay out the freshly built cards even
            // if the width has not changed.
            _columns = 0;
            ArrangeMonths();

            CountText.Text = upcoming.Count.ToString(RuCulture);
            CountPill.Visibility = Ui.Visible(upcoming.Count > 0);
            // An empty result distinguishes two cases: no birthdays in the range, or no person
            // with a birth date at all.
            if (upcoming.Count == 0)
            {
                ShowMessage(InfoBarSeverity.Informational,
                    people.Any(p => p.BirthDate is not null)
                        ? "В ближайшие три месяца дней рождения нет."
                        : "Ни у кого из людей не указана дата рождения. Её можно задать в Immich на странице человека.");
            }
        }
        catch (Exception ex)
        {
            ShowMessage(InfoBarSeverity.Error, $"Не удалось загрузить людей: {ex.Message}");
        }
        finally
        {
            // The spinner stops whether loading succeeded or failed.
            Busy.IsActive = false;
        }
    }

    /// <summary>При смене ширины месяцы заново раскладываются по строкам.</summary>
    private void CalendarHost_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeMonths();

    /// <summary>Раскладывает карточки месяцев в сетку: от одного до трёх в строке, смотря по ширине.</summary>
    private void ArrangeMonths()
    {
        // One column per full MonthMinWidth, kept within 1 to 3. For example, a width of 900 gives
        // 900 / 420 = 2 columns, and a width of 0 before layout still gives 1.
        var columns = Math.Clamp((int)(CalendarHost.ActualWidth / MonthMinWidth), 1, 3);
        // The rebuild is skipped only when both the column count and the placed card count are
        // unchanged. Setting `_columns` to 0 before the first call forces a full layout.
        if (columns == _columns && CalendarHost.Children.Count == _monthCards.Count)
        {
            return;
        }
        _columns = columns;
        // Cards are reused across rearrangements. They must be removed from the host before being
        // added again, because an element can have only one parent.
        CalendarHost.Children.Clear();
        CalendarHost.ColumnDefinitions.Clear();
        CalendarHost.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++)
        {
            CalendarHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var i = 0; i < _monthCards.Count; i++)
        {
            if (i % columns == 0)
            {
                CalendarHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetColumn(_monthCards[i], i % columns);
            Grid.SetRow(_monthCards[i], i / columns);
            CalendarHost.Children.Add(_monthCards[i]);
        }
    }

    /// <summary>Строит карточку месяца: заголовок с числом дней рождения и сетку из пяти недель.
    /// Дни из <paramref name="carried"/> ставятся в первую строку по дню недели; дни, не поместившиеся
    /// в сетку, возвращаются для следующего месяца, а у последнего месяца ставятся в его первую строку.</summary>
    private (FrameworkElement card, List<DateOnly> carried) BuildMonth(
        DateOnly month, List<DateOnly> carried, bool isLast, DateOnly today, DateOnly until, Dictionary<DateOnly, List<UpcomingBirthday>> byDay)
    {
        var name = month.ToString("MMMM yyyy", RuCulture);
        // The first letter is capitalised with the Russian culture so the month name reads as a
        // heading.
        name = char.ToUpper(name[0], RuCulture) + name[1..];
        // This counts people, not days: two birthdays on one date add 2.
        var monthCount = byDay.Where(kv => kv.Key.Year == month.Year && kv.Key.Month == month.Month).Sum(kv => kv.Value.Count);

        var panel = new StackPanel { Spacing = 10 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(new TextBlock { Text = name, Style = Res("SubtitleTextBlockStyle") });
        if (monthCount > 0)
        {
            header.Children.Add(new Border
            {
                Style = Res("PillStyle"), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "🎂 " + monthCount, Style = Res("CaptionTextBlockStyle") }
            });
        }
        panel.Children.Add(header);

        var grid = new Grid();
        for (var i = 0; i < 7; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < 7; i++)
        {
            var weekday = new TextBlock
            {
                Text = WeekDays[i], HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                Style = Res("CaptionTextBlockStyle"),
                Foreground = Brush(i >= 5 ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush")
            };
            Grid.SetColumn(weekday, i);
            grid.Children.Add(weekday);
        }
        for (var i = 0; i < Weeks; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(DayHeight) });
        }

        // Сетка идёт с понедельника до воскресенья: индекс дня в ней — его смещение от понедельника.
        var firstColumn = ((int)month.DayOfWeek + 6) % 7;
        var days = DateTime.DaysInMonth(month.Year, month.Month);
        var cells = new Dictionary<int, DateOnly>();
        var addedNext = new List<DateOnly>();
        for (var day = 1; day <= days; day++)
        {
            var date = new DateOnly(month.Year, month.Month, day);
            var column = firstColumn + day - 1;
            // Each grid has Weeks * 7 = 35 cells. For example, a 31-day month starting on Saturday
            // has firstColumn 5, so day 31 lands at column 35 and moves on.
            if (column < Weeks * 7)
            {
                cells[column] = date;
            }
            else
            {
                addedNext.Add(date);
            }
        }
        foreach (var previous in carried)
        {
            // Carried dates are the days just before day 1 of this month, so their weekday index
            // falls before `firstColumn` in the first row. They fill otherwise empty leading
            // cells.
            cells[((int)previous.DayOfWeek + 6) % 7] = previous;
        }
        // The last card has no next month to pass overflow to. Its own overflow days wrap into the
        // empty leading cells of its first row, and it returns an empty list.
        if (isLast)
        {
            foreach (var next in addedNext)
            {
                cells[((int)next.DayOfWeek + 6) % 7] = next;
            }

            addedNext = [];
        }

        var divider = Brush("DividerStrokeColorDefaultBrush");
        // All 35 cells are created even when empty, so the divider lines form a complete grid.
        for (var index = 0; index < Weeks * 7; index++)
        {
            var row = index / 7;
            var column = index % 7;
            var cell = new Border
            {
                // Линии справа и снизу, кроме крайних столбца и строки: так границы не удваиваются.
                BorderBrush = divider,
                BorderThickness = new Thickness(0, 0, column < 6 ? 1 : 0, row < Weeks - 1 ? 1 : 0),
                Child = cells.TryGetValue(index, out var date)
                    ? BuildDay(date, date.Month != month.Month, today, until, byDay.GetValueOrDefault(date))
                    : null
            };
            Grid.SetColumn(cell, column);
            // Row 0 holds the weekday names, so the week rows start at 1.
            Grid.SetRow(cell, 1 + row);
            grid.Children.Add(cell);
        }
        panel.Children.Add(grid);
        // Top alignment keeps a short card in a row from stretching to the height of its
        // neighbours.
        return (new Border { Style = Res("CardStyle"), Child = panel, VerticalAlignment = VerticalAlignment.Top }, addedNext);
    }

    private FrameworkElement BuildDay(DateOnly date, bool otherMonth, DateOnly today, DateOnly until, List<UpcomingBirthday>? birthdays)
    {
        // Days after `until` are dimmed like past days, because their birthdays fall outside the
        // loaded range.
        var past = date < today || date > until;
        var isToday = date == today;
        var cell = new Grid
        {
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Background = otherMonth || birthdays is not null ? Brush("SubtleFillColorSecondaryBrush") : Brush("SubtleFillColorTransparentBrush"),
            // Прошедшие и дальние дни приглушены.
            Opacity = past ? 0.4 : 1
        };
        // Подпись числа лежит в левом верхнем углу, лица — внизу по центру.
        TextBlock label = new()
        {
            Text = date.Day.ToString(RuCulture) + (otherMonth ? " " + ShortMonths[date.Month - 1] : ""),
            FontSize = 12,
            FontWeight = isToday ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brush(isToday ? "TextOnAccentFillColorPrimaryBrush" : otherMonth ? "TextFillColorTertiaryBrush" : "TextFillColorSecondaryBrush")
        };
        // Сегодняшнее число — в акцентной плашке, как в календаре.
        cell.Children.Add(isToday ? new Border
        {
            Background = Brush("AccentFillColorDefaultBrush"), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Child = label
        } : label);
        // A missing list and an empty list both leave the cell without faces.
        if (birthdays is { Count: > 0 })
        {
            var faces = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = -8, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2)
            };
            foreach (var birthday in birthdays.Take(FacesPerDay))
            {
                faces.Children.Add(BuildFace(birthday));
            }
            // For example, 5 people on one day show 2 faces and "+3".
            if (birthdays.Count > FacesPerDay)
            {
                faces.Children.Add(new Border
                {
                    Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                    Background = Brush("AccentFillColorDefaultBrush"),
                    Child = new TextBlock
                    {
                        Text = "+" + (birthdays.Count - FacesPerDay), FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = Brush("TextOnAccentFillColorPrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            cell.Children.Add(faces);
            // The cell tooltip lists everyone on that day, including people hidden behind the "+N"
            // badge.
            ToolTipService.SetToolTip(cell, string.Join("\n", birthdays.Select(b => $"{b.Person.Name} — {Birthdays.Describe(b)}")));
        }
        return cell;
    }

    /// <summary>Аватар родившегося, кликабелен: ведёт к его таймлайну.</summary>
    private Button BuildFace(UpcomingBirthday birthday)
    {
        var picture = new PersonPicture { Width = 40, Height = 40, DisplayName = birthday.Person.Name };
        // The face is loaded without awaiting, so the calendar is built at once and each picture
        // appears when its bytes arrive.
        _ = LoadFaceAsync(picture, birthday.Person.Id);
        var button = new Button
        {
            Content = picture, Padding = new Thickness(0), CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(2),
            BorderBrush = Brush("CardBackgroundFillColorDefaultBrush"), Background = Brush("SubtleFillColorTransparentBrush")
        };
        // Имя человека и его подпись — во всплывающей подсказке.
        ToolTipService.SetToolTip(button, $"{birthday.Person.Name}\n{Birthdays.Describe(birthday)}");
        // The person's id and name are captured per button, so each face opens its own timeline.
        button.Click += (_, _) => Frame.Navigate(typeof(TimelinePage), TimelineArgs.ForPerson(birthday.Person.Id, birthday.Person.Name));
        return button;
    }

    private static async Task LoadFaceAsync(PersonPicture picture, string personId)
    {
        var bytes = await AppServices.Media.GetAsync(personId, MediaKind.PersonFace);
        // The image is decoded at 96 pixels, larger than the 40-pixel picture, presumably to keep
        // it sharp on high-DPI screens.
        picture.ProfilePicture = await ImageLoader.FromBytesAsync(bytes, 96);
    }

    /// <summary>Стиль или кисть из ресурсов приложения.</summary>
    private static Style Res(string key) => (Style)Application.Current.Resources[key];
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key) => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

    private void ShowMessage(InfoBarSeverity severity, string text)
    {
        MessageBar.Severity = severity;
        MessageBar.Message = text;
        MessageBar.IsOpen = true;
    }
}
