/*
 * Holds the app's shared services as static properties. They are created once, in declaration
 * order, when the class is first used. A static event lets any view announce favorite changes to
 * every other subscriber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PhotoDesk.Core.Cache;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Services;

public static class AppServices
{
    /// <summary>Кто-то (плитка/просмотрщик) изменил favoriteIds — `isFavorite`=true значит добавили.</summary>
    public static event Action<IReadOnlyCollection<string>, bool>? FavoritesChanged;

    /// <summary>Сообщить остальным (плитке, просмотрщику…), что `favoriteIds` уже изменили.</summary>
    public static void NotifyFavoritesChanged(IReadOnlyCollection<string> ids, bool isFavorite) =>
        FavoritesChanged?.Invoke(ids, isFavorite);

    public static SettingsStore Settings { get; } = new();
    public static ConnectionManager Connection { get; } = new();

    /// <summary>
    /// The client is passed as a delegate, so the cache reads Connection.Client on each use and
    /// follows a replaced client. Connection is already set here because static initializers run in
    /// declaration order.
    /// </summary>
    public static MediaCache Media { get; } = new(Path.Combine(SettingsStore.DataDir, "cache"), () => Connection.Client)
    {
        Convert = WebPSupport.ToDecodable,
        Log = App.Log,
    };
    public static LibraryService Library { get; } = new();
    public static BackupService Backup { get; } = new();
    public static UploadService Upload { get; } = new();
    public static UpdateService Updates { get; } = new();
    public static StampSearchService Stamps { get; } = new();
    /// <summary>
    /// Uses the same delegate pattern as Media, so the proxy gets the client current at each call.
    /// </summary>
    public static VideoProxy Videos { get; } = new(() => Connection.Client);
}
