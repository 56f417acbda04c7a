using PhotoDesk.Core.Immich;

namespace PhotoDesk.Services;

// ConnectionPage и экран входа делят один процесс подключения.
public static class SignIn
{
    // Оба поля: и внутренний адрес не отвечает дома, и внешний — не в той же сети.
    public static async Task<(string? Name, string? Error)> RunAsync(
        string local, string external, string email, string password)
    {
        if (local.Length == 0 && external.Length == 0)
            return (null, "Укажите хотя бы один адрес сервера.");
        if (email.Length == 0 || password.Length == 0)
            return (null, "Укажите email и пароль.");

        LoginResponseDto? login = null;
        string? error = null;
        foreach (var url in new[] { local, external }.Where(u => u.Length > 0))
            try
            {
                login = await ImmichClient.LoginAsync(url, email, password);
                break;
            }
            catch (ImmichApiException e) when (e.Status is
                System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized) // 400 или 401 — неверные логин и/или пароль.
            {
                error = "Неверный email или пароль.";
                break; // неверный пароль одинаков на обоих адресах
            }
            catch (Exception e) when (LibraryService.IsNetworkError(e))
            {
                error = $"Сервер {url} не отвечает."; // второй адрес — снаружи
            }
        if (login is null) return (null, error ?? "Не удалось войти.");

        var store = AppServices.Settings;
        store.Current.LocalUrl = local;
        store.Current.ExternalUrl = external;
        store.Current.Email = email;
        store.SetAccessToken(login.AccessToken);
        store.Current.ProtectedApiKey = null; // старое, от прежнего аккаунта
        store.Current.LastUserId = login.UserId;
        store.Save();

        // После смены сервера и учётной записи — переподключиться.
        var connectError = await App.Window.ConnectAsync();
        if (connectError is not null) return (null, connectError);
        // Сразу тянем дерево папок.
        AppServices.Library.SyncNowAsync();
        return (login.Name, null);
    }
}
