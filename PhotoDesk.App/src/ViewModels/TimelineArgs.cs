using PhotoDesk.Core.Immich;

namespace PhotoDesk.ViewModels;

/// <summary>
/// Цель навигации с аргументами: заголовок + запрос + закладка + текст пустого состояния.
/// </summary>
public sealed record TimelineArgs(string Title, TimelineQuery Query, string NavTag,
	string EmptyText = "Здесь пока пусто.") : INavTarget
{
	/// <summary>Готовые цели из шапки (страница «Фото» остаётся цельной — фильтры внутри).</summary>
	public static TimelineArgs AllPhotos { get; } = new("Фото", TimelineQuery.AllPhotos, "photos");

	public static TimelineArgs Favorites { get; } = new("Избранное", TimelineQuery.Favorites, "favorites",
		"Отмечайте фото сердечком — они соберутся здесь.");

	public static TimelineArgs Archive { get; } = new("Архив", TimelineQuery.Archive, "archive",
		"В архиве ничего нет. Архивные фото не показываются в общей ленте.");

	public static TimelineArgs Trash { get; } = new("Корзина", TimelineQuery.Trash, "trash", "Корзина пуста.");

	/// <summary>
	/// The tag carries the album id, so two albums with the same name remain separate targets.
	/// </summary>
	public static TimelineArgs ForAlbum(AlbumDto a)
		=> new(a.AlbumName, TimelineQuery.ForAlbum(a.Id), "album:" + a.Id, "В альбоме нет фото.");

	/// <summary>
	/// Person timelines share the "photos" tag with AllPhotos and fall back to the default empty
	/// text.
	/// </summary>
	public static TimelineArgs ForPerson(string id, string name)
		=> new(name, TimelineQuery.ForPerson(id), "photos");
}
