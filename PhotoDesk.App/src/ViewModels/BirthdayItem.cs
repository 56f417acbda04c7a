using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

/// <summary>Имя и фото из Immich — у человека, не у файла.</summary>
public sealed partial class BirthdayItem : ObservableObject
{
	public BirthdayItem(string personId, string name, string subtitle, bool isToday)
	{
		PersonId = personId;
		_name = name;
		Subtitle = subtitle;
		// Visibility is fixed at construction, so a row that becomes today's birthday must be
		// rebuilt to show the marker.
		TodayVisibility = isToday ? Visibility.Visible : Visibility.Collapsed;
	}

	public string PersonId { get; }
	public string Subtitle { get; }
	public Visibility TodayVisibility { get; }

	/// <summary>Подпись строки дня рождения в «Интересном».</summary>
	public string BirthText => BirthDate is { } date
		? $"🎂 {date.ToString("d MMM yyyy", new CultureInfo("ru-RU"))}"
		: Name.Length > 0 ? "+ дата рождения" : "+ имя и дата";

	/// <summary>
	/// BirthText reads both Name and BirthDate, so both notify it; setting either switches the
	/// label between the prompt and the dated text.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(BirthText))]
	private string _name;

	[ObservableProperty] private ImageSource? _photo;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(BirthText))]
	private DateOnly? _birthDate;

	/// <summary>Байты Immich (сеть в своём потоке) → декодер из памяти у UI.</summary>
	public async void Load()
	{
		// The person id is the media key, so the person's face is asked for, not an asset preview.
		byte[]? bytes = await AppServices.Media.GetAsync(PersonId, MediaKind.PersonFace);
		Photo = await ImageLoader.FromBytesAsync(bytes, 96);
	}
}
