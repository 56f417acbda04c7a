/*
 * Holds one image's format, pixel size and optional camera details.
 */
namespace PhotoDesk.Core.Finder;

public sealed record ProbeResult(
    string  Format,
    int     Width,
    int     Height,
    string? Make,
    string? Model,
    DateTime? Taken)
{
    /// <summary>
    /// Exact, case-sensitive match: any format name not listed here counts as raw.
    /// </summary>
    public bool IsRaw => Format is not ("JPEG" or "TIFF" or "WebP" or "HEIC" or "AVIF"
                                            or "PNG"  or "GIF"  or "BMP"  or "JPEG XL");
}
