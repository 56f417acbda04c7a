/*
 * Loads and saves app settings as indented JSON in a data folder. The access token, API key and
 * gift album key are kept in Current as base64 text of DPAPI-encrypted bytes tied to the current
 * Windows user, and are decrypted only on read. Setters change memory alone until Save writes the
 * file, and getters see stored values only after Load.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PhotoDesk.Core.Immich;

namespace PhotoDesk.Core.Settings;

/// <summary>Saved window state, for restoring the layout across sessions.</summary>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);

/// <summary>
/// Ui settings persisted to %LocalAppData%\PhotoDesk\settings.json.
/// Tokens are stored encrypted with the current user DPAPI key.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// A non-empty PHOTODESK_DATA variable wins; otherwise demo mode gets its own folder, apart
    /// from normal settings.
    /// </summary>
    public static string DataDir { get; } = Environment.GetEnvironmentVariable("PHOTODESK_DATA") is { Length: > 0 } over
        ? over
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Demo.DemoMode.IsOn ? "PhotoDesk-Demo" : "PhotoDesk");
    private static string FilePath => Path.Combine(DataDir, "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public AppSettings Current { get; private set; } = new();

    public AppSettings Load()
    {
        // A malformed file must not prevent startup - fall back to defaults.
        try
        {
            // With no file, Current keeps its value; a file holding JSON null yields defaults.
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (JsonException)
        {
            Current = new();
        }
        return Current;
    }

    public void Save()
    {
        // Needed on first save, when the folder may not exist yet.
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
    }

    public ImmichCredentials GetCredentials() => new(
        Unprotect(Current.ProtectedAccessToken),
        Unprotect(Current.ProtectedApiKey));

    /// <summary>
    /// Null clears the token, but unlike the two keys an empty or padded token is encrypted as
    /// given.
    /// </summary>
    public void SetAccessToken(string? token) =>
        Current.ProtectedAccessToken = token is null ? null : Protect(token);

    public void SetApiKey(string? key) =>
        Current.ProtectedApiKey = string.IsNullOrWhiteSpace(key) ? null : Protect(key.Trim());

    public string? GetGiftAlbumKey() => Unprotect(Current.ProtectedGiftAlbumKey);

    public void SetGiftAlbumKey(string? key) =>
        Current.ProtectedGiftAlbumKey = string.IsNullOrWhiteSpace(key) ? null : Protect(key.Trim());

    private static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Values encrypted for another user, or text that is not base64, end up here.
            return null; // Unreadable secret - treat as not set.
        }
    }
}
