/*
 * Scores a found photo from 0 to 100 for how likely it is personal. Scoring starts at 50, and each
 * signal adds or removes points and records a reason marked by its sign. Context must be built
 * once from the whole scan before Assess is called, because copy counts and folder camera shares
 * depend on every file. Lane then turns the score into Personal, Question or Spam against a
 * strictness threshold.
 */
using System.Text.RegularExpressions;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Core.Finder;

/// <summary>Полезная ли эта фотография <b>мне</b> — совсем не то же, что хорошая.</summary>
public sealed record PersonalAssessment(int Score, IReadOnlyList<ScoreReason> Reasons);

/// <summary>
/// Словаря «плохих слов» здесь нет, и не должно появиться. <c>photomix-canon.jpg</c> — имя
/// такое же, как у своего снимка; <c>IMG_0123.jpg</c> — имя из интернета. Поэтому
/// смысл только в <b>сочетании</b>: данные камеры + оригинальный размер + прислали один раз
/// → личное; квадратный размер + прислали много раз → спам.
/// </summary>
public static class PersonalScore
{
    /// <summary>
    /// Needs a known prefix, an optional underscore or dash, then a digit, so "IMG_0123" and
    /// "DSC0001" match but "IMG_party" does not.
    /// </summary>
    private static readonly Regex CameraName = new(
        @"^(IMG|VID|PXL|DSC|DSCN|DSCF|DJI|GOPR|GH\d|SAM|MVIMG|PANO|BURST|P\d{7}|_DSC|DCIM|CIMG|PICT|HPIM|IMGP|SDC|KIF)[_\-]?\d",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Covers long hex names, GUID-like starts, long digit runs with optional numeric and letter
    /// suffixes, generic download names with an optional "(n)", and -min, _large and _orig endings.
    /// </summary>
    private static readonly Regex WebName = new(
        @"^[0-9a-f]{16,}$|^[0-9a-f]{8}-[0-9a-f]{4}-|^\d{9,}(_\d+)*(_[a-z])?$" +
        @"|^(image|images|img|unnamed|download|photo|scaled|maxresdefault|hqdefault|i)(\s?\(\d+\))?$" +
        @"|-min$|_large$|_orig$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Compared with the longest side in pixels.
    /// </summary>
    private static readonly HashSet<int> WebSizes = [480, 500, 600, 640, 720, 750, 800, 960, 1024, 1080, 1280];

    public static PersonalAssessment Assess(FoundPhoto f, Context context)
    {
        var score = 50;
        var reasons = new List<ScoreReason>();
        var name = Path.GetFileNameWithoutExtension(f.Path);
        var side = Math.Max(f.Width, f.Height);

        // A reason is marked positive only when its points are above zero.
        void Add(int points, string text) { score += points; reasons.Add(new(text, points > 0)); }

        switch (f.Kind)
        {
            case FoundKind.Camera:     Add(30, Camera(f) ?? "данные камеры");   break;
            case FoundKind.Scan:       Add(15, "скан");                         break;
            case FoundKind.Messenger:  Add(-10, Messenger(f.Path));             break;
            case FoundKind.Screenshot: Add(-30, "скриншот");                    break;
            case FoundKind.Picture:    Add(-20, "без данных камеры");           break;
            case FoundKind.Junk:       Add(-50, "значок или мусор");            break;
        }

        if (f.Taken != null) Add(10, "дата съёмки");

        // For messenger files, a date parsed from the full file name replaces the camera-name
        // check.
        if (f.Kind == FoundKind.Messenger)
        {
            if (FileNameDates.Parse(Path.GetFileName(f.Path), DateTime.Now) != null) Add(5, "дата в имени");
        }
        else if (CameraName.IsMatch(name)) Add(10, "имя с камеры");

        if (f.Kind != FoundKind.Junk && WebName.IsMatch(name)) Add(-15, "имя из интернета");

        // Because this is an else-if, a side of 2000 px or more earns the bonus and never gets the
        // web-size penalty.
        if (side >= 2000) Add(10, "крупное");
        else if (f.Kind != FoundKind.Junk && WebSizes.Contains(side)) Add(-10, $"веб-размер {side} px");

        // Copies are matched by byte size alone. For example, three non-junk files of 245760 bytes
        // give copies = 3 and cost 20 points.
        var copies = context.Copies(f);
        if (f.Kind != FoundKind.Junk && copies >= 3) Add(-20, $"прислали {copies} раз");
        else if (f.Kind != FoundKind.Junk && copies == 2) Add(-5, "есть копия");

        // A camera file with a date taken, an IMG_ name, a 4000 px side, no copies and a camera
        // folder reaches 50+30+10+10+10+10 = 120, which is clamped to 100.
        if (f.Kind != FoundKind.Junk && context.CameraShare(f.Folder) >= 0.5) Add(10, "рядом снимки с камеры");

        return new(Math.Clamp(score, 0, 100), reasons);
    }

    /// <summary>
    /// With strictness 70, a score of 70 or more is Personal, 45 to 69 is Question, and anything
    /// lower is Spam.
    /// </summary>
    public static FinderLane Lane(int score, int strictness)
        => score >= strictness ? FinderLane.Personal
         : score >= strictness - 25 ? FinderLane.Question
         : FinderLane.Spam;

    /// <summary>
    /// Make "Canon" with model "Canon EOS 80D" gives the model alone. When both are null, the
    /// result is null and the caller falls back to generic text.
    /// </summary>
    private static string? Camera(FoundPhoto f)
    {
        var model = f.Model;
        if (model == null) return f.Make;
        var make = f.Make;
        return make == null || model.StartsWith(make, StringComparison.OrdinalIgnoreCase)
            ? model : make + " " + model;
    }

    /// <summary>
    /// The tests run in order, so a path that matches both WhatsApp and Telegram is labelled
    /// WhatsApp. The "-WA" check is case-sensitive.
    /// </summary>
    private static string Messenger(string path)
        => path.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Contains("-WA", StringComparison.Ordinal) ? "WhatsApp"
         : path.Contains("Telegram", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).StartsWith("photo_", StringComparison.OrdinalIgnoreCase) ? "Telegram"
         : path.Contains("Viber", StringComparison.OrdinalIgnoreCase) ? "Viber" : "мессенджер";

    /// <summary>
    /// Считается один раз на весь обход: сколько раз одинаковый файл встречается на диске и
    /// как часто рядом с файлом лежат снимки с камеры. Веб-размер и «прислали 30 раз» на
    /// папке с семейными фотографиями — не аргумент.
    /// </summary>
    public sealed class Context
    {
        private readonly Dictionary<long, int> _copies = [];
        private readonly Dictionary<string, double> _cameraShare = new(StringComparer.OrdinalIgnoreCase);

        public Context(IEnumerable<FoundPhoto> all)
        {
            // Junk is left out of both maps, so icons neither inflate copy counts nor dilute a
            // folder's camera share.
            var photos = all.Where(f => f.Kind != FoundKind.Junk).ToList();
            foreach (var f in photos) _copies[f.Size] = _copies.GetValueOrDefault(f.Size) + 1;
            // A folder with 2 camera files out of 4 non-junk files gets a share of 0.5, which
            // passes the bonus test.
            foreach (var folder in photos.GroupBy(f => f.Folder, StringComparer.OrdinalIgnoreCase))
                _cameraShare[folder.Key] = (double)folder.Count(f => f.Kind == FoundKind.Camera) / folder.Count();
        }
        public int Copies(FoundPhoto f) => _copies.GetValueOrDefault(f.Size, 1);
        /// <summary>
        /// A folder not in the map gets 0 and never earns the bonus.
        /// </summary>
        public double CameraShare(string folder) => _cameraShare.GetValueOrDefault(folder);
    }
}
