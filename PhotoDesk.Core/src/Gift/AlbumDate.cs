using System.Globalization;

namespace PhotoDesk.Core.Gift;

/// <summary>Время года и год съёмки под фотографией альбома: «лето 1987».</summary>
public static class AlbumDate
{
    private static readonly string[] Seasons = ["зима", "весна", "лето", "осень"];

    /// <summary>
    /// Reads the date part of LibraryAsset.LocalDateTime ("2021-03-12T14:05:00…"); December counts
    /// as that year's winter. An unreadable date gives an empty string, which album.json leaves out.
    /// </summary>
    public static string Of(string localDateTime) =>
        localDateTime.Length >= 10 && DateTime.TryParseExact(localDateTime[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? Lang.T(Seasons[day.Month % 12 / 3]) + " " + day.Year.ToString(CultureInfo.InvariantCulture)
            : "";
}
