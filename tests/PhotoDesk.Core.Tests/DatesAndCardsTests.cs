/*
 * Checks reading dates from file names and from typed text, proposing date fixes, upcoming
 * birthdays including a leap-day birthday, choosing and filling birthday-card poems, Russian
 * plural forms, and finding dates in stamp text. Every date computation is given the fixed Now or
 * a fixed today, so results never depend on the clock.
 */
using PhotoDesk.Core;
using PhotoDesk.Core.Cards;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Scan;

namespace PhotoDesk.Core.Tests;

public sealed class DatesAndCardsTests
{
    /// <summary>
    /// A fixed moment; the file name dated 2099, later than this, is expected to give no date.
    /// </summary>
    static readonly DateTime Now = new(2025, 1, 1, 12, 0, 0);

    /// <summary>
    /// Rows: names without a time get noon. 03.04 is flagged because day and month could swap,
    /// while 04.04 is not, since both readings agree. A year alone gives 1 July. Month 13 gives
    /// nothing, an impossible time 25:60 falls back to the day only, and DSC_1234 has no date.
    /// </summary>
    [Theory]
    [InlineData("IMG_20240321_235630.jpg", "2024-03-21 23:56:30", "дата и время", null)]
    [InlineData("Screenshot 2024-03-21 at 23.56.30 (1).png", "2024-03-21 23:56:30", "дата и время", null)]
    [InlineData("IMG-20240321-WA0001.jpg", "2024-03-21 12:00:00", "WhatsApp, только день", null)]
    [InlineData("2024_03_21.jpg", "2024-03-21 12:00:00", "только день", null)]
    [InlineData("скан 03.04.2021.jpg", "2021-04-03 12:00:00", "день.месяц.год", "день и месяц можно перепутать")]
    [InlineData("скан 04.04.2021.jpg", "2021-04-04 12:00:00", "день.месяц.год", null)]
    [InlineData("Отпуск (1998).jpg", "1998-07-01 12:00:00", "только год", "в имени только год")]
    [InlineData("IMG_20241345_101010.jpg", null, null, null)]
    [InlineData("IMG_20240321_256030.jpg", "2024-03-21 12:00:00", "только день", null)]
    [InlineData("IMG_20990101_101010.jpg", null, null, null)]
    [InlineData("DSC_1234.JPG", null, null, null)]
    public void File_name_gives_a_date_only_when_it_is_real(string name, string? date, string? format, string? doubt)
    {
        var parsed = FileNameDates.Parse(name, Now);
        Assert.Equal(date, parsed?.Date.ToString("yyyy-MM-dd HH:mm:ss"));
        Assert.Equal(format, parsed?.Format);
        Assert.Equal(doubt, parsed?.Doubt);
    }

    [Fact]
    public void File_name_with_unix_milliseconds_is_read_to_the_second()
    {
        // 1715604067642 ms is read as whole seconds; the 642 ms are dropped, and the result is
        // local time with HasTime set.
        var expected = DateTimeOffset.FromUnixTimeMilliseconds(1715604067000).LocalDateTime;
        var parsed = FileNameDates.Parse("IMG 1715604067642.jpg", Now)!;
        Assert.Equal((expected, true), (parsed.Date, parsed.HasTime));
    }

    [Theory]
    [InlineData("IMG_20190501_101500.jpg", "2019-05-02 10:15", true)]
    [InlineData("IMG_20190501_101500.jpg", "2019-05-02 10:14", false)]
    [InlineData("IMG_20190501_101500.jpg", "2018-01-01 00:00", false)]
    [InlineData("2019-05-01.jpg", "2019-05-02 23:00", false)]
    [InlineData("2019-05-01.jpg", "2019-05-03 00:00", true)]
    [InlineData("Отпуск 1998.jpg", "1998-12-31 00:00", false)]
    [InlineData("Отпуск 1998.jpg", "1999-01-01 00:00", true)]
    public void Date_fix_is_proposed_only_when_the_stored_date_is_clearly_later(string name, string current, bool proposed)
    {
        // Trace: a name with time 10:15 on 1 May proposes a fix for a stored date at least one
        // full day later (2 May 10:15), but not one minute earlier. A day-only name needs the
        // stored date to reach 3 May 00:00. A year-only name needs the next year.
        var fixes = FileNameDates.FindFixes([("id", name, DateTime.Parse(current, System.Globalization.CultureInfo.InvariantCulture))], Now);
        Assert.Equal(proposed, fixes.Count == 1);
    }

