/*
 * Immutable record grouping an optional asset id, year and image; any may be null.
 */
using PhotoDesk.Core.Scan;

namespace PhotoDesk.Services;

public sealed record CardFace(
    string? AssetId,
    int?    Year,
    PixelImage? Image);
