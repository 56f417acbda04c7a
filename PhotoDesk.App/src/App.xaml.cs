using Microsoft.UI.Xaml;
using PhotoDesk.Core.Settings;

namespace PhotoDesk;

/// <summary>Запуск приложения: главное окно и журнал сбоев.</summary>
public partial class App : Application
{
    private static readonly object LogLock = new();

    /// <summary>Главное окно; задаётся до Activate, его Root_Loaded уже обращается к нему.</summary>
    public static MainWindow Window { get; private set; } = null!;

    /// <summary>Журнал сбоев в папке данных; его прикладывает отчёт о проблеме.</summary>
    public static string CrashLogPath { get; } = Path.Combine(SettingsStore.DataDir, "crash.log");

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => Log("Unhandled: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("Unhandled (domain): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Log("Unobserved task: " + e.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Все службы запускает само окно (Root_Loaded).
        Window = new MainWindow();
        Window.Activate();
    }

    /// <summary>
    /// Appends a line to the crash log. Called from any thread, before any window exists and from
    /// inside catch blocks, so it never throws.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(SettingsStore.DataDir);
                File.AppendAllText(CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
