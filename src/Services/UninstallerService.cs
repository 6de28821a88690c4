/*
 * Lists the programs Windows' Uninstall registry records and runs their uninstallers. Each
 * Uninstall key (machine 64-bit, machine 32-bit and the current user) gives one InstalledProgram;
 * system components, updates and entries without a name are left out. RunUninstallAsync starts the
 * entry's command, waits for it (and for the copy that many uninstallers hand over to before they
 * exit), and reports whether the program is still listed afterwards.
 */
using System.Diagnostics;
using Microsoft.Win32;
using QuanoNix.Models;

namespace QuanoNix.Services;

public static class UninstallerService
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Exit codes that mean the uninstaller did its job (3010 and 1641 ask for a restart).</summary>
    public static bool IsSuccessCode(int? code) => code is 0 or 3010 or 1641;

    public static List<InstalledProgram> GetInstalledPrograms()
    {
        var list = new List<InstalledProgram>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Read(RegistryHive.LocalMachine, RegistryView.Registry64, @"HKLM\" + UninstallKey, list, seen);
        Read(RegistryHive.LocalMachine, RegistryView.Registry32, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", list, seen);
        Read(RegistryHive.CurrentUser, RegistryView.Default, @"HKCU\" + UninstallKey, list, seen);
        return list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Read(RegistryHive hive, RegistryView view, string prefix, List<InstalledProgram> list, HashSet<string> seen)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall == null) return;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(sub);
                var name = (key?.GetValue("DisplayName") as string)?.Trim();
                if (key == null || string.IsNullOrEmpty(name)) continue;
                if (key.GetValue("SystemComponent") is int system && system == 1) continue;
                if (key.GetValue("ParentKeyName") != null) continue;
                if ((key.GetValue("ReleaseType") as string) is "Update" or "Hotfix" or "Security Update") continue;

                var program = new InstalledProgram
                {
                    Name = name,
                    Version = Text(key, "DisplayVersion"),
                    Publisher = Text(key, "Publisher"),
                    InstallDate = Date(Text(key, "InstallDate")),
                    InstallLocation = Text(key, "InstallLocation"),
                    EstimatedSizeBytes = key.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0,
                    UninstallString = Text(key, "UninstallString"),
                    QuietUninstallString = Text(key, "QuietUninstallString"),
                    DisplayIcon = Text(key, "DisplayIcon"),
                    RegistryKey = prefix + "\\" + sub,
                };
                if (program.UninstallString.Length == 0 && program.QuietUninstallString.Length == 0) continue;
                // The same program often registers in more than one view; the first entry is kept.
                if (seen.Add(program.Name + "|" + program.Version)) list.Add(program);
            }
        }
        catch { /* an unreadable hive leaves its programs out */ }
    }

    private static string Text(RegistryKey key, string name) => key.GetValue(name)?.ToString()?.Trim() ?? "";

    /// <summary>The registry keeps dates as yyyyMMdd; the list shows yyyy-MM-dd.</summary>
    private static string Date(string raw) =>
        raw.Length == 8 && raw.All(char.IsDigit) ? $"{raw[..4]}-{raw[4..6]}-{raw[6..]}" : raw;

    /// <summary>Starts the uninstaller without waiting. False when the entry has no command.</summary>
    public static bool LaunchUninstall(InstalledProgram program, bool quiet)
    {
        var start = StartInfo(program, quiet);
        if (start == null) return false;
        Process.Start(start)?.Dispose();
        return true;
    }

    public static async Task<UninstallOutcome> RunUninstallAsync(InstalledProgram program, bool quiet,
        IProgress<string>? progress, CancellationToken ct)
    {
        var outcome = new UninstallOutcome();
        var start = StartInfo(program, quiet);
        if (start == null)
        {
            outcome.Message = $"No usable uninstall command was found for {program.Name}.";
            return outcome;
        }

        Process? process;
        try { process = Process.Start(start); }
        catch (Exception ex)
        {
            outcome.Message = "Could not start the uninstaller: " + ex.Message;
            return outcome;
        }
        if (process == null)
        {
            outcome.Message = "The uninstaller did not start.";
            return outcome;
        }

        outcome.Started = true;
        var started = DateTime.UtcNow;
        try
        {
            using (process)
            {
                progress?.Report($"Waiting for the uninstaller of {program.Name} to finish…");
                await process.WaitForExitAsync(ct);
                outcome.ExitCode = process.ExitCode;
            }

            // Many uninstallers copy themselves to a temporary file, start that copy and exit at
            // once. Wait for such a copy while the program is still listed.
            outcome.Completed = DateTime.UtcNow - started > TimeSpan.FromSeconds(3);
            bool handedOver = false;
            while (!outcome.Completed && StillListed(program) && HandOverRunning())
            {
                handedOver = true;
                await Task.Delay(1000, ct);
            }
            outcome.StillInstalled = StillListed(program);
            outcome.Completed |= handedOver || !outcome.StillInstalled;
        }
        catch (OperationCanceledException)
        {
            outcome.Cancelled = true;
            outcome.Message = "Stopped waiting for the uninstaller.";
            return outcome;
        }

        outcome.Message = outcome.ExitCode == 1602 ? "The uninstall was cancelled."
            : IsSuccessCode(outcome.ExitCode) ? $"The uninstaller of {program.Name} finished."
            : $"The uninstaller ended with code {outcome.ExitCode}.";
        return outcome;
    }

    private static bool StillListed(InstalledProgram program) =>
        program.RegistryKey.Length > 0 && RegPath.Exists(program.RegistryKey);

    /// <summary>True while a temporary uninstaller copy (NSIS "Au_", Inno "_iu", "unins…") runs.</summary>
    private static bool HandOverRunning() =>
        Process.GetProcesses().Any(p =>
        {
            using (p)
                return p.ProcessName.StartsWith("Au_", StringComparison.OrdinalIgnoreCase)
                    || p.ProcessName.StartsWith("_iu", StringComparison.OrdinalIgnoreCase)
                    || p.ProcessName.Contains("unins", StringComparison.OrdinalIgnoreCase);
        });

    private static ProcessStartInfo? StartInfo(InstalledProgram program, bool quiet)
    {
        var command = quiet && program.QuietUninstallString.Length > 0 ? program.QuietUninstallString : program.UninstallString;
        if (string.IsNullOrWhiteSpace(command)) command = program.QuietUninstallString;
        if (string.IsNullOrWhiteSpace(command)) return null;

        var (file, arguments) = SplitCommand(PathUtil.Expand(command));
        return new ProcessStartInfo(file, arguments) { UseShellExecute = true };
    }

    /// <summary>"\"C:\A B\un.exe\" /x" and "C:\A B\un.exe /x" both give the file and "/x".</summary>
    private static (string File, string Arguments) SplitCommand(string command)
    {
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end > 1) return (command[1..end], command[(end + 1)..].Trim());
        }
        var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return (command[..(exe + 4)], command[(exe + 4)..].Trim());
        var space = command.IndexOf(' ');
        return space > 0 ? (command[..space], command[(space + 1)..]) : (command, "");
    }

    /// <summary>Processes whose executable lies in the program's folder (or the given one).</summary>
    public static IReadOnlyList<RunningProcess> FindRunningFrom(InstalledProgram program, string? folder)
    {
        folder ??= PathUtil.Expand(program.InstallLocation);
        var found = new List<RunningProcess>();
        if (folder.Length == 0 || !Directory.Exists(folder)) return found;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (process.Id != Environment.ProcessId && PathUtil.IsUnder(path, folder))
                        found.Add(new RunningProcess(process.Id, process.ProcessName, path!));
                }
                catch { /* protected or already gone */ }
            }
        }
        return found;
    }
}
