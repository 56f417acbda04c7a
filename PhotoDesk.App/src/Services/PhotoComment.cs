/*
 * Immutable record describing one comment left on an asset in an album.
 */
namespace PhotoDesk.Services;

public sealed record PhotoComment(
    string AssetId,
    string AlbumId,
    string AlbumName,
    string Author,
    string Text,
    DateTime CreatedAt);
