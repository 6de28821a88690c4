/*
 * Creates the notification-area icon once and wires its menu and double-click to the main window:
 * open it, start a junk scan, show the repair page, or shut the application down. Quick clean runs
 * AutoCleanService.RunNow on a worker thread and reports its start and finish with balloon tips.
 * The one static _icon is shared by Start, Balloon and Stop, so Balloon does nothing before Start
 * or after Stop.
 */
using System.IO;
using System.Windows;
using System.Windows.Resources;
using Forms = System.Windows.Forms;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// The icon by the clock, and its right-click menu.
/// </summary>
internal static class TrayIcon
{
    private static Forms.NotifyIcon? _icon;

    public static void Start(MainWindow window)
    {
        // A second call keeps the existing icon and menu, still wired to the first window passed
        // in.
        if (_icon != null)
            return;

        var menu = new Forms.ContextMenuStrip();

        menu.Items.Add("Open QuanoNix", null, (_, _) => window.ShowFromTray());
        menu.Items.Add("Scan for junk", null, (_, _) => { window.ShowFromTray(); window.OpenCleanAndScan(); });
        menu.Items.Add("Quick clean now", null, async (_, _) => await QuickCleanAsync());
        menu.Items.Add("System Repair", null, (_, _) => { window.ShowFromTray(); window.NavigateTo("repair"); });
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Application.Current.Shutdown());

        _icon = new Forms.NotifyIcon
        {
            Text = "QuanoNix",
            Icon = LoadIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };

        _icon.MouseDoubleClick += (_, _) => window.ShowFromTray();
    }

    /// <summary>
    /// Cleans what the Junk Cleaner has ticked, now, without opening anything.
    /// </summary>
    private static async Task QuickCleanAsync()
    {
        Balloon("Quick clean", "Cleaning the areas ticked in Junk Cleaner…");

        await Task.Run(AutoCleanService.RunNow);

        string result = AutoCleanService.ReadLastResult();

        // A result longer than 18 characters loses its first 18, and anything shorter shows
        // "Done." instead.
        Balloon("Quick clean finished", result.Length > 18 ? result[18..] : "Done.");
    }

    public static void Balloon(string title, string text)
    {
        _icon?.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info);
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            StreamResourceInfo? info = Application.GetResourceStream(
                new Uri("assets/quanonix.ico", UriKind.Relative));

            if (info?.Stream != null)
            {
                using var stream = info.Stream;
                // The icon is built at the system small-icon size before the using block disposes
                // the stream.
                return new System.Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
            }
        }
        catch { }

        // A missing resource or any exception while loading falls back to the stock application
        // icon.
        return System.Drawing.SystemIcons.Application;
    }

    public static void Stop()
    {
        if (_icon != null)
        {
            _icon.Visible = false;
            _icon.Dispose();
            // Clearing the field lets a later Start create a fresh icon.
            _icon = null;
        }
    }
}
