using PhotoDesk.Core.Library;

namespace PhotoDesk.Services;

/// <summary>
/// Фотография подборки с подписью.
/// </summary>
public sealed record GiftPhoto(LibraryAsset Asset, string Caption);
