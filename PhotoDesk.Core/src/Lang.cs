using System.Globalization;
using System.Text.Json;

namespace PhotoDesk.Core;

/// <summary>
/// Russian UI by default. English is the dictionary: every string is written in
/// Russian at its call site, and <see cref="T"/> resolves it through
/// Strings/en.json, falling back to the Russian text itself for anything not
/// yet translated — so switching languages never leaves a string untranslated
/// as an empty key.
/// </summary>
public static class Lang
{
    /// <summary>
    /// These values are the preferences accepted by Set. Any other string behaves like System.
    /// </summary>
    public const string System = "system";
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// Until Set runs, the UI is Russian.
    /// </summary>
    public static bool IsRussian { get; private set; } = true;

    public static string Code => IsRussian ? Russian : English;

    public static CultureInfo Culture => IsRussian ? RussianCulture : EnglishCulture;

    private static readonly CultureInfo RussianCulture = new("ru-RU");
    private static readonly CultureInfo EnglishCulture = new("en-US");

    /// <summary>
    /// en.json is read once, on first use of T in English mode. Staying Russian never loads it.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> EnglishText =
        new(LoadEnglish);

    /// <summary>
    /// Applies a preference: <see cref="Russian"/> or <see cref="English"/>, or
    /// <see cref="System"/> to follow the computer's own interface language.
    /// </summary>
    public static void Set(string preference)
    {
        // The System preference counts as Russian only when the OS UI language is Russian. Every
        // other language falls to English.
        IsRussian = preference switch
        {
            Russian => true,
            English => false,
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Russian,
        };

        var culture = Culture;
        // The defaults cover threads started later, and the current-thread settings cover this
        // one. Both are needed so formatting stays the same everywhere.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    /// <summary>The English translation of a Russian string; the string itself if none exists.</summary>
    public static string T(string russian) =>
        !IsRussian && EnglishText.Value.TryGetValue(russian, out var english) ? english : russian;

    /// <summary>A localized format string, with the culture's own numbers and plurals.</summary>
    public static string F(string russian, params object[] args) =>
        string.Format(Culture, T(russian), args);

    /// <summary>Picks one of two strings for the current language.</summary>
    public static string Pick(string russian, string english) => IsRussian ? russian : english;

    private static Dictionary<string, string> LoadEnglish()
    {
        using var stream = global::System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("PhotoDesk.Core.Strings.en.json");
        // A missing resource leaves English mode showing the Russian strings, with no error.
        if (stream is null)
            return [];

        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
