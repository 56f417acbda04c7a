/*
 * Applies rotation and crop edits to a photo on the server, then waits for the server to rebuild
 * the thumbnail before refreshing cached media and raising AssetEdited. GetStateAsync reads the
 * photo size and its current edits, RotateAsync and SetCropAsync derive a new EditState from them,
 * and both hand it to SaveAsync. SaveAsync hashes the cached thumbnail before writing, sends or
 * removes the edits, invalidates the media cache and starts polling in the background without
 * awaiting it. In demo mode nothing is sent and the event fires at once.
 */
using System.Security.Cryptography;
using Microsoft.UI.Dispatching;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Services;

/// <summary>
/// Правки фото на сервере — те же, что умеет веб-интерфейс Immich: крупный поворот
/// и обрезка.
/// </summary>
public static class EditService
{
    /// <summary>
    /// Demo mode counts as available even when there is no server client.
    /// </summary>
    public static bool IsAvailable => AppServices.Connection.Client is not null || DemoMode.IsOn;

    public static event Action<string>? AssetEdited;

    public static async Task<(EditState State, int Width, int Height)> GetStateAsync(string id)
    {
        var (width, height) = await GetSizeAsync(id);
        // In demo mode the state is parsed from an empty edit list, so it always starts with no
        // edits.
        if (DemoMode.IsOn)
            return (EditState.Parse(Array.Empty<(string, System.Text.Json.JsonElement)>(), width, height), width, height);
        var edits = await RequireClient().GetEditsAsync(id);
        return (EditState.Parse(edits, width, height), width, height);
    }

    public static async Task RotateAsync(string id, int degrees)
    {
        var (state, width, height) = await GetStateAsync(id);
        if (state.HasUnsupported)
            throw new InvalidOperationException("У фото есть правки из веб-интерфейса Immich (отражение), которые PhotoDesk не умеет менять.");
        await SaveAsync(id, state.Rotate(degrees), width, height);
    }

    public static async Task SetCropAsync(string id, EditState current, NormRect? crop, int width, int height)
    {
        // A crop that covers the whole image is stored as no crop at all.
        var state = current with { Crop = crop is { IsFull: true } ? null : crop };
        await SaveAsync(id, state, width, height);
    }

    private static async Task SaveAsync(string id, EditState state, int width, int height)
    {
        if (DemoMode.IsOn)
        {
            AssetEdited?.Invoke(id);
            return;
        }
        var client = RequireClient();
        // The hash is taken before saving so that polling can tell when the server's new thumbnail
        // has replaced the cached one.
        var before = await ReadCachedHashAsync(id);
        // An empty state removes every edit instead of sending an empty list.
        if (state.IsEmpty)
            await client.RemoveEditsAsync(id);
        else
            await client.SetEditsAsync(id, state.ToEdits(width, height));
        AppServices.Media.Invalidate(id);
        // The dispatcher queue is captured here on the calling thread so the event can later be
        // raised on it; it is null when this thread has no queue.
        _ = RefreshWhenReadyAsync(id, before, DispatcherQueue.GetForCurrentThread());
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);
    private const int PollAttempts = 10;

    /// <summary>
    /// Сервер пересоздаёт миниатюру после правки не сразу. Опрос, пока миниатюра
    /// не сменится, затем обновляется и превью.
    /// </summary>
    private static async Task RefreshWhenReadyAsync(string id, string? before, DispatcherQueue? ui)
    {
        for (var attempt = 0; attempt < PollAttempts; attempt++)
        {
            await Task.Delay(PollInterval);
            var thumb = await AppServices.Media.RefreshAsync(id, MediaKind.Thumbnail);
            // A poll is skipped when no thumbnail comes back, or when the hash still matches the
            // old one. On the last attempt a matching hash no longer causes a skip, so the preview
            // is refreshed anyway. With 10 attempts at 1.5 s each, the wait lasts at most about 15
            // s.
            if (thumb is null || before is not null && Hash(thumb) == before && attempt != PollAttempts - 1)
                continue;
            await AppServices.Media.RefreshAsync(id, MediaKind.Preview);
            break;
        }
        // The event fires whether or not the thumbnail changed.
        if (ui is null)
            AssetEdited?.Invoke(id);
        else
            ui.TryEnqueue(() => AssetEdited?.Invoke(id));
    }

    private static async Task<(int Width, int Height)> GetSizeAsync(string id)
    {
        var detail = await AppServices.Library.GetAssetDetailAsync(id)
            ?? throw new InvalidOperationException("Не удалось получить сведения о фото.");
        if (detail.Width is > 0 && detail.Height is > 0)
            return (detail.Width.Value, detail.Height.Value);
        var exif = detail.ExifInfo;
        if (exif?.ExifImageWidth is > 0 && exif.ExifImageHeight is > 0)
        {
            // EXIF orientations 5 to 8 involve a quarter turn, so the stored width and height are
            // swapped.
            var swap = exif.Orientation is "5" or "6" or "7" or "8";
            return swap ? (exif.ExifImageHeight.Value, exif.ExifImageWidth.Value)
                        : (exif.ExifImageWidth.Value, exif.ExifImageHeight.Value);
        }
        throw new InvalidOperationException("Неизвестен размер фото.");
    }

    private static ImmichClient RequireClient()
        => AppServices.Connection.Client
           ?? throw new InvalidOperationException("Поворот и обрезка работают только при подключении к серверу.");

    private static async Task<string?> ReadCachedHashAsync(string id)
    {
        var bytes = await AppServices.Media.GetAsync(id, MediaKind.Thumbnail);
        return bytes is null ? null : Hash(bytes);
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA1.HashData(bytes));
}
