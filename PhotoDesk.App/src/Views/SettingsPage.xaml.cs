/*
 * Code-behind for the settings page. OnNavigatedTo fills the controls from the current settings
 * while the _filling flag is set, so their change handlers do not write back, and then shows the
 * connection, key, sync and cache status. Each handler writes one setting, saves at once and
 * applies it through the app services or reconnects through the main window. The sign-in, API-key
 * and sign-out paths change the stored credentials and then refresh the connection line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

/// <summary>
/// Параметры: сервер и вход, тема, кэш и синхронизация, ключи карты и сайта фотоальбомов,
/// обновления и отчёт о проблеме. Всё сохраняется сразу через <see cref="AppServices.Settings"/>.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Positions in this array match the positions in ThemeChoice, both when reading the setting
    /// and when storing it.
    /// </summary>
    private static readonly string[] Themes = ["system", "light", "dark"];

    /// <summary>Пока поля заполняются из настроек, их обработчики ничего не сохраняют.</summary>
    private bool _filling;

    public SettingsPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _filling = true;
        var s = AppServices.Settings.Current;
        var d = AppDefaults.Current;
        // Как на экране входа: пустой сохранённый адрес не прячет адрес из поставки.
        LocalUrlBox.Text = s.LocalUrl.Length > 0 ? s.LocalUrl : d.LocalUrl;
        ExternalUrlBox.Text = s.ExternalUrl.Length > 0 ? s.ExternalUrl : d.ExternalUrl;
        EmailBox.Text = s.Email;
        // A stored theme missing from the array gives IndexOf -1, which Math.Max turns into 0, the
        // system theme.
        ThemeChoice.SelectedIndex = Math.Max(0, Array.IndexOf(Themes, s.Theme));
        PrefetchToggle.IsOn = s.PrefetchThumbnails;
        PreviewLimitBox.Value = s.PreviewCacheLimitMb;
        MapKeyBox.Text = s.YandexMapsKey;
        // From here on, control changes come from the user and are saved.
        _filling = false;

        VersionText.Text = "PhotoDesk " + UpdateService.CurrentText;
        ShowConnection();
        ShowGiftKey();
        ShowSync();
        // The cache size is computed in the background and not awaited, so the page shows without
        // waiting for the folder walk.
        _ = ShowCacheAsync();
    }

    // ---------- сервер ----------

    private void ShowConnection()
    {
        var c = AppServices.Connection;
        // Example: a password session over the local route reads "Подключено: email · Immich
        // version · локальная сеть". An API-key session also gets the note that sync is
        // unavailable.
        ConnectionText.Text = c.User is { } user
            ? $"Подключено: {user.Email} · Immich {c.ServerVersion} · "
              + (c.Route == ConnectionRoute.Local ? "локальная сеть" : "через интернет")
              + (AppServices.Settings.GetCredentials().CanSync ? "" : " · вход по API-ключу, без синхронизации")
            : "Нет подключения к серверу.";
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = ApiKeyButton.IsEnabled = false;
        SignInBusy.IsActive = true;
        ServerBar.IsOpen = false;
        try
        {
            // Тот же вход, что и на экране приветствия: сохраняет адреса, токен и переподключается.
            var (name, error) = await SignIn.RunAsync(LocalUrlBox.Text.Trim(), ExternalUrlBox.Text.Trim(), EmailBox.Text.Trim(), PasswordBox.Password);
            // The password is cleared only on success, so a failed attempt can be retried without
            // retyping it.
            if (error is null) PasswordBox.Password = "";
            Show(ServerBar, error is null ? InfoBarSeverity.Success : InfoBarSeverity.Error, error ?? $"Вы вошли как {name}.");
        }
        finally
        {
            SignInButton.IsEnabled = ApiKeyButton.IsEnabled = true;
            SignInBusy.IsActive = false;
            ShowConnection();
        }
    }

    /// <summary>Вход по API-ключу: ключ заменяет токен, иначе клиент продолжал бы ходить с токеном.</summary>
    private async void ApiKey_Click(object sender, RoutedEventArgs e)
    {
        // Input made only of whitespace counts as empty and gets a warning instead of a connection
        // attempt.
        if (ApiKeyBox.Password.Trim().Length == 0)
        {
            Show(ServerBar, InfoBarSeverity.Warning, "Вставьте API-ключ из настроек учётной записи Immich.");
            return;
        }
        SignInButton.IsEnabled = ApiKeyButton.IsEnabled = false;
        SignInBusy.IsActive = true;
        ServerBar.IsOpen = false;
        try
        {
            var store = AppServices.Settings;
            store.Current.LocalUrl = LocalUrlBox.Text.Trim();
            store.Current.ExternalUrl = ExternalUrlBox.Text.Trim();
            store.SetApiKey(ApiKeyBox.Password);
            // The token is cleared after the key is set and before saving, so the reconnect below
            // signs in with the key.
            store.SetAccessToken(null);
            store.Save();
            // A null result means the connection succeeded. Any other value is the error text
            // shown in the bar.
            var error = await App.Window.ConnectAsync();
            if (error is null) ApiKeyBox.Password = "";
            Show(ServerBar, error is null ? InfoBarSeverity.Success : InfoBarSeverity.Error,
                error ?? "Подключено по API-ключу. Синхронизация библиотеки доступна только после входа по паролю.");
        }
        finally
        {
            SignInButton.IsEnabled = ApiKeyButton.IsEnabled = true;
            SignInBusy.IsActive = false;
            ShowConnection();
        }
    }

    /// <summary>Выход: сеанс закрывается и на сервере, токен и ключ забываются.</summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        var store = AppServices.Settings;
        // Без связи с сервером сеанс там не закрыть, но здесь он забывается всё равно.
        try { if (AppServices.Connection.Client is { } client) await client.LogoutAsync(default); }
        catch (Exception ex) { App.Log("Выход: " + ex.Message); }
        store.SetAccessToken(null);
        store.SetApiKey(null);
        store.Save();
        // Disconnecting first means the status is rebuilt from the now empty credentials.
        AppServices.Connection.Disconnect();
        var message = await App.Window.ConnectAsync();   // без учётных данных: только обновит строку состояния
        Show(ServerBar, InfoBarSeverity.Informational, message ?? "");
        ShowConnection();
    }

    // ---------- тема ----------

    private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex can be -1 while the list changes, and that case is ignored.
        if (_filling || ThemeChoice.SelectedIndex < 0) return;
        AppServices.Settings.Current.Theme = Themes[ThemeChoice.SelectedIndex];
        AppServices.Settings.Save();
        App.Window.ApplyTheme(AppServices.Settings.Current.Theme);
    }

    // ---------- библиотека ----------

    private void ShowSync()
    {
        var library = AppServices.Library;
        // A sync error takes precedence over the data state.
        SyncText.Text = library.LastError is { } error ? "⚠ " + error
            : library.HasData ? "Библиотека сохранена на этом компьютере и обновляется сама."
            : "Библиотека ещё не загружена.";
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        SyncButton.IsEnabled = false;
        SyncBusy.IsActive = true;
        try
        {
            // Без токена SyncNowAsync тихо ничего не делает — об этом и говорим.
            if (AppServices.Connection.Client is not { Credentials.CanSync: true })
                SyncText.Text = "Синхронизация возможна после подключения к серверу со входом по паролю.";
            else
            {
                // The sync line is refreshed only after an actual sync. Without a password
                // session, the message above replaces it instead.
                await AppServices.Library.SyncNowAsync();
                ShowSync();
            }
        }
        finally
        {
            SyncButton.IsEnabled = true;
            SyncBusy.IsActive = false;
        }
    }

    private void Prefetch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_filling) return;
        // The flag is saved before the library is told, so the stored setting matches what the
        // library was asked to do.
        AppServices.Settings.Current.PrefetchThumbnails = PrefetchToggle.IsOn;
        AppServices.Settings.Save();
        if (PrefetchToggle.IsOn) AppServices.Library.StartPrefetch();
        else AppServices.Library.CancelPrefetch();
    }

    private async void PreviewLimit_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Очищенное поле даёт NaN — тогда остаётся прежний предел.
        if (_filling || double.IsNaN(PreviewLimitBox.Value)) return;
        // The cast truncates the value: 250.7 becomes 250 MB.
        AppServices.Settings.Current.PreviewCacheLimitMb = (int)PreviewLimitBox.Value;
        AppServices.Settings.Save();
        // Previews beyond the new limit are trimmed right away, and then the displayed sizes are
        // recomputed.
        await AppServices.Library.EnforcePreviewLimitAsync();
        await ShowCacheAsync();
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Clearing also touches the cache folders, so it runs off the UI thread like the size
        // count.
        await Task.Run(() => AppServices.Media.Clear());
        await ShowCacheAsync();
    }

    private async Task ShowCacheAsync()
    {
        var media = AppServices.Media;
        // Размер считается обходом папок — не в потоке интерфейса.
        var (thumbs, previews, faces) = await Task.Run(() =>
            (media.GetSize(MediaKind.Thumbnail), media.GetSize(MediaKind.Preview), media.GetSize(MediaKind.PersonFace)));
        CacheText.Text = $"Сейчас в кэше: миниатюры {Mb(thumbs)}, превью {Mb(previews)}, лица {Mb(faces)}.";
    }

    /// <summary>
    /// 1048576 bytes is one MiB, so 3,145,728 bytes shows as "3 МБ".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576.0:N0} МБ";

    // ---------- карта ----------

    private void MapKey_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_filling) return;
        // Saved trimmed on every keystroke.
        AppServices.Settings.Current.YandexMapsKey = MapKeyBox.Text.Trim();
        AppServices.Settings.Save();
    }

    // ---------- фотоальбомы ----------

    private void ShowGiftKey() => GiftKeyText.Text = AppServices.Settings.GetGiftAlbumKey() is null
        ? "Ключ не задан: альбом можно только сохранить в папку."
        : "Ключ задан: альбомы загружаются на сайт и получают ссылку.";

    private void GiftKey_Click(object sender, RoutedEventArgs e) => SaveGiftKey(GiftKeyBox.Password);

    private void GiftKeyClear_Click(object sender, RoutedEventArgs e) => SaveGiftKey(null);

    /// <summary>
    /// Passing null removes the key. The password box is emptied either way, so the entered key
    /// does not stay on screen.
    /// </summary>
    private void SaveGiftKey(string? key)
    {
        AppServices.Settings.SetGiftAlbumKey(key);
        AppServices.Settings.Save();
        GiftKeyBox.Password = "";
        ShowGiftKey();
    }

    // ---------- о программе ----------

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Without a configured update address there is nothing to check, so the button only shows
        // a notice.
        if (!AppServices.Updates.IsConfigured)
        {
            Show(AboutBar, InfoBarSeverity.Informational, "В этой сборке не задан адрес обновлений.");
            return;
        }
        UpdateButton.IsEnabled = false;
        try
        {
            // Найденная версия показывается баннером окна, там же её можно установить.
            if (await AppServices.Updates.CheckAsync() is { } info)
            {
                // The about bar is closed so an older message there does not sit beside the
                // window's update banner.
                App.Window.ShowUpdate(info);
                AboutBar.IsOpen = false;
            }
            else
                Show(AboutBar, InfoBarSeverity.Success, "Установлена последняя версия.");
        }
        catch (Exception ex)
        {
            Show(AboutBar, InfoBarSeverity.Error, "Не удалось проверить обновления: " + ex.Message);
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    private void ProblemReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Create returns the report path. Any failure is shown in the about bar instead of
            // escaping the click handler.
            var path = ProblemReport.Create();
            Show(AboutBar, InfoBarSeverity.Success, $"Отчёт сохранён: {path}. Приложите его к письму в поддержку.");
        }
        catch (Exception ex)
        {
            Show(AboutBar, InfoBarSeverity.Error, "Не удалось собрать отчёт: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by the server bar and the about bar.
    /// </summary>
    private static void Show(InfoBar bar, InfoBarSeverity severity, string text)
    {
        bar.Severity = severity;
        bar.Message = text;
        bar.IsOpen = true;
    }
}
