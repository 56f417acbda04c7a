using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core;

/// <summary>
/// DaysUntil is 0 for today. Age is the age reached on Date, so it is 0 for a birth date in the
/// current year.
/// </summary>
public sealed record UpcomingBirthday(PersonDto Person, DateOnly Date, int DaysUntil, int Age);

public static class Birthdays
{
    /// <summary>
    /// People whose birthday falls within the next <paramref name="days"/> days,
    /// nearest first. A 29 February birthday falls on 28 February in a common year.
    /// </summary>
    public static List<UpcomingBirthday> Upcoming(IEnumerable<PersonDto> people, DateOnly today, int days)
    {
        var result = new List<UpcomingBirthday>();
        foreach (var person in people)
        {
            // People with no birth date, a blank name or the hidden flag are never listed.
            if (person.BirthDate is not { } birth || string.IsNullOrWhiteSpace(person.Name) || person.IsHidden)
                continue;

            var date = OnYear(birth, today.Year);
            // A birthday already past this year moves to next year. Today's own birthday stays at
            // 0 days.
            if (date < today)
                date = OnYear(birth, today.Year + 1);

            var daysUntil = date.DayNumber - today.DayNumber;
            // The bound is inclusive, so days = 0 still keeps today's birthdays.
            if (daysUntil > days)
                continue;

            result.Add(new UpcomingBirthday(person, date, daysUntil, date.Year - birth.Year));
        }

        return result.OrderBy(b => b.DaysUntil).ThenBy(b => b.Person.Name).ToList();
    }

    /// <summary>"Сегодня" · "Завтра, 3 марта" · "Через 12 дней, 3 марта · исполняется 38 лет"</summary>
    public static string Describe(UpcomingBirthday b)
    {
        var date = b.Date.ToString(Lang.IsRussian ? "d MMMM" : "MMMM d", Lang.Culture);
        var age = b.Age > 0 ? Lang.F(" · исполняется {0}", Ru.Years(b.Age)) : "";

        return b.DaysUntil switch
        {
            0 => Lang.T("Сегодня") + age,
            1 => Lang.F("Завтра, {0}", date) + age,
            _ => Lang.F("Через {0}, {1}", Ru.Days(b.DaysUntil), date) + age,
        };
    }

    /// <summary>How many days lie ahead to collect birthdays for the given month span.</summary>
    public static int DaysAhead(DateOnly today, int months) => today.AddMonths(months).DayNumber - today.DayNumber;

    /// <summary>
    /// Clamps the day to the month's length: 29 February on 2025 gives 28 February.
    /// </summary>
    private static DateOnly OnYear(DateOnly birth, int year) =>
        new(year, birth.Month, Math.Min(birth.Day, DateTime.DaysInMonth(year, birth.Month)));
}
