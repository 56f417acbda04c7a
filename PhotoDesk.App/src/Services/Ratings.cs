namespace PhotoDesk.Services;

/// <summary>
/// Оценки, общие для всех экранов. Читаются разом и кэшируются: на слабом компьютере не
/// перечитывать тысячи оценок при каждом возвращении в библиотеку.
/// </summary>
public static class Ratings
{
    private static Dictionary<string, int> s_all = [];
    private static int s_version;

    public static event Action? Changed;

    public static void Start()
    {
        AppServices.Library.LibraryChanged += () => _ = ReloadAsync();
    }

    public static int? Get(string id) => s_all.TryGetValue(id, out var r) ? r : null;

    public static async Task ReloadAsync()
    {
        // Each reload takes a new number; a later reload or Set raises it, and this result is then
        // dropped.
        var version = ++s_version;
        Dictionary<string, int> fresh;
        // On failure the previous ratings stay in place and Changed is not raised.
        try { fresh = await AppServices.Library.GetAllRatingsAsync(); }
        catch (Exception) { return; }
        if (version != s_version) return; // за это время оценили что-то своё — лучше его не стирать
        // The whole dictionary is replaced rather than edited, so Get never sees a half-filled
        // set.
        s_all = fresh;
        Changed?.Invoke();
    }

    /// <summary>Запоминает оценку сразу — не ждать перечитывания всей базы.</summary>
    public static void Set(IEnumerable<string> ids, int? rating)
    {
        s_version++; // раньше запущенная полная перечитка не должна это стереть
        foreach (var id in ids)
        {
            // A null rating clears the entry, so Get returns null for these ids.
            if (rating is null) s_all.Remove(id);
            else s_all[id] = rating.Value;
        }
        Changed?.Invoke();
    }

    /// <summary>Оценка звёздочками, как её пишут.</summary>
    public static string Stars(int rating)
        => new string('★', Math.Clamp(rating, 0, 5)) + new string('☆', 5 - Math.Clamp(rating, 0, 5));
}
