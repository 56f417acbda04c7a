/*
 * Picks Russian plural forms from a count's last two digits and formats counts, falling back to
 * plain English singular or plural when the UI is not Russian.
 */
namespace PhotoDesk.Core;

/// <summary>Russian pluralization: год/года/лет, день/дня/дней, фото/видео.</summary>
public static class Ru
{
    public static string Plural(int n, string one, string few, string many)
    {
        // The sign is dropped and only the last two digits count: 21 gives "год", 112 (12, a teen)
        // gives "лет", 3 gives "года", 0 gives "лет".
        n = Math.Abs(n) % 100;
        var mod10 = n % 10;
        if (n is > 10 and < 20) return many;
        if (mod10 is > 1 and < 5) return few;
        return mod10 == 1 ? one : many;
    }

    public static string Count(int n, string one, string few, string many, string english, string englishPlural)
    {
        // English uses the singular only for exactly 1, so 0 and 21 both take the plural.
        if (!Lang.IsRussian)
            return n.ToString("N0", Lang.Culture) + " " + (n == 1 ? english : englishPlural);

        return n.ToString("N0", Lang.Culture) + " " + Plural(n, one, few, many);
    }

    public static string Years(int n) => Count(n, "год", "года", "лет", "year", "years");
    public static string Days(int n) => Count(n, "день", "дня", "дней", "day", "days");
    public static string Photos(int n) => Count(n, "фото", "фото", "фото", "photo", "photos");
    public static string Videos(int n) => Count(n, "видео", "видео", "видео", "video", "videos");
    public static string Files(int n) => Count(n, "файл", "файла", "файлов", "file", "files");
}
