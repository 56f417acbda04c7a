using PhotoDesk.Core.Library;

namespace PhotoDesk.ViewModels;

/// <summary>Цель навигации: фильтр + опциональное имя сохранённого поиска.</summary>
public sealed record SearchArgs(SearchFilter Filter, string? SavedName = null) : INavTarget
{
	/// <summary>
	/// Each saved search gets its own tag, so it stays apart from plain search.
	/// </summary>
	public string NavTag => SavedName is null ? "search" : "saved:" + SavedName;
}
