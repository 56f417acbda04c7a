using System.Text.Json;

namespace PhotoDesk.Core.Editing;

/// <summary>
/// A rectangle in normalised 0..1 image coordinates.
/// </summary>
public readonly record struct NormRect(double X1, double Y1, double X2, double Y2)
{
    public double Width => X2 - X1;
    public double Height => Y2 - Y1;
    /// <summary>
    /// The 0.002 tolerance treats a rectangle that is full except for pixel rounding as no crop at
    /// all.
    /// </summary>
    public bool IsFull => X1 <= 0.002 && Y1 <= 0.002 && X2 >= 0.998 && Y2 >= 0.998;

    /// <summary>
    /// Swaps reversed corners and clamps them into 0..1, so Width and Height are never negative
    /// afterwards.
    /// </summary>
    public NormRect Normalized() => new(
        Math.Clamp(Math.Min(X1, X2), 0, 1), Math.Clamp(Math.Min(Y1, Y2), 0, 1),
        Math.Clamp(Math.Max(X1, X2), 0, 1), Math.Clamp(Math.Max(Y1, Y2), 0, 1));

    public static NormRect Full { get; } = new(0, 0, 1, 1);
}

/// <summary>
/// A non-destructive editing state for one original photo: a rotation angle and an optional crop.
/// </summary>
/// <remarks>
/// Crop coordinates are normalised to 0..1. <see cref="Parse"/> and <see cref="ToEdits(int, int)"/>
/// convert between that and the server's pixel-based edit history.
/// </remarks>
public sealed record EditState(int Angle, NormRect? Crop, bool HasUnsupported)
{
    /// <summary>An identity state - no edits at all.</summary>
    public static EditState None { get; } = new(0, null, false);

    public bool IsEmpty => Angle == 0 && Crop is null;

    /// <summary>
    /// Rotate by 90 degree steps.
    /// </summary>
    public EditState Rotate(int delta) => this with { Angle = EditMath.NormalizeAngle(Angle + delta) };

    /// <summary>
    /// Translate the server edit history ("crop" / "rotate" entries) into the client model.
    /// <paramref name="width"/> x <paramref name="height"/> is the source image size the recorded
    /// crop rectangles are expressed in.
    /// </summary>
    public static EditState Parse(IEnumerable<(string Op, JsonElement Params)> edits, int width, int height)
    {
        var angle = 0;
        NormRect? crop = null;
        var unsupported = false;

        foreach (var (op, p) in edits)
        {
            switch (op)
            {
                case "rotate":
                    // GetProperty throws when the "angle" key is missing, and GetInt32 throws when
                    // the value is not an integer. The same applies to the crop keys below.
                    angle = EditMath.NormalizeAngle(angle + p.GetProperty("angle").GetInt32());
                    break;

                case "crop":
                    // The recorded rectangle is in the rotated-frame image the crop action received,
                    // so normalise against the frame the rectangle was measured in, not the original.
                    // Crops compose: each new rectangle is relative to the previous crop. A second
                    // crop of (0.5, 0, 1, 1) inside a prior (0, 0, 0.5, 1) gives (0.25, 0, 0.5,
                    // 1).
                    var prev = crop ?? NormRect.Full;
                    var rp = EditMath.ToRotated(prev, angle);
                    var (frameW, frameH) = angle is 90 or 270 ? (height * rp.Width, width * rp.Height) : (width * rp.Width, height * rp.Height);
                    var nx = p.GetProperty("x").GetDouble() / frameW;
                    var ny = p.GetProperty("y").GetDouble() / frameH;
                    var r = EditMath.FromRotated(
                        new NormRect(nx, ny, nx + p.GetProperty("width").GetDouble() / frameW, ny + p.GetProperty("height").GetDouble() / frameH),
                        angle);
                    // `r` is in the rendering after any prior crop already applied; map it back to
                    // the original frame.
                    crop = new NormRect(
                        prev.X1 + r.X1 * prev.Width, prev.Y1 + r.Y1 * prev.Height,
                        prev.X1 + r.X2 * prev.Width, prev.Y1 + r.Y2 * prev.Height).Normalized();
                    break;

                // An unknown op only sets the flag. Later crop and rotate entries are still
                // applied.
                default:
                    // Anything the client doesn't model is flagged.
                    unsupported = true;
                    break;
            }
        }

        // A crop that composes back to the whole image is dropped, so IsEmpty stays true when
        // there are no real edits.
        return new EditState(angle, crop is { IsFull: true } ? null : crop, unsupported);
    }

