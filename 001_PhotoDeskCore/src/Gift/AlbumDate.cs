using System.Globalization;

namespace PhotoDesk.Core.Gift;

/// <summary>День съёмки под фотографией альбома: «12 марта 2021».</summary>
public static class AlbumDate
{
    /// <summary>
    /// Reads the date part of LibraryAsset.LocalDateTime ("2021-03-12T14:05:00…"); an unreadable
    /// date gives an empty string, which album.json leaves out.
    /// </summary>
    public static string Of(string localDateTime) =>
        localDateTime.Length >= 10 && DateTime.TryParseExact(localDateTime[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.ToString("d MMMM yyyy", Lang.Culture)
            : "";
}
