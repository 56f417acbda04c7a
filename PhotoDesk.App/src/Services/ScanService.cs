/*
 * Turns scanner output or image files into Bgra8 pixel snapshots, makes preview image sources from
 * them, saves them as JPEG with date and caption metadata, and reads a date from a photo by OCR.
 * ScanAsync either feeds a bundled demo image or runs the WIA scan into a temporary BMP, which
 * LoadAsync decodes before the file is removed. Date reading first searches stamp areas with the
 * first OCR engine, then falls back to recognizing the whole shrunken image with every engine. All
 * OCR calls go through one semaphore. Captions are kept in a JSON file keyed by path until the
 * uploaded file has an asset id on the server.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Settings;
using PhotoDesk.Core.Scan;
using PhotoDesk.Core.Upload;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PhotoDesk.Services;

/// <summary>Сканирование: WIA → временный файл → пиксели → JPEG.</summary>
public static class ScanService
{
    static string TempFolder => Path.Combine(SettingsStore.DataDir, "scan-temp");
    static string PendingCaptionsPath => Path.Combine(SettingsStore.DataDir, "scan-captions.json");

    /// <summary>
    /// Only the languages the system can recognize become engines, because OfType drops the nulls
    /// from TryCreateFromLanguage. The list is built on first use and may be empty.
    /// </summary>
    static readonly Lazy<List<Windows.Media.Ocr.OcrEngine>> Engines = new(() =>
        new[] { "en-US", "ru" }.Select(tag => Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(
            new Windows.Globalization.Language(tag))).OfType<Windows.Media.Ocr.OcrEngine>().ToList());

    /// <summary>Очередь к распознаванию: один экземпляр не работает из двух потоков сразу.</summary>
    static readonly SemaphoreSlim OcrGate = new(1);

    /// <summary>Папка сканов по умолчанию.</summary>
    public static string ScansFolder { get; } = DemoMode.IsOn
        ? Path.Combine(SettingsStore.DataDir, "Сканы")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "PhotoDesk Сканы");

    public static async Task<PixelImage> ScanAsync(string deviceId, int dpi, ScanColor color,
        string name)
    {
        // The demo device never touches WIA. It waits longer at higher dpi and serves
        // demo-scan.jpg, which is treated as 300 dpi.
        if (deviceId == "demo-scanner")
        {
            await Task.Delay(dpi < 300 ? 1500 : 3000);
            var image = await LoadAsync(Path.Combine(SettingsStore.DataDir, "demo-scan.jpg"), 300);
            // Below 300 dpi the longest side is scaled by dpi/300. For example, a 3000-pixel side
            // at 150 dpi gives a target of 1500.
            return dpi < 300
                ? PhotoExtractor.Downscale(image, (int)(Math.Max(image.Width, image.Height) * dpi / 300.0))
                : image;
        }

        Directory.CreateDirectory(TempFolder);
        // A Guid suffix keeps repeated scans with the same name from colliding in the shared temp
        // folder.
        var path = Path.Combine(TempFolder, $"{name}-{Guid.NewGuid():N}.bmp");
        var scanned = await WiaScanner.ScanAsync(deviceId, dpi, color, path);
        try
        {
            return await LoadAsync(scanned.Path, scanned.Dpi);
        }
        finally
        {
            // The file returned by the scanner is deleted whether or not decoding succeeds, and a
            // failed delete is ignored.
            TryDelete(scanned.Path);
        }
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Пиксели из файла — через кодек Windows, без System.Drawing.</summary>
    /// <summary>Снимок в Bgra8, буфера кодека отдаём прямо.</summary>
    public static async Task<PixelImage> LoadAsync(string path, int dpi)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // EXIF orientation and colour profiles are deliberately ignored, so the pixels keep the
        // order stored in the file. Dpi comes from the caller, not from the file.
        var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        return new PixelImage(data.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight, dpi);
    }

    /// <summary>Снимок — в картинку для показа; необязательная сторона ограничивает превью.</summary>
    public static async Task<ImageSource> ToImageSourceAsync(PixelImage image, int maxSide = 0)
    {
        // This copy is the only bitmap disposed here. A resized bitmap returned by ResizeAsync is
        // not wrapped in using.
        using var copy = SoftwareBitmap.CreateCopyFromBuffer(image.Bgra.AsBuffer(),
            BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Ignore);
        var bitmap = copy;
        if (maxSide > 0 && Math.Max(image.Width, image.Height) > maxSide)
        {
            // The scale fits the longest side to maxSide. For example, 4000×3000 with maxSide 800
            // gives scale 0.2 and a 800×600 preview.
            var scale = maxSide / (double)Math.Max(image.Width, image.Height);
            bitmap = await ResizeAsync(copy,
                (uint)(image.Width * scale), (uint)(image.Height * scale));
        }
        var source = new SoftwareBitmapSource();
        // SoftwareBitmapSource needs premultiplied alpha, so the bitmap is converted even though
        // its alpha is ignored.
        await source.SetBitmapAsync(SoftwareBitmap.Convert(bitmap,
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
        return source;
    }

    // Декодер читает лениво — поток держим до конца метода.
    static async Task<SoftwareBitmap> ResizeAsync(SoftwareBitmap bitmap, uint width, uint height)
    {
        using var stream = new InMemoryRandomAccessStream();
        // The resize is done by encoding to an in-memory BMP with a scaled transform and decoding
        // it back.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        encoder.BitmapTransform.ScaledWidth = width;
        encoder.BitmapTransform.ScaledHeight = height;
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        await encoder.FlushAsync();

        // The decoder reads from the same stream that the encoder just filled. That is why the
        // stream must outlive the decode.
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
    }

    /// <summary>JPEG с датой съёмки и подписью в метаданных.</summary>
    public static async Task SaveJpegAsync(PixelImage image, string path, DateTime? taken, string caption)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        using var stream = new InMemoryRandomAccessStream();
        // JPEG quality is passed as a Single, 0.93.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream,
            new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(0.93, Windows.Foundation.PropertyType.Single) });
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)image.Width, (uint)image.Height, image.Dpi, image.Dpi, image.Bgra);

        // Without a known date, the metadata gets the current time, but the file timestamps below
        // are left untouched.
        var properties = new BitmapPropertySet
        {
            ["System.Photo.DateTaken"] = new BitmapTypedValue(new DateTimeOffset(taken ?? DateTime.Now),
                Windows.Foundation.PropertyType.DateTime)
        };
        // A blank caption writes neither Title nor Comment. A non-blank one is stored in both.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            properties["System.Title"] = new BitmapTypedValue(caption, Windows.Foundation.PropertyType.String);
            properties["System.Comment"] = new BitmapTypedValue(caption, Windows.Foundation.PropertyType.String);
        }
        properties["System.ApplicationName"] = new BitmapTypedValue("PhotoDesk", Windows.Foundation.PropertyType.String);
        await encoder.BitmapProperties.SetPropertiesAsync(properties);
        await encoder.FlushAsync();

        // The encoded JPEG is built fully in memory first, so the file on disk is created, or
        // overwritten, only after encoding succeeded.
        stream.Seek(0);
        await using (var file = File.Create(path))
            await stream.AsStreamForRead().CopyToAsync(file);

        // Creation and write times are set only for a known date. This happens after the file
        // stream is closed, so the copy cannot overwrite them.
        if (taken is { } stamp)
        {
            File.SetCreationTime(path, stamp);
            File.SetLastWriteTime(path, stamp);
        }
    }

    /// <summary>Дата со штампа на снимке — по нескольким поворотам и вариантам распознавания.</summary>
    public static async Task<(ApproxDate Date, string Text)?> ReadDateAsync(PixelImage photo)
    {
        // A stamp match wins over any date found in the rest of the picture.
        var stamp = await ReadStampAsync(photo);
        if (stamp is { } wide) return (wide.Date, wide.Text);

        // Без штампа (чек, скриншот) — по полному тексту снимка.
        var small = Shrink(photo, maxSide: 2200);
        // Engines are tried in reverse list order. When both exist, "ru" runs before "en-US". The
        // first text containing a date is returned, trimmed.
        foreach (var engine in ((IEnumerable<Windows.Media.Ocr.OcrEngine>)Engines.Value).Reverse())
        {
            var text = await RecognizeAsync(engine, small);
            var date = PhotoDateParser.Find(text).FirstOrDefault();
            if (date is not null) return (date, text.Trim());
        }
        return null;
    }

    /// <summary>Дата + распознанный текст полосы штампа.</summary>
    public static async Task<(ApproxDate Date, string Text, StampArea Area)?> ReadStampAsync(PixelImage photo)
    {
        // Stamp reading uses only the first engine. With no engines, both date readers return
        // null.
        var engine = Engines.Value.FirstOrDefault();
        if (engine is null) return null;

        // Candidate search and the preparation of each area run on the thread pool, off the
        // caller's thread.
        var areas = await Task.Run(() => DateStamp.Find(photo)); // кандидаты ищем в фоне
        foreach (var area in areas)
        {
            // The search order is area, then prepared version, then rotation. The first full date
            // found stops the whole search.
            foreach (var version in await Task.Run(() => DateStamp.Prepare(photo, area)))
            foreach (var turn in area.Turns)
            {
                var turned = PhotoExtractor.Rotate(version, turn);
                // Точки-разделители распознаются как «•» или «·».
                var text = (await RecognizeAsync(engine, turned)).Replace('•', '.').Replace('·', '.').Trim();
                var date = PhotoDateParser.FindInStamp(text).FirstOrDefault();
                // A date without a day counts as no match, and the search goes on with the next
                // variant.
                if (date is not null && date.Day.HasValue) return (date, text, area);

                // Оранжевый штамп — пробуем прочитать как семисегментные цифры.
                if (area.Color == StampColor.Orange)
                {
                    // The seven-segment reading is used only when it looks like a date and also
                    // parses to a date with a day.
                    var seven = SevenSegment.Read(turned);
                    if (SevenSegment.LooksLikeDate(seven)
                        && PhotoDateParser.FindInStamp(seven).FirstOrDefault() is { Day: not null } panel)
                        return (panel, seven, area);
                }
            }
        }
        return null;
    }

    static async Task<string> RecognizeAsync(Windows.Media.Ocr.OcrEngine engine, PixelImage image)
    {
        // The bitmap is copied before waiting, so only the recognition itself is serialized by the
        // gate.
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(image.Bgra.AsBuffer(),
            BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Ignore);
        await OcrGate.WaitAsync();
        try
        {
            var result = await engine.RecognizeAsync(bitmap);
            // Recognized lines are joined with newlines, so a date split across lines stays on
            // separate lines.
            return string.Join('\n', result.Lines.Select(l => l.Text));
        }
        finally { OcrGate.Release(); }
    }

    /// <summary>Прореживание — короче время распознавания на слабой машине.</summary>
    static PixelImage Shrink(PixelImage image, int maxSide)
    {
        // Step is the integer factor that brings the longest side to maxSide or below. For
        // example, 5000×3000 with maxSide 2200 gives step 3, a 1666×1000 result and 300 dpi
        // becoming 100.
        var step = (int)Math.Ceiling(Math.Max(image.Width, image.Height) / (double)maxSide);
        if (step <= 1) return image;

        var width = image.Width / step;
        var height = image.Height / step;
        var result = new byte[width * height * 4];
        // This is nearest sampling: each output pixel copies the source pixel at (x·step, y·step).
        // Rows are filled in parallel because they do not overlap.
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
                System.Buffer.BlockCopy(image.Bgra, (y * step * image.Width + x * step) * 4,
                    result, (y * width + x) * 4, 4);
        });
        return new PixelImage(result, width, height, image.Dpi / step);
    }

    /// <summary>Подписи запоминаем до появления файлов на сервере.</summary>
    public static void RememberCaptions(IEnumerable<(string Path, string Caption)> captions)
    {
        // A new caption for an existing path replaces the old one. Blank captions are skipped and
        // do not clear an earlier caption.
        var pending = ReadPending();
        foreach (var (file, caption) in captions)
            if (!string.IsNullOrWhiteSpace(caption))
                pending[file] = caption;
        WritePending(pending);
    }

    /// <summary>Заливает запомненные подписи, если файлы уже в библиотеке.</summary>
    public static async Task ApplyPendingCaptionsAsync()
    {
        var pending = ReadPending();
        // With nothing pending, or with no server client, the method returns at once and the file
        // stays as it is.
        if (pending.Count == 0 || AppServices.Connection.Client is null) return;

        var items = await Task.Run(() => AppServices.Upload.Store.Get(
            UploadState.Done, UploadState.Duplicate));
        var changed = false;
        // Only finished or duplicate uploads that already have an asset id can receive their
        // caption.
        foreach (var item in items.Where(i => i.AssetId is not null && pending.ContainsKey(i.Path)))
        {
            try
            {
                await AppServices.Library.SetDescriptionAsync(item.AssetId!, pending[item.Path]);
                // A caption is dropped only after the server accepted it. Failures keep it for the
                // next call.
                pending.Remove(item.Path);
                changed = true;
            }
            catch (Exception) { /* сервер недоступен — попробуем в следующий раз */ }
        }
        // The file is rewritten only when at least one caption was applied.
        if (changed) WritePending(pending);
    }

    static Dictionary<string, string> ReadPending()
    {
        // A missing or unreadable file, or bad JSON, gives an empty set rather than an error.
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PendingCaptionsPath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    /// <summary>
    /// The whole set is written each time, replacing the previous file.
    /// </summary>
    static void WritePending(Dictionary<string, string> pending) =>
        File.WriteAllText(PendingCaptionsPath, System.Text.Json.JsonSerializer.Serialize(pending));
}
