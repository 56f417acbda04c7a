namespace PhotoDesk.ViewModels;

/// <summary>Цель навигации для подборки на просмотр: ids и заголовок.</summary>
public sealed record CullArgs(IReadOnlyList<string> Ids, string Title);
