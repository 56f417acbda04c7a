/*
 * Turns image data into XAML image sources: a thumbhash string becomes a small placeholder bitmap,
 * and raw bytes become a bitmap through either a rotating decoder or BitmapImage with an optional
 * decode width. Failures return null instead of throwing. The two byte-based paths share one
 * failure counter, so only the first ten failures are logged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core;

namespace PhotoDesk.Services;

public static class ImageLoader
{
    /// <summary>
    /// This counter is updated with Interlocked, so concurrent loads still log at most ten messages
    /// in total.
    /// </summary>
    private static int _decodeFailures;

    /// <summary>
    /// thumbhash → WriteableBitmap. Так плейсхолдер показывается сразу, пока грузится полная
    /// картинка (null — хэш не разобрался).
    /// </summary>
    public static Microsoft.UI.Xaml.Media.ImageSource? FromThumbHash(string? base64)
    {
        // Malformed base64 or hash data also ends as null through the catch below.
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            // The RGBA output holds four bytes per pixel, row by row, matching the w×h bitmap
            // created below.
            var (w, h, rgba) = ThumbHash.ToRgba(Convert.FromBase64String(base64));
            var src = new byte[rgba.Length];
            for (var i = 0; i < rgba.Length; i += 4)
            {
                // WriteableBitmap ждёт premultiplied alpha и порядок BGRA.
                var a = rgba[i + 3];
                // Red and blue swap places, and each colour is scaled by alpha. For example, red
                // 200 with alpha 128 gives 200*128/255 = 100 by integer division.
                src[i] = (byte)(rgba[i + 2] * a / 255);
                src[i + 1] = (byte)(rgba[i + 1] * a / 255);
                src[i + 2] = (byte)(rgba[i] * a / 255);
                src[i + 3] = a;
            }
            var bmp = new WriteableBitmap(w, h);
            using (var stream = bmp.PixelBuffer.AsStream())
                stream.Write(src, 0, src.Length);
            // The pixels were written straight into the buffer, so Invalidate is needed for the
            // bitmap to show them.
            bmp.Invalidate();
            return bmp;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Байты картинки → картинка, уже повёрнутая на `angle` градусов, с её размерами
    /// (null — не открылась).
    /// </summary>
    public static async Task<(Microsoft.UI.Xaml.Media.ImageSource Source, int Width, int Height)?> FromBytesRotatedAsync(
        byte[] data, int angle)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            // The stream is rewound after writing; otherwise the decoder would start reading at
            // its end.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Only exactly 90, 180 or 270 rotate the image. Any other value, such as -90 or 450,
            // leaves it unrotated.
            var transform = new BitmapTransform
            {
                Rotation = angle switch
                {
                    90 => BitmapRotation.Clockwise90Degrees,
                    180 => BitmapRotation.Clockwise180Degrees,
                    270 => BitmapRotation.Clockwise270Degrees,
                    _ => BitmapRotation.None,
                },
            };
            // EXIF orientation is applied together with the requested turn. The returned size
            // comes from the decoded bitmap, so a 4000×3000 photo turned 90° reports 3000×4000.
            var software = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(software);
            return (source, software.PixelWidth, software.PixelHeight);
        }
        catch (Exception ex)
        {
            DecodeFailed(data, ex);
            return null;
        }
    }

    private static void DecodeFailed(byte[] data, Exception ex)
    {
        // Every failure is counted, but only the first ten are logged. Each message holds the data
        // size and up to twelve leading bytes in hex.
        if (Interlocked.Increment(ref _decodeFailures) <= 10)
            App.Log($"Не удалось показать картинку ({data.Length} байт, начало {Convert.ToHexString(data, 0, Math.Min(12, data.Length))}): 0x{ex.HResult:X8} {ex.Message}");
    }

    /// <summary>Байты → <see cref="Microsoft.UI.Xaml.Media.Imaging.BitmapImage"/> (null — не открылось).</summary>
    public static async Task<Microsoft.UI.Xaml.Media.Imaging.BitmapImage?> FromBytesAsync(byte[] data, int decodeWidth = 0)
    {
        if (data == null || data.Length == 0) return null;
        var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        // A width of zero or less keeps the full resolution.
        if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth; // миниатюра по ширине
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(data.AsBuffer());
        // Only SetSourceAsync is inside the try, so an error while filling the stream reaches the
        // caller instead of becoming null.
        stream.Seek(0);
        try
        {
            await bmp.SetSourceAsync(stream);
            return bmp;
        }
        catch (Exception ex)
        {
            DecodeFailed(data, ex);
            return null;
        }
    }
}
