namespace PhotoDesk.Core.Scan;

/// <summary>Finds every photo lying on the flat-bed glass of a scanned page.
/// A photo reads as a region whose colour differs from the bright cover
/// around it.  The mask work is done on a reduced-resolution copy of the scan.</summary>
public static class PhotoDetector
{
    /// <summary>Target for the long side of the analysis image.  ~900 px resolves
    /// every photo to within a few pixels while staying fast.</summary>
    private const int WorkSize = 900;

    private const double MinSideInches = 0.8;
    /// <summary>Per-channel distance from the background at which a pixel counts
    /// as belonging to a photo.</summary>
    private const int ColorTolerance = 24;
    /// <summary>A blob filling this share of its minimum area rectangle is one photo.
    /// A collage of several overlapping photos spans more rectangle than it fills.</summary>
    private const double Rectangular = 0.9;
    /// <summary>Fraction of a line across which the brightness must change for
    /// it to count as a seam between two prints.</summary>
    private const double SeamShare = 0.85;
    /// <summary>Every print in a scan is roughly 4×6 or 4×3 — aspect ratios from
    /// 1.15 to 1.85.  A cut that leaves a fragment outside this range is not made.</summary>
    private const double MinPrintRatio = 1.15;
    private const double MaxPrintRatio = 1.85;
    /// <summary>Smallest allowed fragment edge.  Anything shorter is noise, not a print.</summary>
    private const double MinPieceInches = 1.2;

