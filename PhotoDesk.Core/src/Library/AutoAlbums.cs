using System.Text.Json;

namespace PhotoDesk.Core.Library;

// A smart album that tops itself up: `AutoAlbumQuery` is the filter
// its refresh runs.

// Persisted per user.
public sealed class AutoAlbumRule
{
    public string AlbumId { get; set; } = "";
    public List<string> PersonIds { get; set; } = new();
    public bool RequireAll { get; set; }
    public bool PhotosOnly { get; set; } = true;
    public DateOnly? TakenFrom { get; set; }
    public DateTime? LastRunUtc { get; set; }

    // Stats row: time and count of the last refresh's top-ups.
    public DateTime? LastAddedUtc { get; set; }
    public int LastAdded { get; set; }

    // Ids already offered into this album: "remove" must make them
    // stay gone, so they are never re-offered.
    public HashSet<string> Seen { get; set; } = new();

    // id → first-added time, kept across refreshes.
    public Dictionary<string, DateTime> Recent { get; set; } = new();

    public AutoAlbumQuery Query => new(AlbumId, PersonIds, RequireAll, PhotosOnly, TakenFrom);
}

public sealed record AutoAlbumQuery(string AlbumId, IReadOnlyList<string> PersonIds,
    bool RequireAll, bool PhotosOnly, DateOnly? TakenFrom);

// Rules live in a JSON file per user.
public sealed class AutoAlbumStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    string path;
    readonly object _lock = new();
    List<AutoAlbumRule>? _rules;

    public AutoAlbumStore(string path) => this.path = path;

    // One file per user.
    public static string PathFor(string dataDir, string userId) =>
        Path.Combine(dataDir, "auto-albums-" + userId + ".json");

    /// <summary>
    /// Returns a copy of the list, but the rule objects are shared, so callers must go through Save
    /// to persist edits.
    /// </summary>
    public IReadOnlyList<AutoAlbumRule> All { get { lock (_lock) return Load().ToList(); } }

    public AutoAlbumRule? Get(string albumId)
    { lock (_lock) return Load().FirstOrDefault(r => r.AlbumId == albumId); }

    public void Save(AutoAlbumRule rule)
    {
        lock (_lock)
        {
            var rules = Load();
            // Replacing by AlbumId keeps at most one rule per album; saving an existing album
            // moves its rule to the end of the list.
            rules.RemoveAll(r => r.AlbumId == rule.AlbumId);
            rules.Add(rule);
            Write(rules);
        }
    }

    public void Remove(string albumId)
    {
        lock (_lock)
        {
            var rules = Load();
            // Nothing is written when no rule matched, so removing an unknown album leaves the
            // file untouched.
            if (rules.RemoveAll(r => r.AlbumId == albumId) > 0) Write(rules);
        }
    }

    List<AutoAlbumRule> Load()
    {
        // The list is read from disk once and then cached; later changes to the file by anything
        // else are not picked up.
        if (_rules is not null) return _rules;
        try
        {
            // A missing file, a JSON "null", or a malformed file all start from an empty list, and
            // the next save overwrites the file; a read error is thrown and retried next call.
            _rules = File.Exists(path)
                ? JsonSerializer.Deserialize<List<AutoAlbumRule>>(File.ReadAllText(path), Json)
                    ?? new List<AutoAlbumRule>()
                : new List<AutoAlbumRule>();
        }
        catch (JsonException)
        { _rules = new List<AutoAlbumRule>(); }
        return _rules;
    }

    // Replace via a temp file.
    void Write(List<AutoAlbumRule> rules)
    {
        // The cache is updated before the disk write, so a failed write leaves memory ahead of the
        // file.
        _rules = rules;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rules, Json));
        // Moving the finished temp file over the target means readers see either the old or the
        // new full file, never a partial one.
        File.Move(tmp, path, true);
    }
}
