/*
 * Runs startup in a fixed order: load paths and settings, handle an unattended clean, optionally
 * relaunch elevated, apply an update-feed argument, load rules, then claim single-instance
 * ownership through a named mutex. A later process that cannot own the mutex signals a named
 * auto-reset event. The owner's background thread waits on that event and hands ShowFromTray to
 * the UI dispatcher. On exit the tray icon stops and the mutex is released.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using QuanoNix.Models;
using QuanoNix.Services;
using QuanoNix.Views;

namespace QuanoNix
{
    public partial class App : Application
    {
        public static SettingsService Settings { get; } = new();
        public static RuleSet Rules { get; private set; } = new();

        private const string InstanceName = "QuanoNix.SingleInstance";
        private const string ShowEventName = "QuanoNix.ShowWindow";
        private static Mutex? _instance;
        private static EventWaitHandle? _showEvent;

        public static bool StartInTray { get; private set; }

        public App()
        {
            DispatcherUnhandledException += (_, e) =>
            {
                MessageBox.Show("Something went wrong, but QuanoNix can keep running.\n\n" + e.Exception.Message,
                    "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher running, so the app carries on
                // after the message box is closed.
                e.Handled = true;
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppPaths.Ensure();
            Settings.Load();

            if (e.Args.Any(a => a.ToLowerInvariant() == CliCheck.Argument))
            {
                // -1 attaches to the parent process's console, so the check's output appears in
                // the terminal that launched it; the check's result becomes the exit code.
                AttachConsole(-1);
                Rules = RuleStore.Load();
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                StartupUri = null;
                Shutdown(CliCheck.Run());
                return;
            }

            // This path exits before ClaimInstance, so an unattended clean runs even while another
            // instance is open.
            if (e.Args.Contains(AutoCleanService.Argument))
            {
                Rules = RuleStore.Load();
                AutoCleanService.RunNow();
                Environment.Exit(0);
                return;
            }
            StartInTray = e.Args.Contains(AutoCleanService.TrayArgument);

            // Re-launch elevated if admin launch is enabled and we are not already elevated.
            if (Settings.Current.RunAsAdministrator && !Elevation.IsElevated
                && !e.Args.Contains("--relaunched"))
            {
                // The flag is set before Process.Start, so it stays set even when the elevated
                // launch fails.
                if (!AdminLaunch.IsFlagSet()) { AdminLaunch.SetFlag(true); }
                try
                {
                    // Passing --relaunched makes the new process skip this block, so it cannot
                    // relaunch itself in a loop. The --tray flag is carried over.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = AdminLaunch.ExePath,
                        Arguments = StartInTray ? "--relaunched --tray" : "--relaunched",
                        UseShellExecute = true,
                    });
                    // This process shuts down before ClaimInstance, so it never holds the mutex
                    // that the elevated copy will claim. No main window opens here.
                    StartupUri = null;
                    Shutdown();
                    return;
                }
                catch { /* user declined UAC - run normally */ }
            }

            // --update-feed <url> points the app at an update feed from the command line.
            for (int i = 0; i < e.Args.Length - 1; i++)
            {
                if (string.Equals(e.Args[i], "--update-feed", StringComparison.OrdinalIgnoreCase))
                {
                    Settings.Current.UpdateFeed = e.Args[i + 1];
                    break;
                }
            }

            Rules = RuleStore.Load();

            ClaimInstance();
            HotkeyService.Register();

            bool runCheckNow = e.Args.Contains("--check"), runCleanNow = e.Args.Contains("--clean");
            if (runCleanNow || runCheckNow)
            {
                // The main window opens from StartupUri after OnStartup returns, so the request
                // waits until it is loaded.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (QuanoNix.MainWindow.Instance is not { } win) return;
                    win.ShowFromTray();
                    if (runCheckNow) win.OpenOneClickScan();
                    else win.OpenCleanAndScan();
                }));
            }
        }

        private void ClaimInstance()
        {
            bool owner;
            try
            {
                // initiallyOwned is true, and owner reports whether this call created the mutex
                // and so owns it.
                _instance = new Mutex(true, InstanceName, out owner);
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            }
            catch (UnauthorizedAccessException)
            {
                // Another user session owns the instance lock - can't coordinate.
                Dialog.Show("QuanoNix is already running. Open it from the system tray.",
                    "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
                return;
            }
            if (!owner)
            {
                // A launch with --tray exits without bringing the existing window forward.
                if (!StartInTray) { _showEvent.Set(); }   // bring the running window forward
                Environment.Exit(0);
                return;
            }

            // Watcher: another process may ask us to bring the window forward.
            var thread = new Thread(() =>
            {
                // Auto-reset means each Set wakes this wait once. The thread is a background
                // thread, so it does not keep the process alive.
                while (_showEvent!.WaitOne())
                {
                    // The window is touched only through the dispatcher, because this callback
                    // runs off the UI thread.
                    Dispatcher.BeginInvoke(new Action(() => QuanoNix.MainWindow.Instance?.ShowFromTray()));
                }
            })
            { IsBackground = true, Name = "QuanoNix-Show" };
            thread.Start();
        }

        public static void ReleaseInstanceLock()
        {
            try
            {
                _instance?.ReleaseMutex();
                _instance?.Dispose();
                // The field is cleared, so a second call does nothing.
                _instance = null;
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            HotkeyService.Unregister();
            TrayIcon.Stop();
            ReleaseInstanceLock();
            base.OnExit(e);
        }

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);
    }
}
