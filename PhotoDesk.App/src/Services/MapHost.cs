/*
 * Hosts a WebView2 map page and wires it to the app. InitAsync creates the WebView2 environment
 * under the app data folder and maps the bundled Assets folder to a virtual host. It also
 * intercepts requests to the cache host so thumbnails are served from the media service. Page
 * messages are routed: mouse side-button messages become window back/forward navigation, and all
 * others go to the caller. Open loads the page with the settings key in its fragment, and
 * SendPointsAsync posts the library's map points to the page. A second InitAsync call on a ready
 * view only reopens the page and does not register the handlers again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>
/// Встроенная в WebView2 страница PhotoDesk с картой Яндекса.
///
/// Превью фотографий для маркеров отдаются через виртуальный хост `photodesk.cache`,
/// запросы к нему перехватываются в `WebResourceRequested`.
/// </summary>
public static class MapHost
{
    private const string AppHost = "photodesk.app";
    private const string CacheHost = "photodesk.cache";

    /// <summary>
    /// The message depends on whether a key is set: an empty trimmed key gets a hint about the
    /// internet connection only.
    /// </summary>
    public static string NotLoadedText => Key.Length == 0
        ? "Не удалось загрузить карту. Для подложки карты нужен интернет."
        : "Не удалось загрузить Яндекс Карты. Проверьте интернет и ключ в «Настройках», раздел «Карта».";

    /// <summary>Текст не открывшейся карты: сообщение страницы плюс подсказка про ключ.</summary>
    public static string ErrorText(JsonElement message)
    {
        var text = message.TryGetProperty("text", out var t) ? t.GetString() : null;
        // Trailing periods are trimmed so the sentence ends with exactly one; for example, text
        // "Invalid key." gives ": Invalid key.", and a missing or empty text gives just ".".
        var detail = string.IsNullOrEmpty(text) ? "." : ": " + text.TrimEnd('.') + ".";

        return "Яндекс Карты не открылись" + detail + " Проверьте ключ в «Настройках», раздел «Карта».";
    }

    /// <summary>Ключ API Яндекс Карт из настроек.</summary>
    public static string Key => AppServices.Settings.Current.YandexMapsKey.Trim();


    /// <summary>
    /// Accepts only 8 to 64 hex digits or dashes, so segments such as ".." or names with other
    /// characters get a 404 without reaching the media service.
    /// </summary>
    static readonly Regex AssetId = new("^[0-9a-fA-F-]{8,64}$", RegexOptions.Compiled);

    /// <summary>
    /// Раздает превью фотографий для карты по адресу
    /// `https://photodesk.cache/<id>`.
    /// </summary>
    static async void ServeThumbnail(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // Only the last path segment is used as the asset id, and a query string is not part of
        // AbsolutePath.
        var id = Path.GetFileName(new Uri(args.Request.Uri).AbsolutePath);
        if (!AssetId.IsMatch(id))
        {
            args.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");

            return;
        }

        // The deferral keeps the request open across the await, and Complete in finally releases
        // it on every path, including failures.
        var d = args.GetDeferral();
        try
        {
            var b = await AppServices.Media.GetAsync(id, MediaKind.Thumbnail);
            // Null or empty bytes and any exception both become a 404, so the page sees a missing
            // image rather than an error.
            args.Response = b is { Length: > 0 }
                ? core.Environment.CreateWebResourceResponse(
                    new MemoryStream(b).AsRandomAccessStream(), 200, "OK",
                    $"Content-Type: {ImageType(b)}\nCache-Control: max-age=3600")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        catch (Exception)
        {
            args.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        finally
        {
            d.Complete();
        }
    }

    /// <summary>
    /// Checks the leading bytes: the RIFF/WEBP positions mean WebP, the start of the PNG signature
    /// means PNG, and anything else falls back to JPEG.
    /// </summary>
    private static string ImageType(byte[] b)
        => b.Length > 12 && b[0] == 'R' && b[8] == 'W' ? "image/webp"
         : b.Length > 3 && b[0] == 0x89 && b[1] == 'P' ? "image/png" : "image/jpeg";

    private static void Open(CoreWebView2 core)
    {
        // ключ передается во фрагменте адреса
        core.Navigate($"https://{AppHost}/map.html#{Uri.EscapeDataString(Key)}");
    }

    /// <summary>
    /// Each point is sent as [id, lat, lon] with coordinates rounded to six decimals. If the core
    /// is not created yet, nothing is posted, but the count is still returned.
    /// </summary>
    public static async Task<int> SendPointsAsync(WebView2 view)
    {
        var points = await AppServices.Library.GetMapPointsAsync();
        var json = JsonSerializer.Serialize(new
        {
            points = points.Select(p => new object[] { p.Id, Math.Round(p.Lat, 6), Math.Round(p.Lon, 6) }),
        });
        view.CoreWebView2?.PostWebMessageAsJson(json);

        return points.Count;
    }

    /// <summary>
    /// Готовит WebView2 и открывает карту; если WebView2 уже готов, только открывает карту.
    /// Возвращает текст ошибки либо `null`.
    /// </summary>
    public static async Task<string?> InitAsync(WebView2 view, Action<JsonElement> onMessage)
    {
        // The handlers were attached on the first run, so only navigation is repeated here.
        if (view.CoreWebView2 is { } existing)
        {
            Open(existing);
            return null;
        }

        try
        {
            var env = await CoreWebView2Environment.CreateWithOptionsAsync(
                "", Path.Combine(SettingsStore.DataDir, "WebView2"), new CoreWebView2EnvironmentOptions());
            await view.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // Any failure while creating the environment is returned as user-facing text instead
            // of being thrown.
            return "Для карты нужен компонент Microsoft Edge WebView2. " + ex.Message;
        }

        var core = view.CoreWebView2!;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.SetVirtualHostNameToFolderMapping(AppHost, Path.Combine(AppContext.BaseDirectory, "Assets"),
            CoreWebView2HostResourceAccessKind.Allow);
        // Only the cache host is filtered, because the app host is served through the folder
        // mapping.
        core.AddWebResourceRequestedFilter($"https://{CacheHost}/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => ServeThumbnail(core, args);

        // Боковые кнопки мыши (назад/вперед) на странице карты передаются окну для навигации
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.addEventListener('mouseup', e => {\n" +
            "    if (e.button !== 3 && e.button !== 4) return;\n" +
            "    e.preventDefault();\n" +
            "    window.chrome.webview.postMessage({ type: e.button === 3 ? 'nav-back' : 'nav-forward' });\n" +
            "}, true);");

        // Messages that are not objects or have no type are still forwarded. Clone is needed
        // because the parsed document is disposed when the handler returns.
        core.WebMessageReceived += (_, args) =>
        {
            using var doc = JsonDocument.Parse(args.WebMessageAsJson);
            var type = doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == "nav-back")
            {
                App.Window?.GoBack();

                return;
            }
            if (type == "nav-forward")
            {
                App.Window?.GoForward();

                return;
            }

            onMessage(doc.RootElement.Clone());
        };

        Open(core);
        return null;
    }
}
