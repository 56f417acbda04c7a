/*
 * Loads people and their photos from the local library database on background threads, and builds
 * candidate pairs of people that may be the same person. FindPairsAsync reads the people overview
 * and person-to-asset data first. Outside demo mode, and when a server client is connected, it
 * also asks the server for each named person's closest people in up to two widening passes. It
 * then passes all of this, plus the set of dismissed pairs, to PersonDuplicates.Find.
 * MarkDifferent and ReadDismissed share a JSON file of pair keys in the settings data directory.
 */
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;
using System.Text.Json;

namespace PhotoDesk.Services;

/// <summary>Локальные люди и индексный поиск дублей.</summary>
public static class PeopleService
{
    static string DismissedPath => Path.Combine(SettingsStore.DataDir, "people-different.json");

    public static Task<List<PersonInfo>> GetPeopleAsync()
    {
        // Without loaded library data or a database, an empty list is returned rather than an
        // error.
        if (AppServices.Library is not { HasData: true } lib || lib.Db is not { } db)
            return Task.FromResult(new List<PersonInfo>());
        return Task.Run(db.GetPeopleOverview);
    }

    public static Task<List<string>> GetPhotosAsync(string personId, int count)
    {
        if (AppServices.Library.Db is not { } db) return Task.FromResult(new List<string>());
        return Task.Run(() => db.GetPersonPhotos(personId, count));
    }

    /// <summary>Кандидаты на объединение.</summary>
    public static async Task<List<PersonPair>> FindPairsAsync(
        IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        if (AppServices.Library is not { HasData: true } lib || lib.Db is not { } db)
            return [];
        var people = await Task.Run(db.GetPeopleOverview, ct);
        var byAsset = await Task.Run(db.GetPersonAssets, ct);
        var closest = new Dictionary<string, List<string>>();
        if (!PhotoDesk.Core.Demo.DemoMode.IsOn && AppServices.Connection.Client is { } client)
        {
            // Единый счётчик прогресса на оба прохода: без него окно замирало
            // и казалось зависшим.
            var ids = people.Where(p => p.Name.Length > 0).Select(p => p.Id).ToList();
            int done = 0;
            // The second pass queries ids that first appeared in the first pass's results.
            // Example: 10 named people give a total of 10; if their results add 3 new ids, the
            // second total is 10 + 3 = 13, so the counter continues instead of restarting. The
            // loop stops early when no new ids remain.
            for (int pass = 0; pass < 2 && ids.Count > 0; pass++)
            {
                int total = done + ids.Count;
                await Parallel.ForEachAsync(ids, new ParallelOptions
                {
                    MaxDegreeOfParallelism = 4,
                    CancellationToken = ct,
                }, async (id, token) =>
                {
                    var similar = await client.GetClosestPeopleAsync(id, 5, token);
                    // Up to four callbacks write the shared dictionary concurrently, so access is
                    // locked.
                    lock (closest) closest[id] = similar;
                    progress?.Report((Interlocked.Increment(ref done), total));
                });
                // Takes at most five ids from each result list, removes duplicates, and skips ids
                // already queried.
                ids = closest.Values.SelectMany(l => l.Take(5)).Distinct()
                    .Where(id => !closest.ContainsKey(id)).ToList();
            }
        }
        var dismissed = ReadDismissed();
        return PersonDuplicates.Find(people, byAsset, closest, dismissed);
    }

    public static void MarkDifferent(PersonPair pair)
    {
        var dismissed = ReadDismissed();
        // The whole set is read, extended and rewritten. A write IOException is swallowed, so the
        // pair simply reappears on the next search.
        dismissed.Add(PersonDuplicates.Key(pair.A.Id, pair.B.Id));
        try { File.WriteAllText(DismissedPath, JsonSerializer.Serialize(dismissed)); }
        catch (IOException) { }
    }

    // Файла может не быть (первый запуск) или он повреждён — в обоих случаях
    // начинаем с пустого набора вместо исключения.
    static HashSet<string> ReadDismissed()
    {
        try
        {
            return File.Exists(DismissedPath)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(DismissedPath)) ?? []
                : [];
        }
        catch (Exception) { return []; }
    }
}
