/*
 * Copies a photo to the Windows clipboard twice over: as a file written to disk and as an
 * orientation-corrected JPEG bitmap. It also builds the photo's context menu and shows short toast
 * popups. CopyAsync prefers the server original, which is the edited render when edits exist. It
 * falls back to the cached preview when there is no client or a network error occurs.
 * UprightJpegAsync re-encodes whichever bytes are chosen. Toast keeps only the latest popup in a
 * shared static field, so each new toast hides the previous one.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Settings;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PhotoDesk.Services;

/// <summary>
/// Копирование фото в буфер: кладём его как ФАЙЛ,
/// чтобы в чатах Telegram/WhatsApp и в Word оно ложилось как полноценное фото,
/// плюс битмап с учтённой ориентацией для вставок «как изображения».
/// </summary>
public static class PhotoClipboard
{
    /// <summary>Копирует фото в буфер: оригинал с сервера (с правками), а без связи — загруженное превью.</summary>
    public static async Task CopyAsync(string id)
    {
        byte[]? orig = null;
        // The id must have at least eight characters, otherwise the range slice throws before any
        // download starts.
        string name = $"Фото {id[..8]}.jpg";
        var client = AppServices.Connection.Client;
        if (client is not null)
        {
            try
            {
                var detail = await AppServices.Library.GetAssetDetailAsync(id);
                // The server file name replaces the default only when it is non-empty.
                name = detail?.OriginalFileName is { Length: > 0 } n ? n : name;
                var hasEdits = (await client.GetEditsAsync(id)).Count > 0;
                orig = await ImmichEditApi.DownloadOriginalBytesAsync(client, id, hasEdits, CancellationToken.None);
                // An edited render gets a .jpg extension, so for example "IMG_1.HEIC" becomes
                // "IMG_1.jpg".
                if (hasEdits) name = Path.GetFileNameWithoutExtension(name) + ".jpg";
            }
            catch (Exception ex) when (LibraryService.IsNetworkError(ex))
            {
                orig = null;
            }
        }
        var upright = orig is null ? null : await UprightJpegAsync(orig);
        if (upright is null)
        {
            var preview = await AppServices.Media.GetAsync(id, MediaKind.Preview)
                ?? throw new InvalidOperationException("Фото ещё не загружено, а связи с сервером нет.");
            // If the preview cannot be re-encoded either, its raw bytes become the bitmap.
            upright = await UprightJpegAsync(preview) ?? preview;
            if (orig is null) { orig = preview; name = Path.GetFileNameWithoutExtension(name) + ".jpg"; }
        }
        var clip = Path.Combine(SettingsStore.DataDir, "clipboard");
        // The folder is emptied on each copy so only the latest file remains; files locked by
        // another process (IOException) are left in place.
        if (Directory.Exists(clip)) foreach (var f in Directory.GetFiles(clip)) { try { File.Delete(f); } catch (IOException) { } }
        Directory.CreateDirectory(clip);
        // Invalid characters are removed by splitting on them and rejoining, so "a:b.jpg" becomes
        // "ab.jpg".
        var path = Path.Combine(clip, string.Concat(name.Split(Path.GetInvalidFileNameChars())));
        await File.WriteAllBytesAsync(path, orig);
        var bmp = new InMemoryRandomAccessStream();
        await bmp.WriteAsync(upright.AsBuffer());
        // The stream is rewound so the clipboard reads the bitmap from its first byte.
        bmp.Seek(0);
        var content = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        content.SetBitmap(RandomAccessStreamReference.CreateFromStream(bmp));
        // SetStorageItems needs a StorageFile, so the bytes must already be on disk at this point.
        var file = await StorageFile.GetFileFromPathAsync(path);
        content.SetStorageItems([file]);
        Clipboard.SetContent(content);
        Clipboard.Flush(); // достаём содержимое из процесса — вставят и после закрытия PhotoDesk
    }

    /// <summary>Перекодирует кадр в JPEG с учётом EXIF-ориентации; null, если кадр не удалось обработать.</summary>
    private static async Task<byte[]?> UprightJpegAsync(byte[] bytes)
    {
        try
        {
            using var src = new InMemoryRandomAccessStream();
            await src.WriteAsync(bytes.AsBuffer());
            src.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(src);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            using var enc = new InMemoryRandomAccessStream();
            // ImageQuality uses a 0 to 1 scale, so 0.95 is near-maximum JPEG quality.
            var props = new Windows.Graphics.Imaging.BitmapPropertySet { ["ImageQuality"] = new Windows.Graphics.Imaging.BitmapTypedValue(0.95, Windows.Foundation.PropertyType.Single) };
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, enc, props);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
            // The encoded length is known only after FlushAsync; the buffer is then sized to it
            // and read back from position 0.
            var result = new byte[enc.Size];
            enc.Seek(0);
            await enc.ReadAsync(result.AsBuffer(), (uint)result.Length, InputStreamOptions.None);
            return result;
        }
        catch (Exception) { return null; } // не удалось перекодировать — вызывающий возьмёт байты как есть
    }

    /// <summary>Меню фотографии: «Скопировать в буфер» и «В фотоальбом в подарок».</summary>
    public static void ShowMenu(FrameworkElement target, Windows.Foundation.Point at, string id, bool isVideo)
    {
        var flyout = new MenuFlyout();
        var copy = new MenuFlyoutItem
        {
            Text = isVideo ? "Видео нельзя скопировать в буфер" : "Скопировать в буфер обмена",
            Icon = new FontIcon { Glyph = "\uE8C8" },
            IsEnabled = !isVideo,
        };
        copy.Click += async (_, _) =>
        {
            // The XamlRoot is captured before the await so that every toast attaches to the same
            // root.
            var root = target.XamlRoot;
            // A duration of 0 leaves this toast open until the next toast closes it.
            Toast(root, "Копируем фото…", 0);
            try { await PhotoClipboard.CopyAsync(id); Toast(root, "Фото скопировано — вставьте его (Ctrl+V) в сообщение, документ или папку", 2600); }
            catch (Exception ex) { Toast(root, "Не удалось скопировать: " + ex.Message, 4000); }
        };
        flyout.Items.Add(copy);
        if (!isVideo)
        {
            // The label and icon reflect the gift state at the moment the menu opens; Toggle then
            // flips that state on click.
            var picked = GiftPicks.Contains(id);
            var gift = new MenuFlyoutItem { Text = picked ? "Убрать из фотоальбома в подарок" : "В фотоальбом в подарок (двойной щелчок)", Icon = new FontIcon { Glyph = picked ? "\uE738" : "\uE8B9" } };
            gift.Click += (_, _) => Toast(target.XamlRoot, GiftPicks.Message(GiftPicks.Toggle(id)), 2600);
            flyout.Items.Add(gift);
        }
        flyout.ShowAt(target, at);
    }

    private static Popup? _toast;
    public static void Toast(XamlRoot root, string text, int ms)
    {
        // Closing the previous popup means only one toast is ever visible.
        _toast?.SetValue(Popup.IsOpenProperty, false);
        var border = new Border
        {
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 10, 16, 10),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 },
        };
        var popup = new Popup { XamlRoot = root, Child = border, IsLightDismissEnabled = false };
        // Тост — не окно: наследует тему модалки/окна, а не Light у Popup по умолчанию (была «молочная» плашка в тёмной теме).
        if (root.Content is FrameworkElement fe) popup.RequestedTheme = fe.ActualTheme;
        border.Loaded += (_, _) => // ширина тоста известна только после верстки
        {
            // This centers the toast horizontally: with a root width of 1000 and a border width of
            // 400, the offset is 300. It sits 36 pixels above the bottom edge.
            popup.HorizontalOffset = (root.Size.Width - border.ActualWidth) / 2;
            popup.VerticalOffset = root.Size.Height - border.ActualHeight - 36;
        };
        _toast = popup;
        popup.IsOpen = true;
        if (ms > 0)
        {
            // The timer belongs to the UI thread's dispatcher queue, so Tick can close the popup
            // directly.
            var timer = root.Content.DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(ms);
            timer.IsRepeating = false;
            // The timer closes its own popup, not _toast, so a newer toast is never closed early.
            timer.Tick += (_, _) => popup.IsOpen = false;
            timer.Start();
        }
    }
}
