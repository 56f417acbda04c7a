namespace PhotoDesk.Core.Library;

/// <summary>Условия поиска «по признакам»; хранится в параметрах как JSON (<see cref="SavedSearch"/>).</summary>
public sealed record SearchFilter
{
    public string? Text { get; init; }
    public List<string> PersonIds { get; init; } = [];
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string? Country { get; init; }
    public string? City { get; init; }
    public string? Make { get; init; }
    public string? Model { get; init; }
    public bool? IsVideo { get; init; }
    public bool FavoritesOnly { get; init; }
    public bool NotInAlbum { get; init; }
    public bool RejectedOnly { get; init; }
    public int? MinRating { get; init; }
    public string? AlbumId { get; init; }

    /// <summary>Ни одно условие не задано.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Text) && PersonIds.Count == 0 && From is null && To is null
        && Country is null && City is null && Make is null && Model is null && IsVideo is null
        && !FavoritesOnly && !NotInAlbum && !RejectedOnly && MinRating is null && AlbumId is null;
}
