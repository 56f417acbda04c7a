/*
 * Holds one photo in a culling set, with every display value computed in code. A rating of null
 * means not yet rated, -1 means rejected and a positive value is a star count. SetRating raises
 * change notifications for the properties that depend on the rating. Load fetches the thumbnail
 * bytes once and decodes them at width 200.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

/// <summary>Строка подборки: уже посчитанные поля — XAML ничего не вычисляет.</summary>
public sealed partial class CullItem : ObservableObject
{
	private readonly DateTime? _taken;
	private int? _rating;

	internal CullItem(LibraryAsset asset, int? rating)
	{
		Id = asset.Id;
		_taken = LibraryDb.ParseDatePublic(asset.LocalDateTime);
		_rating = rating;
		_isFavorite = asset.IsFavorite;
	}

	public string Id { get; }

	internal DateTime? GetTaken() => _taken;

	internal int? GetRating() => _rating;

	internal void SetRating(int? value)
	{
		// An unchanged rating returns early, so no notifications are raised.
		if (_rating == value)
			return;
		_rating = value;
		// The rating is a plain field, so each dependent property is notified by hand.
		OnPropertyChanged(nameof(StarsText));
		OnPropertyChanged(nameof(RejectedVisibility));
		OnPropertyChanged(nameof(ReviewedOpacity));
	}

	public bool IsRejected => _rating == -1;

	/// <summary>Я на него посмотрел так же, как отклонённый или тот, которому дали оценку.</summary>
	public bool IsReviewed => _rating is not null || Touched;

	public bool IsRated => _rating is > 0;

	/// <summary>
	/// For example, a rating of 3 gives "★★★", while 0 or -1 gives an empty string.
	/// </summary>
	public string StarsText => _rating is > 0 and var stars ? new string('★', stars) : "";

	public Visibility RejectedVisibility => IsRejected ? Visibility.Visible : Visibility.Collapsed;

	public Visibility FavoriteVisibility => IsFavorite ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Any rating, rejection included, or a Touched item dims the row to 0.55.
	/// </summary>
	public double ReviewedOpacity => IsReviewed ? 0.55 : 1.0;

	public Thickness CurrentBorder => new(IsCurrent ? 3 : 0);

	[ObservableProperty, NotifyPropertyChangedFor(nameof(FavoriteVisibility), nameof(ReviewedOpacity))]
	private bool _isFavorite;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ReviewedOpacity))]
	private bool _touched;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentBorder))]
	private bool _isCurrent;

	[ObservableProperty] private ImageSource? _thumbnail;

	public async void Load()
	{
		// A thumbnail that is already set is kept, so repeated calls make no new request.
		if (Thumbnail is not null)
			return;
		byte[] bytes = await AppServices.Media.GetAsync(Id, MediaKind.Thumbnail);
		Thumbnail = await ImageLoader.FromBytesAsync(bytes, 200);
	}
}
