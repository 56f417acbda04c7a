namespace PhotoDesk.Core.Immich;

/// <summary>
/// One album as GET /albums and GET /albums/{id} return it.
/// </summary>
public sealed class AlbumDto
{
    /// <summary>
    /// The album's id.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The album's name.
    /// </summary>
    public string AlbumName { get; set; } = "";

    /// <summary>
    /// Cover asset id.
    /// </summary>
    public string? AlbumThumbnailAssetId { get; set; }

    /// <summary>
    /// The number of assets in the album.
    /// </summary>
    public int AssetCount { get; set; }

    /// <summary>
    /// True when the album is shared with other users.
    /// </summary>
    public bool Shared { get; set; }

    /// <summary>
    /// Timestamp of the newest asset in the album.
    /// </summary>
    public DateTime? LastModifiedAssetTimestamp { get; set; }

    /// <summary>
    /// When the album itself was last updated.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}
