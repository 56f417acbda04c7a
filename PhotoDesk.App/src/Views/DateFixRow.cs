/*
 * Wraps a DateFix as a bindable list row that shows its current and proposed dates and tracks
 * whether the row is selected. Thumb and Picture are set later by other code, and ThumbRequested
 * records that loading was already requested.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Streams;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Views;

/// <summary>Данные сценария исправления дат (сравнение) и выбор строк.</summary>
public sealed class DateFixRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private ImageSource? _thumb;
    private ImageSource? _picture;

    /// <summary>
    /// A fixed Russian culture, so month names in the date texts come out in Russian whatever the
    /// current culture is.
    /// </summary>
    private static readonly CultureInfo Ru = new CultureInfo("ru-RU");

    public DateFixRow(DateFix fix)
    {
        // Rows with no doubt start selected, and rows that carry a doubt note start unselected.
        _isSelected = fix.Doubt == null;
        Fix = fix;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get { return _isSelected; }
        set
        {
            // Returning early on an equal value means no change notice is raised when nothing
            // changed.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public DateFix Fix { get; }
    public string FileName => Fix.FileName;
    public string Format => Fix.Format;
    /// <summary>
    /// Gives an empty string rather than null when there is no doubt.
    /// </summary>
    public string Doubt => Fix.Doubt ?? "";
    public Visibility DoubtVisibility => Fix.Doubt != null ? Visibility.Visible : Visibility.Collapsed;
    public string CurrentText => Fix.Current.ToString("d MMM yyyy, HH:mm", Ru);
    public string ProposedText => Fix.Proposed.ToString("d MMM yyyy, HH:mm", Ru);
    public Visibility PictureVisibility => Fix.Picture != null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Флаг того, что загрузку эскиза уже запрашивали.</summary>
    public bool ThumbRequested { get; set; }

    /// <summary>Эскиз.</summary>
    public ImageSource? Thumb
    {
        get { return _thumb; }
        // Unlike IsSelected, this setter raises a notice on every assignment, even when the value
        // is the same.
        set { _thumb = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb))); }
    }

    /// <summary>Полноразмерный предпросмотр.</summary>
    public ImageSource? Picture
    {
        get { return _picture; }
        set { _picture = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picture))); }
    }
}