    /// <summary>
    /// Rows: a day without time gets noon, and "70" becomes 1970. A month alone gets the 15th. A
    /// year alone gets 1 July and ignores the given time. Month names are accepted in Russian (both
    /// grammatical forms) and in English, and 29 February is valid in 2024.
    /// </summary>
    [Theory]
    [InlineData("22.04.1970", null, "1970-04-22 12:00", DatePrecision.Day)]
    [InlineData("22.04.1970", "9:05", "1970-04-22 09:05", DatePrecision.Time)]
    [InlineData("2016-4-2", "23.59", "2016-04-02 23:59", DatePrecision.Time)]
    [InlineData("22.04.70", "", "1970-04-22 12:00", DatePrecision.Day)]
    [InlineData("05.2016", null, "2016-05-15 12:00", DatePrecision.Month)]
    [InlineData("1970 г.", "10:00", "1970-07-01 12:00", DatePrecision.Year)]
    [InlineData("22 апреля 1970", null, "1970-04-22 12:00", DatePrecision.Day)]
    [InlineData("мая 2020", null, "2020-05-15 12:00", DatePrecision.Month)]
    [InlineData("Март 2020", null, "2020-03-15 12:00", DatePrecision.Month)]
    [InlineData("March 2001", null, "2001-03-15 12:00", DatePrecision.Month)]
    [InlineData("29.02.2024", null, "2024-02-29 12:00", DatePrecision.Day)]
    public void Typed_date_keeps_its_precision(string date, string? time, string expected, DatePrecision precision)
    {
        Assert.True(TypedDate.TryParse(date, time, out var value, out var p));
        Assert.Equal((expected, precision), (value.ToString("yyyy-MM-dd HH:mm"), p));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("29.02.2023", null)]
    [InlineData("31.04.2020", null)]
    [InlineData("22.13.2020", null)]
    [InlineData("1799", null)]
    [InlineData("лето 2020", null)]
    [InlineData("22.04.1970", "24:00")]
    [InlineData("22.04.1970", "утро")]
    public void Typed_date_rejects_what_is_not_a_date(string date, string? time) =>
        Assert.False(TypedDate.TryParse(date, time, out _, out _));

    [Fact]
    public void Typed_date_list_text_follows_precision()
    {
        var d = new DateTime(2016, 4, 22, 12, 0, 0);
        // Time precision is written like day precision; the time is not shown.
        Assert.Equal(["2016", "04.2016", "22.04.2016", "22.04.2016"],
            new[] { DatePrecision.Year, DatePrecision.Month, DatePrecision.Day, DatePrecision.Time }.Select(p => TypedDate.Format(d, p)));
    }

    static PersonDto P(string name, string? birth, bool hidden = false) =>
        new() { Id = name, Name = name, BirthDate = birth is null ? null : DateOnly.Parse(birth), IsHidden = hidden };

    [Fact]
    public void Upcoming_birthdays_cross_the_year_end_nearest_first()
    {
        // Today is 30 December and the window is 10 days. Анна is today, age 44. Вера's 29
        // December has passed, and the next one lies beyond the window. Борис and Глеб fall on 2
        // January across the year end. The hidden person, the blank name and the missing date are
        // all left out.
        var people = new[]
        {
            P("Борис", "1990-01-02"), P("Анна", "1980-12-30"), P("Вера", "1985-12-29"), P("Глеб", "1990-01-02"),
            P("Скрыт", "1990-12-31", hidden: true), P(" ", "1990-12-31"), P("Без даты", null),
        };
        var upcoming = Birthdays.Upcoming(people, new DateOnly(2024, 12, 30), 10);
        Assert.Equal(["Анна 2024-12-30 0 44", "Борис 2025-01-02 3 35", "Глеб 2025-01-02 3 35"],
            upcoming.Select(b => $"{b.Person.Name} {b.Date:yyyy-MM-dd} {b.DaysUntil} {b.Age}"));
        Assert.Equal("Сегодня · исполняется 44 года", Birthdays.Describe(upcoming[0]));
        Assert.StartsWith("Через 3 дня, ", Birthdays.Describe(upcoming[1]));
        Assert.EndsWith(" · исполняется 35 лет", Birthdays.Describe(upcoming[1]));
    }

    [Theory]
    [InlineData("2025-02-27", 1, "2025-02-28 1 25")]
    [InlineData("2024-02-27", 2, "2024-02-29 2 24")]
    [InlineData("2025-02-28", 0, "2025-02-28 0 25")]
    [InlineData("2025-03-01", 400, "2026-02-28 364 26")]
    [InlineData("2023-03-01", 400, "2024-02-29 365 24")]
    [InlineData("2025-03-01", 363, null)]
    public void Leap_day_birthday_falls_on_28_february_in_common_years(string today, int days, string? expected)
    {
        // 29 February falls on 28 February in common years. A birthday today counts as 0 days.
        // From 1 March 2025 the next one is 364 days away, so a 363-day window finds nothing,
        // while from 1 March 2023 the leap day comes after 365 days.
        var b = Birthdays.Upcoming([P("Лея", "2000-02-29")], DateOnly.Parse(today), days).SingleOrDefault();
        Assert.Equal(expected, b is null ? null : $"{b.Date:yyyy-MM-dd} {b.DaysUntil} {b.Age}");
    }

