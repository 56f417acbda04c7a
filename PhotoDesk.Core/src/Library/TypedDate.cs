/*
 * Parses a typed date with its precision and formats it back for display. TryParse normalises the
 * text, then tries ISO, day-month-year, month-year, worded month and year-only patterns in order.
 * It validates the year range and calendar day, then places the value at a fixed point: July 1 for
 * a year, the 15th for a month, or noon on the day unless a time is given. Format prints as many
 * parts as the precision holds.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoDesk.Core.Library;

/// <summary>
/// Дата и её точность — для дат жильцов и памятей. Год часто известен, а число нет,
/// поэтому "22.04.1970" и "1970" — разные вещи; значения выровнены на 12:00, чтобы иммич не
/// перетолковал их из-за разницы в часовых поясах.
/// </summary>
public static partial class TypedDate
{
    public static bool TryParse(string? dateText, string? timeText, out DateTime value, out DatePrecision precision)
    {
        value = default;
        precision = DatePrecision.Year;

        // Lowercasing and the ё to е swap keep the letter ranges in the Worded pattern sufficient.
        // Trailing "г", dots and spaces are trimmed, so "1970 г." becomes "1970".
        var text = (dateText ?? "").Trim().ToLowerInvariant().Replace('ё', 'е').TrimEnd('г', '.', ' ');
        if (text.Length == 0) return false;

        int year, month = 0, day = 0;
        Match m;
        // Order matters: "04.1970" fails the three-part patterns and is caught by MonthYear. "22
        // 04 1970" matches DayMonthYear because a space is an allowed separator there.
        if ((m = Iso().Match(text)).Success)
        {
            (year, month, day) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        }
        else if ((m = DayMonthYear().Match(text)).Success)
        {
            (day, month, year) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), Year(m.Groups[3].Value));
        }
        else if ((m = MonthYear().Match(text)).Success)
        {
            (month, year) = (int.Parse(m.Groups[1].Value), Year(m.Groups[2].Value));
        }
        else if ((m = Worded().Match(text)).Success)
        {
            month = Month(m.Groups[2].Value);
            if (month == 0) return false;
            // "апреля 1970" has no day group, so the day is 0 and the month stem "апр" gives 4.
            // The result is April 15 at 12:00 with Month precision.
            day = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0;
            year = Year(m.Groups[3].Value);
        }
        else if ((m = YearOnly().Match(text)).Success)
        {
            year = int.Parse(m.Groups[1].Value);
        }
        else return false;

        // A day without a month is rejected, which also keeps DaysInMonth below from receiving
        // month 0.
        if (year < 1800 || year > 2100 || month < 0 || month > 12 || day < 0 || (day > 0 && month == 0)) return false;
        if (day > 0 && day > DateTime.DaysInMonth(year, month)) return false;

        var time = TimeSpan.FromHours(12);
        var hasTime = false;
        // A time is read only when a day is known. Bad time text fails the whole parse instead of
        // being ignored.
        if (day > 0 && !string.IsNullOrWhiteSpace(timeText))
        {
            var t = TimeOfDay().Match(timeText.Trim());
            if (t is null || !t.Success) return false;
            var (hour, min) = (int.Parse(t.Groups[1].Value), int.Parse(t.Groups[2].Value));
            if (hour > 23 || min > 59) return false;
            time = new TimeSpan(hour, min, 0);
            hasTime = true;
        }

        (value, precision) = month == 0
            ? (new DateTime(year, 7, 1, 12, 0, 0), DatePrecision.Year)
            : day == 0
                ? (new DateTime(year, month, 15, 12, 0, 0), DatePrecision.Month)
                : (new DateTime(year, month, day) + time, hasTime ? DatePrecision.Time : DatePrecision.Day);
        return true;
    }

    /// <summary>Текст для списка: "2016", "05.2016" или "22.04.2016".</summary>
    public static string Format(DateTime value, DatePrecision precision) => precision switch
    {
        DatePrecision.Year => value.ToString("yyyy", CultureInfo.InvariantCulture),
        DatePrecision.Month => value.ToString("MM.yyyy", CultureInfo.InvariantCulture),
        _ => value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Two-digit years not above the current year's last two digits go to 20xx, the others to 19xx.
    /// </summary>
    static int Year(string text) =>
        text.Length == 2
            ? (int.Parse(text) <= DateTime.Now.Year % 100 ? 2000 : 1900) + int.Parse(text)
            : int.Parse(text);

    static int Month(string word)
    {
        // English names are matched by their first three letters, so "march" and "may" work. The
        // Russian stems are tried in list order, so "мар" at index 2 comes before "ма", which
        // catches "май" and "мая".
        if (word.StartsWith("мар", StringComparison.Ordinal)) return 3;
        if (word.Length >= 3)
        {
            var en = Array.IndexOf(EnglishMonths, word[..3]);
            if (en >= 0) return en + 1;
        }
        for (var i = 0; i < MonthStems.Length; i++)
            if (word.StartsWith(MonthStems[i], StringComparison.Ordinal)) return i + 1;
        return 0;
    }

    static readonly string[] MonthStems =
        { "янв", "фев", "мар", "апр", "ма", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };
    static readonly string[] EnglishMonths =
        { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    [GeneratedRegex(@"^(\d{4})[-./](\d{1,2})[-./](\d{1,2})$")] private static partial Regex Iso();
    [GeneratedRegex(@"^(\d{1,2})[-./ ](\d{1,2})[-./ ](\d{4}|\d{2})$")] private static partial Regex DayMonthYear();
    [GeneratedRegex(@"^(\d{1,2})[-./ ](\d{4})$")] private static partial Regex MonthYear();
    [GeneratedRegex(@"^(?:(\d{1,2})\s+)?([а-яa-z]+)\.?,?\s+(\d{4})$")] private static partial Regex Worded();
    [GeneratedRegex(@"^(\d{4})$")] private static partial Regex YearOnly();
    [GeneratedRegex(@"^(\d{1,2})[:.](\d{2})$")] private static partial Regex TimeOfDay();
}
