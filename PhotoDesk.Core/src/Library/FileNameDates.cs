/*
 * Reads capture dates embedded in file names and proposes replacing stored dates that are later.
 * Parse tries patterns in a fixed order: full date-time, 13-digit Unix milliseconds, compact date,
 * day-first date, then a bare year. The first pattern that matches with valid fields is passed to
 * Valid, and if Valid rejects it the result is null with no further patterns tried. Date-only
 * results are set to noon and year-only results to July 1, noon. FindFixes runs Parse per asset
 * and keeps the ones whose stored date exceeds the proposal.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoDesk.Core.Library;

/// <summary>
/// HasTime false means the time of day is the noon filler; Doubt, when set, holds a localised
/// warning.
/// </summary>
public sealed record NameDate(DateTime Date, string Format, bool HasTime, string? Doubt);
/// <summary>
/// Picture defaults to null and FindFixes never sets it.
/// </summary>
public sealed record DateFix(string Id, string FileName, DateTime Current, DateTime Proposed,
    string Format, string? Doubt, string? Picture = null);

public static partial class FileNameDates
{
    static readonly TimeSpan Noon = TimeSpan.FromHours(12);

    // «2024-03-21_23-56-30», «2024_03_21-23_56_30», «2024-03-21 at 23.56.30 (1)»; миллисекунды Unix, например «IMG 1715604067642».
    [GeneratedRegex(@"(?<!\d)((?:19|20)\d\d)[-_.]?(\d\d)[-_.]?(\d\d)(?:[ _T-]| at )?(\d\d)[-_.:]?(\d\d)[-_.:]?(\d\d)(?!\d)")]
    private static partial Regex DateTimeRx();
    /// <summary>
    /// Matches 13 digits starting 10–17 that touch no letter or digit; for example, "IMG
    /// 1715604067642" matches.
    /// </summary>
    [GeneratedRegex(@"(?<![\dA-Za-z])(1[0-7]\d{11})(?![\dA-Za-z])")]
    private static partial Regex UnixMsRx();
    [GeneratedRegex(@"(?<!\d)((?:19|20)\d\d)[-_.]?(\d\d)[-_.]?(\d\d)(?!\d)")]
    private static partial Regex DateRx();
    [GeneratedRegex(@"(?<!\d)(\d\d)[._-](\d\d)[._-]((?:19|20)\d\d)(?!\d)")]
    private static partial Regex DayFirstRx();
    [GeneratedRegex(@"(?:^|[\s(])((?:19|20)\d\d)(?=[\s)]|$)")]
    private static partial Regex YearRx();
    [GeneratedRegex(@"-WA\d+", RegexOptions.IgnoreCase)]
    private static partial Regex WhatsAppRx();

    public static NameDate? Parse(string fileName, DateTime now)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        Match m;
        // If the month, day or time fields are out of range, control falls through to the weaker
        // patterns below.
        if ((m = DateTimeRx().Match(stem)).Success && TryDate(m, 1, 2, 3, out var d) && TryTime(m, 4, 5, 6, out var t))
            return Valid(new NameDate(d + t, Lang.T("дата и время"), true, null), now);
        if ((m = UnixMsRx().Match(stem)).Success)
        {
            // Converts to the machine's local time zone.
            var at = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).LocalDateTime;
            // Drops the sub-second part: 1715604067642 ms keeps …067 s and discards 642 ms.
            return Valid(new NameDate(new DateTime(at.Ticks - at.Ticks % TimeSpan.TicksPerSecond), Lang.T("время в миллисекундах"), true, null), now);
        }
        if ((m = DateRx().Match(stem)).Success && TryDate(m, 1, 2, 3, out d))
            return Valid(new NameDate(d + Noon, WhatsAppRx().IsMatch(stem) ? Lang.T("WhatsApp, только день") : Lang.T("только день"), false, null), now);
        if ((m = DayFirstRx().Match(stem)).Success && TryDate(m, 3, 2, 1, out d))
        {
            // "05.03.2024" reads as 5 March but is flagged because 3 May is also possible;
            // "07.07.2024" is not flagged.
            string? doubt = d.Day <= 12 && d.Month != d.Day ? Lang.T("день и месяц можно перепутать") : null;
            return Valid(new NameDate(d + Noon, Lang.T("день.месяц.год"), false, doubt), now);
        }
        // The year must stand alone between whitespace, parentheses or the string ends: "Trip
        // 2019" gives 2019-07-01 12:00.
        if ((m = YearRx().Match(stem)).Success)
            return Valid(new NameDate(new DateTime(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 7, 1) + Noon,
                Lang.T("только год"), false, Lang.T("в имени только год")), now);
        return null;
    }

    public static List<DateFix> FindFixes(IEnumerable<(string Id, string FileName, DateTime Current)> assets, DateTime now)
    {
        var result = new List<DateFix>();
        foreach (var (id, fileName, current) in assets)
        {
            if (string.IsNullOrEmpty(fileName)) continue;
            var parsed = Parse(fileName, now);
            if (parsed == null) continue;
            var proposed = parsed.Date;
            // With a time, a fix needs the stored value to be at least a day later; for example,
            // 2024-03-22 23:56:31 against 2024-03-21 23:56:30 qualifies. A stored date earlier
            // than the proposal never qualifies.
            bool differs = parsed.HasTime
                ? current - proposed >= TimeSpan.FromDays(1)
                : current.Date > proposed.Date.AddDays(1) && !(parsed.Format == Lang.T("только год") && current.Year <= proposed.Year);
            if (!differs) continue;
            result.Add(new DateFix(id, fileName, current, proposed, parsed.Format, parsed.Doubt));
        }
        return result;
    }

    /// <summary>
    /// Rejects years before 1900 and dates after now.
    /// </summary>
    private static NameDate? Valid(NameDate d, DateTime now) => d.Date.Year >= 1900 && d.Date <= now ? d : null;

    private static bool TryDate(Match m, int year, int month, int day, out DateTime date)
    {
        date = default;
        int y = int.Parse(m.Groups[year].Value, CultureInfo.InvariantCulture), mo = int.Parse(m.Groups[month].Value, CultureInfo.InvariantCulture), dy = int.Parse(m.Groups[day].Value, CultureInfo.InvariantCulture);
        // Impossible dates such as 2023-02-29 return false; the regexes already restrict the year
        // to 1900–2099.
        if (mo is < 1 or > 12 || dy < 1 || dy > DateTime.DaysInMonth(y, mo)) return false;
        date = new DateTime(y, mo, dy);
        return true;
    }

    private static bool TryTime(Match m, int hour, int minute, int second, out TimeSpan time)
    {
        int h = int.Parse(m.Groups[hour].Value, CultureInfo.InvariantCulture), mi = int.Parse(m.Groups[minute].Value, CultureInfo.InvariantCulture), s = int.Parse(m.Groups[second].Value, CultureInfo.InvariantCulture);
        time = new TimeSpan(h, mi, s);
        // The TimeSpan constructor normalises out-of-range parts, so the range check is made on
        // the parsed numbers; "23-61-00" returns false.
        return h < 24 && mi < 60 && s < 60;
    }
}
