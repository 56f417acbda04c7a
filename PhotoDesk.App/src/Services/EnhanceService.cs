/*
 * Makes a full-resolution enhanced copy of an Immich asset and uploads it as a new asset.
 * SaveAsync runs the whole flow: it checks the connection and asset type, downloads the original,
 * and passes the bytes to EncodeEnhancedAsync. It then writes the JPEG to a temp file, uploads it,
 * copies associations and metadata, and either stacks the original with the copy or trashes it.
 * DecodeWithDecoderAsync is the shared decode step for both the preview and the encode paths. It
 * returns the still-open stream with the decoder, so each caller decides when to dispose it.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Scan;
using PhotoDesk.Core.Settings;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PhotoDesk.Services;

/// <summary>
/// Полноразмерное улучшение снимка: скачать оригинал → декодиро-
/// вать WinRT'ом → Enhance → закодировать в JPEG → отдать Immich'у как новый ассет
/// (переносятся альбомы, избранное и метаданные); по желанию оригинал откладывается
/// в стек, иначе уходит в корзину Immich'а. Видеоассеты не поддержаны.
/// </summary>
public static class EnhanceService
{
    /// <summary>PixelImage из кэша превью.</summary>
    public static async Task<PixelImage?> LoadPreviewAsync(string id)
    {
        var bytes = await AppServices.Media.GetAsync(id, MediaKind.Preview);
        // A preview missing from the media cache yields null rather than an exception.
        return bytes == null ? null : await DecodeAsync(bytes);
    }

    /// <summary>PixelImage (BGRA8) с истинным размером и DPI.</summary>
    public static async Task<PixelImage> DecodeAsync(byte[] bytes)
    {
        var (image, decoder, stream) = await DecodeWithDecoderAsync(bytes);
        // Only the image is needed here, so the decoder is dropped and its stream is closed at
        // once.
        stream.Dispose();   // пиксели уже выгружены (DetachPixelData)
        return image;
    }

    private static async Task<(PixelImage image, BitmapDecoder decoder, InMemoryRandomAccessStream stream)>
        DecodeWithDecoderAsync(byte[] bytes)
    {
        var ras = new InMemoryRandomAccessStream();
        await ras.WriteAsync(bytes.AsBuffer());
        // The decoder reads from the current position, so the stream must be rewound after the
        // write.
        ras.Seek(0);
        // Пиксели и oriented-размеры decoder'а уже с учётом EXIF-поворота.
        var decoder = await BitmapDecoder.CreateAsync(ras);
        var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore, new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        var w = (int)decoder.OrientedPixelWidth;
        var h = (int)decoder.OrientedPixelHeight;
        var dpi = (int)Math.Round(decoder.DpiX);
        // A DPI below 72 is treated as missing and replaced by 300. For example, DpiX 0 becomes
        // 300, while 71.6 rounds to 72 and is kept.
        return (new PixelImage(data.DetachPixelData(), w, h, dpi < 72 ? 300 : dpi), decoder, ras);
    }

    /// <summary>
    /// Декодирует оригинал, применяет улучшение в фоне и кодирует результат
    /// в JPEG в памяти, без диска.
    /// </summary>
    public static async Task<byte[]> EncodeEnhancedAsync(byte[] original, Enhancement enhancement)
    {
        var (image, decoder, ras) = await DecodeWithDecoderAsync(original);
        // The transcoding encoder below reads from this decoder, so the stream has to outlive the
        // encode.
        using (ras)  // decoder живёт лениво поверх потока — диспозим только после encode
        {
            // Task.Run moves the pixel work off the calling thread.
            var enhanced = await Task.Run(() => PhotoEnhancer.Apply(image, enhancement));

            using var memory = new InMemoryRandomAccessStream();
            BitmapEncoder encoder;
            // Only JPEG input keeps its original metadata. Other formats are re-encoded from
            // pixels alone and lose their metadata.
            if (decoder.DecoderInformation.CodecId == BitmapDecoder.JpegDecoderId)
            {
                // JPEG: перекодирование сохраняет метаданные оригинала — меняются
                // только пиксели. Ориентация уже применена к пикселям, поэтому в
                // результате она сбрасывается в 1.
                encoder = await BitmapEncoder.CreateForTranscodingAsync(memory, decoder);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    (uint)enhanced.Width, (uint)enhanced.Height,
                    decoder.DpiX, decoder.DpiY, enhanced.Bgra);
                // The pixels were already rotated during decode, so leaving the old orientation
                // tag would rotate the image a second time.
                await encoder.BitmapProperties.SetPropertiesAsync(new BitmapPropertySet
                {
                    ["System.Photo.Orientation"] = new BitmapTypedValue((ushort)1, Windows.Foundation.PropertyType.UInt16),
                });
                await encoder.FlushAsync();
            }
            else
            {
                encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, memory,
                    new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(0.93, Windows.Foundation.PropertyType.Single) });
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    (uint)enhanced.Width, (uint)enhanced.Height,
                    enhanced.Dpi, enhanced.Dpi, enhanced.Bgra);
                await encoder.FlushAsync();
            }

            // The buffer is sized from the encoded stream, which must be rewound before it is read
            // back.
            var bytes = new byte[memory.Size];
            memory.Seek(0);
            await memory.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return bytes;
        }
    }

    /// <summary>Сохраняет улучшенную копию; возвращает id нового ассета в Immich.</summary>
    public static async Task<string> SaveAsync(string id, Enhancement enhancement, bool keepOriginal,
        IProgress<string> status)
    {
        var client = AppServices.Connection.Client
            ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
        var detail = await AppServices.Library.GetAssetDetailAsync(id)
            ?? throw new InvalidOperationException("Не удалось получить сведения о фото.");
        if (detail.Type == "VIDEO")
            throw new InvalidOperationException("Видео улучшать нельзя.");

        status.Report("Скачиваем оригинал…");
        // Whether the asset has edits decides how the original is downloaded.
        var hasEdits = (await client.GetEditsAsync(id)).Count > 0;
        var bytes = await ImmichEditApi.DownloadOriginalBytesAsync(client, id, hasEdits);
        status.Report("Улучшаем в полном разрешении…");
        byte[] jpeg;
        // Decode and encode failures, such as unsupported codecs or COM errors, are rewrapped as
        // InvalidOperationException with a readable message. An existing InvalidOperationException
        // passes through unchanged.
        try { jpeg = await EncodeEnhancedAsync(bytes, enhancement); }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException(  // NotSupported/COM и т.п. → понятное сообщение
                "Этот формат файла Windows не умеет открыть (например, HEIC без расширения из Microsoft Store или RAW).", ex);
        }

        var exif = detail.ExifInfo;
        // The capture time comes from EXIF first, then the asset's local time, then the current
        // time. It is used for both the upload dates and the file's write time.
        var taken = exif?.DateTimeOriginal ?? detail.LocalDateTime ?? DateTime.Now;
        var name = Path.GetFileNameWithoutExtension(detail.OriginalFileName) + " (улучшено).jpg";
        var temp = Path.Combine(SettingsStore.DataDir, "enhance-temp", name);
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
        await File.WriteAllBytesAsync(temp, jpeg);
        // Setting the temp file's write time keeps its modification date equal to the capture
        // time.
        File.SetLastWriteTimeUtc(temp, taken.ToUniversalTime());
        // The finally block deletes the temp file whether the upload succeeds or fails. A delete
        // error is ignored.
        try
        {
            status.Report("Загружаем в Immich…");
            var (newId, _) = await ImmichUploadApi.UploadAssetAsync(client, temp, name,
                taken.ToUniversalTime(), taken.ToUniversalTime(), false);
            status.Report("Переносим альбомы, избранное и описание…");
            await ImmichEditApi.CopyAssociationsAsync(client, id, newId);
            await ImmichEditApi.SetMetadataAsync(client, newId, exif?.DateTimeOriginal,
                exif?.Latitude, exif?.Longitude, exif?.Description, exif?.Rating);
            if (keepOriginal)
            {
                // The enhanced copy is listed first in the stack. A stack failure is swallowed
                // because the upload has already succeeded.
                try { await ImmichEditApi.CreateStackAsync(client, new[] { newId, id }); }
                catch (ImmichApiException) { /* улучшенная копия уже есть; стек — бонус */ }
            }
            else
            {
                // The original is trashed only after the copy and its associations are in place.
                await AppServices.Library.ApplyAsync(new Core.Library.LibraryOp("trash", new[] { id }));
            }
            // The sync is started without being awaited, so the new id returns without waiting for
            // it.
            _ = AppServices.Library.SyncNowAsync();
            return newId;
        }
        finally { try { File.Delete(temp); } catch (IOException) { } }
    }
}
