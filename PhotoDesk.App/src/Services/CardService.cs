/*
 * Builds greeting cards from one person's photos. It picks face crops spread across the person's
 * timeline, renders a card element to BGRA pixels, and encodes the result. The card can then be
 * copied to the clipboard or uploaded to Immich. PickFacesAsync and NearFaceAsync both read the
 * library timeline and pass each candidate through CutFaceAsync, which uses Immich face boxes when
 * connected and a centre crop otherwise. RenderAsync output feeds EncodeAsync, used as PNG by
 * CopyToClipboardAsync and as JPEG by UploadAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Scan;
using PhotoDesk.Core.Settings;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PhotoDesk.Services;

/// <summary>Открытки с последовательными возрастами.</summary>
public static class CardService
{
    /// <summary>Единый альбом открыток.</summary>
    public const string CardsAlbum = "Открытки";

    /// <summary>Итоговый размер лиц.</summary>
    private const int FaceSize = 420;

    /// <summary>Подбирает лучшие лица человека, равномерно распределённые по годам жизни.</summary>
    public static async Task<List<CardFace>> PickFacesAsync(string personId, int count, int shuffleSeed = 0)
    {
        List<LibraryAsset> all = await AppServices.Library.QueryTimelineAsync(TimelineQuery.ForPerson(personId));
        // Assets whose date does not parse sort to the end through DateTime.MaxValue.
        List<(string Id, DateTime? Taken)> assets = all.Where(a => !a.IsVideo).Select(a => (a.Id, Taken: ParseDate(a.LocalDateTime)))
            .OrderBy(a => a.Taken ?? DateTime.MaxValue).ToList();
        if (assets.Count == 0)
        {
            return [];
        }
        Random rnd = new(shuffleSeed);
        // Doubling the count leaves spares for frames where CutFaceAsync returns null.
        int wanted = Math.Min(assets.Count, count * 2); // берём с запасом под возможные отказы
        // Each index falls inside one of wanted equal slices of the sorted list. With seed 0 it is
        // the slice centre: 10 assets and wanted 4 give 0.75, 3.25, 5.75 and 8.25, rounded to 1,
        // 3, 6 and 8. A nonzero seed moves each pick to a random point in its slice, and Distinct
        // drops repeats.
        List<(string Id, DateTime? Taken)> picked = Enumerable.Range(0, wanted)
            .Select(i => Math.Clamp((int)Math.Round(((i + (shuffleSeed == 0 ? 0.5 : rnd.NextDouble())) * assets.Count / wanted) - 0.5), 0, assets.Count - 1))
            .Distinct().Select(i => assets[i]).ToList();
        List<CardFace> faces = [];
        // Every other pick is tried first so an early stop still spans the whole timeline; the
        // rest serve as spares.
        foreach ((string Id, DateTime? Date) in picked.Where((_, i) => i % 2 == 0).Concat(picked.Where((_, i) => i % 2 == 1)))
        {
            // Stops once enough faces are found, so fewer than count come back only if too many
            // candidates fail.
            if (faces.Count >= count)
            {
                break;
            }
            PixelImage? face = await CutFaceAsync(Id, personId);
            if (face is not null)
            {
                faces.Add(new CardFace(Id, Date?.Year, face));
            }
        }
        // Undated faces go last.
        return [.. faces.OrderBy(f => f.Year ?? int.MaxValue)];
    }

    /// <summary>Подбирает следующее лицо; exclude — уже показанные (меняется по мере подбора).</summary>
    public static async Task<CardFace?> NearFaceAsync(string personId, CardFace current, ISet<string> exclude)
    {
        // Candidates leave out videos and every id already in exclude.
        List<(string Id, DateTime? Taken)> assets = (await AppServices.Library.QueryTimelineAsync(TimelineQuery.ForPerson(personId)))
            .Where(a => !a.IsVideo && !exclude.Contains(a.Id)).Select(a => (a.Id, ParseDate(a.LocalDateTime))).ToList();
        // The current asset may itself be excluded, so its date comes from a fresh full query.
        // FirstOrDefault gives null if it is absent, and the query is skipped when there are no
        // candidates.
        DateTime? anchor = assets.Count == 0 ? null : (await AppServices.Library.QueryTimelineAsync(TimelineQuery.ForPerson(personId)))
            .Where(a => a.Id == current.AssetId).Select(a => ParseDate(a.LocalDateTime)).FirstOrDefault();
        // Without a date, the target is July 1 of the card's year, or of the current year if that
        // is unknown too.
        DateTime target = anchor ?? new DateTime(current.Year ?? DateTime.Now.Year, 7, 1);
        // Candidates are tried nearest in time first, and undated ones rank far away.
        foreach ((string Id, DateTime? Date) in assets.OrderBy(a => Math.Abs(((a.Taken ?? DateTime.MaxValue) - target).TotalDays)))
        {
            // The id is excluded before cutting, so a frame that fails is not tried again on later
            // calls.
            exclude.Add(Id);
            PixelImage? face = await CutFaceAsync(Id, personId);
            if (face is not null)
            {
                return new CardFace(Id, Date?.Year, face);
            }
        }
        return null;
    }

    /// <summary>
    /// AdjustToUniversal converts text that carries an offset to UTC before the year is read.
    /// </summary>
    private static DateTime? ParseDate(string? text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime date) ? date : null;

    /// <summary>Вырезает лицо человека из кадра (метаданные Immich, иначе кроп по центру).</summary>
    private static async Task<PixelImage?> CutFaceAsync(string assetId, string personId)
    {
        byte[]? bytes = await AppServices.Media.GetAsync(assetId, MediaKind.Thumbnail);
        if (bytes is null)
        {
            return null;
        }
        PixelImage image = await EnhanceService.DecodeAsync(bytes);
        int w = image.Width, h = image.Height;
        (double Cx, double Cy, double Size)? box = null;
        if (AppServices.Connection.Client is { } client)
        {
            try
            {
                // Only the box that belongs to this person counts. Without a client there is no
                // such check and the centre crop is used.
                FaceBox? face = (await ImmichFacesApi.GetFacesAsync(client, assetId)).FirstOrDefault(f => f.PersonId == personId);
                if (face is null)
                {
                    return null; // этого человека в кадре нет
                }
                // Immich gives boxes in its own image size, so they are scaled to the thumbnail.
                // Max(1) guards against a zero dimension.
                double sx = w / (double)Math.Max(1, face.ImageWidth), sy = h / (double)Math.Max(1, face.ImageHeight);
                double fw = (face.X2 - face.X1) * sx, fh = (face.Y2 - face.Y1) * sy;
                // Faces narrower than 4% of the frame width are rejected.
                if (fw < w * 0.04)
                {
                    return null; // лицо есть, но мелкое — кадрировать нечего
                }
                // The crop side is twice the larger face side, and the centre moves down by 6% of
                // it. A 100×120 face gives a side of 240 and a shift of 14.4 px.
                double size = Math.Max(fw, fh) * 2;
                box = ((face.X1 + face.X2) / 2.0 * sx, (face.Y1 + face.Y2) / 2.0 * sy + size * 0.06, size);
            }
            catch (Exception)
            {
                // An API failure falls back to the centre crop instead of rejecting the frame.
                box = null;
            }
        }
        (double Cx, double Cy, double Size) crop = box ?? (w / 2.0, h * 0.4, Math.Min(w, h) * 0.8);
        // The square is capped at the shorter side and then shifted to stay inside the image. For
        // 400×300 with the fallback, the centre is (200, 120) and the side 240, so left = 80 and
        // top = 0.
        double cropSize = Math.Min(crop.Size, Math.Min(w, h));
        int left = (int)Math.Clamp(crop.Cx - (cropSize / 2), 0, w - cropSize);
        int top = (int)Math.Clamp(crop.Cy - (cropSize / 2), 0, h - cropSize);
        int side = (int)cropSize;
        byte[] cut = new byte[side * side * 4];
        for (int y = 0; y < side; y++)
        {
            // The source stride is w·4 bytes, so each crop row is copied as one block.
            System.Buffer.BlockCopy(image.Bgra, (((top + y) * w) + left) * 4, cut, y * side * 4, side * 4);
        }
        // The crop is scaled toward FaceSize.
        return PhotoExtractor.Downscale(new PixelImage(cut, side, side, image.Dpi), FaceSize);
    }

    /// <summary>Растрирует элемент в пиксели (BGRA).</summary>
    public static async Task<(byte[] Bgra, int Width, int Height)> RenderAsync(UIElement card, int width, int height)
    {
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(card, width, height);
        IBuffer pixels = await bitmap.GetPixelsAsync();
        // Returns the bitmap's actual pixel size, which callers must use instead of the requested
        // size.
        return (pixels.ToArray(), bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>Кодирует пиксели BGRA в JPEG или PNG.</summary>
    public static async Task<byte[]> EncodeAsync((byte[] Bgra, int Width, int Height) image, bool jpeg)
    {
        using InMemoryRandomAccessStream stream = new();
        // Only JPEG gets a quality property, set to 0.95. PNG uses the encoder's defaults.
        BitmapPropertySet? props = jpeg
            ? new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(0.95, Windows.Foundation.PropertyType.Single) } }
            : null;
        BitmapEncoder encoder = props is null
            ? await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream)
            : await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, props);
        // JPEG drops alpha, while PNG keeps it as premultiplied.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, jpeg ? BitmapAlphaMode.Ignore : BitmapAlphaMode.Premultiplied,
            (uint)image.Width, (uint)image.Height, 96, 96, image.Bgra);
        await encoder.FlushAsync();
        // After FlushAsync, the stream size is the encoded length. The stream is rewound before it
        // is read back.
        byte[] bytes = new byte[stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }

    /// <summary>Копирует открытку в буфер обмена.</summary>
    public static async Task CopyToClipboardAsync((byte[] Bgra, int Width, int Height) image)
    {
        byte[] bytes = await EncodeAsync(image, false);
        // The clipboard receives this stream by reference, so it is not disposed here. Flush keeps
        // the content on the clipboard after the app exits.
        InMemoryRandomAccessStream stream = new();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        DataPackage package = new();
        package.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
        Clipboard.SetContent(package);
        Clipboard.Flush();
    }

    /// <summary>Загружает открытку в Immich в единый альбом «Открытки».</summary>
    public static async Task UploadAsync((byte[] Bgra, int Width, int Height) image, string fileName)
    {
        ImmichClient client = AppServices.Connection.Client
            ?? throw new InvalidOperationException("Нет связи с сервером Immich.");
        // The card is written as a JPEG file under the app data folder because the upload API
        // takes a path.
        string path = Path.Combine(SettingsStore.DataDir, "card-temp", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, await EncodeAsync(image, true));
        try
        {
            DateTime now = DateTime.UtcNow;
            string assetId = (await ImmichUploadApi.UploadAssetAsync(client, path, fileName, now, now, false)).Id;
            // Reuses the first non-shared album with this name. Otherwise the album is created
            // with the new asset already in it.
            AlbumDto? album = (await AppServices.Library.GetAlbumsAsync()).FirstOrDefault(a => a.AlbumName == CardsAlbum && !a.Shared);
            if (album is null)
            {
                await client.CreateAlbumAsync(CardsAlbum, [assetId]);
            }
            else
            {
                await client.AddToAlbumAsync(album.Id, [assetId]);
            }
            // The sync is started but not awaited.
            AppServices.Library.SyncNowAsync();
        }
        finally
        {
            try
            {
                // The temporary file is deleted even if the upload fails, and an IOException on
                // delete is ignored.
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }
}
