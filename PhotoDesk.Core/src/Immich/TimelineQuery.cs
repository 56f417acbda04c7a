namespace PhotoDesk.Core.Immich;

/// <summary>
/// The constraint set a timeline view applies; mirrors the filter parameters
/// Immich's timeline sends.
/// </summary>
/// <param name="Visibility">
/// Immich AssetVisibility: timeline | archive | locked. Null omits the parameter.
/// </param>
public sealed record TimelineQuery(
    string? PersonId = null,
    string? AlbumId = null,
    bool? IsFavorite = null,
    bool IsTrashed = false,
    string? Visibility = "timeline")
{
    // withStacked is always sent.
    internal string ToQueryString()
    {
        // withStacked=true is always the first parameter, so the string always starts with
        // "?withStacked=true".
        var parts = new List<string> { "withStacked=true" };
        // A null Visibility leaves the parameter out. That lets favorites, albums and trash span
        // every visibility.
        if (Visibility is { } visibility)
        {
            parts.Add($"visibility={visibility}");
        }

        if (PersonId is not null)
        {
            // Ids are inserted without URL escaping, so they must already be safe in a query
            // string.
            parts.Add($"personId={PersonId}");
        }

        if (AlbumId is not null)
        {
            parts.Add($"albumId={AlbumId}");
        }

        if (IsFavorite is { } favorite)
        {
            // Both true and false are sent explicitly. Only null leaves the filter out.
            parts.Add($"isFavorite={(favorite ? "true" : "false")}");
        }

        // false is never sent. Leaving the parameter out is the only "not trashed" form.
        if (IsTrashed)
        {
            parts.Add("isTrashed=true");
        }

        // For example, AllPhotos produces "?withStacked=true&visibility=timeline".
        return "?" + string.Join('&', parts);
    }

    /// <summary>
    /// A person view keeps the default timeline visibility.
    /// </summary>
    public static TimelineQuery ForPerson(string personId) => new(PersonId: personId);

    /// <summary>
    /// Albums drop visibility so that archived assets in the album still show.
    /// </summary>
    public static TimelineQuery ForAlbum(string albumId) => new(AlbumId: albumId, Visibility: null);

    /// <summary>
    /// The defaults give the main timeline view.
    /// </summary>
    public static TimelineQuery AllPhotos { get; } = new();

    // Favorites, albums and trash send no visibility.
    public static TimelineQuery Favorites { get; } = new(IsFavorite: true, Visibility: null);

    /// <summary>
    /// The archive view keeps only archived assets.
    /// </summary>
    public static TimelineQuery Archive { get; } = new(Visibility: "archive");

    /// <summary>
    /// The trash view sends isTrashed=true with no visibility.
    /// </summary>
    public static TimelineQuery Trash { get; } = new(IsTrashed: true, Visibility: null);
}
