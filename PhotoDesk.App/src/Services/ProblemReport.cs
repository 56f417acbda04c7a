/*
 * Builds a zip on the user's desktop that holds a text summary of version, system, settings,
 * connection, library and service state, plus the tail of the crash log when one exists. Create
 * opens the archive, adds the summary from Describe, then adds the log read through ReadShared.
 * Add writes each entry as UTF-8 with a byte-order mark. ProxyFor and CountFiles catch their own
 * exceptions and return a marker string, so one failing probe does not stop the summary.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Services;

/// <summary>
/// Собирает архив с журналом и сведениями о системе — чтобы пользователь мог приложить его к обращению.
/// </summary>
public static class ProblemReport
{
    public static string Create()
    {
        // The name only has minute precision, so two reports made within the same minute share one
        // path.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"PhotoDesk-отчёт-{DateTime.Now:yyyy-MM-dd-HHmm}.zip");
        // ZipArchiveMode.Create refuses an existing file, so a report left from the same minute is
        // deleted first.
        if (File.Exists(path)) File.Delete(path);

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "сведения.txt", Describe());
        if (File.Exists(App.CrashLogPath))
        {
            var log = ReadShared(App.CrashLogPath);
            // Only the last 2,000,000 characters are kept. For example, a 2,500,000-character log
            // loses its first 500,000 characters.
            Add(zip, "crash.log", log.Length <= 2_000_000 ? log : log[^2_000_000..]);
        }
        return path;
    }

    private static string Describe()
    {
        var s = AppServices.Settings.Current;
        var conn = AppServices.Connection;
        var library = AppServices.Library;
        var b = new System.Text.StringBuilder();
        b.AppendLine($"PhotoDesk {UpdateService.CurrentText}{(DemoMode.IsOn ? " (демо)" : "")}");
        b.AppendLine($"Время: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        b.AppendLine($"Windows: {Environment.OSVersion.VersionString}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit");
        b.AppendLine($"Папка программы: {AppContext.BaseDirectory}");
        b.AppendLine($"Папка данных: {PhotoDesk.Core.Settings.SettingsStore.DataDir}");
        b.AppendLine();
        b.AppendLine($"Адрес в локальной сети: {s.LocalUrl}");
        b.AppendLine($"Адрес в интернете: {s.ExternalUrl}");
        b.AppendLine($"Подключение: {conn.Route}, Immich {conn.ServerVersion}");
        b.AppendLine($"Пользователь: {conn.User?.Email ?? s.Email}");
        b.AppendLine($"Вход по паролю: {AppServices.Settings.GetCredentials().CanSync}");
        b.AppendLine($"Библиотека: данные {(library.HasData ? "есть" : "нет")}, состояние {library.Activity}, ошибка: {library.LastError ?? "—"}");
        b.AppendLine($"Загрузка идёт: {AppServices.Upload.IsRunning}, резервное копирование идёт: {AppServices.Backup.IsRunning}");
        b.AppendLine($"Прокси: локальная сеть — {ProxyFor(s.LocalUrl)}, интернет — {ProxyFor(s.ExternalUrl)}");
        b.AppendLine($"Кэш миниатюр: {CountFiles("thumbs")} файлов, превью: {CountFiles("previews")}");
        b.AppendLine($"Кодек WebP в Windows: {(WebPSupport.SystemDecodes ? "есть" : "нет")} (WebP открывает встроенный декодер)");
        b.AppendLine($"Тема: {s.Theme}; следить за папками: {s.WatchedFolders.Count}; папка копий: {s.BackupFolder ?? "—"}");
        return b.ToString();
    }

    private static string ProxyFor(string url)
    {
        try
        {
            // An empty address is answered before the Uri constructor, which would throw on it.
            // Other unparsable text ends in the catch as "? " plus the message.
            if (string.IsNullOrWhiteSpace(url)) return "—";
            var uri = new Uri(url);
            // A bypassed address and a null proxy both report "нет".
            return HttpClient.DefaultProxy.IsBypassed(uri) ? "нет" : HttpClient.DefaultProxy.GetProxy(uri)?.ToString() ?? "нет";
        }
        catch (Exception ex) { return "? " + ex.Message; }
    }

    private static string CountFiles(string folder)
    {
        try
        {
            var dir = Path.Combine(AppServices.Media.RootDir, folder);
            // Subfolders are counted too, and N0 adds the current culture's group separators. A
            // missing folder gives "0".
            return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count().ToString("N0") : "0";
        }
        catch (Exception) { return "?"; }
    }

    /// <summary>Читает файл, в который может писать приложение, — не занимая его.</summary>
    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the log be opened while the app still holds it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }

    private static void Add(ZipArchive zip, string name, string content)
    {
        // The writer must be disposed to flush and close this entry before the next CreateEntry,
        // because a Create-mode archive allows only one open entry at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new System.Text.UTF8Encoding(true));
        writer.Write(content);
    }
}
