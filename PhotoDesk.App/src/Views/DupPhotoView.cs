/*
 * View models for duplicate-photo groups. DupGroupView wraps a DupGroup and builds one
 * DupPhotoView per photo, each linked back to the group. Each photo view shows display strings and
 * a Remove flag. Changing Remove raises notifications for the badge, border brush and opacity
 * derived from it. Thumbnail state lives in ThumbRequested and Thumb, which are set from outside.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Views;

/// <summary>One photo inside a duplicate group; the state flips dims and tags it.</summary>
public sealed class DupPhotoView : INotifyPropertyChanged
{
    private bool _remove;
    private ImageSource? _thumb;

    public DupPhotoView(DupPhoto photo, bool remove)
    {
        _remove = remove;
        Photo = photo;
    }

    public DupPhoto Photo { get; }
    /// <summary>
    /// Declared non-null with null!; DupGroupView fills it through the object initializer right
    /// after construction.
    /// </summary>
    public DupGroupView Group { get; set; } = null!;

    public bool Remove
    {
        get => _remove;
        set
        {
            // Returning early on an unchanged value avoids raising four notifications for no
            // change.
            if (_remove == value)
            {
                return;
            }

            _remove = value;
            // Badge, Border and ImageOpacity have no setters of their own, so only this call tells
            // bindings to reread them.
            Changed(nameof(Remove), nameof(Badge), nameof(Border), nameof(ImageOpacity));
        }
    }

    public string Badge => Remove ? "В корзину" : "Оставить";

    public Brush Border => (Brush)Application.Current.Resources[
        Remove ? "SystemFillColorCriticalBrush" : "SystemFillColorSuccessBrush"];

    public double ImageOpacity => Remove ? 0.55 : 1;

    /// <summary>
    /// FileSize is divided by 1048576 (1024×1024). For example, 2621440 bytes prints as 2.5 in the
    /// current culture's decimal format. A Width of 0 or less selects the fallback text.
    /// </summary>
    public string SizeText => (Photo.Width > 0 ? $"{Photo.Width}×{Photo.Height}" : "размер неизвестен") +
        (Photo.FileSize > 0 ? $" · {Photo.FileSize / 1048576.0:0.0} МБ" : "");

    public string DateText => Photo.Taken.ToString("d MMM yyyy, HH:mm", Ru);
    public string SourceText => Photo.Camera ?? "без данных камеры";

    /// <summary>What the photo carries beyond pixels: favourite mark, rating,
    /// albums, place and description.</summary>
    public string ExtrasText =>
        string.Join(" · ", new[]
        {
            Photo.IsFavorite ? "♥ избранное" : null,
            Photo.Rating > 0 ? new string('★', Photo.Rating.Value) : null,
            Photo.Albums > 0 ? $"альбомов: {Photo.Albums}" : null,
            Photo.HasPlace ? "место" : null,
            Photo.Description.Length > 0 ? "описание" : null
        }.Where(x => x is not null)!);

    public bool ThumbRequested { get; set; }

    public ImageSource? Thumb
    {
        get => _thumb;
        // Raises a notification on every assignment, even when the same source is set again.
        set { _thumb = value; Changed(nameof(Thumb)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed(params string[] names)
    {
        foreach (var n in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }

    /// <summary>
    /// Used only by DateText, so month names follow ru-RU whatever the current culture is.
    /// </summary>
    private static readonly CultureInfo Ru = new("ru-RU");
}

/// <summary>One duplicate group with its recommendation already applied.</summary>
public sealed class DupGroupView
{
    public DupGroupView(DupGroup group)
    {
        // Index 0 is never marked for removal. Later photos are marked only when
        // Duplicates.IsCopy(group.Keep, p) returns true.
        Photos = group.Photos.Select((p, i) => new DupPhotoView(p, i > 0 && Duplicates.IsCopy(group.Keep, p)) { Group = this }).ToList();
    }

    public List<DupPhotoView> Photos { get; }

    /// <summary>What the group is, counted in copies of one photo.</summary>
    public string Title => Photos.Count switch
    {
        2 => "Одно фото, две копии",
        var n => $"Одно фото, копий: {n}"
    };
}
