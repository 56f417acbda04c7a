/*
 * Checks the justified-row layout and the ratio clamp it relies on, then round-trips a placeholder
 * through ThumbHash.ToRgba. Encode builds the hash from raw RGBA: it takes an average colour,
 * splits pixels into a luminance and two colour-difference channels, takes a low-frequency cosine
 * transform of each, and packs a header followed by 4-bit coefficients. Picture supplies a known
 * image, and Mean compares its quadrant averages with those of the decoded pixels.
 */
namespace PhotoDesk.Core.Tests;

public class LayoutTests
{
    [Fact]
    public void Compute_fills_each_row_to_the_width_and_leaves_the_last_row_at_the_target_height()
    {
        // The target height is 200 and gaps are 10. The first two ratios sum to 3, so 3 * 200 + 10
        // = 610 fills the width exactly. The next four sum to 3.75 and must shrink to (610 - 30) /
        // 3.75 ≈ 154.7. The last 1.5 stays at 200.
        double[] ratios = [1.5, 1.5, 0.75, 1, 1, 1, 1.5];

        var rows = JustifiedLayout.Compute(ratios, 610, 200, 10);

        Assert.Equal([new(0, 2, 200), new(2, 4, 580 / 3.75), new(6, 1, 200)], rows);
        // Each full row's widths plus its gaps must add up to the view width, to six decimal
        // places.
        foreach (var row in rows.SkipLast(1))
            Assert.Equal(610, ratios.Skip(row.Start).Take(row.Count).Sum() * row.Height + (row.Count - 1) * 10, 6);
    }

    [Fact]
    public void Compute_gives_a_panorama_wider_than_the_view_a_row_of_its_own_and_nothing_for_no_width()
    {
        // Ratio 3 at height 150 would be 450 wide, more than 300, so it gets a row alone at 300 /
        // 3 = 100. The trailing square keeps 150.
        Assert.Equal([new(0, 1, 100), new(1, 1, 150)], JustifiedLayout.Compute([3, 1], 300, 150, 4));
        Assert.Empty(JustifiedLayout.Compute([1, 1], 0, 150, 4));
        Assert.Empty(JustifiedLayout.Compute([], 300, 150, 4));
    }

    [Theory]
    [InlineData(null, 1)]
    [InlineData(0.0, 1)]
    [InlineData(-2.0, 1)]
    [InlineData(double.NaN, 1)]
    [InlineData(double.PositiveInfinity, 1)]
    [InlineData(0.2, 0.5)]
    [InlineData(7.0, 3)]
    [InlineData(1.25, 1.25)]
    public void ClampRatio_keeps_odd_sizes_from_distorting_a_row(double? ratio, double clamped)
        => Assert.Equal(clamped, JustifiedLayout.ClampRatio(ratio));

