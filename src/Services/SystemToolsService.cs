/*
 * Runs a fixed catalogue of Windows maintenance tools and reports progress as text through an
 * IProgress sink. Each SystemTool is data: an id, a group, UI text, flags, and either a list of
 * command steps or a custom routine. RunAsync decides how to run a tool: the "restore" id by
 * itself, then a Custom routine if one is set, and otherwise each step in order through
 * ProcessRunner. The custom routines stop Windows services, change spool or update folders, and
 * start the services again, all on a thread-pool thread.
 */
using System.IO;

namespace QuanoNix.Services;

/// <summary>
/// Maintenance and repair tasks. Everything here is in-box: SFC, DISM, CHKDSK, defrag.
/// </summary>
public sealed record SystemTool(
    string Id,
    string Group,
    string Title,
    string Description,
    bool NeedsAdmin,
    bool NeedsRestart,
    IReadOnlyList<ToolStep> Steps,
    string? Warning = null,
    Func<IProgress<string>, Task<bool>>? Custom = null);

/// <summary>
/// Holds the static Tools list and the routines that run its entries. It keeps no state beyond the
/// battery report path and the list itself.
/// </summary>
public static class SystemToolsService
{
    /// <summary>
    /// Shorthand for a step with no Input, which covers every step in Tools except chkdsk-fix.
    /// </summary>
    private static ToolStep Step(string file, string arguments)
        => new(file, arguments);

    /// <summary>
    /// Returns true only when the chosen path reports success. For step tools, that means every
    /// step exited with code 0.
    /// </summary>
    public static async Task<bool> RunAsync(SystemTool tool, IProgress<string> output, CancellationToken ct)
    {
        // The restore entry has no Steps and no Custom, so it can only run through this id check.
        // The check must come before the other two paths.
        if (tool.Id == "restore")
        {
            output.Report("Creating a restore point. This can take a minute…");
            // The token given to Task.Run only stops a run that has not yet started. Once
            // RestorePoint.Create is running, it runs to the end.
            var (created, message) = await Task.Run(() =>
                RestorePoint.Create("QuanoNix manual restore point"), ct);
            output.Report(message);
            return created;
        }

        // Custom routines receive only the progress sink, so the cancellation token does not reach
        // them.
        if (tool.Custom is not null)
            return await tool.Custom(output);

        // A step that fails clears this flag but does not stop the loop. In wmi,
        // /salvagerepository still runs after a failed /verifyrepository, and the tool then
        // returns false.
        bool success = true;
        foreach (var step in tool.Steps)
        {
            // Cancellation is checked only between steps, so a step that is already running is not
            // interrupted here. This throws OperationCanceledException instead of returning false.
            ct.ThrowIfCancellationRequested();
            // Expands %VAR% tokens. On a system whose SystemDrive is C:, "%SystemDrive% /scan"
            // becomes "C: /scan" before it is echoed and run.
            var arguments = Environment.ExpandEnvironmentVariables(step.Arguments);
            output.Report($"> {step.File} {arguments}");

            // Passes the step's Input. In this list only chkdsk-fix sets it, to "Y".
            int exitCode = await ProcessRunner.RunAsync(step.File, arguments, output, ct, null, step.Input);
            if (exitCode != 0)
            {
                output.Report($"(finished with code {exitCode})");
                success = false;
            }
        }
        return success;
    }

