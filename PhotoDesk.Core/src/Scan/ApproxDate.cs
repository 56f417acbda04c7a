namespace PhotoDesk.Core.Scan;

/// <summary>An approximate date: year, optionally with month and day.</summary>
public sealed record ApproxDate(int Year, int? Month = null, int? Day = null)
{
    /// <summary>Unknown parts filled in: July 1 for a bare year, the 15th for a bare month, at noon.</summary>
    public DateTime ToDateTime() => new(Year, Month ?? 7, Day ?? (Month is null ? 1 : 15), 12, 0, 0);

    /// <summary>How exact the date is: 0 a year, 1 a month, 2 a day.</summary>
    public int Accuracy => Day is not null ? 2 : Month is not null ? 1 : 0;

    /// <summary>Readable date: "March 1945" or "17 July 1943" / "July 17, 1943".</summary>
    public override string ToString()
    {
        if (Day is { } d && Month is { } m)
        {
            // Throws if Day does not exist in that month, for example 31 April.
            var date = new DateTime(Year, m, d);
            return date.ToString(Lang.IsRussian ? "d MMMM yyyy" : "MMMM d, yyyy", Lang.Culture);
        }
        // A bare year gets the Russian word for "year" only in Russian mode.
        return Month is { } mo ? $"{Lang.Culture.DateTimeFormat.GetMonthName(mo)} {Year}" : Year + Lang.Pick(" год", "");
    }

    private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    /// <summary>The first date found in a person's text, or null if nothing parses.</summary>
    public static ApproxDate? TryParseInput(string text) =>
        PhotoDateParser.Find(text).FirstOrDefault();
}
