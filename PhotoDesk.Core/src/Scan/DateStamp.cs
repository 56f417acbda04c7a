namespace PhotoDesk.Core.Scan;

/// <summary>A rectangle of the scan holding the date stamp, in photo pixels, end-exclusive.</summary>
public sealed record StampArea(StampColor Color, int X0, int Y0, int X1, int Y1)
{
    public int Width => X1 - X0;
    public int Height => Y1 - Y0;

    /// <summary>
    /// Quarter-turns that put the stamp along the bottom in reading order. Tall areas read
    /// after a quarter turn one way or the other; wide ones as printed or upside down.
    /// </summary>
    public int[] Turns => Width < Height ? [1, 3] : [0, 2];
}

/// <summary>
/// Finds date stamps in a scan, cuts them out, and prepares the renderings tried against a
/// cut. Stamp pixels are counted per cell, and neighboring cells are joined into runs.
/// </summary>
public static class DateStamp
{
    /// <summary>
    /// Pixels are BGRA, so s[i] is blue, s[i + 1] green and s[i + 2] red.
    /// </summary>
    private static bool IsStamp(byte[] s, int i, StampColor color) =>
        color switch
        {
            // Bright red and green, well above blue and close to each other.
            StampColor.Yellow => s[i + 2] > 170 && s[i + 1] > 150 && s[i] < Math.Min(s[i + 2], s[i + 1]) - 70
                && Math.Abs(s[i + 2] - s[i + 1]) < 70,
            // Bright red, well above blue and somewhat above green.
            _ => s[i + 2] > 170 && s[i + 2] - s[i] > 90 && s[i + 1] < s[i + 2] - 20,
        };

    /// <summary>0..1 ink strength of a stamp pixel: how yellow (or orange) and how bright it is.</summary>
    private static double Closeness(byte[] s, int i, StampColor color) => color switch
    {
        StampColor.Yellow => Math.Clamp((Math.Min(s[i + 2], s[i + 1]) - s[i] - 30) / 70d, 0, 1)
            * Math.Clamp((Math.Min(s[i + 2], s[i + 1]) - 120) / 60d, 0, 1),
        _ => Math.Clamp((s[i + 2] - Math.Max(s[i + 1], s[i]) - 20) / 90d, 0, 1)
            * Math.Clamp((s[i + 2] - 120) / 80d, 0, 1),
    };

    /// <summary>
    /// Stamp pixels are counted per 16x16 cell; a 1000x700 scan gives a 63x44 grid.
    /// </summary>
    private const int Cell = 16;

    /// <summary>
    /// The stamps of a scan: the two best-scoring areas for each ink color.
    /// </summary>
    public static List<StampArea> Find(PixelImage photo) =>
        new[] { StampColor.Orange, StampColor.Yellow }.SelectMany(color => FindAreas(photo, color).Take(2)).ToList();

