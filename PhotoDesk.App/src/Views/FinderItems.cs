using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Finder;
using Windows.UI;

namespace PhotoDesk.Views;

/// <summary>Строка папки в списке поиска; счётчики обновляются на месте.</summary>
public sealed class FinderFolderRow(string path, string title, string where, string counts) : INotifyPropertyChanged
{
    public string Path { get; } = path;
    public string Title { get; } = title;
    public string Where { get; } = where;
    private string _counts = counts;
    public string Counts { get => _counts; set { if (_counts == value) return; _counts = value; PropertyChanged?.Invoke(this, new(nameof(Counts))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Плитка сетки найденного: оценка, пометка, выбор.</summary>
public sealed class FinderPhotoTile(FoundPhoto photo, PersonalAssessment assessment, bool selected) : INotifyPropertyChanged
{
    private ImageSource? _thumb;
    private bool _selected = selected;

    public FoundPhoto Photo { get; private set; } = photo;
    public PersonalAssessment Assessment { get; private set; } = assessment;

    /// <summary>Вид в сетке обновился — только то, что в плитке есть. Обложка не сбрасывается — файл всё тот же.</summary>
    public void Update(FoundPhoto photo, PersonalAssessment assessment, bool selected)
    {
        // Score is the only assessment field compared, so a change confined to the reasons with
        // the same score raises no notification and GoodText and BadText stay stale.
        if (Photo == photo && Assessment.Score == assessment.Score && _selected == selected) return;
        (Photo, Assessment, _selected) = (photo, assessment, selected);
        // A null property name tells bindings that every property changed, which covers all the
        // derived texts, badge and selection visuals in one event.
        PropertyChanged?.Invoke(this, new(null));
    }
    /// <summary>Картинка уже запрошена — чтобы при каждой пачке апдейтов не лезть за ней заново.</summary>
    public bool ThumbRequested { get; set; }

    /// <summary>Мусор и то, что уже есть в библиотеке, выбрать нельзя.</summary>
    public bool Selectable => Photo.Kind != FoundKind.Junk && Photo.Status != FoundStatus.InLibrary;
    public bool IsSelected
    {
        get => _selected;
        // Frame, ImageOpacity and SelectedVisibility are computed from the selection, so each must
        // be raised with it or the tile shows the old state.
        set { if (_selected == value) return; _selected = value; foreach (var p in new[] { nameof(IsSelected), nameof(SelectedVisibility), nameof(Frame), nameof(ImageOpacity) }) PropertyChanged?.Invoke(this, new(p)); }
    }
    /// <summary>Галочка выбора — только у того, что вообще можно выбрать (см. Selectable).</summary>
    public Visibility CheckVisibility => Selectable ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SelectedVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
    public Brush Frame => IsSelected ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    /// <summary>
    /// Only selectable tiles that are not selected are dimmed; trash and photos already in the
    /// library stay at full opacity.
    /// </summary>
    public double ImageOpacity => Selectable && !IsSelected ? 0.6 : 1;

    public string FormatText   => $"{Photo.Format} · {Assessment.Score}";
    public string GoodText     => string.Join(" · ", Assessment.Reasons.Where(x => x.Good).Select(x => x.Text));
    public string BadText      => string.Join(" · ", Assessment.Reasons.Where(x => !x.Good).Select(x => x.Text));

    public ImageSource? Thumb
    {
        get => _thumb;
        // IconVisibility is derived from Thumb, so it is raised together with it to swap the
        // placeholder icon for the picture.
        set { _thumb = value; PropertyChanged?.Invoke(this, new(nameof(Thumb))); PropertyChanged?.Invoke(this, new(nameof(IconVisibility))); }
    }
    public Visibility IconVisibility => Thumb == null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The Junk kind is checked before the status, so a junk photo is labelled as junk whatever
    /// its library status; any status not listed falls to "not in library".
    /// </summary>
    public string Badge => Photo.Kind == FoundKind.Junk ? "мусор"
        : Photo.Status switch { FoundStatus.InLibrary => "уже есть", FoundStatus.Unchecked => "не проверено", FoundStatus.Checking => "сверяется…", _ => "нет в библиотеке" };
    public Brush BadgeBrush => Photo.Kind == FoundKind.Junk ? new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0))
        : Photo.Status switch { FoundStatus.InLibrary => (Brush)Application.Current.Resources["SystemFillColorSuccessBrush"], FoundStatus.Unchecked or FoundStatus.Checking => (Brush)Application.Current.Resources["SystemFillColorCautionBrush"], _ => (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] };

    /// <summary>Строка под именем: размер кадра, объём файла и вид находки.</summary>
    public string Line1 => string.Join(" · ", new[]
    {
        Photo.Width > 0 ? $"{Photo.Width}×{Photo.Height}" : null,
        Photo.Size >= 1 << 20 ? $"{Photo.Size / 1048576.0:0.0} МБ" : $"{Photo.Size / 1024} КБ",
        FinderPage.KindName(Photo.Kind, true),
    }.Where(s => s != null));

    /// <summary>
    /// Without a capture date the file's modification time is shown in local time instead, and the
    /// camera is left out.
    /// </summary>
    public string Line2 => Photo.Taken is { } t
        ? t.ToString("d MMM yyyy", Ru) + (Camera is { } c ? " · " + c : "")
        : "файл от " + Photo.Modified.ToLocalTime().ToString("d MMM yyyy", Ru);

    /// <summary>Производитель и модель камеры; производитель не повторяется, если модель уже начинается с него.</summary>
    private string? Camera => Photo.Model is { } m ? (Photo.Make is { } mk && !m.StartsWith(mk, StringComparison.OrdinalIgnoreCase) ? mk + " " + m : m) : Photo.Make;
    public string Tip => Photo.Path;
    /// <summary>
    /// Month names are formatted with the Russian culture, so dates stay Russian whatever the
    /// system locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");
    public event PropertyChangedEventHandler? PropertyChanged;
}
