using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Encodings.Web;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using PhotoDesk.Core.Gift;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

// Сборка и загрузка фотоальбома-подарка.
// Сначала всё готовится в папку на диске, и только готовое заливается на сайт: так при сбое
// не появится битая запись. Фотографию берём уже уменьшенной сервером — на сайт уходит не оригинал,
// а кадр не больше 2048px.
public static class GiftAlbumService
{
    // Сторона большего края того, что уходит на сайт.
    public const int PhotoSide = 2048;

    // Миниатюра — квадратом, иначе снизу и сверху сетки выйдут неровные кромки.
    public const int ThumbSide = 400;

    /// <summary>Папка для всех сборок: на каждую — своя, чтобы готовый альбом жил до удаления,
    /// а не пропадал, как только закроешь диалог загрузки.</summary>
    public static string WorkFolder => Path.Combine(PhotoDesk.Core.Settings.SettingsStore.DataDir, "gift-albums");

    // Раскладка папки: p/ — фотографии, t/ — миниатюры, cover.jpg, album.json, manifest.webmanifest,
    // index.html и sw.js.
    public static async Task BuildAsync(GiftAlbumSpec spec, string folder,
                                        IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        // The folder is wiped first so files from an earlier build with more photos never ride
        // along into the upload.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(Path.Combine(folder, "p"));
        Directory.CreateDirectory(Path.Combine(folder, "t"));

        var photos = new List<object>();
        var missing = 0;
        for (var i = 0; i < spec.Photos.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var photo = spec.Photos[i];

            // Сервер отдаёт не оригинал, а уменьшенный кадр.
            var bytes = await AppServices.Media.GetAsync(photo.Asset.Id, MediaKind.Preview);
            // A photo the server did not return is skipped and counted; progress still advances so
            // the bar reaches the total.
            if (bytes == null) { missing++; progress?.Report((i + 1, spec.Photos.Count)); continue; }

            // Номер на сайте, а не i: если какие-то фотографии не подтянулись, в нумерации не будет дыр.
            var number = photos.Count + 1;
            var name = GiftAlbumSite.FileName(number);

            // The bitmap is decoded once and reused for both the full photo and the square
            // thumbnail.
            var bitmap = await DecodeAsync(bytes);
            var (width, height) = await SaveJpegAsync(bitmap, Path.Combine(folder, "p", name), PhotoSide,
                square: false, ct);
            await SaveJpegAsync(bitmap, Path.Combine(folder, "t", name), ThumbSide, square: true, ct);

            // Сохранить под cover.jpg — если именно её отметили обложкой или обложка не выбрана,
            // а это первая загрузившаяся фотография.
            if (i == spec.CoverIndex || (photos.Count == 0 && spec.CoverIndex < 0))
                File.Copy(Path.Combine(folder, "p", name), Path.Combine(folder, "cover.jpg"), true);

            // Подпись и день — как есть, пустые в запись не попадут.
            var caption = photo.Caption.Trim();
            // The null-forgiving operator assumes AlbumDate.Of yields a value; With drops it only
            // when it is an empty string.
            var day = AlbumDate.Of(photo.Asset.LocalDateTime)!;
            photos.Add(new Dictionary<string, object>
            {
                ["n"] = number, ["w"] = width, ["h"] = height
            }.With("caption", caption.Length > 300 ? caption[..300] : caption).With("date", day));
            progress?.Report((i + 1, spec.Photos.Count));
        }

        // Ни одной фотографии не получено — собирать нечего. Если же не загрузилась отмеченная обложка,
        // ею становится первая фотография.
        if (photos.Count == 0) throw new InvalidOperationException(
            "Ни одно фото не загрузилось с сервера. Проверьте подключение к Immich.");
        // Only reached when some photos were skipped, so a chosen cover that failed to load still
        // leaves the album with a cover.
        if (missing > 0 && !File.Exists(Path.Combine(folder, "cover.jpg")))
            File.Copy(Path.Combine(folder, "p", GiftAlbumSite.FileName(1)), Path.Combine(folder, "cover.jpg"), true);

        // Подпись под обложкой: один год либо диапазон «2021–2024».
        var years = spec.Photos.Select(p => DateOf(p.Asset)).Where(d => d.Length >= 4).Select(d => d[..4])
                       .Distinct().Order().ToList();
        // For example, years 2021, 2023 and 2024 give "2021–2024", and no readable dates give an
        // empty string that With leaves out.
        var date = years.Count switch { 0 => "", 1 => years[0], _ => years[0] + "–" + years[^1] };

        var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        await File.WriteAllTextAsync(Path.Combine(folder, "album.json"), JsonSerializer.Serialize(
            new Dictionary<string, object>
            {
                ["v"] = 1,
                ["title"] = spec.Title.Trim(),
                ["theme"] = spec.Theme,
            }.With("subtitle", spec.Subtitle.Trim()).With("date", date).With("photos", photos), jsonOptions), ct);

        // Цвет полос состояния — из той же темы, что и у альбома.
        var bar = spec.Theme switch { "light" => "#f6f4ef", "warm" => "#2a1f17", _ => "#111111" };
        await File.WriteAllTextAsync(Path.Combine(folder, "manifest.webmanifest"),
            // Короткое имя — название, если оно не длиннее 12 символов.
            JsonSerializer.Serialize(new
            {
                name = spec.Title.Trim(),
                short_name = spec.Title.Trim().Length <= 12 ? spec.Title.Trim() : "Фотоальбом",
                start_url = "./",
                scope = "./",
                display = "fullscreen",
                theme_color = bar,
                background_color = "#000000",
                icons = new[] { new { src = "t/" + GiftAlbumSite.FileName(1), sizes = $"{ThumbSide}x{ThumbSide}", type = "image/jpeg" } }
            }, jsonOptions), ct);

        // The page and service worker ship with the app next to the executable and are copied
        // unchanged into every album.
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets", "gift-album");
        foreach (var file in new[] { "index.html", "sw.js" })
            File.Copy(Path.Combine(assets, file), Path.Combine(folder, file), true);

    }

