using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

/// <summary>Место: обложка из Immich — у события, не у файла.</summary>
public sealed partial class PlaceItem : ObservableObject
{
	public PlaceItem(PlaceSummary place) => Place = place;

	public PlaceSummary Place { get; }
	public string City => Place.City;
	/// <summary>
	/// Example: a place with 12 photos gives the country, a " · " separator, then the Ru.Photos
	/// wording for 12.
	/// </summary>
	public string Subtitle => Place.Country + " · " + Ru.Photos(Place.PhotoCount);

	[ObservableProperty] private ImageSource? _cover;

	/// <summary>Ассет с обложки всегда от Immich (см. ClusterPlaces) — байты в памяти, без кэша.</summary>
	public async void Load()
	{
		// Thumb-size media decoded at 320 px, wider than the birthday and cull tiles.
		byte[]? bytes = await AppServices.Media.GetAsync(Place.CoverAssetId, MediaKind.Thumbnail);
		Cover = await ImageLoader.FromBytesAsync(bytes, 320);
	}
}
