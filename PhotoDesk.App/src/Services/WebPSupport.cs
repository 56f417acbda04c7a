using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using SkiaSharp;

namespace PhotoDesk.Services;

/// <summary>
/// Поддержка WebP: распознавание по заголовку, перекодирование через SkiaSharp
/// в формат, который понимает любой кодек, и проверка системного кодека Windows.
/// </summary>
public static class WebPSupport
{
    /// <summary>Есть ли в системе кодек WebP; переменная окружения позволяет считать, что нет.</summary>
    private static bool DetectSystemCodec()
    {
        // Setting the value "1" forces the app to behave as though no system WebP codec is
        // installed.
        if (Environment.GetEnvironmentVariable("PHOTODESK_NO_SYSTEM_WEBP") == "1") return false;
        try
        {
            // Any exception during codec enumeration is treated as no codec present.
            return BitmapDecoder.GetDecoderInformationEnumerator()
                .Any(i => i.FileExtensions.Any(e => e.Equals(".webp", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Checks the RIFF container marker at bytes 0–3 and "WEBP" at bytes 8–11. Arrays of 12 bytes
    /// or fewer always return false.
    /// </summary>
    public static bool IsWebP(byte[] b) =>
        b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
                      && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';

    /// <summary>WebP → JPEG (без прозрачности) или PNG; для не-WebP возвращает null.</summary>
    public static byte[]? ToDecodable(byte[] bytes)
    {
        if (!IsWebP(bytes)) return null;
        using var image = SKImage.FromEncodedData(bytes) ?? throw new InvalidDataException("WebP не читается");
        var opaque = image.AlphaType == SKAlphaType.Opaque;
        // JPEG is used only for images that are fully opaque, because JPEG has no alpha channel.
        // Anything that may contain transparency is encoded as PNG. The quality setting of 92
        // applies to JPEG only.
        using var data = image.Encode(opaque ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 92);
        return data.ToArray();
    }

    /// <summary>
    /// The codec check runs once, the first time the type is initialized, and is not repeated
    /// later.
    /// </summary>
    public static bool SystemDecodes { get; } = DetectSystemCodec();
}