    // ThumbHash encoder, as the server makes the placeholders the timeline decodes.
    static byte[] Encode(int w, int h, byte[] rgba)
    {
        double avgR = 0, avgG = 0, avgB = 0, avgA = 0;
        for (int i = 0; i < w * h; i++)
        {
            double alpha = rgba[i * 4 + 3] / 255.0;
            avgR += alpha / 255 * rgba[i * 4]; avgG += alpha / 255 * rgba[i * 4 + 1]; avgB += alpha / 255 * rgba[i * 4 + 2]; avgA += alpha;
        }
        if (avgA > 0) { avgR /= avgA; avgG /= avgA; avgB /= avgA; }
        // avgA sums alphas in 0..1, so it falls below the pixel count as soon as one pixel is not
        // fully opaque.
        bool hasAlpha = avgA < w * h;
        int lLimit = hasAlpha ? 5 : 7;
        // Term counts follow the aspect. For 80 by 40 without alpha, lx = round(7 * 80 / 80) = 7
        // and ly = round(7 * 40 / 80) = 4, and neither drops below 1.
        int lx = Math.Max(1, (int)Math.Round(lLimit * w / (double)Math.Max(w, h))), ly = Math.Max(1, (int)Math.Round(lLimit * h / (double)Math.Max(w, h)));
        var (l, p, q, a) = (new double[w * h], new double[w * h], new double[w * h], new double[w * h]);
        for (int i = 0; i < w * h; i++)
        {
            double alpha = rgba[i * 4 + 3] / 255.0;
            // Transparent parts are blended toward the average colour, so they don't pull the
            // transform toward black.
            double r = avgR * (1 - alpha) + alpha / 255 * rgba[i * 4], g = avgG * (1 - alpha) + alpha / 255 * rgba[i * 4 + 1], b = avgB * (1 - alpha) + alpha / 255 * rgba[i * 4 + 2];
            (l[i], p[i], q[i], a[i]) = ((r + g + b) / 3, (r + g) / 2 - b, r - g, alpha);
        }
        (double Dc, List<double> Ac, double Scale) Channel(double[] c, int nx, int ny)
        {
            double dc = 0, scale = 0; var ac = new List<double>();
            // Only a triangle of terms is kept. For 3 by 3, rows 0, 1 and 2 hold 3, 2 and 1 terms,
            // six in all, and the first is the DC.
            for (int cy = 0; cy < ny; cy++)
                for (int cx = 0; cx * ny < nx * (ny - cy); cx++)
                {
                    double f = 0;
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            f += c[x + y * w] * Math.Cos(Math.PI / w * cx * (x + 0.5)) * Math.Cos(Math.PI / h * cy * (y + 0.5));
                    f /= w * h;
                    if (cx > 0 || cy > 0) { ac.Add(f); scale = Math.Max(scale, Math.Abs(f)); } else dc = f;
                }
            // Maps each AC term from [-scale, scale] to [0, 1]. When every AC term is zero they
            // stay at zero.
            if (scale > 0) for (int i = 0; i < ac.Count; i++) ac[i] = 0.5 + 0.5 / scale * ac[i];
            return (dc, ac, scale);
        }
        var L = Channel(l, Math.Max(3, lx), Math.Max(3, ly));
        var P = Channel(p, 3, 3);
        var Q = Channel(q, 3, 3);
        var A = hasAlpha ? Channel(a, 5, 5) : default;
        bool landscape = w > h;
        int R(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
        // L's DC takes 6 bits. P's and Q's DC take 6 bits each after shifting from [-1, 1] to [0,
        // 63]. L's scale takes 5 bits, and the alpha flag sits in bit 23.
        int header24 = R(63 * L.Dc) | R(31.5 + 31.5 * P.Dc) << 6 | R(31.5 + 31.5 * Q.Dc) << 12 | R(31 * L.Scale) << 18 | (hasAlpha ? 1 : 0) << 23;
        // A landscape picture stores ly here and any other stores lx, in 3 bits; bit 15 marks
        // which one it is.
        int header16 = (landscape ? ly : lx) | R(63 * P.Scale) << 3 | R(63 * Q.Scale) << 9 | (landscape ? 1 : 0) << 15;
        var hash = new List<byte> { (byte)header24, (byte)(header24 >> 8), (byte)(header24 >> 16), (byte)header16, (byte)(header16 >> 8) };
        if (hasAlpha) hash.Add((byte)(R(15 * A.Dc) | R(15 * A.Scale) << 4));
        int start = hash.Count, index = 0;
        foreach (var ac in hasAlpha ? [L.Ac, P.Ac, Q.Ac, A.Ac] : new[] { L.Ac, P.Ac, Q.Ac })
            foreach (var f in ac)
            {
                // Two coefficients share a byte: even indexes take the low nibble and odd ones the
                // high nibble. A byte is appended when a new pair starts.
                if (start + (index >> 1) >= hash.Count) hash.Add(0);
                hash[start + (index >> 1)] |= (byte)(R(15 * f) << ((index & 1) << 2));
                index++;
            }
        return hash.ToArray();
    }

    // A landscape picture: blue sky over green grass, red sun top left; the alpha variant fades out on the right.
    static byte[] Picture(int w, int h, bool fade)
    {
        var rgba = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // The top-left block, a quarter wide and a third high, is the red sun; the rest of
                // the top half is sky and the bottom half grass. With fade, alpha falls from 255
                // at the left edge toward 0 on the right.
                int i = (y * w + x) * 4;
                (byte r, byte g, byte b) = x < w / 4 && y < h / 3 ? ((byte)230, (byte)40, (byte)30) : y < h / 2 ? ((byte)60, (byte)120, (byte)230) : ((byte)40, (byte)170, (byte)50);
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (r, g, b, fade ? (byte)(255 - 255 * x / w) : (byte)255);
            }
        return rgba;
    }

    [Theory]
    [InlineData(80, 40, false, 32, 18)]   // 7 by 4 terms: the placeholder is only roughly 2:1
    [InlineData(40, 80, false, 18, 32)]
    [InlineData(60, 60, true, 32, 32)]
    public void ThumbHash_decodes_what_was_encoded(int w, int h, bool fade, int dw, int dh)
    {
        var rgba = Picture(w, h, fade);

        var (width, height, decoded) = ThumbHash.ToRgba(Encode(w, h, rgba));

        Assert.Equal((dw, dh), (width, height));
        // Each quarter of the placeholder averages close to the same quarter of the picture
        // (colour where it is opaque; where it fades, only its alpha is kept).
        for (int qy = 0; qy < 2; qy++)
            for (int qx = 0; qx < 2; qx++)
                foreach (var c in fade ? [3] : new[] { 0, 1, 2, 3 })
                    Assert.Equal(Mean(rgba, w, h, qx, qy, c), Mean(decoded, width, height, qx, qy, c), 40.0);
    }

    static double Mean(byte[] rgba, int w, int h, int qx, int qy, int c)
    {
        double sum = 0; int n = 0;
        for (int y = qy * h / 2; y < (qy + 1) * h / 2; y++)
            for (int x = qx * w / 2; x < (qx + 1) * w / 2; x++) { sum += rgba[(y * w + x) * 4 + c]; n++; }
        return sum / n;
    }
}
