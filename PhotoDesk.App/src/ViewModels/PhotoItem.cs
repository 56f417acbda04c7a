/*
 * View model for one timeline tile. It holds the id, aspect ratio, video flag, and the favorite,
 * selection and rating state. Load fetches a thumbnail lazily and shows a thumbhash placeholder in
 * the meantime. Load and Unload share the _wanted and _loading flags. If a tile is unloaded
 * mid-download, the result is dropped, and a repeated Load does not start a second request.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

/// <summary>Одна фотография/видео для плитки. Загружает своё превью лениво (маленькое для
/// таймлайна).</summary>
public sealed partial class PhotoItem : ObservableObject
{
    /// <summary>
    /// _wanted records whether the tile still wants an image, and _loading blocks overlapping
    /// downloads.
    /// </summary>
    private bool _wanted, _loading;

    [ObservableProperty]
    private ImageSource _thumbnail;

    [ObservableProperty]
    private ImageSource _placeholder;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isNew;

    [ObservableProperty]
    private bool _isGiftPick;

    public PhotoItem(string id, bool isVideo, bool isFavorite, double ratio, string thumbhash = null)
    {
        Id = id;
        Ratio = ratio;
        Thumbhash = thumbhash;
        VideoVisibility = isVideo ? Microsoft.UI.Xaml.Visibility.Visible : Visibility.Collapsed;
        _isFavorite = isFavorite;
        // The gift-pick flag and the rating start from lookups by id.
        _isGiftPick = GiftPicks.Contains(id);
        _rating = Ratings.Get(id);
    }

    public string Id { get; }
    public double Ratio { get; }
    public string Thumbhash { get; }
    public Microsoft.UI.Xaml.Visibility VideoVisibility { get; }
    public string RatingText => Rating is > 0 and var r ? $"★{r}" : "";
    public Microsoft.UI.Xaml.Visibility RatingVisibility => Rating is > 0 ? Visibility.Visible : Visibility.Collapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RatingText), nameof(RatingVisibility))]
    private int? _rating;

    public async void Load()
    {
        _wanted = true;
        if (Thumbnail is not null || _loading) return;
        Placeholder ??= ImageLoader.FromThumbHash(Thumbhash);
        _loading = true;
        try
        {
            var data = await AppServices.Media.GetAsync(Id, MediaKind.Thumbnail);
            // Unload may have run during the await, and if so the bytes are discarded.
            if (!_wanted) return;
            var img = await ImageLoader.FromBytesAsync(data);
            // Non-empty bytes that fail to decode are fetched again with RefreshAsync and decoded
            // once more, while empty data gets no retry.
            if (img is null && data is { Length: > 0 })
            {
                data = await AppServices.Media.RefreshAsync(Id, MediaKind.Thumbnail);
                if (!_wanted) return;
                img = await ImageLoader.FromBytesAsync(data);
            }
            if (_wanted) Thumbnail = img;
        }
        finally { _loading = false; }
    }

    public void Unload()
    {
        _wanted = false;
        Thumbnail = null;
        Placeholder = null;
    }
}
