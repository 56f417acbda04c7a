using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PhotoDesk.Core.Scan;

/// <summary>
/// OCR for a seven-segment display (the scanner's stamp "JUL 24 '06"): binarize, split into glyphs by
/// vertical gaps, decode each glyph's 7 segments by sampling 7 zones.
/// </summary>
public static class SevenSegment
{
    // Patterns: bit 0x40 = top, 0x20 = top-right, 0x10 = bottom-right, 0x08 = bottom,
    // 0x04 = bottom-left, 0x02 = top-left, 0x01 = middle.
    static readonly Dictionary<int, char> Digits = new()
    {
        [0b1111110] = '0', [0b0110000] = '1', [0b1101101] = '2', [0b1111001] = '3',
        [0b0110011] = '4', [0b1011011] = '5', [0b1011111] = '6', [0b1110000] = '7',
        [0b1111111] = '8', [0b1111011] = '9',
        // Incomplete patterns still read as '6', '9' and '7'.
        [0b0011111] = '6', [0b1110011] = '9', [0b1110010] = '7',
    };

    /// <summary>Recognizes a seven-segment string from an image. Returns "" if there is nothing.</summary>
    public static string Read(PixelImage image)
    {
        int w = image.Width, h = image.Height;
        var dark = new bool[w * h];
        // Only the first byte of each BGRA pixel (blue) is thresholded, at 128.
        for (int i = 0; i < w * h; i++) dark[i] = image.Bgra[i * 4] < 128;

        // Bounds, then glyphs by runs of columns that have at least one dark pixel.
        var colCount = new int[w];
        int top = h, bottom = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (dark[y * w + x]) { colCount[x]++; top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        // No dark pixel at all yields an empty result.
        if (bottom < 0) return "";

        var groups = new List<(int X0, int X1, int Y0, int Y1)>();
        for (int x = 0; x < w;)
        {
            if (colCount[x] == 0) { x++; continue; }
            int x0 = x;
            while (x < w && colCount[x] > 0) x++;
            int gy0 = h, gy1 = -1;
            for (int y = 0; y < h; y++)
                for (int xx = x0; xx < x; xx++)
                    if (dark[y * w + xx]) { gy0 = Math.Min(gy0, y); gy1 = Math.Max(gy1, y); break; }
            groups.Add((x0, x - 1, gy0, gy1));
        }

        // Character height: the 75th percentile of the glyph heights.
        var heights = groups.Select(g => g.Y1 - g.Y0 + 1).OrderBy(v => v).ToList();
        // The 75th percentile keeps short marks such as dots and apostrophes from lowering the
        // estimate, while one tall outlier is not picked. Example: with 8 groups, index 6 of the
        // sorted heights is used.
        int charHeight = heights[heights.Count * 3 / 4];
        // Glyphs shorter than 8 pixels are too small to sample seven zones reliably, so nothing is
        // returned.
        if (charHeight < 8) return "";

        var sb = new StringBuilder();
        int? prevX1 = null;
        foreach (var g in groups)
        {
            int gw = g.X1 - g.X0 + 1, gh = g.Y1 - g.Y0 + 1;
            // A horizontal gap wider than 0.55 of the character height is read as a word space.
            if (prevX1 is int px && g.X0 - px > charHeight * 0.55) sb.Append(' ');
            prevX1 = g.X1;

            if (gh < charHeight * 0.45)
            {
                // Not as high as a digit: an apostrophe in the upper half, otherwise a dot.
                sb.Append((g.Y0 + g.Y1) / 2.0 < (top + bottom) / 2.0 ? '\'' : '.');
                continue;
            }
            // A full-height glyph narrower than 0.3 of the character height can only be a '1',
            // which the zone sampling would miss.
            if (gw < charHeight * 0.3) { sb.Append('1'); continue; }   // a narrow column of dark pixels of a full-height digit

            // Seven segments from sampling 7 zones of the cell.
            int p = 0;
            // Each zone counts as lit when more than 30% of its pixels are dark. The zones are
            // fractions of the glyph's own box.
            if (SegmentFill(0.30, 0.70, 0.00, 0.18) > 0.3) p |= 1 << 6; // top
            if (SegmentFill(0.70, 1.00, 0.15, 0.45) > 0.3) p |= 1 << 5; // top right
            if (SegmentFill(0.70, 1.00, 0.55, 0.85) > 0.3) p |= 1 << 4; // bottom right
            if (SegmentFill(0.30, 0.70, 0.82, 1.00) > 0.3) p |= 1 << 3; // bottom
            if (SegmentFill(0.00, 0.30, 0.55, 0.85) > 0.3) p |= 1 << 2; // bottom left
            if (SegmentFill(0.00, 0.30, 0.15, 0.45) > 0.3) p |= 1 << 1; // top left
            if (SegmentFill(0.30, 0.70, 0.41, 0.59) > 0.3) p |= 1;      // middle
            sb.Append(Digits.TryGetValue(p, out var c) ? c : '?');

            double SegmentFill(double fx0, double fx1, double fy0, double fy1)
            {
                // Zone bounds are clamped to the glyph box so rounding up never steps into a
                // neighbour.
                int zx0 = g.X0 + (int)(gw * fx0), zx1 = Math.Min(g.X1 + 1, g.X0 + (int)Math.Ceiling(gw * fx1));
                int zy0 = g.Y0 + (int)(gh * fy0), zy1 = Math.Min(g.Y1 + 1, g.Y0 + (int)Math.Ceiling(gh * fy1));
                int hits = 0, total = 0;
                for (int y = zy0; y < zy1; y++)
                    for (int x = zx0; x < zx1; x++) { total++; if (dark[y * w + x]) hits++; }
                return total == 0 ? 0 : (double)hits / total;
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Is this a scanner stamp (like "JUL 24 '06"): at most one '?' (a letter we can't decode) and
    /// at least five digits, or four digits together with an apostrophe.
    /// </summary>
    public static bool LooksLikeDate(string text)
    {
        // More than one undecodable glyph rules out a date.
        if (text.Count(c => c == '?') > 1) return false;
        int digits = text.Count(char.IsDigit);
        // Four digits count only alongside an apostrophe.
        return digits >= 5 || (digits == 4 && text.Contains('\''));
    }
}