    /// <summary>
    /// Serialise to the server's pixel-based edit history for an image <paramref name="width"/> x
    /// <paramref name="height"/>.
    /// </summary>
    public List<object> ToEdits(int width, int height)
    {
        var list = new List<object>();
        if (Crop is { } c && !c.IsFull)
        {
            var x = (int)Math.Round(c.X1 * width);
            var y = (int)Math.Round(c.Y1 * height);
            // The width and height are kept at 1 or more and never run past the image edge. For
            // example, x = 999 with a rounded width of 3 on a 1000 px image is cut to 1.
            list.Add(new { action = "crop", parameters = new { x, y, width = Math.Max(1, Math.Min(width - x, (int)Math.Round(c.Width * width))), height = Math.Max(1, Math.Min(height - y, (int)Math.Round(c.Height * height))) } });
        }
        // The crop is written before the rotate, so its pixels are in the unrotated frame. Parse
        // reads a crop that precedes any rotate against the original frame, so a round trip keeps
        // the same rectangle.
        if (Angle != 0) list.Add(new { action = "rotate", parameters = new { angle = Angle } });
        return list;
    }
}

/// <summary>90 degree rotation maths for normalised crop rectangles.</summary>
public static class EditMath
{
    /// <summary>
    /// Folds any integer into 0, 90, 180 or 270, negatives included: -90 gives 270. Values between
    /// steps round down, so 135 gives 90.
    /// </summary>
    public static int NormalizeAngle(int angle) => ((angle % 360) + 360) % 360 / 90 * 90;

    /// <summary>Map a rectangle from the unrotated frame into the frame after rotating by <paramref name="angle"/> clockwise.</summary>
    public static NormRect ToRotated(NormRect r, int angle)
    {
        var (ax, ay) = Point(r.X1, r.Y1, angle);
        var (bx, by) = Point(r.X2, r.Y2, angle);
        return new NormRect(ax, ay, bx, by).Normalized();
    }

    /// <summary>Inverse of <see cref="ToRotated"/>.</summary>
    public static NormRect FromRotated(NormRect r, int angle) => ToRotated(r, NormalizeAngle(360 - angle));

    // Clockwise rotation applied to a normalised point: for 90° clockwise,
    // (x, y) -> (1 - y, x) in normalised space.
    private static (double X, double Y) Point(double x, double y, int angle) => NormalizeAngle(angle) switch
    {
        90 => (1 - y, x),
        180 => (1 - x, 1 - y),
        270 => (y, 1 - x),
        _ => (x, y),
    };
}

/// <summary>
/// Slider values for the on-the-fly enhancement pass.
/// </summary>
public sealed record Enhancement
{
    public bool RemoveDust { get; init; }
    public bool AutoColor { get; init; }
    public bool AutoContrast { get; init; }
    public double Exposure { get; init; }
    public double Contrast { get; init; }
    public double Highlights { get; init; }
    public double Shadows { get; init; }
    public double Saturation { get; init; }
    public double Temperature { get; init; }
    public double Tint { get; init; }
    public double Sharpness { get; init; }

    /// <summary>
    /// Record equality compares every property, so any non-default slider or flag makes this false.
    /// </summary>
    public bool IsIdentity => this == new Enhancement();

    public static Enhancement Auto { get; } = new()
    {
        RemoveDust = true,
        AutoColor = true,
        AutoContrast = true,
        Saturation = 0.10,
        Sharpness = 0.35,
    };
}
