/*
 * Loads preview images for files on disk and queues marked photos for upload to an Immich server.
 * LoadPictureAsync first decodes the file directly and, if that throws, falls back to the Windows
 * shell thumbnail. Upload_Click collects the marked files and shows a dialog with three album
 * modes. From the chosen mode it builds batches, each pairing a list of paths with an optional
 * album id. It then passes the batches to the upload service and opens UploadPage when anything
 * was queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Finder;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace PhotoDesk.Views;

public sealed partial class FinderPage : Page
{
    // --- загрузка превью файла по пути ---
    private static async Task<ImageSource?> LoadPictureAsync(string path, int width)
    {
        // 1) Пробуем загрузить изображение напрямую из файла
        try
        {
            // The logical-pixel DecodePixelWidth makes the bitmap decode at the requested display
            // width rather than at the photo's full resolution.
            var bmp = new BitmapImage { DecodePixelWidth = width, DecodePixelType = DecodePixelType.Logical };
            // FileShare.ReadWrite lets the file open even while another process holds it for
            // writing, and the await using keeps the stream alive until SetSourceAsync finishes.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, true);
            await bmp.SetSourceAsync(stream.AsRandomAccessStream());
            return bmp;
        }
        catch { }

        // 2) Если не получилось, пробуем через миниатюру Windows
        try
        {
            // Reached only when the direct decode threw, since that exception is swallowed.
            var file = await StorageFile.GetFileFromPathAsync(path);
            // The requested size is capped at 1024, so a width of 2000 asks for a 1024-pixel
            // thumbnail.
            using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem,
                (uint)Math.Min(width, 1024), ThumbnailOptions.ResizeThumbnail);
            // A thumbnail of any other type is rejected, so the method falls through to null.
            if (thumb != null && thumb.Type == ThumbnailType.Image)
            {
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(thumb);
                return bmp;
            }
        }
        catch { }

        return null; // файл недоступен
    }

    // --- загрузка отмеченных фото в Immich ---
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // With nothing marked the handler returns before any dialog appears.
        var marked = _all.Where(IsMarked).ToList();
        if (marked.Count == 0) return;

        var now = DateTime.Now;
        var groups = marked.GroupBy(f => f.Folder, StringComparer.OrdinalIgnoreCase).ToList();
        // Folders whose AlbumNameFor result is null are left out, and names differing only in case
        // count once.
        int albumCount = groups.Select(g => AlbumNameFor(g.Key)).Where(n => n != null)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Min and Max below cannot fail on an empty list, because marked was checked to be
        // non-empty.
        var years = marked.Select(f => YearOf(f, now)).ToList();
        int fromName = marked.Count(f => DateFromName(f, now));
        string oneAlbum = $"Найдено на дисках {now:yyyy-MM-dd}";

        var albumMode = new RadioButtons { Header = "Альбомы" };
        albumMode.Items.Add($"По именам папок — {albumCount} {Ru.Plural(albumCount, "альбом", "альбома", "альбомов")}; из папок вроде DCIM и «Загрузки» — без альбома");
        albumMode.Items.Add("Всё в один альбом «" + oneAlbum + "»");
        albumMode.Items.Add("Без альбомов");
        // Indexes 0, 1 and 2 are what the SelectedIndex checks after the dialog rely on.
        albumMode.SelectedIndex = 0;

        var dateFromName = new CheckBox
        {
            Content = "Если в файле нет даты — брать её из имени файла (" + Ru.Photos(fromName) + ")",
            IsChecked = true,
            Visibility = Ui.Visible(fromName > 0)
        };

        var panel = new StackPanel { Spacing = 12, MaxWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{SizeText(marked.Sum(f => f.Size))} · {groups.Count} {Ru.Plural(groups.Count, "папка", "папки", "папок")} · {years.Min()}–{years.Max()}",
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        panel.Children.Add(albumMode);
        panel.Children.Add(dateFromName);
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            Text = "Файлы на диске не меняются и не удаляются. Перед отправкой каждое фото ещё раз сверяется с библиотекой, копии не загрузятся."
        });

        var dialog = new ContentDialog
        {
            Title = "Загрузить " + Ru.Photos(marked.Count) + " в Immich",
            Content = panel,
            PrimaryButtonText = "Загрузить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Cancel or any other dismissal ends the handler without side effects.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Demo mode forces a null client, so it always takes the no-connection path.
        var client = DemoMode.IsOn ? null : AppServices.Connection.Client;
        if (client == null)
        {
            StatusText.Text = "Загрузить можно, когда есть связь с сервером Immich.";
            return;
        }

        // Disabling the button blocks a second click during the awaits, and the finally block
        // re-enables it even after an error.
        UploadButton.IsEnabled = false;
        StatusText.Text = "Ставим фото в очередь загрузки…";
        try
        {
            // A null album id in a batch means those paths get no album.
            var batches = new List<(IReadOnlyList<string>, string?)>();
            if (albumMode.SelectedIndex == 2)
            {
                batches.Add((marked.Select(f => f.Path).ToList(), null));
            }
            else
            {
                // Only non-shared albums are used, and when names collide case-insensitively the
                // first album's Id wins; this one dictionary serves every lookup in this click.
                var albums = (await AppServices.Library.GetAlbumsAsync())
                    .Where(a => !a.Shared)
                    .GroupBy(a => a.AlbumName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

                Task<string> AlbumIdAsync(string name) => EnsureAlbumAsync(client, albums, name);

                if (albumMode.SelectedIndex == 1)
                {
                    batches.Add((marked.Select(f => f.Path).ToList(), await AlbumIdAsync(oneAlbum)));
                }
                else
                {
                    foreach (var g in groups)
                    {
                        // Mode 0 makes one batch per folder, resolving album ids one at a time;
                        // two folders that map to the same name look up the same name twice.
                        batches.Add((g.Select(f => f.Path).ToList(),
                            AlbumNameFor(g.Key) is string name ? await AlbumIdAsync(name) : null));
                    }
                }
            }

            // A result of 0 is reported as the photos already being in the queue, and navigation
            // happens only for a positive count.
            int queued = await AppServices.Upload.AddFoundAsync(batches, dateFromName.IsChecked == true);
            StatusText.Text = queued > 0
                ? "В очередь загрузки поставлено " + Ru.Photos(queued) + ": ход загрузки — в разделе «Загрузка»."
                : "Эти фото уже стоят в очереди загрузки.";
            if (queued > 0)
                Frame.Navigate(typeof(UploadPage));
        }
        catch (Exception ex)
        {
            // Failures while looking up albums land here too, before anything is handed to the
            // upload service.
            StatusText.Text = "Не удалось начать загрузку: " + ex.Message;
        }
        finally
        {
            UploadButton.IsEnabled = true;
        }
    }
}