    /// <summary>Returns every photo frame found on the glass, in inches, in
    /// row-major order.  An empty list means there was nothing photo-like on the bed.</summary>
    public static List<PhotoFrame> Detect(PixelImage image)
    {
        // Downscale: the mask work is O(pixels).
        var step = Math.Max(1, (int)Math.Ceiling(Math.Max(image.Width, image.Height) / (double)WorkSize));
        // Integer division drops the right and bottom remainder of fewer than 'step' pixels.
        // Downscale relies on this and never reads past the image.
        var w = image.Width / step;
        var h = image.Height / step;
        // Dpi scales with the reduction. For example, a 600 dpi scan with step 4 works at 150 dpi.
        var dpi = image.Dpi / (double)step;

        var rgb = Downscale(image, step, w, h);
        var bg = EstimateBackground(rgb, w, h);

        // Off-white paper, dust at photo corners, and the thin shadow edge between
        // a scanned page and the glass can all leak into the mask.  Sever the mask
        // at the border so nothing touching the rim can ever read as a photo.
        var mask = new bool[w * h];
        for (var i = 0; i < w * h; i++)
        {
            var d = Math.Max(Math.Abs(rgb[i * 3] - bg.r),
                    Math.Max(Math.Abs(rgb[i * 3 + 1] - bg.g), Math.Abs(rgb[i * 3 + 2] - bg.b)));
            mask[i] = d > ColorTolerance;
        }
        // The border band is at least 3 pixels, or 0.15 inch at the working dpi.
        ClearBorder(mask, w, h, Math.Max(3, (int)(dpi * 0.15)));

        // Mask comes out of downscaled anti-aliased edges.  A small dilate and
        // erode closes hair-line slits; then fill enclosed holes.
        var edgeR = Math.Max(1, (int)Math.Round(dpi * 0.04));
        // Dilate comes before erode, which is a closing. Reversed, it would be an opening and
        // widen the slits.
        mask = Erode(Dilate(mask, w, h, edgeR), w, h, edgeR);
        // ClearBorder leaves the rim false, so FillHoles always has outside pixels to seed from. A
        // region enclosed by the mask becomes part of it.
        FillHoles(mask, w, h);

        // An opening removes slivers and specks narrower than the radius.
        var erodeR = Math.Max(edgeR, (int)Math.Round(dpi * 0.08));
        // Erode comes before dilate, so anything thinner than 2*erodeR+1 pixels disappears. Since
        // erodeR is at least edgeR, this pass never keeps detail finer than the closing did.
        mask = Dilate(Erode(mask, w, h, erodeR), w, h, erodeR);

        var frames = new List<PhotoFrame>();
        // Luma of the downscaled image, read by the seam searches.
        var luma = new byte[w * h];
        for (var i = 0; i < w * h; i++)
        {
            // Downscale copies byte 0 of each BGRA pixel into the first slot, so weight 29 falls
            // on blue and 77 on red. The weights sum to 256, so the shift by 8 keeps every result
            // within 0..255.
            luma[i] = (byte)((rgb[i * 3] * 29 + rgb[i * 3 + 1] * 150 + rgb[i * 3 + 2] * 77) >> 8);
        }
        var minPiece = (int)(MinPieceInches * dpi);
        foreach (var blob in Components(mask, w, h)
                     .SelectMany(blob =>
                     {
                         var hull = ConvexHull(Outline(blob, w));
                         // MinAreaRect returns degrees, and the rotation here needs radians. With
                         // fewer than 3 hull points no tilt can be measured, so 0 is used.
                         var angle = (hull.Count >= 3 ? MinAreaRect(hull).Angle : 0) * Math.PI / 180.0;
                         // Cut in a frame rotated back by the photos' own angle,
                         // so a seam parallel to their edges is one grid line.
                         var (sin, cos) = (Math.Sin(angle), Math.Cos(angle));
                         var grid = new UvGrid(
                             blob.Select(i => ((int)Math.Round((i % w) * cos + (i / w) * sin),
                                        (int)Math.Round(-(i % w) * sin + (i / w) * cos))).ToArray(),
                             blob.Select(i => luma[i]).ToArray());
                         // The split works on indices into 'blob', and these are mapped back to
                         // image pixel indices afterwards.
                         return GuillotineSplit(Enumerable.Range(0, blob.Count).ToList(),
                             grid, minPiece, 0)
                             .Select(idx => idx.Select(k => blob[k]).ToList());
                     }))
        {
            var points = ConvexHull(Outline(blob, w));
            if (points.Count < 3) continue;

            var (cx, cy, width, height, angle) = MinAreaRect(points);
            // The seam split works on brightness, independently of the mask. It catches touching
            // prints whose combined outline is still a clean rectangle.
            var pieces = SplitAtSeams(luma, w, h, dpi, cx, cy, width, height, angle, 0).ToList();
            // A single piece is the unchanged rectangle, so no refit is needed.
            if (pieces.Count > 1)
            {
                // Pieces cut apart at a seam are refitted against the mask; a piece
                // the mask barely covers is dropped.
                pieces = pieces.Select(p => Refit(mask, w, h, p, angle))
                    .Where(p => p.HasValue).Select(p => p.Value).ToList();
            }
            foreach (var (pcx, pcy, pw, ph) in pieces)
            {
                // The side check applies after refitting, so a refit that shrinks a piece can
                // still drop it.
                if (pw / dpi < MinSideInches || ph / dpi < MinSideInches) continue;
                // The +0.5 moves from a pixel index to that pixel's centre before the value is
                // converted to inches.
                frames.Add(SnapToGlassEdges(new PhotoFrame((pcx + 0.5) / dpi, (pcy + 0.5) / dpi, pw / dpi, ph / dpi, angle),
                    w / dpi, h / dpi));
            }
        }

        // Stable row-major order: top edge rounded to the inch, then left to right.
        return frames.OrderBy(f => Math.Round(f.Cy - f.Height / 2), Comparer<double>.Default)
            .ThenBy(f => f.Cx).ToList();
    }

