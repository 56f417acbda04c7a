/*
 * Checks a JSON manifest at the configured update address and installs a newer build. CheckAsync
 * returns null when no address is set or demo mode is on. Otherwise it sends the running version
 * as a query parameter, accepts only a strictly higher manifest version, and resolves a relative
 * installer address against the manifest address. InstallAsync then downloads that installer to a
 * temp folder with progress, verifies its SHA-256 when the manifest gives one, and starts it with
 * /update and the current process id.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;

using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

/// <summary>Манифест обновления: версия, адрес установщика (может быть относительным),
/// sha256, размер и заметки.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>
/// Собранная программа несёт свою версию в сборке — по ней и сравнение.
/// Файл обновления — установщик, запускаемый с ключом /update.
/// </summary>
public sealed class UpdateService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Falls back to 0.0 when the assembly has no version, so any parsable manifest version counts
    /// as newer.
    /// </summary>
    public static Version Current { get; } =
        typeof(App).Assembly.GetName().Version ?? new Version(0, 0);

    public static string CurrentText => $"{Current.Major}.{Current.Minor}.{Current.Build}";
    public bool IsConfigured => AppDefaults.Current.UpdateUrl.Length > 0 && !DemoMode.IsOn;

    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var url = AppDefaults.Current.UpdateUrl;
        // Текущая версия — в самом адресе.
        var info = await Http.GetFromJsonAsync<UpdateInfo>(
            url + (url.Contains('?') ? "&" : "?") + "v=" + CurrentText, ct);
        // A missing or unparsable version, a version that is not newer, or an empty installer
        // address all mean no update.
        if (info is null || !Version.TryParse(info.Version, out var version)
            || version <= Current || info.Url.Length == 0) return null;
        // Относительный адрес — к адресу манифеста.
        info.Url = new Uri(new Uri(url), info.Url).ToString();
        return info;
    }

    /// <summary>Скачивает установщик во временную папку, сверяет sha256 и запускает его
    /// с ключом /update и номером текущего процесса.</summary>
    public async Task InstallAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(Path.GetTempPath(), "PhotoDesk-update");
        Directory.CreateDirectory(dir);
        // Downloading the same version again overwrites the same file.
        var path = Path.Combine(dir, "PhotoDesk-Setup-" + info.Version + ".exe");
        using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Content-Length is used first and the manifest size second; with neither, no progress
            // is reported.
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buffer = new byte[65536];
            long done = 0;
            for (int n; (n = await src.ReadAsync(buffer, ct)) > 0;)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        // If the manifest has no hash, the file is launched without any hash comparison.
        if (info.Sha256.Length > 0)
        {
            await using var f = File.OpenRead(path);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidOperationException("Файл обновления повреждён при загрузке. Попробуйте ещё раз.");
            }
        }

        // The method returns as soon as the installer has started.
        Process.Start(new ProcessStartInfo(path,
            $"/update /pid={Environment.ProcessId}")
        { UseShellExecute = true });
    }
}
