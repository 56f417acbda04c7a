/*
 * Walks the user through five panels for restoring a backup onto an Immich server: summarising the
 * backup folder, confirming the media files are copied, checking the server connection and
 * version, uploading and restoring a database dump, and comparing the server's assets with the
 * backup manifest. All panel switching goes through Show, which records the current index in
 * _step, toggles panel visibility and decides whether Next is enabled. The upload handler stores
 * the name of the dump it sent, and the restore handler uses only that name, so Restore does
 * nothing until an upload has succeeded. After starting the restore, the page polls the server's
 * maintenance status and moves itself to the last panel when maintenance ends.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

/// <summary>
/// Guided restore of a transferred backup onto a Immich installation that was freshly
/// installed (the only supported path: Immich `maintenance` mode):
/// 1) check the backup folder; 2) files/library in place; 3) the new Immich instance;
/// 4) upload the SQL dump and start the restore; 5) restart the library.
/// </summary>
public sealed partial class RestoreWizardPage : Page, IBackHandler
{
    /// <summary>
    /// Indexed by the same step number as Steps, so both must keep five entries; Show reads
    /// Titles[step] directly.
    /// </summary>
    private static readonly string[] Titles =
    [
        "Шаг 1 из 5 · Перед началом",
        "Шаг 2 из 5 · Файлы фото и видео",
        "Шаг 3 из 5 · Новый сервер",
        "Шаг 4 из 5 · База данных",
        "Шаг 5 из 5 · Проверка",
    ];

    /// <summary>
    /// Index of the visible panel, 0 to 4; set only by Show.
    /// </summary>
    private int _step;
    /// <summary>
    /// Name of the dump last uploaded successfully; Restore_Click does nothing while it is null.
    /// </summary>
    private string? _uploadedDump;

    public RestoreWizardPage()
    {
        InitializeComponent();
    }

    private StackPanel[] Steps => [Step1, Step2, Step3, Step4, Step5];
    private string? Root => AppServices.Backup.Folder;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The backup summary is gathered on a worker thread so the page stays responsive, and the
        // results are applied to controls after the await.
        var summary = await Task.Run(AppServices.Backup.GetSummary);
        BackupInfo.Text = Root == null ? "Папка резервной копии не выбрана." :
            $"Резервная копия: {Root}\nФайлов: {summary.Files:N0} ({BackupPage.Size(summary.Bytes)}), дампов базы: {summary.Dumps.Count}" +
            (summary.Dumps.Count > 0 ? ", последний — " + summary.Dumps[0].Name : "");
        FilesPath.Text = Root == null ? "—" : Path.Combine(Root, "files");
        FilesSize.Text = BackupPage.Size(summary.Bytes);
        // ItemsSource holds display text while Tag holds the bare file names in the same order, so
        // a selected index maps straight to a file name in SelectedDump.
        DumpBox.ItemsSource = summary.Dumps.Select(d => d.Name + "  (" + BackupPage.Size(d.Bytes) + ")").ToList();
        DumpBox.Tag = summary.Dumps.Select(d => d.Name).ToList();
        // Preselects the first dump, which the summary text above labels as the latest.
        if (summary.Dumps.Count > 0) DumpBox.SelectedIndex = 0;

        Show(0);
    }

    private void Show(int step)
    {
        _step = step;
        for (var i = 0; i < Steps.Length; i++) Steps[i].Visibility = Ui.Visible(i == step);
        StepTitle.Text = Titles[step];
        BackButton.IsEnabled = step > 0;
        NextButton.Visibility = Ui.Visible(step < Steps.Length - 1);
        // Gating for Next: step 0 needs a backup folder, step 1 the copied-files checkbox, step 2
        // a connected client, later steps are always enabled, and on the last step the button is
        // hidden anyway.
        NextButton.IsEnabled = step switch
        {
            0 => Root != null,
            1 => FilesCopiedCheck.IsChecked == true,
            2 => AppServices.Connection.Client != null,
            _ => true,
        };

        // Entering the server step refreshes the connection and version lines each time it is
        // shown.
        if (step == 2) CheckServer();
    }

    private void Next_Click(object sender, RoutedEventArgs e) => Show(Math.Min(_step + 1, Steps.Length - 1));

    /// <summary>Back in-wizard steps; leaving the page on the first step.</summary>
    public bool TryGoBack()
    {
        // Returning false on the first step leaves the back action to the caller, which can then
        // leave the page.
        if (_step == 0) return false;
        Show(_step - 1);
        return true;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Show(Math.Max(_step - 1, 0));
    /// <summary>
    /// Re-running Show on the current step re-evaluates the Next gating, for example after the
    /// checkbox on step 1 is ticked.
    /// </summary>
    private void Check_Click(object sender, RoutedEventArgs e) => Show(_step);

    private void OpenFiles_Click(object sender, RoutedEventArgs e)
    {
        if (Root != null) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Path.Combine(Root, "files")}\"") { UseShellExecute = true });
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SettingsPage));

    private async void RecheckServer_Click(object sender, RoutedEventArgs e)
    {
        // Reconnects first, then refreshes the status text and Next gating so both reflect the new
        // connection.
        await App.Window.ConnectAsync();
        CheckServer();
        Show(_step);
    }

    private void CheckServer()
    {
        var connection = AppServices.Connection;
        ServerStatus.Text = connection.Client != null
            ? $"✓ Подключено: {connection.Client.ApiUrl}, пользователь {connection.User?.Name} ({connection.User?.Email})."
            : "✕ Нет подключения к серверу.";

        // The dump file name starts with the server version (v<ver>-YYYYMMDD-HHmmss.sql.gz),
        // so an upgrade/downgrade is caught before uploading the wrong dump into it.
        var dumps = DumpBox.Tag as List<string>;
        // Takes the first dash-separated part starting with 'v' from the first dump in the list,
        // so a name of the form v<ver>-<date>-<time>.sql.gz yields v<ver>, which is compared with
        // the server version prefixed by v; with no such part only the server version is shown.
        var dumpVersion = dumps?.FirstOrDefault()?.Split('-').FirstOrDefault(p => p.StartsWith('v'));
        VersionStatus.Text = connection.ServerVersion == null ? ""
            : dumpVersion == null ? $"Версия сервера: v{connection.ServerVersion}."
            : dumpVersion != $"v{connection.ServerVersion}"
                ? $"⚠ Версия сервера v{connection.ServerVersion}, а дамп сделан на {dumpVersion}. Установите ту же версию Immich, что и в дампе."
                : $"✓ Версия сервера v{connection.ServerVersion} совпадает с версией дампа.";
    }

    private string? SelectedDump
    {
        get
        {
            var dumps = DumpBox.Tag as List<string>;
            // Returns null when no name list is stored or nothing is selected (index -1).
            return dumps == null || DumpBox.SelectedIndex < 0 ? null : dumps[DumpBox.SelectedIndex];
        }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var name = SelectedDump;
        var root = Root;
        // Ignores the click unless a dump is selected, a backup folder is set and a client is
        // connected.
        if (name == null || root is null || AppServices.Connection.Client is not { } client) return;

        DbBusy.IsActive = true;
        UploadButton.IsEnabled = false;
        DbStatus.Text = $"Загружаем {name}…";
        try
        {
            // The dump file is read from the database subfolder of the backup root.
            await ImmichBackupApi.UploadDatabaseDumpAsync(client, Path.Combine(root, "database", name));
            _uploadedDump = name;
            DbStatus.Text = "✓ Дамп загружен на сервер. Теперь можно запустить восстановление.";
            RestoreButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            DbStatus.Text = "✕ Не удалось загрузить дамп: " + ex.Message;
            // Upload is re-enabled only on failure; after success it stays off and Restore takes
            // over.
            UploadButton.IsEnabled = true;
        }
        finally
        {
            DbBusy.IsActive = false;
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var name = _uploadedDump;
        if (name == null || AppServices.Connection.Client is not { } client) return;

        var box = new TextBox { PlaceholderText = "ВОССТАНОВИТЬ" };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Восстановить базу Immich?",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = $"Все данные Immich на сервере {client.ApiUrl} будут заменены содержимым дампа {name}. Это нельзя отменить.\n\nДля подтверждения введите слово ВОССТАНОВИТЬ.",
                    },
                    box,
                },
            },
            PrimaryButtonText = "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
        };
        // Proceeds only if the primary button was pressed and the trimmed text equals the same
        // word shown as the placeholder; Close is the default button, so Enter cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || box.Text.Trim() != "ВОССТАНОВИТЬ") return;

        RestoreButton.IsEnabled = false;
        DbBusy.IsActive = true;
        DbProgress.Visibility = Visibility.Visible;
        // Stays indeterminate until the server reports a numeric progress value.
        DbProgress.IsIndeterminate = true;
        try
        {
            await ImmichBackupApi.StartDatabaseRestoreAsync(client, name);

            DbStatus.Text = "Сервер перешёл в режим обслуживания и восстанавливает базу…";
            // Exceptions from starting the restore land in the catch below and re-enable Restore;
            // status polling failures are handled inside FollowMaintenanceAsync.
            await FollowMaintenanceAsync(client);
        }
        catch (Exception ex)
        {
            DbStatus.Text = "✕ Не удалось запустить восстановление: " + ex.Message;
            RestoreButton.IsEnabled = true;
        }
        finally
        {
            DbBusy.IsActive = false;
        }
    }

    /// <summary>Polls maintenance status until the server leaves maintenance mode (success).</summary>
    private async Task FollowMaintenanceAsync(ImmichClient client)
    {
        // Polls every two seconds for up to 30 minutes, so at most about 900 polls, fewer since
        // each request also takes time.
        var deadline = DateTime.UtcNow.AddMinutes(30);
        // Records whether the server was ever seen in maintenance, so a later inactive status can
        // be read as completion.
        var sawActive = false;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            MaintenanceStatus status;
            try
            {
                status = await ImmichBackupApi.GetMaintenanceStatusAsync(client);
            }
            catch
            {
                // API restart and container rebuild drop connections briefly — keep following.
                DbStatus.Text = "Сервер перезапускается… ждём ответа.";
                // Skips the rest of the loop body, leaving progress and step unchanged until a
                // status arrives.
                continue;
            }

            // A non-empty error ends polling without moving to the last step.
            if (!string.IsNullOrEmpty(status.Error))
            {
                DbStatus.Text = "✕ Ошибка восстановления: " + status.Error;
                return;
            }

            if (status.Progress is { } p)
            {
                DbProgress.IsIndeterminate = false;
                DbProgress.Value = p;
            }

            if (status.Active)
            {
                sawActive = true;
                // Shows the task name, falling back to the action, plus a percentage when one is
                // reported.
                DbStatus.Text = $"Восстановление: {status.Task ?? status.Action}{(status.Progress is { } p2 ? $" — {p2}%" : "")}";
            }
            else if (sawActive || status.Progress == null)
            {
                // Inactive counts as finished once maintenance was seen or when no progress is
                // reported; inactive with progress but never seen active keeps polling.
                DbProgress.Visibility = Visibility.Collapsed;
                DbStatus.Text = "✓ Сервер вышел из режима обслуживания. Перейдите к проверке (может понадобиться войти заново).";
                Show(4);
                return;
            }
        }

        // Reached only when the deadline passes without an error or completion.
        DbStatus.Text = "Восстановление идёт дольше 30 минут. Проверьте состояние в веб-интерфейсе Immich.";
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var root = Root;
        if (root == null) return;

        VerifyBusy.IsActive = true;
        VerifyButton.IsEnabled = false;
        VerifyResult.Text = "Получаем список файлов с сервера…";
        try
        {
            // Tries one reconnect if no client exists; if there is still none, the throw below
            // sends its message to the catch.
            if (AppServices.Connection.Client == null) await App.Window.ConnectAsync();
            var server = await ImmichBackupApi.ListAllAssetsAsync(AppServices.Connection.Client ?? throw new InvalidOperationException("нет подключения к серверу — войдите в «Параметрах»."));
            // Loads the manifest on a worker thread and drops entries marked as deleted.
            var manifest = await Task.Run(() => new Core.Backup.BackupManifest(root).GetAll().Values.Where(f => f.DeletedAt == null).ToList());

            var byId = server.ToDictionary(a => a.Id);
            // Grouping first keeps one asset per checksum, so duplicate checksums on the server
            // don't make ToDictionary throw.
            var byChecksum = server.GroupBy(a => a.Checksum).ToDictionary(g => g.Key, g => g.First());
            // A file counts as missing only if neither its asset id nor its checksum exists on the
            // server, so an asset re-created under a new id still counts as present.
            var missing = manifest.Where(f => !byId.ContainsKey(f.AssetId) && !byChecksum.ContainsKey(f.Checksum)).ToList();
            // Changed means the same asset id exists on the server but with a different checksum.
            var changed = manifest.Where(f => byId.TryGetValue(f.AssetId, out var s) && s.Checksum != f.Checksum).ToList();

            // Example: 100 manifest files with 2 missing and 0 changed give the counts line plus
            // only the missing line, listing up to three relative paths.
            VerifyResult.Text = missing.Count == 0 && changed.Count == 0
                ? $"✓ Все {manifest.Count:N0} файлов из резервной копии есть на сервере. Запустите синхронизацию в «Параметрах», чтобы обновить библиотеку PhotoDesk."
                : $"На сервере {server.Count:N0} файлов, в копии {manifest.Count:N0}.\n" +
                  (missing.Count > 0 ? $"✕ Не найдено на сервере: {missing.Count:N0} (например, {string.Join(", ", missing.Take(3).Select(m => m.RelPath))}). Проверьте, что файлы скопированы в папку хранения.\n" : "") +
                  (changed.Count > 0 ? $"⚠ Отличается содержимое: {changed.Count:N0}." : "");
        }
        catch (Exception ex)
        {
            VerifyResult.Text = "✕ Не удалось сверить: " + ex.Message;
        }
        finally
        {
            VerifyBusy.IsActive = false;
            // Verify is re-enabled whatever the outcome so the check can be repeated.
            VerifyButton.IsEnabled = true;
        }
    }
}
