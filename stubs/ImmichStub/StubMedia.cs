// Stand-in for the Immich server (not Immich itself): thumbnails, previews, edited renditions and
// face crops, made from the stored original with SkiaSharp.
using SkiaSharp;

namespace ImmichStub;

public static class StubMedia
{
    /// <summary>Size with the EXIF orientation applied, and that orientation; null when not a decodable image.</summary>
    public static (int Width, int Height, string Orientation)? Probe(string path)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;
        var o = (int)codec.EncodedOrigin;
        return o >= 5 ? (codec.Info.Height, codec.Info.Width, o.ToString()) : (codec.Info.Width, codec.Info.Height, o.ToString());
    }

    /// <summary>
    /// The image upright, with the edits applied in order (crop in the current frame's pixels,
    /// rotate clockwise), scaled to at most maxSide on the long side, as JPEG. A file that is not
    /// a decodable image (a video) gives a grey poster.
    /// </summary>
    public static byte[] Render(string path, IReadOnlyList<StubEdit> edits, int maxSide, (int X1, int Y1, int X2, int Y2)? cut = null)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return Placeholder();
        var bmp = SKBitmap.Decode(codec);
        bmp = codec.EncodedOrigin switch
        {
            SKEncodedOrigin.BottomRight => Rotate(bmp, 180),
            SKEncodedOrigin.RightTop => Rotate(bmp, 90),
            SKEncodedOrigin.LeftBottom => Rotate(bmp, 270),
            _ => bmp,
        };
        foreach (var e in edits)
        {
            var p = e.Parameters;
            if (e.Action == "rotate") bmp = Rotate(bmp, p.GetProperty("angle").GetInt32());
            else if (e.Action == "crop")
                bmp = Crop(bmp, p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32(), p.GetProperty("width").GetInt32(), p.GetProperty("height").GetInt32());
        }
        if (cut is { } c) bmp = Crop(bmp, c.X1, c.Y1, c.X2 - c.X1, c.Y2 - c.Y1);
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(bmp.Width, bmp.Height));
        if (scale < 1)
        {
            var small = bmp.Resize(new SKImageInfo(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale))),
                new SKSamplingOptions(SKFilterMode.Linear));
            bmp.Dispose();
            bmp = small;
        }
        using (bmp)
        using (var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 85))
            return data.ToArray();
    }

    public static byte[] Placeholder()
    {
        using var bmp = new SKBitmap(320, 180);
        bmp.Erase(new SKColor(0x40, 0x40, 0x40));
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }

    private static SKBitmap Rotate(SKBitmap src, int angle)
    {
        angle = ((angle % 360) + 360) % 360;
        if (angle == 0) return src;
        var (w, h) = angle is 90 or 270 ? (src.Height, src.Width) : (src.Width, src.Height);
        var dst = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(dst))
        {
            canvas.Translate(w / 2f, h / 2f);
            canvas.RotateDegrees(angle);
            canvas.Translate(-src.Width / 2f, -src.Height / 2f);
            canvas.DrawBitmap(src, 0, 0, new SKSamplingOptions(SKFilterMode.Linear));
        }
        src.Dispose();
        return dst;
    }

    private static SKBitmap Crop(SKBitmap src, int x, int y, int w, int h)
    {
        x = Math.Clamp(x, 0, src.Width - 1);
        y = Math.Clamp(y, 0, src.Height - 1);
        w = Math.Clamp(w, 1, src.Width - x);
        h = Math.Clamp(h, 1, src.Height - y);
        var dst = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(dst))
            canvas.DrawBitmap(src, SKRect.Create(x, y, w, h), SKRect.Create(0, 0, w, h), new SKSamplingOptions(SKFilterMode.Linear));
        src.Dispose();
        return dst;
    }
}
