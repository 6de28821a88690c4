/*
 * Starts the WPF app. It installs a handler that shows unhandled UI-thread exceptions as a warning
 * instead of letting them end the process. It then registers the hotkey, loads settings and rules,
 * and shows the tray icon, all before any switch is read. The command-line switches decide whether
 * the process does one job and exits (auto clean, console check) or stays up, optionally opening
 * the main window and starting a clean or check there. OnExit unregisters the hotkey and hides the
 * tray icon.
 */
namespace QuanoNix;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using QuanoNix.Services;

public partial class App : Application
{
    /// <summary>
    /// Every service reads these through App.Settings and App.Rules; OnStartup loads both before
    /// handling any switch, so switch handlers see loaded data.
    /// </summary>
    public static SettingsService Settings = new();
    public static RuleSet Rules = new();

    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show("Something went wrong, but Lanrenor Essentials can keep running.\n\n" + e.Exception.Message,
                "Lanrenor Essentials", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the dispatcher running, so the app carries on
            // after the message box is closed.
            e.Handled = true;
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        QuitRequested = false;
        HotkeyService.Register();
        Settings.Load();
        Rules.Load();
        TrayService.Show();

        bool runCleanNow = false, runCheckNow = false;
        if (e.Args is { Length: > 0 })
        {
            foreach (var arg in e.Args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case AutoCleanService.Argument:
                        if (!Settings.Current.DeleteToRecycleBin)
                        {
                            AutoCleanService.RunNow();
                            Shutdown();
                            return;
                        }
                        break;
                    case AutoCleanService.TrayArgument:
                        // Started by the per-user logon helper: the window stays hidden in the tray.
                        Settings.Load();
                        Rules.Load();
                        if (!Settings.Current.ShowTrayIcon) TrayService.Hide();
                        break;
                    case CliCheck.Argument:
                        // -1 attaches to the parent process's console, so the check's output
                        // appears in the terminal that launched it.
                        AttachConsole(-1);
                        Rules.Load();
                        int code = CliCheck.Run();
                        // With OnExplicitShutdown, WPF does not end the process on its own when
                        // windows close, so the check's result becomes the exit code passed to
                        // Shutdown.
                        ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        Shutdown(code);
                        return;
                    case "--clean": runCleanNow = true; break;
                    case "--check": runCheckNow = true; break;
                }
            }
        }
        if (runCleanNow || runCheckNow)
        {
            // --clean / --check asked for the window and it always opens, even if a tray copy is
            // already running; Winget can open one per instance and stacked windows would overlap.
            TrayService.ShowMainWindow();
            if (Application.Current.MainWindow is MainWindow win)
            {
                if (runCheckNow) win.RequestStartCheck();
                else win.RequestSmartClean();
            }
        }
    }

    // Set in TrayService when the tray Quit item is chosen.
    public static bool QuitRequested;

    protected override void OnExit(ExitEventArgs e)
    {
        HotkeyService.Unregister();
        TrayService.Hide();
        base.OnExit(e);
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