    /// <summary>Готовую папку — на сайт. Возвращает запись, чтобы лента сразу показала свежую закладку.</summary>
    public static async Task<GiftAlbumRecord> UploadAsync(string folder, string title, int photos,
                                                          IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        // The key is checked before anything is uploaded, so a missing key never leaves a
        // half-created album on the site.
        var key = AppServices.Settings.GetGiftAlbumKey()
                  ?? throw new GiftAlbumSiteException("Нет ключа загрузки. Укажите его в «Параметрах», раздел «Фотоальбомы».");

        var id = GiftAlbumSite.NewId();
        var site = new GiftAlbumSite(key);
        try
        {
            await site.UploadAsync(id, folder, progress, ct);
        }
        catch
        {
            // Загрузка прервалась — убираем за собой недозалитые файлы; сбой самой уборки
            // не должен заглушить причину неудачи.
            try { await site.DeleteAsync(id, CancellationToken.None); } catch (Exception) { }
            // The original exception is rethrown with its stack, so the caller sees why the upload
            // failed, not the cleanup result.
            throw;
        }

        // The record is saved only after a full upload; newest first, since it is inserted at the
        // head of the list.
        var album = new GiftAlbumRecord(id, title, GiftAlbumSite.PublicUrl(id), photos, DateTime.UtcNow);
        AppServices.Settings.Current.GiftAlbums.Insert(0, album);
        AppServices.Settings.Save();
        return album;
    }

    public static async Task DeleteAsync(GiftAlbumRecord album)
    {
        var key = AppServices.Settings.GetGiftAlbumKey()
                  ?? throw new GiftAlbumSiteException("Нет ключа загрузки. Укажите его в «Параметрах», раздел «Фотоальбомы».");
        // The remote copy goes first; if deleting it throws, the local record stays so the user
        // can try again.
        await new GiftAlbumSite(key).DeleteAsync(album.Id, CancellationToken.None);
        AppServices.Settings.Current.GiftAlbums.RemoveAll(a => a.Id == album.Id);
        AppServices.Settings.Save();
    }

    // В album.json только реальные сведения: пустые строки в запись не попадают.
    private static Dictionary<string, object> With(this Dictionary<string, object> fields, string name, object value)
    {
        // Only an empty string is dropped; numbers, lists and non-empty strings are always stored.
        if (value is not string s || s != "") fields[name] = value;
        return fields;
    }

    // Дата съёмки в виде yyyy-MM-dd по первым десяти символам LibraryAsset.LocalDateTime; нечитаемая — пустая строка.
    private static string DateOf(LibraryAsset asset) =>
        asset.LocalDateTime.Length >= 10 &&
        DateTime.TryParseExact(asset.LocalDateTime[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "";

    // WinRT-декодер — не System.Drawing: из Windows App SDK картинок не открыть иначе, как через Windows.*.
    private static async Task<SoftwareBitmap> DecodeAsync(byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // The decoder reads from the current position, so the stream is rewound after writing.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
    }

    // Кодирование в JPEG тем же WinRT; возвращает размеры сохранённой картинки.
    private static async Task<(int Width, int Height)> SaveJpegAsync(
        SoftwareBitmap bitmap, string path, int side, bool square, CancellationToken ct)
    {
        // Для обычного кадра больший край — не больше side, для квадрата — меньший; увеличения нет.
        double sw = bitmap.PixelWidth, sh = bitmap.PixelHeight;
        // For example, a 4000×3000 frame gives a photo scale of 0.512 (2048×1536) and a thumbnail
        // scale of 0.1333 (533×400).
        var scale = square ? Math.Min(1.0, side / Math.Min(sw, sh)) : Math.Min(1.0, side / Math.Max(sw, sh));
        // Rounding can reach zero on very thin images; the minimum of 1 keeps the encoder from
        // getting a zero size.
        var width = (uint)Math.Max(1, Math.Round(sw * scale));
        var height = (uint)Math.Max(1, Math.Round(sh * scale));

        using var stream = new InMemoryRandomAccessStream();

        // Качество: 0.86 для фотографии, 0.8 для миниатюры.
        var options = new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(square ? 0.8 : 0.86, Windows.Foundation.PropertyType.Single) };
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, options);

        encoder.SetSoftwareBitmap(bitmap);
        encoder.BitmapTransform.ScaledWidth = width;
        encoder.BitmapTransform.ScaledHeight = height;
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;

        var finalWidth = (int)width;
        var finalHeight = (int)height;

        // Квадрат вырезается от середины — так подрезка одинакова с обеих сторон.
        if (square)
        {
            // Bounds are taken in the scaled coordinates, so the 533×400 example is cropped at X
            // 66 to a 400×400 square.
            var squareSide = Math.Min(width, height);
            encoder.BitmapTransform.Bounds = new BitmapBounds
            {
                X = (width - squareSide) / 2,
                Y = (height - squareSide) / 2,
                Width = squareSide,
                Height = squareSide
            };

            finalWidth = (int)squareSide;
            finalHeight = (int)squareSide;
        }

        await encoder.FlushAsync();

        // The encoder writes into memory first; the file is written in one call once encoding has
        // finished.
        var buffer = new byte[stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(buffer.AsBuffer(), (uint)buffer.Length, InputStreamOptions.None);

        await File.WriteAllBytesAsync(path, buffer, ct);
        return (finalWidth, finalHeight);
    }
}
