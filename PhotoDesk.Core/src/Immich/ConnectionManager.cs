/*
 * Holds one active server connection together with the signed-in user and server version.
 * ConnectAsync first clears any previous state, then tries the local address with a 2-second ping
 * and the external one with an 8-second ping. The first address that answers and accepts the
 * credentials becomes Client, and Route records which address it was. UseDemo fills User and
 * ServerVersion from demo data and leaves Client null. Changed fires after each connect attempt,
 * whether it succeeds or fails, and after UseDemo, but Disconnect alone does not raise it.
 */
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Settings;

namespace PhotoDesk.Core.Immich;

/// <summary>Подключение к серверу с автоматическим выбором локального/внешнего адреса и демо-режим.</summary>
public sealed class ConnectionManager
{
    public ImmichClient? Client { get; private set; }
    public ConnectionRoute Route { get; private set; }
    public UserDto? User { get; private set; }
    public ServerVersionDto? ServerVersion { get; private set; }
    public event EventHandler? Changed;

    /// <summary>Подключается к первому отвечающему адресу: сначала к локальному, затем к внешнему.</summary>
    public async Task<string?> ConnectAsync(AppSettings settings, ImmichCredentials credentials, CancellationToken ct = default)
    {
        if (credentials.IsEmpty) return Lang.T("Войдите в аккаунт Immich.");
        Disconnect();

        // Gets one line per address that did not answer the ping; if no address connects, these
        // lines are joined into the returned message.
        var errors = new List<string>();
        var candidates = new[]
        {
            (settings.LocalUrl, ConnectionRoute.Local, TimeSpan.FromSeconds(2)),
            (settings.ExternalUrl, ConnectionRoute.External, TimeSpan.FromSeconds(8)),
        };
        foreach (var (url, route, timeout) in candidates)
        {
            // A blank address is skipped without adding an error, so when both addresses are blank
            // the list stays empty and the "no server address" text is returned.
            if (string.IsNullOrWhiteSpace(url)) continue;
            var client = new ImmichClient(url, credentials);
            if (!await client.PingAsync(timeout, ct).ConfigureAwait(false))
            {
                errors.Add(Lang.F("{0} — сервер не отвечает", client.ApiUrl));
                client.Dispose();
                continue;
            }
            try
            {
                User = await client.GetMeAsync(ct).ConfigureAwait(false);
                ServerVersion = await client.GetVersionAsync(ct).ConfigureAwait(false);
            }
            catch (ImmichApiException e) when (e.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                client.Dispose();
                return credentials.CanSync
                    ? Lang.T("Сессия истекла или была отозвана в Immich. Войдите снова.")
                    : Lang.T("Сервер отвечает, но API-ключ не подходит или у него нет нужных прав.");
            }
            // The returned null means success; every failure path returns a non-null message.
            Client = client;
            Route = route;
            Changed?.Invoke(this, EventArgs.Empty);
            return null;
        }
        // Raised on failure too, so listeners see the state that Disconnect cleared at the start.
        Changed?.Invoke(this, EventArgs.Empty);
        return errors.Count == 0 ? Lang.T("Не указан адрес сервера.") : string.Join(Environment.NewLine, errors);
    }

    public void UseDemo()
    {
        Disconnect();
        User = DemoMode.User;
        ServerVersion = DemoMode.ServerVersion;
        Route = ConnectionRoute.Local;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Disconnect()
    {
        Client?.Dispose();
        Client = null;
        Route = ConnectionRoute.None;
        User = null;
        ServerVersion = null;
    }
}
