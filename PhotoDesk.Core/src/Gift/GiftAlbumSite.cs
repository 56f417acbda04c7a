using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Core.Gift;

/// <summary>
/// Сайт фотоальбомов-подарков: готовая папка альбома заливается туда под случайным id и
/// открывается по публичной ссылке. Загрузить и удалить можно только с ключом загрузки.
/// </summary>
/// <remarks>
/// Protocol: <c>PUT {site}/{id}/{path}</c> stores one file of the album, <c>DELETE {site}/{id}</c>
/// removes the whole album, both with the key in the <c>X-Upload-Key</c> header;
/// <c>GET {site}/{id}/{path}</c> serves the files to anyone, <c>{site}/{id}/</c> being its index.html.
/// The site's address is <see cref="AppDefaults.GiftAlbumUrl"/>.
/// </remarks>
public sealed class GiftAlbumSite(string uploadKey)
{
    public const string KeyHeader = "X-Upload-Key";

    private static readonly HttpClient Http = new();

    private static string Site => AppDefaults.Current.GiftAlbumUrl.TrimEnd('/');

    /// <summary>Id that is the album's link: 16 letters and digits, so it can't be guessed.</summary>
    public static string NewId() => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 16);

    public static string PublicUrl(string id) => $"{Site}/{id}/";

    /// <summary>Name of photo number <paramref name="number"/> (from 1) in p/ and t/; the album page builds the same name from "n".</summary>
    public static string FileName(int number) => $"{number}.jpg";

    /// <summary>Uploads every file of the folder, subfolders included, reporting files done of total.</summary>
    public async Task UploadAsync(string id, string folder, IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        progress?.Report((0, files.Length));
        for (var i = 0; i < files.Length; i++)
        {
            var path = string.Join('/', Path.GetRelativePath(folder, files[i])
                .Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
            await using var stream = File.OpenRead(files[i]);
            using var request = Request(HttpMethod.Put, $"{Site}/{id}/{path}");
            request.Content = new StreamContent(stream);
            using var response = await Http.SendAsync(request, ct);
            Check(response, Path.GetFileName(files[i]));
            progress?.Report((i + 1, files.Length));
        }
    }

    /// <summary>An album the site no longer has counts as deleted.</summary>
    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Delete, $"{Site}/{id}");
        using var response = await Http.SendAsync(request, ct);
        if (response.StatusCode != HttpStatusCode.NotFound) Check(response, null);
    }

    private HttpRequestMessage Request(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Add(KeyHeader, uploadKey);
        return request;
    }

    private static void Check(HttpResponseMessage response, string? file)
    {
        if (response.IsSuccessStatusCode) return;
        throw new GiftAlbumSiteException(response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "Сайт не принял ключ загрузки. Проверьте его в «Параметрах», раздел «Фотоальбомы».",
            HttpStatusCode.RequestEntityTooLarge => $"Файл «{file}» слишком большой для сайта.",
            _ => $"Сайт фотоальбомов ответил ошибкой {(int)response.StatusCode} {response.ReasonPhrase}.",
        });
    }
}

/// <summary>Отказ сайта фотоальбомов, с текстом для пользователя.</summary>
public sealed class GiftAlbumSiteException(string message) : Exception(message);
