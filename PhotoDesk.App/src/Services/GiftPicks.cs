/*
 * Keeps picked asset ids as an ordered list without duplicates; every change goes through Save,
 * which persists settings outside demo mode and always raises Changed.
 */
using PhotoDesk.Core.Demo;

namespace PhotoDesk.Services;

// Фотографии, отобранные для альбома-подарка. В демо-режиме отбор живёт только в памяти
// и в настройки не пишется.
public static class GiftPicks
{
    public static event Action? Changed;

    /// <summary>
    /// Re-read on each access, so turning demo mode on or off switches lists at once.
    /// </summary>
    private static List<string> Ids => DemoMode.IsOn ? DemoIds : AppServices.Settings.Current.GiftPicks;

    /// <summary>
    /// Returns a copy, so callers can iterate safely while picks change.
    /// </summary>
    public static IReadOnlyList<string> All => Ids.ToList();
    public static int Count => Ids.Count;
    public static bool Contains(string id) => Ids.Contains(id);

    /// <summary>Состояние отбора после переключения — для подсказки рядом с кнопкой.</summary>
    public static bool Toggle(string id)
    {
        // Remove returns true if the id was present, giving false; otherwise the id is appended
        // and true is returned.
        var now = !Ids.Remove(id);
        if (now) Ids.Add(id);
        Save();
        return now;
    }

    /// <summary>
    /// Repeated ids within the input are added once; Changed fires only if something was added.
    /// </summary>
    public static int Add(IEnumerable<string> ids)
    {
        var added = 0;
        foreach (var id in ids)
            if (!Ids.Contains(id)) { Ids.Add(id); added++; }
        if (added > 0) Save();
        return added;
    }

    public static string Message(bool picked) =>
        picked
            ? $"Фото отобрано для фотоальбома в подарок — всего {PhotoDesk.Core.Ru.Photos(Count)}"
            : Count == 0 ? "Фото убрано из отобранных для фотоальбома" : $"Фото убрано из отобранных для фотоальбома — осталось {PhotoDesk.Core.Ru.Photos(Count)}";

    public static void Remove(string id) { if (Ids.Remove(id)) Save(); }
    /// <summary>
    /// Unlike Remove, always saves and notifies, even when already empty.
    /// </summary>
    public static void Clear() { Ids.Clear(); Save(); }

    private static void Save()
    {
        if (!DemoMode.IsOn) AppServices.Settings.Save();
        Changed?.Invoke();
    }

    private static readonly List<string> DemoIds = new();
}