    private static IEnumerable<StampArea> FindAreas(PixelImage photo, StampColor color)
    {
        int w = photo.Width, h = photo.Height;
        byte[] px = photo.Bgra;
        // Ceiling division so the partial cells along the right and bottom edges are counted too.
        int gw = (w + Cell - 1) / Cell, gh = (h + Cell - 1) / Cell;
        var counts = new int[gw * gh];
        int total = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (IsStamp(px, (y * w + x) * 4, color)) { counts[y / Cell * gw + x / Cell]++; total++; }
        // Fewer than 40 stamp pixels in the whole scan means no stamp of this color.
        if (total < 40) yield break;

        // Join colored cells into runs: letters sit close together along a line, so cells
        // are linked across a wider horizontal gap than a vertical one.
        int run = Math.Max(2, (int)Math.Ceiling(0.25 * photo.Dpi / Cell));
        var seen = new bool[counts.Length];
        var blobs = new List<(double Score, int C0, int R0, int C1, int R1)>();
        for (int start = 0; start < counts.Length; start++)
        {
            // Cells with two or fewer stamp pixels are treated as noise and neither start nor
            // extend a run.
            if (counts[start] <= 2 || seen[start]) continue;
            int c0 = start % gw, c1 = c0, r0 = start / gw, r1 = r0, area = 0;
            var stack = new Stack<int>();
            stack.Push(start); seen[start] = true;
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                int gx = idx % gw, gy = idx / gw;
                c0 = Math.Min(c0, gx); c1 = Math.Max(c1, gx);
                r0 = Math.Min(r0, gy); r1 = Math.Max(r1, gy);
                area += counts[idx];
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -run; dx <= run; dx++)
                    {
                        int nx = gx + dx, ny = gy + dy;
                        if (nx < 0 || ny < 0 || nx >= gw || ny >= gh) continue;
                        int ni = ny * gw + nx;
                        // Marking cells seen when pushed, not when popped, keeps each cell on the
                        // stack at most once.
                        if (counts[ni] > 2 && !seen[ni]) { seen[ni] = true; stack.Push(ni); }
                    }
            }
            double bw = (c1 - c0 + 1) * Cell, bh = (r1 - r0 + 1) * Cell;
            double big = Math.Max(bw, bh), small = Math.Min(bw, bh);
            // Keep only elongated runs, at least 2.2 times as long as wide, that are thin and no
            // longer than half the photo, with enough ink and not filled solid like a colored
            // object.
            if (big < small * 2.2 || small > Math.Min(w, h) * 0.12 || big > Math.Max(w, h) * 0.5 || area < 30
                || area / (bw * bh) > 0.6)
                continue;
            // Distance to the nearest photo edge as a fraction of the short side; it goes negative
            // when the run touches a partial edge cell.
            double margin = Math.Min(Math.Min(c0 * Cell, w - (c1 + 1) * Cell), Math.Min(r0 * Cell, h - (r1 + 1) * Cell))
                / (double)Math.Min(w, h);
            // Score by ink mass, favoring areas near the photo's edge.
            blobs.Add((area * (1.5 - Math.Min(1, margin * 3)), c0, r0, c1, r1));
        }

        foreach (var b in blobs.OrderByDescending(b => b.Score))
        {
            bool horizontal = b.C1 - b.C0 >= b.R1 - b.R0;
            // Padding is three cells along the text line and one across it, clamped to the photo.
            int x0 = Math.Max(0, (b.C0 - (horizontal ? 3 : 1)) * Cell);
            int y0 = Math.Max(0, (b.R0 - (horizontal ? 1 : 3)) * Cell);
            int x1 = Math.Min(w, (b.C1 + 1 + (horizontal ? 3 : 1)) * Cell);
            int y1 = Math.Min(h, (b.R1 + 1 + (horizontal ? 1 : 3)) * Cell);
            yield return new StampArea(color, x0, y0, x1, y1);
        }
    }

    /// <summary>
    /// The renderings tried against a cut: the ink strength as plain grey, and two blurred,
    /// thresholded versions with bolder strokes - each dark ink on white with a blank margin.
    /// </summary>
    public static List<PixelImage> Prepare(PixelImage photo, StampArea area)
    {
        // Resample the cut to readable size: ~160 px on its short side.
        int w = photo.Width;
        byte[] src = photo.Bgra;
        // Zoom is clamped to 1..6: a 40 px high cut becomes 4x, so 160 px; cuts 160 px or more
        // stay at their own size.
        double zoom = Math.Clamp(160.0 / Math.Min(area.Width, area.Height), 1, 6);
        int outW = (int)(area.Width * zoom), outH = (int)(area.Height * zoom);
        var r = new double[outW * outH];
        double Ink(int x, int y) => Closeness(src, (y * w + x) * 4, area.Color);

        for (int oy = 0; oy < outH; oy++)
        for (int ox = 0; ox < outW; ox++)
        {
            double fx = area.X0 + ox / zoom, fy = area.Y0 + oy / zoom;
            // Clamping to X1 - 2 and Y1 - 2 keeps the ix + 1 and iy + 1 neighbors inside the cut.
            int ix = Math.Clamp((int)fx, area.X0, area.X1 - 2), iy = Math.Clamp((int)fy, area.Y0, area.Y1 - 2);
            // Beyond the clamp the fractions are pinned, so the last rows and columns repeat edge
            // pixels.
            double dx = Math.Clamp(fx - ix, 0, 1), dy = Math.Clamp(fy - iy, 0, 1);
            r[oy * outW + ox] = Ink(ix, iy) * (1 - dx) * (1 - dy) + Ink(ix + 1, iy) * dx * (1 - dy)
                + Ink(ix, iy + 1) * (1 - dx) * dy + Ink(ix + 1, iy + 1) * dx * dy;
        }

        return [
            ToImage(r, outW, outH, c => 255 - c * 255),
            ToImage(Blur(r, outW, outH, Math.Max(1, (int)(zoom * 1.2))), outW, outH, c => c > 0.25 ? 0 : 255),
            ToImage(Blur(r, outW, outH, Math.Max(2, (int)(zoom * 2.5))), outW, outH, c => c > 0.2 ? 0 : 255),
        ];
    }

    /// <summary>
    /// The area must lie inside the photo; every row is copied directly with no bounds clamp.
    /// </summary>
    public static PixelImage Cut(PixelImage photo, StampArea area)
    {
        var bgra = new byte[area.Width * area.Height * 4];
        for (int y = 0; y < area.Height; y++)
            Buffer.BlockCopy(photo.Bgra, ((area.Y0 + y) * photo.Width + area.X0) * 4, bgra, y * area.Width * 4, area.Width * 4);
        return new PixelImage(bgra, area.Width, area.Height, photo.Dpi);
    }

    /// <summary>
    /// Box blur with radius r in two separable passes. Running sums make it linear in r, and n
    /// counts only the in-range pixels, so edges average fewer samples instead of darkening.
    /// </summary>
    private static double[] Blur(double[] a, int w, int h, int r)
    {
        var tmp = new double[a.Length];
        var o = new double[a.Length];
        for (int y = 0; y < h; y++)
        {
            double sum = 0; int n = 0;
            for (int x = -r; x < w + r; x++)
            {
                if (x + r < w) { sum += a[y * w + x + r]; n++; }
                if (x - r - 1 >= 0) { sum -= a[y * w + x - r - 1]; n--; }
                if (x >= 0 && x < w) tmp[y * w + x] = sum / Math.Max(1, n);
            }
        }
        for (int x = 0; x < w; x++)
        {
            double sum = 0; int n = 0;
            for (int y = -r; y < h + r; y++)
            {
                if (y + r < h) { sum += tmp[(y + r) * w + x]; n++; }
                if (y - r - 1 >= 0) { sum -= tmp[(y - r - 1) * w + x]; n--; }
                if (y >= 0 && y < h) o[y * w + x] = sum / Math.Max(1, n);
            }
        }
        return o;
    }

    private static PixelImage ToImage(double[] a, int w, int h, Func<double, double> grey)
    {
        // The white 40 px border around the ink gives recognition a blank margin.
        const int margin = 40;
        int cw = w + margin * 2, ch = h + margin * 2;
        var px = new byte[cw * ch * 4];
        Array.Fill(px, (byte)255);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte v = (byte)Math.Clamp(grey(a[y * w + x]), 0, 255);
                int i = ((y + margin) * cw + x + margin) * 4;
                px[i] = px[i + 1] = px[i + 2] = v;
            }
        // The output is given 300 dpi whatever the source resolution.
        return new PixelImage(px, cw, ch, 300);
    }
}
