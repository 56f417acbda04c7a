using System.Text.Json.Serialization;

namespace PhotoDesk.Core.Immich;

/// <summary>
/// Minimal DTOs for the Immich endpoints. Immich's responses are camelCase.
/// </summary>
public sealed class ServerPingDto
{
    /// <summary>
    /// Ping reply text.
    /// </summary>
    public string? Res { get; set; }
}

/// <summary>
/// Server settings that the client reads for maps and sharing links.
/// </summary>
public sealed class ServerConfigDto
{
    public string? MapLightStyleUrl { get; set; }

    public string? MapDarkStyleUrl { get; set; }

    /// <summary>
    /// The public domain the web app is reachable at; null when the server
    /// has no public custom URL configured.
    /// </summary>
    public string? ExternalDomain { get; set; }
}

/// <summary>
/// ToString formats the version as major.minor.patch, for example 1.2.3.
/// </summary>
public sealed class ServerVersionDto
{
    public int Major { get; set; }

    public int Minor { get; set; }

    public int Patch { get; set; }

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>
/// The string properties default to empty rather than null when the server omits them.
/// </summary>
public sealed class LoginResponseDto
{
    /// <summary>
    /// The access token returned by login.
    /// </summary>
    public string AccessToken { get; set; } = "";

    public string UserId { get; set; } = "";

    public string UserEmail { get; set; } = "";

    public string Name { get; set; } = "";
}

/// <summary>
/// A user as the activity feed embeds it.
/// </summary>
public sealed class UserDto
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Email { get; set; } = "";
}

/// <summary>
/// One bucket key and its asset count, used before the bucket's assets are fetched.
/// </summary>
public sealed class TimeBucketDto
{
    /// <summary>
    /// The server's bucket key, kept as the raw string.
    /// </summary>
    public string TimeBucket { get; set; } = "";

    public int Count { get; set; }
}

/// <summary>
/// One bucket's assets as the columnar arrays Immich uses on the wire.
/// All lists are index-aligned; index i across them is one asset.
/// </summary>
public sealed class TimeBucketAssetsDto
{
    /// <summary>
    /// Asset ids in the bucket.
    /// </summary>
    public List<string> Id { get; set; } = new();

    /// <summary>
    /// The entry at the same index as Id tells whether that asset is an image.
    /// </summary>
    public List<bool> IsImage { get; set; } = new();

    /// <summary>
    /// The entry at the same index as Id tells whether that asset is a favorite.
    /// </summary>
    public List<bool> IsFavorite { get; set; } = new();

    /// <summary>
    /// Creation timestamps as ISO strings.
    /// </summary>
    public List<string> FileCreatedAt { get; set; } = new();

    /// <summary>
    /// Offset of the capture's local time from UTC, in hours.
    /// </summary>
    public List<double?> LocalOffsetHours { get; set; } = new();

    /// <summary>
    /// Thumbnail aspect ratio. Lets the grid lay out without decoding an image.
    /// </summary>
    public List<double?> Ratio { get; set; } = new();

    /// <summary>
    /// The thumbhash each asset carries, drawn while the real thumbnail downloads.
    /// </summary>
    public List<string?> Thumbhash { get; set; } = new();
}

/// <summary>
/// One asset as search results and memories carry it.
/// </summary>
public sealed class AssetDto
{
    /// <summary>
    /// An empty Id means the server sent no id.
    /// </summary>
    public string Id { get; set; } = "";

    public bool IsFavorite { get; set; }

    /// <summary>
    /// "IMAGE" or "VIDEO" (Immich's AssetType enum, upper-cased on the wire).
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// The capture moment in the photographer's local time.
    /// </summary>
    public DateTime? LocalDateTime { get; set; }

    /// <summary>
    /// Pixel dimensions.
    /// </summary>
    public int? Width { get; set; }

    /// <summary>
    /// Height is null when unknown, just like Width.
    /// </summary>
    public int? Height { get; set; }

    /// <summary>
    /// Same thumbhash the timeline carries.
    /// </summary>
    public string? Thumbhash { get; set; }

