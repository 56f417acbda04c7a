/*
 * Extracts candidate photo dates from OCR text such as a print's back or a date stamp. Find first
 * turns letters misread as digits back into digits, then runs regex patterns from full
 * day-month-year forms down to a bare year. Each match goes through YearOf, which widens and
 * bounds the year, and AddIfValid, which drops impossible or future dates. Results are
 * deduplicated and sorted by Accuracy, highest first.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoDesk.Core.Scan;

public static class PhotoDateParser
{
    private static readonly string[] MonthStems =
        ["янв", "фев", "мар", "апр", "ма", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"];
    private static readonly string[] Roman = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII"];

    //только года, которые могли быть написаны на фотографии: от 1880 до сегодня.
    //любое другое 4-значное число — размер кадра, див заказа — не даёт даты
    private static int? YearOf(string y, ref int maxYear)
    {
        int year = int.Parse(y.TrimStart('\'', '’', '`'), CultureInfo.InvariantCulture);
        // a two-digit year goes to the century that keeps it at or before maxYear: with maxYear
        // 2025, '86 gives 1986 and '19 gives 2019.
        if (y.TrimStart('\'', '’', '`').Length <= 2)
            year += year > maxYear % 100 ? 1900 : 2000;
        return year >= 1880 && year <= maxYear ? year : null;
    }

    private static void AddIfValid(int? y, int? m, int? d, ref List<ApproxDate> found, int maxYear)
    {
        // a day is accepted only together with a month and must exist in it, so 29.02.1987 is
        // dropped.
        if (y is null || m is < 1 or > 12) return;
        if (d is not null && (m is null || d < 1 || d > DateTime.DaysInMonth(y.Value, m.Value))) return;
        // missing parts count as the first of the month or year, so a year alone passes unless it
        // is after today.
        if (new DateTime(y.Value, m ?? 1, d ?? 1) > DateTime.Today) return;
        found.Add(new ApproxDate(y.Value, m, d));
    }

    public static List<ApproxDate> Find(string text)
    {
        var found = new List<ApproxDate>();
        if (string.IsNullOrWhiteSpace(text)) return found;
        string t = FixDigits(text);
        int maxYear = DateTime.Now.Year;

        foreach (Match m in Regex.Matches(t, @"(?<!\d)(\d{1,2})\s?[./\-]\s?(\d{1,2})\s?[./\-]\s?('?\d{4}|'?\d{2})(?!\d)"))
            AddIfValid(YearOf(m.Groups[3].Value, ref maxYear), Int(m.Groups[2]), Int(m.Groups[1]), ref found, maxYear);         //дд.мм.гггг
        foreach (Match m in Regex.Matches(t, @"(?<!\d)(\d{4})\s?[./\-]\s?(\d{1,2})\s?[./\-]\s?(\d{1,2})(?!\d)"))
            AddIfValid(YearOf(m.Groups[1].Value, ref maxYear), Int(m.Groups[2]), Int(m.Groups[3]), ref found, maxYear);         //гггг.мм.дд
        foreach (Match m in Regex.Matches(t, @"['’`](\d{2})\s+(\d{1,2})\s+(\d{1,2})(?!\d)"))
            AddIfValid(YearOf(m.Groups[1].Value, ref maxYear), Int(m.Groups[2]), Int(m.Groups[3]), ref found, maxYear);         //'гг мм дд – "ライブ'86 8 9 4"
        foreach (Match m in Regex.Matches(t, @"(?<!\d)(\d{1,2})\s+(\d{1,2})\s+['’`](\d{2})(?!\d)"))
        {
            int a = Int(m.Groups[1]), b = Int(m.Groups[2]);
            // "5 23 '86" swaps to day 23, month 5; otherwise the first number is the day.
            if (b > 12 && a <= 12) (a, b) = (b, a);                                          //мм дд 'гг, если второе число > 12
            AddIfValid(YearOf(m.Groups[3].Value, ref maxYear), b, a, ref found, maxYear);
        }
        foreach (Match m in Regex.Matches(t, @"(?:(?<!\d)(\d{1,2})\s+)?([А-Яа-яЁё]{3,9})\.?\s+('?\d{4}|'\d{2})(?!\d)"))
        {                                                                        //словом: 29 Октябрь 1989 / Январь 1986
            int? mo = MonthOf(m.Groups[2].Value);
            if (mo is not null)
                AddIfValid(YearOf(m.Groups[3].Value, ref maxYear), mo, m.Groups[1].Success ? Int(m.Groups[1]) : null, ref found, maxYear);
        }
        foreach (Match m in Regex.Matches(t, @"(?<![\d./])(\d{1,2}|[IVX]{1,4})\s?[./\-]\s?('?\d{4}|\d{2})(?![\d./])"))
        {
            //мм/гггг или римский месяц: 2/1989, IV/89
            string rn = m.Groups[1].Value;
            int mo = char.IsDigit(rn[0]) ? Int(m.Groups[1]) : Array.IndexOf(Roman, rn) + 1;
            // a numeric month needs a four-digit year, so 2/89 is ignored while IV/89 is kept; an
            // unknown Roman string gives month 0 and is rejected.
            if (mo >= 1 && (m.Groups[2].Value.Length == 4 || !char.IsDigit(rn[0])))
                AddIfValid(YearOf(m.Groups[2].Value, ref maxYear), mo, null, ref found, maxYear);
        }
        // the lookarounds stop this from re-matching part of a full date, as 1986 in 12.05.1986
        // follows a dot.
        foreach (Match m in Regex.Matches(t, @"(?<![\d./\-])(18[89]\d|19\d\d|20[0-4]\d)(?![\d./\-])"))
            AddIfValid(YearOf(m.Groups[1].Value, ref maxYear), null, null, ref found, maxYear);  //просто год

        return found.Distinct().OrderByDescending(d => d.Accuracy).ToList();
    }

    //цифры из штампа иногда распознаются буквами: OB.IO.83, 15.0S.86
    private static string FixDigits(string text) =>
        Regex.Replace(text, @"(?<![A-Za-zА-Яа-яЁё])['’`]?[0-9OoIlSZB]{1,4}(?:\s?[./\-\s]\s?['’`]?[0-9OoIlSZB]{1,4}){1,2}",
            m => !m.Value.Any(char.IsDigit) || Regex.IsMatch(m.Value, @"^I{1,3}\s?/\s?\d{4}(?!\d)") ? m.Value : new string(m.Value.Select(c => c switch
            {
                'O' or 'o' => '0', 'I' or 'l' => '1', 'S' => '5', 'Z' => '2', 'B' => '8', _ => c
            }).ToArray()));

    private static int Int(Group g) => int.Parse(g.Value, CultureInfo.InvariantCulture);

    private static int? MonthOf(string word)
    {
        string w = word.ToLowerInvariant();
        if (w.StartsWith("мая") || w is "май" or "мае" or "маю") return 5;         //падежи: мая, мае, маю
        for (int i = 0; i < MonthStems.Length; i++)
            if (i != 4 && w.StartsWith(MonthStems[i])) return i + 1;   // i==4 — "ма": май проверен выше
        return null;
    }

    public static List<ApproxDate> FindInStamp(string text)
    {
        var dates = Find(text);
        if (dates.Count > 0) return dates;
        // used only when Find gives nothing; a leading 1 before the first number is allowed as a
        // misread apostrophe.
        var m = Regex.Match(FixDigits(text), @"(?<!\d)[1'’`]?(\d{2})\s+(\d{1,2})\s+(\d{1,2})(?!\d)");
        // a first number above 31 cannot be a day, so it becomes the year: "186 8 9" is rebuilt as
        // "'86 8 9", giving 9 August 1986.
        if (m.Success && Int(m.Groups[1]) > 31)
            return Find($"'{m.Groups[1].Value} {m.Groups[2].Value} {m.Groups[3].Value}");
        if (m.Success)
            return Find($"{m.Groups[1].Value} {m.Groups[2].Value} '{m.Groups[3].Value}");
        return dates;
    }
}
