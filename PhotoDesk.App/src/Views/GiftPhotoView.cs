using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Views;

/// <summary>One photo of a gift album — its cached thumbnail (filled in lazily), its date, the caption
/// being typed, and whether it's the album's chosen cover.</summary>
public sealed class GiftPhotoView : System.ComponentModel.INotifyPropertyChanged
{
    private ImageSource? _thumb;
    private bool _isCover;

    public GiftPhotoView(LibraryAsset asset)
    {
        Asset = asset;
        Caption = "";
    }

    public LibraryAsset Asset { get; }

    /// <summary>
    /// Recomputed on every read from the asset's local date time.
    /// </summary>
    public string DateText => PhotoDesk.Core.Gift.AlbumDate.Of(Asset.LocalDateTime);

    /// <summary>
    /// Caption and Requested raise no notification, so bound views do not pick up changes made in
    /// code.
    /// </summary>
    public string Caption { get; set; }

    public bool Requested { get; set; }

    public ImageSource? Thumb
    {
        get => _thumb;
        // Raises a change notification so a thumbnail assigned after the card is already shown
        // still appears.
        set { _thumb = value; PropertyChanged?.Invoke(this, new(nameof(Thumb))); }
    }

    public bool IsCover
    {
        get => _isCover;
        // Only CoverVisibility is announced here, so the cover marker in the card updates through
        // that binding when the cover choice moves to another photo.
        set { _isCover = value; PropertyChanged?.Invoke(this, new(nameof(CoverVisibility))); }
    }

    public Visibility CoverVisibility => IsCover ? Visibility.Visible : Visibility.Collapsed;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One album in the gift-albums list — a card showing its title, date, photo count and public link.</summary>
public sealed class GiftAlbumRow
{
    private readonly PhotoDesk.Core.Settings.GiftAlbumRecord _record;

    public GiftAlbumRow(PhotoDesk.Core.Settings.GiftAlbumRecord record) => _record = record;

    public string Id => _record.Id;

    public string Title => _record.Title;

    public string Url => _record.Url;

    /// <summary>"8 May 2026 · 3 photos".</summary>
    public string Details => $"{_record.CreatedUtc.ToLocalTime():d MMMM yyyy} · {PhotoDesk.Core.Ru.Photos(_record.Photos)}";
}