    /// <summary>
    /// True for video assets.
    /// </summary>
    public bool IsVideo => string.Equals(Type, "VIDEO", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// /search/metadata's response.
/// </summary>
public sealed class SearchResponseDto
{
    /// <summary>
    /// The results sit one level down, under assets.
    /// </summary>
    public SearchAssetsDto Assets { get; set; } = new();
}

/// <summary>
/// One page of search hits. NextPage is null on the last page.
/// </summary>
public sealed class SearchAssetsDto
{
    public List<AssetDto> Items { get; set; } = new();

    /// <summary>
    /// An opaque token for the next page, passed back to the server unchanged.
    /// </summary>
    public string? NextPage { get; set; }
}

/// <summary>
/// One memory as GET /memories returns it.
/// </summary>
public sealed class MemoryDto
{
    /// <summary>
    /// The memory's id.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The server's memory type (e.g. "onThisDay"), kept as a string rather
    /// than enumerated.
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// The moment the memory refers to.
    /// </summary>
    public DateTime? MemoryAt { get; set; }

    /// <summary>
    /// Type-specific details. This is null when the server sends none.
    /// </summary>
    public MemoryDataDto? Data { get; set; }

    /// <summary>
    /// The memory's assets.
    /// </summary>
    public List<AssetDto> Assets { get; set; } = new();
}

/// <summary>
/// The type-specific payload of a memory.
/// </summary>
public sealed class MemoryDataDto
{
    /// <summary>
    /// The earlier year this memory comes from.
    /// </summary>
    public int? Year { get; set; }
}

/// <summary>
/// One person as /people returns it.
/// </summary>
public sealed class PersonDto
{
    /// <summary>
    /// The person's id.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// An unnamed person has an empty name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Null when no birth date is set.
    /// </summary>
    public DateOnly? BirthDate { get; set; }

    /// <summary>
    /// Hidden people are still returned when a request asks for them.
    /// </summary>
    public bool IsHidden { get; set; }
}

/// <summary>
/// One page of people. HasNextPage tells whether another request is needed.
/// </summary>
public sealed class PeoplePageDto
{
    /// <summary>
    /// The people on this page.
    /// </summary>
    public List<PersonDto> People { get; set; } = new();

    public bool HasNextPage { get; set; }
}

/// <summary>
/// One activity as /activities returns it; Type is "comment" or "like".
/// </summary>
public sealed class ActivityDto
{
    /// <summary>
    /// The activity's id.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Compared as a plain string.
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// Set only for comments.
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>
    /// When the activity was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Null when the activity belongs to the album rather than to one asset.
    /// </summary>
    public string? AssetId { get; set; }

    /// <summary>
    /// The author, or null if the server sends none.
    /// </summary>
    public UserDto? User { get; set; }
}

/// <summary>
/// EXIF detail as Immich's ExifResponseDto carries it; every field is
/// nullable because camera metadata is often partial.
/// </summary>
public sealed class ExifDto
{
    /// <summary>
    /// The capture time from EXIF.
    /// </summary>
    public DateTime? DateTimeOriginal { get; set; }

    public string? TimeZone { get; set; }

    public string? Make { get; set; }

    public string? Model { get; set; }

    public string? LensModel { get; set; }

    public double? FNumber { get; set; }

    /// <summary>
    /// Kept as text, for example a fraction such as 1/250.
    /// </summary>
    public string? ExposureTime { get; set; }

    public double? FocalLength { get; set; }

    public int? Iso { get; set; }

    public int? ExifImageWidth { get; set; }

    public int? ExifImageHeight { get; set; }

    public long? FileSizeInByte { get; set; }

    public string? City { get; set; }

    public string? State { get; set; }

    public string? Country { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public string? Description { get; set; }

    public int? Rating { get; set; }

    /// <summary>
    /// Kept as a string, as the server sends it.
    /// </summary>
    public string? Orientation { get; set; }
}

/// <summary>
/// One tag as Immich returns it: id, name, value.
/// </summary>
public sealed class TagDto
{
    /// <summary>
    /// The tag's id.
    /// </summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// The tag's value.
    /// </summary>
    public string Value { get; set; } = "";
}

/// <summary>
/// One asset in full as GET /assets/{id} returns it, with EXIF detail
/// embedded as exifInfo.
/// </summary>
public sealed class AssetDetailDto
{
    /// <summary>
    /// The asset's id.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// "IMAGE" or "VIDEO", upper-cased (AssetType).
    /// </summary>
    public string Type { get; set; } = "";

    /// <summary>
    /// The file name as it was uploaded.
    /// </summary>
    public string OriginalFileName { get; set; } = "";

    public DateTime? LocalDateTime { get; set; }

    public bool IsFavorite { get; set; }

    /// <summary>
    /// "timeline", "hidden", "archive" or "locked" (AssetVisibility);
    /// kept as a string so unknown values round-trip untouched.
    /// </summary>
    public string? Visibility { get; set; }

    /// <summary>
    /// True when the asset is in the trash.
    /// </summary>
    public bool IsTrashed { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public ExifDto? ExifInfo { get; set; }

    /// <summary>
    /// An empty list when the server sends no people.
    /// </summary>
    public List<PersonDto> People { get; set; } = new();

    /// <summary>
    /// An empty list when the server sends no tags.
    /// </summary>
    public List<TagDto> Tags { get; set; } = new();

    /// <summary>
    /// Set on photos with motion: the paired video's asset id.
    /// </summary>
    public string? LivePhotoVideoId { get; set; }

    /// <summary>
    /// Populated only for videos.
    /// </summary>
    public long? Duration { get; set; }
}

/// <summary>
/// The id-plus-outcome shape Immich's BulkIdResponseDto uses across
/// batch asset endpoints.
/// </summary>
public sealed class BulkIdResultDto
{
    /// <summary>
    /// The id this result applies to.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// When Success is false, Error carries the server's reason.
    /// </summary>
    public bool Success { get; set; }

    public string? Error { get; set; }
}