    /// <summary>
    /// Static fields initialize in textual order, so this field must stay above Tools. The battery
    /// step reads it while Tools is built, and if it came later it would still be null there. The
    /// path is fixed once, when the type initializes.
    /// </summary>
    static readonly string BatteryReport = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "battery-report.html");

    /// <summary>
    /// Each entry's position here is the order the tools are listed in. Entries with a Custom
    /// routine have empty Steps, because RunAsync never reaches the steps once Custom is set.
    /// </summary>
    public static IReadOnlyList<SystemTool> Tools { get; } =
    [
        new("restore", "Before you start",
            "Create a restore point",
            "Saves the current system state so you can roll back with System Restore if a repair goes badly.",
            NeedsAdmin: true, NeedsRestart: false, Steps: []),

        // ── Repair ──────────────────────────────────────────────

        new("sfc", "Repair Windows",
            "Repair system files (SFC)",
            "Checks every protected Windows file and replaces damaged ones. Takes 5 to 20 minutes.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("sfc.exe", "/scannow")]),

        new("dism-check", "Repair Windows",
            "Check the Windows image",
            "Looks for corruption in the component store that SFC repairs from. Reports only and changes nothing.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("DISM.exe", "/Online /Cleanup-Image /ScanHealth")]),

        new("dism-restore", "Repair Windows",
            "Repair the Windows image (DISM)",
            "Downloads clean copies from Windows Update and repairs the component store. Run this first if SFC says it could not fix something, then run SFC again.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("DISM.exe", "/Online /Cleanup-Image /RestoreHealth")]),

        new("wu-reset", "Repair Windows",
            "Reset Windows Update",
            "Stops the update services, renames the update folders so Windows rebuilds them, and starts the services again. The fix for updates that stay stuck or keep failing.",
            NeedsAdmin: true, NeedsRestart: true,
            Steps: [],
            Warning: "Your Windows Update history list will look empty afterwards. Installed updates stay installed.",
            Custom: ResetWindowsUpdateAsync),

        new("store-reset", "Repair Windows",
            "Reset the Microsoft Store",
            "Clears the Store cache using the Windows reset tool. Fixes a Store that will not open or download. The Store opens when it finishes.",
            NeedsAdmin: false, NeedsRestart: false,
            Steps: [Step("wsreset.exe", "")]),

        new("wmi", "Repair Windows",
            "Check and repair WMI",
            "Verifies the Windows Management database, which many apps and system tools rely on, and salvages it if it is damaged.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps:
            [
                Step("winmgmt.exe", "/verifyrepository"),
                Step("winmgmt.exe", "/salvagerepository"),
            ]),

        new("spooler", "Repair Windows",
            "Clear stuck print jobs",
            "Stops the print spooler, removes every queued job and starts it again.",
            NeedsAdmin: true, NeedsRestart: false, Steps: [],
            Warning: "Anything waiting to print will be cancelled.",
            Custom: ClearPrintQueueAsync),

        new("time", "Repair Windows",
            "Sync the clock",
            "Corrects the Windows clock from the internet time server. A wrong clock breaks secure websites and updates.",
            NeedsAdmin: true, NeedsRestart: false, Steps: [],
            Custom: SyncClockAsync),

        new("icons", "Repair Windows",
            "Refresh icons",
            "Asks Windows to refresh its icon cache. Fixes blank or wrong icons.",
            NeedsAdmin: false, NeedsRestart: false,
            Steps: [Step("ie4uinit.exe", "-show")]),

        // ── Drives ──────────────────────────────────────────────

        new("chkdsk-scan", "Drives",
            "Scan the system drive for errors",
            "Runs CHKDSK in read-only online mode while you keep working. Reports problems without changing anything.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("chkdsk.exe", "%SystemDrive% /scan")]),

        new("chkdsk-fix", "Drives",
            "Fix drive errors at next restart",
            "Schedules CHKDSK to repair the file system the next time Windows starts. Startup will take longer that one time.",
            NeedsAdmin: true, NeedsRestart: true,
            Steps: [new ToolStep("chkdsk.exe", "%SystemDrive% /f", Input: "Y")]),

        new("optimize", "Drives",
            "Optimize all drives",
            "Defragments hard drives and sends TRIM to SSDs, choosing the right one for each drive. SSDs are never defragmented.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("defrag.exe", "/C /O /H")]),

        // ── Storage ─────────────────────────────────────────────

        new("components", "Free up system space",
            "Clean up old Windows components",
            "Removes old versions of Windows components that updates have replaced. Safe, and often frees several GB.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("DISM.exe", "/Online /Cleanup-Image /StartComponentCleanup")]),

        new("resetbase", "Free up system space",
            "Deep clean old components",
            "Frees more than the normal cleanup by removing the old versions completely.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("DISM.exe", "/Online /Cleanup-Image /StartComponentCleanup /ResetBase")],
            Warning: "Installed updates can no longer be uninstalled after this."),

        new("hibernate-off", "Free up system space",
            "Turn off hibernation",
            "Removes hiberfil.sys, which can use several GB. Hibernate and Fast Startup stop working until you turn it back on.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("powercfg.exe", "-h off")],
            Warning: "Do not use this on a laptop that relies on hibernating when the battery runs low."),

        new("hibernate-on", "Free up system space",
            "Turn on hibernation",
            "Puts hibernation and Fast Startup back.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("powercfg.exe", "-h on")]),

        // ── Reports and tests ───────────────────────────────────

        new("battery", "Reports and tests",
            "Battery health report",
            "Saves a report to your Desktop showing original capacity against current capacity. Laptops only.",
            NeedsAdmin: false, NeedsRestart: false,
            Steps: [Step("powercfg.exe", $"/batteryreport /output \"{BatteryReport}\"")]),

        new("reliability", "Reports and tests",
            "Reliability history",
            "Opens the Windows timeline of crashes, failed updates and app errors.",
            NeedsAdmin: false, NeedsRestart: false,
            Steps: [Step("perfmon.exe", "/rel")]),

        new("memtest", "Reports and tests",
            "Test the memory (RAM)",
            "Opens Windows Memory Diagnostic, which restarts the PC to test for faulty RAM.",
            NeedsAdmin: true, NeedsRestart: false,
            Steps: [Step("mdsched.exe", "")]),
    ];

    // ── Custom implementations ──────────────────────────────────

    static Task<bool> ResetWindowsUpdateAsync(IProgress<string> output)
        => Task.Run(() =>
        {
            // Stops these three services so the folders they use can be renamed.
            string[] services = ["wuauserv", "bits", "cryptsvc"];

            // The result of each Stop is not checked. If a service is still running, the rename
            // below may fail, and MoveAside reports that failure.
            foreach (var service in services)
            {
                output.Report($"Stopping {service}…");
                WindowsServices.Stop(service);
            }

            // Resolves the Windows folder, usually C:\Windows, and builds both paths from it.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            bool success = MoveAside(Path.Combine(windows, "SoftwareDistribution"), output);
            // The &= operator does not short-circuit, so catroot2 is still moved even if
            // SoftwareDistribution failed.
            success &= MoveAside(Path.Combine(windows, "System32", "catroot2"), output);

            // Starts the services in reverse order, cryptsvc first and wuauserv last. Each Start
            // runs even after an earlier one fails, and every result is folded into success.
            foreach (var service in services.Reverse())
            {
                output.Report($"Starting {service}…");
                success &= WindowsServices.Start(service);
            }

            return success;
        });

    /// <summary>
    /// Renames a folder to a backup name so that Windows rebuilds it. Returns false only when an
    /// exception escapes, after reporting its message.
    /// </summary>
    static bool MoveAside(string folder, IProgress<string> output)
    {
        try
        {
            // For example, C:\Windows\SoftwareDistribution moves to
            // C:\Windows\SoftwareDistribution.bak.
            var backup = folder + ".bak";

            // An earlier backup would block the move, so it is deleted first.
            if (Directory.Exists(backup))
            {
                // If the delete fails, the backup name gets a suffix of 14 digits for year, month,
                // day, hour, minute and second, so the move can still go ahead.
                try { Directory.Delete(backup, recursive: true); }
                catch { backup = folder + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss"); }
            }

            // A missing folder is not an error. The method returns true without renaming anything.
            if (Directory.Exists(folder))
            {
                Directory.Move(folder, backup);
                output.Report($"Renamed {folder}");
            }
            return true;
        }
        catch (Exception ex)
        {
            output.Report($"Could not rename {folder}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Empties the print queue by deleting spool files while the spooler is stopped. The result
    /// reflects only whether the spooler started again.
    /// </summary>
    static Task<bool> ClearPrintQueueAsync(IProgress<string> output)
        => Task.Run(() =>
        {
            output.Report("Stopping the print spooler…");
            // Spool files can only be deleted while the spooler is stopped, so it is stopped
            // first.
            WindowsServices.Stop("Spooler");

            int removed = 0;
            // SpecialFolder.System is System32, so this resolves to System32\spool\PRINTERS.
            var spool = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");

            if (Directory.Exists(spool))
            {
                // EnumerateFiles without a search option lists only the top folder, so subfolders
                // are left alone.
                foreach (var file in Directory.EnumerateFiles(spool))
                {
                    // A file that cannot be deleted is reported and skipped. It is not counted and
                    // does not change the returned result.
                    try { File.Delete(file); removed++; }
                    catch (Exception ex) { output.Report(ex.Message); }
                }
            }

            // The count includes only files that were actually deleted.
            output.Report($"Removed {removed} queued file(s). Starting the spooler…");
            return WindowsServices.Start("Spooler");
        });

    /// <summary>
    /// Makes sure the time service is running, then forces a resync. Success depends only on
    /// w32tm's exit code.
    /// </summary>
    static async Task<bool> SyncClockAsync(IProgress<string> output)
    {
        // The result of Start is not used. If the service stays down, w32tm's exit code shows it.
        await Task.Run(() => WindowsServices.Start("w32time"));
        // This call passes no cancellation token.
        var result = await ProcessRunner.RunAsync("w32tm.exe", "/resync /force", output);
        return result == 0;
    }
}
