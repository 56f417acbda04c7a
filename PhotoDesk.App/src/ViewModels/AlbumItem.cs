/*
 * Wraps an album DTO as a bindable card whose name, subtitle and auto badge are fixed when it is
 * built, while the cover image is fetched only when Load is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

/// <summary>Карточка альбома: обложка грузится лениво байтами через общий кэш.</summary>
public sealed partial class AlbumItem(AlbumDto album) : ObservableObject
{
    public AlbumDto Album { get; } = album;
    public string Name => Album.AlbumName;
    /// <summary>
    /// Shared albums never count as auto, whatever the id check returns.
    /// </summary>
    public bool IsAuto { get; } = !album.Shared && AutoAlbumService.IsAuto(album.Id);
    public Microsoft.UI.Xaml.Visibility AutoVisibility =>
        IsAuto ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public string Subtitle => Ru.Photos(Album.AssetCount)
        + (Album.Shared ? " · общий" : "") + (IsAuto ? " · пополняется" : "");

    [ObservableProperty]
    private ImageSource _cover;

    public async void Load()
    {
        var id = Album.AlbumThumbnailAssetId;
        // Albums without a thumbnail asset keep a null Cover.
        if (id is null) return;
        var data = await AppServices.Media.GetAsync(id, MediaKind.Thumbnail);
        Cover = await ImageLoader.FromBytesAsync(data, decodeWidth: 400);
    }
}