    [Theory]
    [InlineData("2025-01-31", 1, 28)]
    [InlineData("2024-01-31", 1, 29)]
    [InlineData("2024-12-15", 2, 62)]
    [InlineData("2024-03-01", 12, 365)]
    public void Days_ahead_covers_the_month_span(string today, int months, int days) =>
        Assert.Equal(days, Birthdays.DaysAhead(DateOnly.Parse(today), months));

    [Fact]
    public void Birthday_card_poem_is_chosen_and_filled_for_the_person()
    {
        var name = "Анна Петрова";
        // Guess picks the addressee from name and age, For gives exactly three poems for it, and
        // Fill puts in the first name, so no placeholder brace remains.
        var poems = Poems.For(Poems.Guess(name, 30));
        Assert.Equal(3, poems.Count);
        var text = Poems.Fill(poems[0], Poems.FirstName(name), 30);
        Assert.StartsWith("Анна, с днём рождения!\r\n", text);
        Assert.DoesNotContain("{", text);
    }

    [Fact]
    public void Every_addressee_has_a_poem_and_fill_puts_the_age_in_words()
    {
        Assert.All(Poems.Addressees, a => Assert.NotEmpty(Poems.For(a.Addressee)));
        // Fill trims the text and writes the age as a number with its plural word; a null age
        // gives a word form instead of a number, and an empty name is allowed.
        Assert.Equal("Тебе 57 лет, Иван!", Poems.Fill(" Тебе {years}, {name}! ", "Иван", 57));
        Assert.Equal("Тебе 21 год", Poems.Fill("Тебе {years}", "", 21));
        Assert.Equal("Тебе много лет", Poems.Fill("Тебе {years}", "", null));
    }

    [Theory]
    [InlineData("Анна Петрова", 30, Addressee.Woman)]
    [InlineData("Мария", null, Addressee.Woman)]
    [InlineData("Илья Муромец", 40, Addressee.Man)]
    [InlineData("Никита", null, Addressee.Man)]
    [InlineData("Олег", 14, Addressee.Man)]
    [InlineData("Мария", 13, Addressee.Child)]
    [InlineData("Я", null, Addressee.Man)]
    [InlineData("", null, Addressee.Man)]
    public void Guess_reads_the_addressee_from_name_and_age(string name, int? age, Addressee expected) =>
        Assert.Equal(expected, Poems.Guess(name, age));

    [Theory]
    [InlineData("  Анна   Петрова ", "Анна")]
    [InlineData("Анна", "Анна")]
    [InlineData("", "")]
    public void First_name_is_the_first_word(string name, string expected) =>
        Assert.Equal(expected, Poems.FirstName(name));

    [Theory]
    [InlineData(0, "лет")]
    [InlineData(1, "год")]
    [InlineData(2, "года")]
    [InlineData(4, "года")]
    [InlineData(5, "лет")]
    [InlineData(11, "лет")]
    [InlineData(12, "лет")]
    [InlineData(14, "лет")]
    [InlineData(21, "год")]
    [InlineData(22, "года")]
    [InlineData(101, "год")]
    [InlineData(111, "лет")]
    [InlineData(112, "лет")]
    [InlineData(-2, "года")]
    public void Russian_plural_follows_the_last_two_digits(int n, string expected) =>
        Assert.Equal(expected, Ru.Plural(n, "год", "года", "лет"));

    [Fact]
    public void Counts_are_written_with_their_russian_word() =>
        Assert.Equal(["1 файл", "3 дня", "25 лет", "2 фото"], new[] { Ru.Files(1), Ru.Days(3), Ru.Years(25), Ru.Photos(2) });

    [Fact]
    public void Stamp_dates_come_most_exact_first()
    {
        // Find returns every date in the text, sorted from most to least exact, so the full day
        // comes before the month-only date. TryParseInput picks that most exact one.
        var dates = PhotoDateParser.Find("март 1985, 29 октября 1989");
        Assert.Equal(new ApproxDate(1989, 10, 29), dates[0]);
        Assert.Equal(dates.Select(d => d.Accuracy).OrderDescending(), dates.Select(d => d.Accuracy));
        Assert.Contains(new ApproxDate(1985, 3), dates);
        Assert.Equal(new ApproxDate(1989, 10, 29), ApproxDate.TryParseInput("март 1985, 29 октября 1989"));
    }
}
