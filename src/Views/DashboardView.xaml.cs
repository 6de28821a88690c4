/*
 * Fills the dashboard from live system state and saved settings, and handles the dashboard's
 * buttons. Refresh reads the Recycle Bin, the last cleanup recorded in App.Settings, the system
 * drive and elevation state, then calls RefreshRecommended and RefreshUpdateInfo. It runs from the
 * constructor and again after the bin is emptied. The recommended setup and the update check are
 * awaited, and each one disables its own button until a finally block turns it back on. Scanning,
 * navigation and update install go to MainWindow.Instance, and do nothing when that is null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuanoNix.Models;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Must come first because Refresh writes to named elements, and InitializeComponent
        // creates them.
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        // Quick clean
        (long bytes, long count) = NativeMethods.QueryRecycleBin();
        // Only count picks the message; bytes is shown only when something is in the bin.
        QuickCleanText.Text = count > 0
            ? $"The Recycle Bin currently holds {count:N0} item(s), about {PathUtil.FormatSize(bytes)}. "
                + "Run a scan to look for caches, temporary files and other clutter."
            : "Everything looks tidy right now. Run a scan to look for caches, temporary files and other clutter.";

        var settings = App.Settings.Current;
        // The property pattern matches only a non-null LastCleanUtc and binds its value; null
        // means no cleanup has been recorded.
        LastCleanText.Text = settings.LastCleanUtc is { } when
            ? $"Last cleanup on {when.ToLocalTime():g}: removed {settings.LastDeletedCount:N0} file(s), about {PathUtil.FormatSize(settings.LastFreedBytes)}."
            : "You have not run a cleanup yet.";

        // Reads like "Windows 10.22631" when Major is 10 and Build is 22631, followed by the
        // version's first three parts.
        Subtitle.Text = $"{Environment.MachineName} · Windows {Environment.OSVersion.Version.Major}."
            + $"{Environment.OSVersion.Version.Build} · version {UpdateService.CurrentVersion.ToString(3)}";

        // At a glance metrics
        KpiRecycleValue.Text = count > 0 ? count.ToString("N0") : "0";
        KpiRecycleUnit.Text = "items";
        // The tile note repeats the bin size from the same query, or says "Empty" when the count
        // is zero.
        KpiRecycleNote.Text = count > 0 ? PathUtil.FormatSize(bytes) : "Empty";

        // The files tile and the freed-space tile both depend on the recorded cleanup time, so
        // they show data or dashes together.
        if (settings.LastCleanUtc is { } lastWhen)
        {
            KpiFilesValue.Text = settings.LastDeletedCount.ToString("N0");
            // Shows the day number and the abbreviated month name in the current culture, with no
            // year.
            KpiFilesNote.Text = lastWhen.ToLocalTime().ToString("d MMM");

            // Uses CompactSize rather than FormatSize so the large tile number stays short.
            KpiFreedValue.Text = CompactSize(settings.LastFreedBytes);
            KpiFreedNote.Text = "reclaimed";
        }
        else
        {
            KpiFilesValue.Text = "—";
            KpiFilesNote.Text = "no cleanup yet";

            KpiFreedValue.Text = "—";
            KpiFreedNote.Text = "no cleanup yet";
        }

        // Disk
        try
        {
            // For a system directory under C:\Windows, GetPathRoot gives "C:\"; the literal covers
            // a null root. DriveInfo errors fall to the catch below.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\");
            // Divides by 1024³, so these are binary gigabytes: 53,687,091,200 bytes gives 50.0.
            double freeGb = drive.AvailableFreeSpace / 1_073_741_824.0;
            double totalGb = drive.TotalSize / 1_073_741_824.0;
            // Drops the decimal once the value reaches 100: 150.4 shows "150" and 42.37 shows
            // "42.4".
            KpiDiskValue.Text = freeGb.ToString(freeGb >= 100 ? "0" : "0.0");
            KpiDiskUnit.Text = "GB free";
            // P0 turns the ratio into a whole percent: 50 free of 200 gives 25% in the current
            // culture's layout.
            KpiDiskNote.Text = $"{freeGb / totalGb:P0} of {totalGb:0} GB";
            // TrimEnd turns a drive name of "C:\" into "C:".
            DiskText.Text = $"{drive.Name.TrimEnd('\\')} has {freeGb:0.0} GB free of {totalGb:0} GB "
                            + $"({freeGb / totalGb:P0} free).";
        }
        catch (Exception ex)
        {
            // Every disk field is reset so that values from an earlier Refresh are not left on
            // screen.
            KpiDiskValue.Text = "—";
            KpiDiskUnit.Text = "GB free";
            KpiDiskNote.Text = "not available";
            DiskText.Text = "Could not read the system drive: " + ex.Message;
        }

        HealthAdminText.Text = Elevation.IsElevated
            ? "Running as administrator, so every repair is available."
            : "Standard user. Some repairs will ask to restart QuanoNix as administrator.";

        // Health posture and the recommended setup.
        RefreshRecommended();

        RefreshUpdateInfo();
    }

    // Sizes shorten to single units once they are numbers, not sentences.
    private static string CompactSize(long bytes)
    {
        // Checks from the largest unit down, so the first threshold matched picks the unit.
        if (bytes >= 1024L * 1024 * 1024)
        {
            double gb = bytes / 1_073_741_824.0;
            // The L suffix keeps 10 GiB in long arithmetic, because that product is too large for
            // int. "0.#" drops a trailing zero: exactly 2 GiB shows "2 GB", and 1.5 GiB shows "1.5
            // GB".
            return gb.ToString(bytes >= 10L * 1024 * 1024 * 1024 ? "0" : "0.#") + " GB";
        }
        if (bytes >= 1024L * 1024)
        {
            double mb = bytes / 1_048_576.0;
            // Same rule for megabytes: whole numbers from 100 MiB up, otherwise one optional
            // decimal.
            return mb.ToString(bytes >= 100L * 1024 * 1024 ? "0" : "0.#") + " MB";
        }
        if (bytes >= 1024)
        {
            double kb = bytes / 1024.0;
            // Kilobytes are always rounded to whole numbers.
            return kb.ToString("0") + " KB";
        }
        return bytes.ToString("0") + " B";
    }

    private void RefreshRecommended()
    {
        // If PendingCounts throws, the catch shows general text without counts and leaves the
        // button state unchanged.
        try
        {
            (int debloat, int privacy) = RecommendedSetupService.PendingCounts();
            int total = debloat + privacy;
            RecommendedBtn.IsEnabled = true;
            // With 3 debloat items and 5 privacy settings, this reads "8 recommended change(s) are
            // not on yet: 3 … and 5 …".
            RecommendedText.Text = total == 0
                ? "Everything recommended is already on. Open Telemetry & Ad Blocker or Debloat Windows to fine tune individual items."
                : $"{total:N0} recommended change(s) are not on yet: {debloat:N0} Windows debloat item(s) and "
                  + $"{privacy:N0} privacy/ad setting(s). One click applies them all, and every item can be switched "
                  + "back later.";
        }
        catch
        {
            RecommendedText.Text = "Applies the recommended Windows debloat changes plus every privacy and ad-blocking "
                                   + "setting. Everything can be switched back, item by item.";
        }
    }

    private async void Recommended_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A false result stops here, before any counts are read or changes are made.
        if (!AdminPrompt.Ensure("Applying the recommended privacy and debloat settings"))
        {
            return;
        }

        (int debloat, int privacy) = RecommendedSetupService.PendingCounts();
        // The counts are read again at click time, so the confirmation matches the current state
        // rather than what the page last showed.
        if (debloat + privacy == 0)
        {
            Dialog.Show("Everything recommended is already on. You can fine tune individual items on the Debloat "
                        + "Windows and Telemetry & Ad Blocker pages.", "Recommended setup",
                        MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any result other than OK, including closing the dialog, cancels.
        if (Dialog.Show($"Apply the recommended setup?\n\n"
                        + $"{debloat:N0} Windows debloat change(s) and {privacy:N0} privacy/ad setting(s) will be "
                        + "turned on.\n\n"
                        + "This turns off Microsoft telemetry, ads, tips, suggested apps, Copilot, Recall and "
                        + "Click to Do, and stops promoted apps being installed. Explorer restarts so the changes "
                        + "appear.\n\n"
                        + "Every item can be switched back later on the Debloat Windows and Telemetry & Ad Blocker "
                        + "pages.",
                        "Recommended setup", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
        {
            return;
        }

        // The button is disabled so that a second click cannot start another Apply while this one
        // runs in the background.
        RecommendedBtn.IsEnabled = false;
        try
        {
            // Apply runs on a pool thread. The await resumes on the UI thread, so the Explorer
            // restart and the dialogs below run there, and an exception from Apply reaches the
            // catch.
            RecommendedSetupResult result = await System.Threading.Tasks.Task.Run(
                RecommendedSetupService.Apply);

            if (result.NeedsExplorerRestart)
            {
                // Explorer is restarted only when the result asks for it.
                DebloatService.RestartExplorer();
            }

            // The icon changes to a warning when any item failed, although the summary dialog is
            // still shown.
            Dialog.Show("Recommended setup finished.\n\n" + result.Summary()
                        + "\n\nSign out or restart Windows so every change takes effect.",
                        "Recommended setup", MessageBoxButton.OK,
                        result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Dialog.Show("The recommended setup did not finish: " + ex.Message,
                        "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success or failure, so the button comes back and the pending counts are
            // refreshed.
            RecommendedBtn.IsEnabled = true;
            RefreshRecommended();
        }
    }

    private void RefreshUpdateInfo()
    {
        // Resets the status line after a check has replaced it with progress or offer text.
        UpdateInfoText.Text = "Version " + UpdateService.CurrentVersion.ToString(3)
                              + ". Checked automatically; nothing downloads until you say yes.";
    }

    /// <summary>Live update check against the configured feed.</summary>
    private async void Update_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The feed is resolved from settings and also shown in the progress text.
        var feed = UpdateService.ResolveFeed(App.Settings.Current.UpdateFeed);
        UpdateBtn.IsEnabled = false;
        UpdateInfoText.Text = "Checking " + feed + "…";

        try
        {
            UpdateCheck result = await UpdateService.CheckAsync(feed, System.Threading.CancellationToken.None);

            // For a failed check, the message is shown inline with no dialog; the finally block
            // still re-enables the button.
            if (result.Status == UpdateStatus.Failed)
            {
                UpdateInfoText.Text = "Could not check for updates.\n" + result.Message;
                return;
            }

            if (result.Status == UpdateStatus.UpToDate)
            {
                UpdateInfoText.Text = "You are up to date (version " + UpdateService.CurrentVersion.ToString(3) + ").";
                return;
            }

            // A newer version exists. The main window owns download and install.
            await (MainWindow.Instance?.OfferUpdateAsync(result, feed) ?? System.Threading.Tasks.Task.CompletedTask);
            RefreshRecommended();
            RefreshUpdateInfo();
        }
        catch (Exception ex)
        {
            UpdateInfoText.Text = "The update did not finish. Your current version is untouched.";
            Dialog.Show("The update did not finish: " + ex.Message,
                        "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UpdateBtn.IsEnabled = true;
        }
    }

    private void Scan_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Does nothing when no main window instance exists.
        MainWindow.Instance?.OpenOneClickScan();
    }

    private void Nav_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Tag string is the page name; a sender that is not a Button or has no string Tag is
        // ignored.
        if (sender is Button b && b.Tag is string page)
        {
            MainWindow.Instance?.NavigateTo(page);
        }
    }

    private void EmptyBin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (long bytes, long count) = NativeMethods.QueryRecycleBin();
        // The bin is queried again here instead of using the figures from the last Refresh.
        if (count == 0)
        {
            Dialog.Show("The Recycle Bin is already empty.", "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (Dialog.Show($"Permanently empty the Recycle Bin?\n\n{count:N0} item(s), about {PathUtil.FormatSize(bytes)}, "
                          + "will be deleted and cannot be restored.",
                          "Empty Recycle Bin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            try
            {
                // Runs synchronously on the UI thread and returns the number of bytes reclaimed,
                // which the dialog shows.
                long reclaimed = new Cleaner().EmptyRecycleBin(System.Threading.CancellationToken.None);
                // The page is refreshed before the dialog, so the tiles already show the emptied
                // bin behind it.
                Refresh();
                Dialog.Show("Recycle Bin emptied. About " + PathUtil.FormatSize(reclaimed) + " reclaimed.",
                            "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Dialog.Show("Could not empty the Recycle Bin: " + ex.Message,
                            "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
