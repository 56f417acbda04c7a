/*
 * Resamples images held as 4-byte BGRA buffers. Extract maps each output pixel of a frame, given
 * in inches and degrees, back onto the page through a rotation and blends its four neighbours;
 * Downscale averages square blocks; Rotate moves each pixel to its quarter-turn position. Each
 * method splits work by rows, and each row writes only its own destination bytes. A scale or
 * rotation that changes nothing returns the input instance itself.
 */
using System;
using System.Threading.Tasks;

namespace PhotoDesk.Core.Scan;

/// <summary>
/// Cutting a recognized photo out of a scanned page (inch coordinates → pixels, rotation by its
/// angle), plus downscaling and quarter-turn rotation of images.
/// </summary>
public static class PhotoExtractor
{
    public const double DefaultInsetInches = 0.03;   // trimming the scanner glass's edge shadow

    /// <summary>An aligned crop of the detected rectangle (its inner part, less a small inset).</summary>
    public static PixelImage Extract(PixelImage page, PhotoFrame frame, double insetInches = DefaultInsetInches)
    {
        int dpi = page.Dpi;
        // Inches become pixels after trimming the inset from both sides, e.g. a 4-inch side at 300
        // dpi gives (4 − 0.06) × 300 = 1182; the floor of 1 keeps tiny or negative sizes usable.
        int outW = Math.Max(1, (int)Math.Round((frame.Width - 2 * insetInches) * dpi));
        int outH = Math.Max(1, (int)Math.Round((frame.Height - 2 * insetInches) * dpi));

        double theta = frame.Angle * Math.PI / 180.0;
        double cos = Math.Cos(theta), sin = Math.Sin(theta);
        double cx = frame.Cx * dpi, cy = frame.Cy * dpi;
        var src = page.Bgra;
        int sw = page.Width, sh = page.Height;
        var dst = new byte[outW * outH * 4];

        Parallel.For(0, outH, y =>
        {
            // Offsets are measured from the output centre at pixel centres, so the crop stays
            // symmetric about the frame centre.
            double dy = y + 0.5 - outH / 2.0;
            for (int x = 0; x < outW; x++)
            {
                double dx = x + 0.5 - outW / 2.0;
                // Destination pixel → source coordinates with the rectangle's rotation, then bilinear sampling.
                double srcX = cx + dx * cos - dy * sin - 0.5;
                double srcY = cy + dx * sin + dy * cos - 0.5;
                // The 0.5 subtracted above turns a pixel-centre position into index space; e.g.
                // srcX 10.3 gives x0 10 and fx 0.3, blending 70% of column 10 with 30% of column
                // 11.
                int x0 = (int)Math.Floor(srcX), y0 = (int)Math.Floor(srcY);
                double fx = srcX - x0, fy = srcY - y0;
                int idx = (y * outW + x) * 4;
                for (int c = 0; c < 3; c++)
                {
                    double v00 = Sample(x0, y0, c), v10 = Sample(x0 + 1, y0, c);
                    double v01 = Sample(x0, y0 + 1, c), v11 = Sample(x0 + 1, y0 + 1, c);
                    double top = v00 * (1 - fx) + v10 * fx, bot = v01 * (1 - fx) + v11 * fx;
                    dst[idx + c] = (byte)Math.Round(top * (1 - fy) + bot * fy);
                }
                // Only the three colour channels are interpolated; alpha is written opaque.
                dst[idx + 3] = 255;
            }
        });
        return new PixelImage(dst, outW, outH, dpi);

        // Clamping repeats the page's edge pixels wherever the rotated frame reaches beyond the
        // page.
        double Sample(int sx, int sy, int channel) =>
            src[(Math.Clamp(sy, 0, sh - 1) * sw + Math.Clamp(sx, 0, sw - 1)) * 4 + channel];
    }

    /// <summary>
    /// block averaging by a whole number of pixels — for stamp OCR (cost proportional to area).
    /// </summary>
    public static PixelImage Downscale(PixelImage image, int maxSide)
    {
        // The block size is the smallest whole step keeping the longer side within maxSide, e.g.
        // 1000 px with maxSide 300 gives step 4.
        int step = (int)Math.Ceiling(Math.Max(image.Width, image.Height) / (double)maxSide);
        if (step <= 1) return image;
        // Integer division drops trailing rows and columns that do not fill a whole block.
        int w = image.Width / step, h = image.Height / step;
        var dst = new byte[w * h * 4];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int sb = 0, sg = 0, sr = 0;
                for (int yy = 0; yy < step; yy++)
                {
                    int row = ((y * step + yy) * image.Width + x * step) * 4;
                    for (int xx = 0; xx < step; xx++)
                    {
                        sb += image.Bgra[row + xx * 4];
                        sg += image.Bgra[row + xx * 4 + 1];
                        sr += image.Bgra[row + xx * 4 + 2];
                    }
                }
                int n = step * step;
                int i = (y * w + x) * 4;
                dst[i] = (byte)(sb / n);
                dst[i + 1] = (byte)(sg / n);
                dst[i + 2] = (byte)(sr / n);
                dst[i + 3] = 255;
            }
        });
        // The resolution shrinks by the same factor so inch measurements still hold, but never
        // falls below 1.
        return new PixelImage(dst, w, h, Math.Max(1, image.Dpi / step));
    }

    /// <summary>
    /// Rotating the image by a whole number of quarter-turns.
    /// quarterTurns: 1 = 90° clockwise, 2 = 180°, 3 = 270°.
    /// </summary>
    public static PixelImage Rotate(PixelImage image, int quarterTurns)
    {
        // Normalises any count, negatives included, into 0–3; e.g. −1 gives 3.
        int q = ((quarterTurns % 4) + 4) % 4;
        if (q == 0) return image;
        int w = image.Width, h = image.Height;
        int nw, nh;
        switch (q)
        {
            case 1:
            case 3:
                nw = h;
                nh = w;
                break;
            case 2:
                nw = w;
                nh = h;
                break;
            default:
                nw = h;
                nh = w;
                break;
        }

        // A quarter-turn only swaps the dimensions, so the pixel count and buffer length stay the
        // same.
        var dst = new byte[image.Bgra.Length];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                // Destination column and row for each source pixel; for one clockwise turn the
                // last source row becomes the first column.
                var (dx, dy) = q switch
                {
                    1 => (h - 1 - y, x),
                    2 => (w - 1 - x, h - 1 - y),
                    _ => (y, w - 1 - x),
                };
                Buffer.BlockCopy(image.Bgra, (y * w + x) * 4, dst, (dy * nw + dx) * 4, 4);
            }
        });
        return new PixelImage(dst, nw, nh, image.Dpi);
    }
}
