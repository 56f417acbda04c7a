using PhotoDesk.Core.Scan;

namespace PhotoDesk.Core.Editing;

/// <summary>
/// Улучшение кадра на процессоре: пыль, автоцвет, автоконтраст, затем бегунки и резкость.
/// Исходный кадр не меняется — результат всегда новый.
/// </summary>
public static class PhotoEnhancer
{
    /// <summary>
    /// Slider values run from -1 to 1 (sharpness 0 to 1), as EnhanceControls sets them; the
    /// neutral <see cref="Enhancement"/> gives the image back untouched.
    /// </summary>
    public static PixelImage Apply(PixelImage image, Enhancement settings)
    {
        if (settings.IsIdentity) return image;
        int w = image.Width, h = image.Height;
        var px = (byte[])image.Bgra.Clone();

        if (settings.RemoveDust) px = RemoveDust(px, w, h);
        // Auto colour stretches each channel on its own, which takes out a cast; auto contrast
        // stretches all three by the brightness, which keeps the colours as they are.
        if (settings.AutoColor) Stretch(px, perChannel: true);
        if (settings.AutoContrast) Stretch(px, perChannel: false);
        Adjust(px, settings);
        if (settings.Sharpness > 0) px = Sharpen(px, w, h, settings.Sharpness);

        return image with { Bgra = px };
    }

    /// <summary>
    /// A speck is up to three pixels across and differs from every pixel of the ring two pixels
    /// around it by more than the threshold; it takes the ring's average. A hair or an edge
    /// crosses the ring, so it stays.
    /// </summary>
    private static byte[] RemoveDust(byte[] src, int w, int h)
    {
        const int Threshold = 48;
        var dst = (byte[])src.Clone();
        Parallel.For(2, Math.Max(2, h - 2), y =>
        {
            for (int x = 2; x < w - 2; x++)
            {
                int i = (y * w + x) * 4, min = 255, max = 0, sb = 0, sg = 0, sr = 0;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (Math.Abs(dx) < 2 && Math.Abs(dy) < 2) continue;
                        int j = ((y + dy) * w + x + dx) * 4;
                        int l = Luma(src, j);
                        min = Math.Min(min, l);
                        max = Math.Max(max, l);
                        sb += src[j]; sg += src[j + 1]; sr += src[j + 2];
                    }
                int own = Luma(src, i);
                if (own > max + Threshold || own < min - Threshold)
                {
                    dst[i] = (byte)(sb / 16);
                    dst[i + 1] = (byte)(sg / 16);
                    dst[i + 2] = (byte)(sr / 16);
                }
            }
        });
        return dst;
    }

    /// <summary>
    /// Levels: the darkest and brightest 0.5 % are let go, the rest is spread over 0..255. A range
    /// narrower than 16 levels (a blank or nearly flat picture) is left alone.
    /// </summary>
    private static void Stretch(byte[] px, bool perChannel)
    {
        var hist = new long[3, 256];
        for (int i = 0; i < px.Length; i += 4)
            if (perChannel) { hist[0, px[i]]++; hist[1, px[i + 1]]++; hist[2, px[i + 2]]++; }
            else hist[0, Luma(px, i)]++;

        long cut = px.Length / 4 / 200;
        var maps = new byte[3][];
        for (int c = 0; c < (perChannel ? 3 : 1); c++)
        {
            int low = 0, high = 255;
            for (long n = 0; low < 255 && (n += hist[c, low]) <= cut; low++) { }
            for (long n = 0; high > 0 && (n += hist[c, high]) <= cut; high--) { }
            maps[c] = new byte[256];
            for (int v = 0; v < 256; v++)
                maps[c][v] = high - low < 16 ? (byte)v : Clamp((v - low) * 255.0 / (high - low));
        }
        if (!perChannel) maps[1] = maps[2] = maps[0];

        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = maps[0][px[i]];
            px[i + 1] = maps[1][px[i + 1]];
            px[i + 2] = maps[2][px[i + 2]];
        }
    }

    /// <summary>
    /// The manual sliders. Tone (brightness, contrast, shadows, highlights) is one curve shared by
    /// the three channels; warmth and tint scale single channels; saturation moves each channel
    /// away from or towards the pixel's grey.
    /// </summary>
    private static void Adjust(byte[] px, Enhancement s)
    {
        var curve = new double[256];
        for (int v = 0; v < 256; v++)
        {
            double t = v / 255.0;
            // Brightness bends the midtones and keeps black and white where they are: +1 is
            // gamma 0.5, -1 gamma 2.
            t = Math.Pow(t, Math.Pow(2, -s.Exposure));
            t = 0.5 + (t - 0.5) * (1 + s.Contrast);
            t = Math.Clamp(t, 0, 1);
            t += s.Shadows * 0.25 * (1 - SmoothStep(0, 0.5, t));
            t += s.Highlights * 0.25 * SmoothStep(0.5, 1, t);
            curve[v] = Math.Clamp(t, 0, 1) * 255;
        }

        // Warmer adds red and takes blue; the tint slider runs from green (-1) to magenta (+1),
        // so a positive tint takes green.
        double gainR = 1 + 0.2 * s.Temperature, gainB = 1 - 0.2 * s.Temperature, gainG = 1 - 0.2 * s.Tint;
        double saturation = 1 + s.Saturation;

        Parallel.For(0, px.Length / 4, p =>
        {
            int i = p * 4;
            double b = curve[px[i]] * gainB, g = curve[px[i + 1]] * gainG, r = curve[px[i + 2]] * gainR;
            double grey = 0.114 * b + 0.587 * g + 0.299 * r;
            px[i] = Clamp(grey + (b - grey) * saturation);
            px[i + 1] = Clamp(grey + (g - grey) * saturation);
            px[i + 2] = Clamp(grey + (r - grey) * saturation);
        });
    }

    /// <summary>Unsharp mask over a 3×3 blur; full sharpness adds twice the detail.</summary>
    private static byte[] Sharpen(byte[] src, int w, int h, double amount)
    {
        var dst = (byte[])src.Clone();
        Parallel.For(1, Math.Max(1, h - 1), y =>
        {
            for (int x = 1; x < w - 1; x++)
                for (int c = 0; c < 3; c++)
                {
                    int i = (y * w + x) * 4 + c, row = w * 4;
                    double blur = (4 * src[i]
                        + 2 * (src[i - 4] + src[i + 4] + src[i - row] + src[i + row])
                        + src[i - row - 4] + src[i - row + 4] + src[i + row - 4] + src[i + row + 4]) / 16.0;
                    dst[i] = Clamp(src[i] + 2 * amount * (src[i] - blur));
                }
        });
        return dst;
    }

    private static int Luma(byte[] px, int i) => (29 * px[i] + 150 * px[i + 1] + 77 * px[i + 2]) >> 8;

    private static double SmoothStep(double from, double to, double t)
    {
        t = Math.Clamp((t - from) / (to - from), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static byte Clamp(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
