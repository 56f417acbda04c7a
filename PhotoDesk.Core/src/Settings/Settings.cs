/*
 * Holds two sets of configuration: deployment values read once from defaults.json beside the
 * executable, and a bag of user settings whose property initializers are the values a new instance
 * starts with. AppDefaults.Current is filled by a static initializer on first use, so edits to the
 * file are not seen until the process restarts. AppSettings has no logic of its own, and the two
 * records are the element types of its lists.
 */
using System.IO;
using System.Text.Json;

namespace PhotoDesk.Core.Settings;

/// <summary>Deployment values from defaults.json next to the .exe.</summary>
public sealed class AppDefaults
{
    /// <summary>
    /// Evaluated once, when the type is first touched; every reader shares this one instance, and
    /// its public setters change it for all of them.
    /// </summary>
    public static AppDefaults Current { get; } = Load();
    public string LocalUrl { get; set; } = "";
    public string ExternalUrl { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    /// <summary>Site that hosts gift albums; albums are uploaded to it and open from it by link.</summary>
    public string GiftAlbumUrl { get; set; } = "https://photo-gifts.example/";

    private static AppDefaults Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "defaults.json");
            if (File.Exists(path))
            {
                // Keys match property names regardless of case, and properties absent from the
                // file keep their initializer values (GiftAlbumUrl included); a file containing
                // only null yields a fresh default instance through the ?? fallback.
                return JsonSerializer.Deserialize<AppDefaults>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppDefaults();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        // Reached when the file is missing or reading or parsing fails with an I/O, JSON or access
        // error; any other exception type escapes the static initializer.
        return new AppDefaults();
    }
}

public sealed class AppSettings
{
    public string LocalUrl { get; set; } = "";
    public string ExternalUrl { get; set; } = "";
    public string Email { get; set; } = "";
    public string? ProtectedAccessToken { get; set; }
    public string? ProtectedApiKey { get; set; }
    public string? LastUserId { get; set; }
    /// <summary>
    /// Plain defaults for a new instance; deserialized values replace them when present.
    /// </summary>
    public int PreviewCacheLimitMb { get; set; } = 2048;
    public bool PrefetchThumbnails { get; set; } = true;

    public List<PhotoDesk.Core.Library.SavedSearch> SavedSearches { get; set; } = new();
    public bool CullAutoAdvance { get; set; } = true;
    public bool ScanAutoEnhance { get; set; } = true;
    public string YandexMapsKey { get; set; } = "";
    public List<GiftAlbumRecord> GiftAlbums { get; set; } = new();
    public string? ProtectedGiftAlbumKey { get; set; }
    public List<string> GiftPicks { get; set; } = new();
    public List<string> FinderFolders { get; set; } = new();
    public List<string> FinderChecked { get; set; } = new();
    public int FinderStrictness { get; set; } = 60;

    /// <summary>Folders the user removed or disabled in the nav panel.</summary>
    public List<string> DeskHidden { get; set; } = new();

    public WindowPlacement? Window { get; set; }

    /// <summary>Theme: "system" / "light" / "dark".</summary>
    public string Theme { get; set; } = "system";

    public List<WatchedFolder> WatchedFolders { get; set; } = new();
    public string? SkippedUpdate { get; set; }

    public bool BackupAuto { get; set; } = true;
    public bool BackupLocalOnly { get; set; } = true;
    public int BackupKeepDeletedDays { get; set; } = 90;
    public int BackupKeepDumps { get; set; } = 14;
    public string? BackupFolder { get; set; }

    public System.DateTime? LastBackupUtc { get; set; }
    public System.DateTime? LastVerifyUtc { get; set; }
}

/// <summary>“These photos land in this album”.</summary>
public sealed record WatchedFolder(string Path, string? AlbumId, string AlbumName);

public sealed record GiftAlbumRecord(string Id, string Title, string Url, int Photos, DateTime CreatedUtc);