    /// <summary>Block-average the image down by 'step' into a buffer of three
    /// bytes per pixel.</summary>
    private static byte[] Downscale(PixelImage image, int step, int w, int h)
    {
        var dst = new byte[w * h * 3];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                long r = 0, g = 0, b = 0;
                for (var dy = 0; dy < step; dy++)
                {
                    var row = ((y * step + dy) * image.Width + x * step) * 4;
                    for (var dx = 0; dx < step; dx++)
                    {
                        r += image.Bgra[row + dx * 4];
                        g += image.Bgra[row + dx * 4 + 1];
                        b += image.Bgra[row + dx * 4 + 2];
                    }
                }
                var n = step * step;
                var o = (y * w + x) * 3;
                dst[o] = (byte)(r / n);
                dst[o + 1] = (byte)(g / n);
                dst[o + 2] = (byte)(b / n);
            }
        });
        return dst;
    }

    /// <summary>The cover colour is the single most common bright pixel value;
    /// a median over the pixels near it rejects dust and antialiasing.</summary>
    private static (int r, int g, int b) EstimateBackground(byte[] rgb, int w, int h)
    {
        var hist = new Dictionary<int, int>();
        // Only every second pixel is sampled, which halves the work and leaves the mode unchanged.
        for (var i = 0; i < w * h; i += 2)
        {
            var r = rgb[i * 3];
            var g = rgb[i * 3 + 1];
            var b = rgb[i * 3 + 2];
            if (r + g + b < 450) continue; // too dark to be cover paper
            // Quantising to steps of 8 merges scanner noise into one bin, so the mode picks the
            // cover colour rather than a single noisy value.
            var key = ((r / 8) << 16) | ((g / 8) << 8) | (b / 8);
            hist[key] = hist.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        // With no pixel brighter than 450 in total, a light grey default stands in for the cover.
        if (hist.Count == 0) return (240, 240, 240);

        var mode = hist.MaxBy(kv => kv.Value).Key;
        // Each key holds three 5-bit bins of width 8. Adding 4 takes the bin centre, so key
        // (30,30,30) becomes 244,244,244.
        var (mr, mg, mb) = ((mode >> 16) * 8 + 4, ((mode >> 8) & 255) * 8 + 4, (mode & 255) * 8 + 4);
        var rs = new List<int>();
        var gs = new List<int>();
        var bs = new List<int>();
        for (var i = 0; i < w * h; i += 2)
        {
            var r = rgb[i * 3];
            var g = rgb[i * 3 + 1];
            var b = rgb[i * 3 + 2];
            if (Math.Abs(r - mr) > 12 || Math.Abs(g - mg) > 12 || Math.Abs(b - mb) > 12) continue;
            rs.Add(r);
            gs.Add(g);
            bs.Add(b);
        }
        rs.Sort(); gs.Sort(); bs.Sort();
        // Every pixel in the mode bin lies within 4 of its centre, well inside the tolerance of
        // 12, so none of the three lists can be empty here.
        return (rs[rs.Count / 2], gs[gs.Count / 2], bs[bs.Count / 2]);
    }

    private static void ClearBorder(bool[] mask, int w, int h, int width)
    {
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                if (x < width || y < width || x >= w - width || y >= h - width)
                {
                    mask[y * w + x] = false;
                }
            }
        }
    }

    /// <summary>Separable max/min filters (square structuring element).</summary>
    private static bool[] Dilate(bool[] src, int w, int h, int r) => Morph(src, w, h, r, dilate: true);
    private static bool[] Erode(bool[] src, int w, int h, int r) => Morph(src, w, h, r, dilate: false);

    private static bool[] Morph(bool[] src, int w, int h, int r, bool dilate)
    {
        var tmp = new bool[w * h];
        var dst = new bool[w * h];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var acc = !dilate;
                // The window is clamped to the image, so pixels outside it are ignored rather than
                // treated as background. Erosion therefore does not eat in from the image edge.
                for (var i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++)
                {
                    // One matching pixel decides the result, so the scan stops early.
                    if (src[y * w + i] == dilate) { acc = dilate; break; }
                }
                tmp[y * w + x] = acc;
            }
        });
        Parallel.For(0, w, x =>
        {
            for (var y = 0; y < h; y++)
            {
                var acc = !dilate;
                for (var i = Math.Max(0, y - r); i <= Math.Min(h - 1, y + r); i++)
                {
                    if (tmp[i * w + x] == dilate) { acc = dilate; break; }
                }
                dst[y * w + x] = acc;
            }
        });
        return dst;
    }

    /// <summary>Any background region not connected to the image border is an
    /// interior hole; flood-fill from the border marks everything else, which
    /// becomes the new mask.</summary>
    private static void FillHoles(bool[] mask, int w, int h)
    {
        var outside = new bool[w * h];
        var stack = new Stack<int>();
        void Seed(int i)
        {
            if (!mask[i] && !outside[i])
            {
                outside[i] = true;
                stack.Push(i);
            }
        }
        for (var x = 0; x < w; x++) { Seed(x); Seed((h - 1) * w + x); }
        for (var y = 0; y < h; y++) { Seed(y * w); Seed(y * w + w - 1); }
        while (stack.Count > 0)
        {
            var i = stack.Pop();
            var x = i % w;
            var y = i / w;
            if (x > 0) Seed(i - 1);
            if (x < w - 1) Seed(i + 1);
            if (y > 0) Seed(i - w);
            if (y < h - 1) Seed(i + w);
        }
        for (var i = 0; i < mask.Length; i++) mask[i] = !outside[i];
    }

    /// <summary>4-connected components of the mask, as flat pixel-index lists.</summary>
    private static IEnumerable<List<int>> Components(bool[] mask, int w, int h)
    {
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        for (var start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || seen[start]) continue;
            var blob = new List<int>();
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                blob.Add(i);
                var x = i % w;
                var y = i / w;
                foreach (var n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                {
                    if (n < 0 || !mask[n] || seen[n]) continue;
                    seen[n] = true;
                    stack.Push(n);
                }
            }
            yield return blob;
        }
    }

    /// <summary>Outer boundary of a filled region: each row is represented by the
    /// outer corners of its leftmost and rightmost pixels (four points per row),
    /// so the convex hull is found cheaply regardless of photo size.</summary>
    private static List<(double X, double Y)> Outline(List<int> pixels, int w)
    {
        var rows = new Dictionary<int, (int Lo, int Hi)>();
        foreach (var i in pixels)
        {
            var x = i % w;
            var y = i / w;
            // Only the leftmost and rightmost pixels of each row are kept. This is enough for the
            // convex hull.
            rows[y] = rows.TryGetValue(y, out var r)
                ? (Math.Min(r.Lo, x), Math.Max(r.Hi, x))
                : (x, x);
        }
        var pts = new List<(double X, double Y)>(rows.Count * 4);
        foreach (var (y, (lo, hi)) in rows)
        {
            // Using pixel corners makes the hull enclose whole pixels, so a blob one pixel wide
            // still has a non-zero width.
            pts.Add((lo - 0.5, y - 0.5));
            pts.Add((lo - 0.5, y + 0.5));
            pts.Add((hi + 0.5, y - 0.5));
            pts.Add((hi + 0.5, y + 0.5));
        }
        return pts;
    }

    /// <summary>Recursive guillotine decomposition of one blob.  A region filling
    /// at least 90% of its bounding box in the rotated grid is one photo.
    /// Otherwise the best cut along each axis is found; the one with the least
    /// continuity across it (then the higher fill) is taken, and it is made only
    /// when it improves the fill noticeably.</summary>
    private static IEnumerable<List<int>> GuillotineSplit(
        List<int> items, UvGrid grid, int minPiece, int depth)
    {
        var pts = grid.Uv;
        var fillOut = Fill(items, pts);
        // The depth cap of 5 bounds the output at 32 pieces per blob.
        if (fillOut >= Rectangular || depth >= 5)
        {
            yield return items;
            yield break;
        }

        var best = new[] { BestCut(items, grid, minPiece, byV: true, fillOut),
            BestCut(items, grid, minPiece, byV: false, fillOut) }
            .OrderBy(c => c.continuity).ThenByDescending(c => c.fill).First();
        // Unless the cut raises the fill by at least 0.03, the blob stays whole. This stops the
        // recursion from slicing a single irregular print.
        if (best.fill < fillOut + 0.03)
        {
            yield return items;
            yield break;
        }
        // Points exactly on the cut line go to the second half, matching the prefix counts in
        // BestCut, which stop before index 'at'.
        var a = items.Where(k => (best.byV ? pts[k].V : pts[k].U) < best.at).ToList();
        var b = items.Where(k => (best.byV ? pts[k].V : pts[k].U) >= best.at).ToList();
        foreach (var half in GuillotineSplit(a, grid, minPiece, depth + 1)
                     .Concat(GuillotineSplit(b, grid, minPiece, depth + 1)))
            yield return half;
    }

    private static double Fill(List<int> items, (int U, int V)[] pts)
    {
        if (items.Count == 0) return 0;
        var minU = int.MaxValue;
        var maxU = int.MinValue;
        var minV = int.MaxValue;
        var maxV = int.MinValue;
        foreach (var k in items)
        {
            minU = Math.Min(minU, pts[k].U);
            maxU = Math.Max(maxU, pts[k].U);
            minV = Math.Min(minV, pts[k].V);
            maxV = Math.Max(maxV, pts[k].V);
        }
        // Rounding the rotation can put several points in one cell, so the count can exceed the
        // box area. The cap keeps fill at most 1.
        return Math.Min(1, items.Count / (double)((long)(maxU - minU + 1) * (maxV - minV + 1)));
    }

    /// <summary>The cut along one axis whose line is least continuous across,
    /// computed with prefix sums: one pass counts and spans the pixels in each
    /// line, then every candidate cut's fill is an O(1) lookup.</summary>
    private static (bool byV, int at, double fill, double continuity) BestCut(
        List<int> items, UvGrid grid, int minPiece, bool byV, double fill)
    {
        var pts = grid.Uv;
        var min = int.MaxValue;
        var max = int.MinValue;
        foreach (var k in items)
        {
            var a = byV ? pts[k].V : pts[k].U;
            min = Math.Min(min, a);
            max = Math.Max(max, a);
        }
        var span = max - min + 1;
        var n = new long[span];
        var lineMin = new int[span];
        var lineMax = new int[span];
        Array.Fill(lineMin, int.MaxValue);
        Array.Fill(lineMax, int.MinValue);
        foreach (var k in items)
        {
            var (a, b) = byV ? (pts[k].V, pts[k].U) : (pts[k].U, pts[k].V);
            var i = a - min;
            n[i]++;
            lineMin[i] = Math.Min(lineMin[i], b);
            lineMax[i] = Math.Max(lineMax[i], b);
        }
        var prefix = new (long N, int Lo, int Hi, int First)[span + 1];
        prefix[0] = (0, int.MaxValue, int.MinValue, -1);
        for (var i = 0; i < span; i++)
        {
            prefix[i + 1] = (prefix[i].N + n[i],
                Math.Min(prefix[i].Lo, lineMin[i]),
                Math.Max(prefix[i].Hi, lineMax[i]),
                prefix[i].First < 0 && n[i] > 0 ? i : prefix[i].First);
        }
        var suffix = new (int Lo, int Hi, int Last)[span + 1];
        suffix[span] = (int.MaxValue, int.MinValue, -1);
        for (var i = span - 1; i >= 0; i--)
            suffix[i] = (Math.Min(suffix[i + 1].Lo, lineMin[i]),
                Math.Max(suffix[i + 1].Hi, lineMax[i]), suffix[i + 1].Last < 0 && n[i] > 0 ? i : suffix[i + 1].Last);

        // If no cut qualifies, fill stays 0, and GuillotineSplit's improvement test then keeps the
        // region whole.
        var best = (byV, 0, fill: 0.0, continuity: double.MaxValue);
        var cross = prefix[span].Hi - prefix[span].Lo + 1;
        // Last occupied line before each cut, and first occupied line from it on.
        var before = new int[span + 1];
        before[0] = -1;
        for (var i = 0; i < span; i++) before[i + 1] = n[i] > 0 ? i : before[i];
        var after = new int[span + 1];
        after[span] = -1;
        for (var i = span - 1; i >= 0; i--) after[i] = n[i] > 0 ? i : after[i + 1];
        // Cuts start and stop minPiece lines from either end, so each side spans at least minPiece
        // lines. When span is under 2*minPiece the loop never runs.
        for (var cut = minPiece; cut <= span - minPiece; cut++)
        {
            // A cut with every point on one side would produce an empty piece.
            if (prefix[cut].N == 0 || prefix[cut].N == prefix[span].N) continue;
            // The box of the left part runs from its first to its last occupied line, across the
            // full cross-extent of that part. Empty lines next to the cut add no area.
            var left = (long)(before[cut] - prefix[cut].First + 1) * (prefix[cut].Hi - prefix[cut].Lo + 1);
            var right = (long)(suffix[cut].Last - after[cut] + 1) * (suffix[cut].Hi - suffix[cut].Lo + 1);
            // This is the combined fill of the two boxes. Dividing the total points by their
            // summed areas rewards cuts that remove empty corners.
            var f = (double)prefix[span].N / (left + right);
            if (f < fill + 0.03) continue; // not an improvement worth two photos
            // A seam between two prints is not continuous: few positions across
            // it have matching brightness on both sides.
            var crossing = grid.SolidCrossing(byV, min + cut, prefix[span].Lo, prefix[span].Hi);
            var continuity = (double)crossing / cross;
            // If more than a quarter of the line has matching brightness on both sides, the cut
            // runs through one continuous print.
            if (continuity > 0.25) continue;
            // Continuities within 0.02 count as a tie, and the higher fill breaks it.
            if (continuity < best.continuity - 0.02
                || continuity < best.continuity + 0.02 && f > best.fill)
                best = (byV, min + cut, f, continuity);
        }
        return best;
    }

    /// <summary>Glass is a hard mechanical boundary: an edge of a nearly
    /// axis-aligned frame lying within 0.2 inch of a glass border is extended
    /// to that border.</summary>
    private static PhotoFrame SnapToGlassEdges(PhotoFrame f, double glassWidth, double glassHeight)
    {
        // The angle is in degrees, so only frames tilted by at most 1° snap.
        if (Math.Abs(f.Angle) > 1.0) return f; // only axis-aligned frames snap
        var left = f.Cx - f.Width / 2;
        var right = f.Cx + f.Width / 2;
        var top = f.Cy - f.Height / 2;
        var bottom = f.Cy + f.Height / 2;
        if (left < 0.2) left = 0;
        if (top < 0.2) top = 0;
        if (glassWidth - right < 0.2) right = glassWidth;
        if (glassHeight - bottom < 0.2) bottom = glassHeight;
        // Only the edges that snapped move. The centre shifts so that the opposite edges keep
        // their place.
        return f with { Cx = (left + right) / 2, Cy = (top + bottom) / 2, Width = right - left, Height = bottom - top };
    }

    /// <summary>Refits a piece against the detection mask: the extent of the mask
    /// pixels inside the piece's rotated rectangle gives its centre and size.
    /// Null when the mask covers less than a fifth of the piece.</summary>
    private static (double X, double Y, double W, double H)? Refit(bool[] mask, int w, int h,
        (double cx, double cy, double width, double height) piece, double angle)
    {
        var theta = angle * Math.PI / 180.0;
        var (cos, sin) = (Math.Cos(theta), Math.Sin(theta));
        // Half the diagonal plus one pixel covers the rotated rectangle wherever it is tilted.
        var reach = (int)Math.Ceiling(Math.Sqrt(piece.width * piece.width + piece.height * piece.height) / 2) + 1;
        var minU = double.MaxValue;
        var maxU = double.MinValue;
        var minV = double.MaxValue;
        var maxV = double.MinValue;
        var count = 0;
        for (var y = Math.Max(0, (int)piece.cy - reach); y < Math.Min(h, (int)piece.cy + reach); y++)
        {
            for (var x = Math.Max(0, (int)piece.cx - reach); x < Math.Min(w, (int)piece.cx + reach); x++)
            {
                if (!mask[y * w + x]) continue;
                var dx = x - piece.cx;
                var dy = y - piece.cy;
                var du = dx * cos + dy * sin;
                var dv = -dx * sin + dy * cos;
                if (Math.Abs(du) > piece.width / 2 || Math.Abs(dv) > piece.height / 2) continue;
                // Extending each pixel by half a pixel makes the extent measure pixel edges rather
                // than centres, so a single pixel has size 1.
                minU = Math.Min(minU, du - 0.5);
                maxU = Math.Max(maxU, du + 0.5);
                minV = Math.Min(minV, dv - 0.5);
                maxV = Math.Max(maxV, dv + 0.5);
                count++;
            }
        }
        // When the mask covers less than 20% of the piece's area, the seam split found brightness
        // change rather than a print.
        if (count < piece.width * piece.height * 0.2) return null;
        var mu = (minU + maxU) / 2;
        var mv = (minV + maxV) / 2;
        var (rx, ry) = (mu * cos - mv * sin, mu * sin + mv * cos);
        return (piece.cx + rx, piece.cy + ry, maxU - minU, maxV - minV);
    }

    /// <summary>Splits a rotated rectangle at a straight seam — a row or column
    /// across which the brightness changes over nearly its whole length — when
    /// both pieces have a print's proportions, and recurses into each piece.</summary>
    private static IEnumerable<(double X, double Y, double W, double H)> SplitAtSeams(
        byte[] luma, int w, int h, double dpi,
        double cx, double cy, double bw, double bh, double angle, int depth)
    {
        var (sin, cos) = (Math.Sin(angle * Math.PI / 180.0), Math.Cos(angle * Math.PI / 180.0));
        // The sides are truncated to whole grid cells. The Cut offsets below are taken from these
        // integer extents.
        var (nu, nv) = ((int)bw, (int)bh); // along-line / across-line extents
        // Maps a sub-rectangle of the rotated grid back to image coordinates.
        IEnumerable<(double, double, double, double)> Cut(double u0, double u1, double v0, double v1)
        {
            var (du, dv) = ((u0 + u1) / 2 - nu / 2.0, (v0 + v1) / 2 - nv / 2.0);
            return SplitAtSeams(luma, w, h, dpi,
                cx + du * cos - dv * sin, cy + du * sin + dv * cos, u1 - u0, v1 - v0, angle, depth + 1);
        }
        var minPiece = (int)(MinPieceInches * dpi);
        // Below twice minPiece in both directions, no cut can leave two fragments of the minimum
        // size. Depth 4 limits the output to 16 pieces.
        if (depth >= 4 || (nu < 2 * minPiece && nv < 2 * minPiece))
        {
            yield return (cx, cy, bw, bh);
            yield break;
        }
        var grid = new int[nu * nv];
        for (var v = 0; v < nv; v++)
        {
            for (var u = 0; u < nu; u++)
            {
                var px = u + 0.5 - nu / 2.0;
                var py = v + 0.5 - nv / 2.0;
                var x = (int)Math.Round(cx + px * cos - py * sin);
                var y = (int)Math.Round(cy + px * sin + py * cos);
                // Samples that fall outside the image are clamped to the nearest edge pixel.
                grid[v * nu + u] = luma[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
            }
        }
        var (hCut, hContinuity) = BestSeam(nv, nu, minPiece, (along, i) => grid[i * nu + along]);
        var (vCut, vContinuity) = BestSeam(nu, nv, minPiece, (along, i) => grid[along * nu + i]);
        // A seam only counts when both pieces it leaves have a print's proportions.
        if (!SideOk(nu, hCut) || !SideOk(nu, nv - hCut)) hContinuity = 0;
        if (!SideOk(vCut, nv) || !SideOk(nu - vCut, nv)) vContinuity = 0;
        if (Math.Max(hContinuity, vContinuity) >= SeamShare)
        {
            // On a tie the horizontal cut wins.
            var parts = hContinuity >= vContinuity
                ? Cut(0, nu, 0, hCut).Concat(Cut(0, nu, hCut, nv))
                : Cut(0, vCut, 0, nv).Concat(Cut(vCut, nu, 0, nv));
            foreach (var p in parts) yield return p;
        }
        else yield return (cx, cy, bw, bh);
    }

    /// <summary>True when a piece with these sides has a print's aspect ratio.</summary>
    internal static bool SideOk(double a, double b)
    {
        // Max(1, ...) keeps the division defined for a zero side.
        var ratio = Math.Max(a, b) / Math.Max(1, Math.Min(a, b));
        return ratio is >= MinPrintRatio and <= MaxPrintRatio;
    }

    /// <summary>Shared seam search over one oriented grid (see call sites).</summary>
    private static (int Cut, double Continuity) BestSeam(int count, int length, int minPiece,
        Func<int, int, int> at)
    {
        var best = (cut: 0, continuity: 0.0);
        // Lines shorter than 8 samples are too short to judge a seam.
        if (length < 8) return best;
        // The margin is at least 2, so the samples at cut-2 and cut+2 always stay inside the grid.
        for (var cut = Math.Max(2, minPiece); cut < count - Math.Max(2, minPiece); cut++)
        {
            var crossing = 0;
            for (var along = 0; along < length; along++)
                if (Math.Abs(at(along, cut + 2) - at(along, cut - 2)) > 25) crossing++;
            var continuity = (double)crossing / length;
            if (continuity > best.continuity) best = (cut, continuity);
        }
        return best;
    }

    private static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> points)
    {
        // Distinct removes shared outline corners. Fewer than 3 distinct points cannot form a hull
        // and are returned as is.
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3) return sorted;
        var hull = new List<(double X, double Y)>();
        foreach (var p in sorted) // lower hull
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        // The upper pass may not pop below this mark, which keeps the finished lower hull.
        var lower = hull.Count + 1;
        for (var i = sorted.Count - 2; i >= 0; i--) // upper hull
        {
            while (hull.Count >= lower && Cross(hull[^2], hull[^1], sorted[i]) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(sorted[i]);
        }
        // The final point repeats the first one.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>Minimum-area enclosing rectangle by rotating calipers over the
    /// hull edges: for each edge the rectangle aligned with it is measured, and
    /// the smallest one is kept.</summary>
    public static (double Cx, double Cy, double WidthPx, double HeightPx, double Angle) MinAreaRect(
        List<(double X, double Y)> hull)
    {
        var best = (Area: double.MaxValue, Cx: 0.0, Cy: 0.0, W: 0.0, H: 0.0, Deg: 0.0);
        for (var i = 0; i < hull.Count; i++)
        {
            var (x0, y0) = hull[i];
            var (x1, y1) = hull[(i + 1) % hull.Count];
            var angle = Math.Atan2(y1 - y0, x1 - x0);
            var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
            var (minU, minV, maxU, maxV) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
            foreach (var (x, y) in hull)
            {
                var u = x * cos + y * sin;
                var v = -x * sin + y * cos;
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }
            var area = (maxU - minU) * (maxV - minV);
            if (area >= best.Area) continue;
            var (mu, mv) = ((minU + maxU) / 2, (minV + maxV) / 2);
            best = (area, mu * cos - mv * sin, mu * sin + mv * cos, maxU - minU, maxV - minV, angle * 180.0 / Math.PI);
        }
        // A rotated rectangle's "width" and "height" are interchangeable, so
        // normalise the angle into (-45°, 45°], swapping width and height with
        // each quarter turn so the stored sides and angle always agree.
        var (w, h, deg) = (best.W, best.H, best.Deg);
        // For example, a fit at 60° with 4×6 becomes -30° with sides 6×4, which is the same
        // rectangle.
        while (deg > 45) { deg -= 90; (w, h) = (h, w); }
        while (deg <= -45) { deg += 90; (w, h) = (h, w); }
        return (best.Cx, best.Cy, w, h, deg);
    }

    /// <summary>Lookup of blob points by their rounded rotated (u, v)
    /// coordinates, with each point's luma.</summary>
    private sealed class UvGrid
    {
        private readonly (int U, int V)[] _uv;
        private readonly int _minU, _minV, _width, _height;
        private readonly int[] _cells;   // point index per (u, v); -1 empty
        private readonly byte[] _luma;   // per point

        public UvGrid((int U, int V)[] uv, byte[] luma)
        {
            _uv = uv;
            _luma = luma;
            _minU = uv.Min(p => p.U); _minV = uv.Min(p => p.V);
            _width = uv.Max(p => p.U) - _minU + 1;
            _height = uv.Max(p => p.V) - _minV + 1;
            _cells = new int[_width * _height];
            Array.Fill(_cells, -1);
            // When two blob pixels round to the same (u, v) cell, the later one overwrites the
            // earlier, so a cell holds only one point's luma.
            for (var i = 0; i < uv.Length; i++) _cells[(uv[i].V - _minV) * _width + uv[i].U - _minU] = i;
        }

        public (int U, int V)[] Uv => _uv;
        private int Luma(int u, int v)
        {
            u -= _minU; v -= _minV;
            if (u < 0 || v < 0 || u >= _width || v >= _height) return -1;
            var i = _cells[v * _width + u];
            return i < 0 ? -1 : _luma[i];
        }

        /// <summary>How many positions along a cut line have a point on both
        /// sides (two before the line, one after it) whose brightness differs by
        /// at most 25.</summary>
        public int SolidCrossing(bool byV, int at, int from, int to)
        {
            var n = 0;
            for (var along = from; along <= to; along++)
            {
                // The samples sit two lines before the cut and one line after it. A cut at 'at'
                // compares line at-2 with line at+1.
                var a = byV ? Luma(along, at - 2) : Luma(at - 2, along);
                var b = byV ? Luma(along, at + 1) : Luma(at + 1, along);
                if (a >= 0 && b >= 0 && Math.Abs(a - b) <= 25) n++;
            }
            return n;
        }
    }

    /// <summary>
    /// The result is positive when o→a→b turns counter-clockwise in x-right, y-up terms, and zero
    /// when the points are collinear.
    /// </summary>
    internal static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
