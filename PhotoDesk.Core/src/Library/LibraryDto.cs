using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Library;

/// <summary>
/// A server asset reduced to what grid rows need — the metadata search response is
/// bulky, and a hundred-thousand-asset timeline rendering it whole would be absurd.
/// Thumbnails aren't stored: the UI cover-loads by id on demand and caches.
/// </summary>
public sealed record LibraryAsset(string Id, string LocalDateTime,
    bool IsVideo, bool IsFavorite, double Ratio, string? Thumbhash);

/// <summary>
/// Id is the queue row key, kept apart from the op so the op stays plain serialisable data.
/// </summary>
public sealed record PendingOp(long Id, LibraryOp Op);

/// <summary>
/// A batch curation operation. Value-typed so the raw-SQL replayer can
/// serialise it; stream-built variants (AddAssets with a new album, reorder)
/// stay immediate-only until the need is real.
/// </summary>
public sealed record LibraryOp(string Kind, string[] Ids, bool? Flag = null, string? Value = null)
{
    /// <summary>
    /// Kind strings are persisted with queued ops, so renaming one orphans rows already stored.
    /// </summary>
    public const string Favorite = "favorite";
    public const string Visibility = "visibility";
    public const string Trash = "trash";
    public const string Restore = "restore";
    public const string AlbumAdd = "album-add";
    public const string AlbumRemove = "album-remove";
    public const string Rating = "rating";
    public const string AlbumCover = "album-cover";

    /// <summary>Synthetic sync result for a replayed op the server refused: apply
    /// nowhere, but settle the replayer's bookkeeping (no outcome event, the
    /// deficit released). Never reaches the server.</summary>
    public const int Rejected = -1;

    /// <summary>
    /// Null when Value is absent or not an integer, so a non-rating op or a malformed rating yields
    /// no number rather than throwing. For example, "4" gives 4 and "x" gives null.
    /// </summary>
    public int? RatingValue => int.TryParse(Value, out var v) ? v : null;
}
