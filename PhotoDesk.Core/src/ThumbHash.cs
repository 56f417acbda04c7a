/*
 * Unpacks a ThumbHash byte array into a small RGBA bitmap whose longer side is 32 pixels. The
 * header bits give the DC values, scales, alpha flag and orientation. The nibble-packed AC
 * coefficients follow in L, P, Q, A order. Each pixel sums cosine terms per channel and then
 * converts L/P/Q to RGB. ApproximateAspectRatio reads the same header fields to size the output.
 */
namespace PhotoDesk.Core;

/// <summary>
/// Decodes ThumbHash placeholders into RGBA pixels. The reference implementation
/// is in JavaScript; this is a port of its DCT decoder.
/// </summary>
public static class ThumbHash
{
    /// <summary>Returns the decoded image as (width, height, rgba bytes).</summary>
    public static (int Width, int Height, byte[] Rgba) ToRgba(byte[] hash)
    {
        // Bits 0–5, 6–11 and 12–17 hold the L, P and Q DC values, bits 18–22 the L scale and bit
        // 23 the alpha flag; header2 holds a 3-bit count, the P and Q scales and the landscape
        // flag in bit 15.
        var header = hash[0] | hash[1] << 8 | hash[2] << 16;
        var header2 = hash[3] | hash[4] << 8;

        var lDc = (header & 63) / 63.0;
        var pDc = ((header >> 6 & 63) / 31.5) - 1;
        var qDc = ((header >> 12 & 63) / 31.5) - 1;
        var lScale = (header >> 18 & 31) / 31.0;
        var hasAlpha = (header >> 23) != 0;

        var pScale = (header2 >> 3 & 63) / 63.0;
        var qScale = (header2 >> 9 & 63) / 63.0;
        var isLandscape = (header2 >> 15) != 0;

        // The fixed axis gets 7 coefficients (5 with alpha) and the other axis takes the 3-bit
        // count, never fewer than 3.
        var lx = Math.Max(3, isLandscape ? hasAlpha ? 5 : 7 : header2 & 7);
        var ly = Math.Max(3, isLandscape ? header2 & 7 : hasAlpha ? 5 : 7);
        var aDc = hasAlpha ? (hash[5] & 15) / 15.0 : 1.0;
        var aScale = (hash[5] >> 4) / 15.0;

        // Decodes one DCT channel of lx*ly coefficients, clipped to the triangular
        // mask of the source codec, one nibble per coefficient.
        var acStart = hasAlpha ? 6 : 5;
        // acIndex is shared by every DecodeChannel call, so channels must be decoded in L, P, Q, A
        // order; it counts nibbles, low nibble of each byte first.
        var acIndex = 0;

        double[] DecodeChannel(int nx, int ny, double scale)
        {
            var ac = new List<double>();
            for (var cy = 0; cy < ny; cy++)
                for (var cx = cy <= 0 ? 1 : 0; cx * ny < nx * (ny - cy); cx++)
                {
                    // Each nibble 0–15 maps to -1..1 (value/7.5 - 1) before scaling; the mask
                    // skips the DC slot, so a 3×3 channel keeps (1,0), (2,0), (0,1), (1,1), (0,2),
                    // five values.
                    ac.Add(((hash[acStart + (acIndex >> 1)] >> ((acIndex & 1) << 2) & 15) / 7.5 - 1) * scale);
                    acIndex++;
                }

            return ac.ToArray();
        }

        var lAc = DecodeChannel(lx, ly, lScale);
        var pAc = DecodeChannel(3, 3, pScale * 1.25);
        var qAc = DecodeChannel(3, 3, qScale * 1.25);
        var aAc = hasAlpha ? DecodeChannel(5, 5, aScale) : Array.Empty<double>();

        var ratio = ApproximateAspectRatio(hash);
        // Example: ratio 7/5 gives 32×23, and ratio 5/7 gives 23×32.
        var w = (int)Math.Round(ratio > 1 ? 32.0 : 32.0 * ratio);
        var h = (int)Math.Round(ratio > 1 ? 32.0 / ratio : 32.0);
        var rgba = new byte[w * h * 4];

        var fx = new double[Math.Max(lx, hasAlpha ? 5 : 3)];
        var fy = new double[Math.Max(ly, hasAlpha ? 5 : 3)];

        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var l = lDc;
                var pv = pDc;
                var qv = qDc;
                var a = aDc;

                for (var cx = 0; cx < fx.Length; cx++)
                    fx[cx] = Math.Cos(Math.PI / w * (x + 0.5) * cx);
                for (var cy = 0; cy < fy.Length; cy++)
                    fy[cy] = Math.Cos(Math.PI / h * (y + 0.5) * cy);

                // These loops walk the same masks in the same order as DecodeChannel, so j lines
                // up with each coefficient array.
                for (int cy = 0, j = 0; cy < ly; cy++)
                {
                    var fyy = fy[cy] * 2;
                    for (var cx = cy <= 0 ? 1 : 0; cx * ly < lx * (ly - cy); cx++, j++)
                        l += lAc[j] * fx[cx] * fyy;
                }

                for (int cy = 0, j = 0; cy < 3; cy++)
                {
                    var fyy = fy[cy] * 2;
                    for (var cx = cy <= 0 ? 1 : 0; cx < 3 - cy; cx++, j++)
                    {
                        var f = fx[cx] * fyy;
                        pv += pAc[j] * f;
                        qv += qAc[j] * f;
                    }
                }

                if (hasAlpha)
                    for (int cy = 0, j = 0; cy < 5; cy++)
                    {
                        var fyy = fy[cy] * 2;
                        for (var cx = cy <= 0 ? 1 : 0; cx < 5 - cy; cx++, j++)
                            a += aAc[j] * fx[cx] * fyy;
                    }

                // Converts L/P/Q back to RGB: blue comes from L and P, red from L, blue and Q, and
                // green is red minus Q.
                var b = l - 2.0 / 3 * pv;
                var rr = (3 * l - b + qv) / 2;
                var gg = rr - qv;
                var idx = (y * w + x) * 4;
                rgba[idx] = ToByte(rr);
                rgba[idx + 1] = ToByte(gg);
                rgba[idx + 2] = ToByte(b);
                rgba[idx + 3] = ToByte(a);
            }

        return (w, h, rgba);
    }

    private static double ApproximateAspectRatio(byte[] hash)
    {
        var header = hash[3];
        var hasAlpha = (hash[2] & 0x80) != 0;
        var isLandscape = (hash[4] & 0x80) != 0;
        var lx = isLandscape ? hasAlpha ? 5 : 7 : header & 7;
        var ly = isLandscape ? header & 7 : hasAlpha ? 5 : 7;
        return ly == 0 ? 1 : (double)lx / ly;
    }

    /// <summary>
    /// Scales 0..1 to 0..255 and clamps; the cast truncates, so 0.999 becomes 254.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Max(0, Math.Min(255, 255 * v));
}
