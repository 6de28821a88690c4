/*
 * Finds registry entries that name files or folders that are no longer on disk, and removes the
 * ones the user selects. Scan runs one scanner per category, one after another. Each scanner pulls
 * a path out of a key or value, usually through FileFromCommand or NormalizePath, and judges it
 * with Checkable and IsMissingFile. Anything broken goes to a shared callback that drops ignored
 * and duplicate entries. Fix exports each distinct key with reg.exe before deleting the value or
 * key tree, splitting HKCR paths into their HKCU and HKLM halves, and then joins the exports into
 * one undo file that Restore imports. The drive-readiness cache is static and shared, guarded by
 * DriveGate, and emptied at the start of every scan.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using QuanoNix.Models;

namespace QuanoNix.Services
{
    /// <summary>
    /// Looks for broken entries in the Windows registry - program locations that point somewhere that no
    /// longer exists - and lets the user remove each one they select.
    ///
    /// Whatever is removed is first exported to a .reg file under the app's data folder
    /// (registry-cleaner-backup\&lt;timestamp&gt;\), and a single undo .reg file is built from those exports,
    /// so the whole cleanup can be reversed by importing that file. The undo file stays in each backup folder.
    /// </summary>
    public sealed class RegistryCleanerService
    {
        /// <summary>Never list more issues than this, so a pathological registry can't flood the table.</summary>
        private const int MaxIssues = 8000;

        /// <summary>
        /// Where Windows Firewall keeps its rules. A rule whose program is gone is listed, but never
        /// pre-ticked: removing it is left to the user's judgement.
        /// </summary>
        private const string FirewallRulesKey =
            @"HKLM\System\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

        /// <summary>The undo file that reverses a cleanup.</summary>
        public const string UndoFileName = "UNDO-all-changes.reg";

        /// <summary>Scans the most likely leftover locations and returns one entry per broken spot found.</summary>
        /// <param name="ignore">Issue keys the user has told the cleaner to leave alone (IgnoreKey).</param>
        public List<RegistryIssue> Scan(IProgress<string>? progress = null, CancellationToken cancellationToken = default,
            IReadOnlyCollection<string>? ignore = null)
        {
            // Re-check each drive's readiness at most once per scan: thousands of leftover entries can point
            // at the same unplugged drive, and DriveInfo's ready-check is a synchronous call that can take
            // seconds per hit on a drive that's asleep or disconnected.
            lock (DriveGate) DriveReady.Clear();
            // A null ignore list becomes an empty set. The comparison ignores case, so an ignored
            // key matches no matter how its letters are cased.
            HashSet<string> ignored = new(ignore ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Holds the results in the order the scanners find them; they are only sorted once all
            // categories have run.
            List<RegistryIssue> issues = new();
            // Tracks every IgnoreKey already accepted. If two scanners, or two passes of one
            // scanner, report the same spot, only the first report is kept.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            // The single callback handed to every scanner. Its checks short-circuit in order: once
            // the cap is reached nothing more is added, and an ignored key never reaches seen.
            // Rows whose Safe is false, such as services and firewall rules, start unticked.
            void Add(RegistryIssue issue)
            {
                // When the MaxIssues cap is hit, the scanners keep walking the registry but every
                // further issue is dropped here.
                if (issues.Count >= MaxIssues || ignored.Contains(issue.IgnoreKey) ||
                    !seen.Add(issue.IgnoreKey)) return;
                issue.Selected = issue.Safe; // safe rows come pre-ticked; the rest wait for the user
                issues.Add(issue);
            }

            // One scan per category, so the page can say what it is checking right now instead of sitting
            // silent for a minute while it walks every uninstall entry, COM class and shell handler.
            (string label, Action<Action<RegistryIssue>, CancellationToken> scan)[] steps =
            {
                ("Startup programs",         ScanRun),
                ("Startup approvals",        ScanStartupApproved),
                ("Uninstall entries",        ScanUninstall),
                ("Application paths",        ScanAppPaths),
                ("COM / ActiveX servers",    ScanCom),
                ("Type libraries",           ScanTypeLibraries),
                ("Shared DLL references",    ScanSharedDlls),
                ("File associations",        ScanFileAssociations),
                ("Shell extensions",         ScanShellExtensions),
                ("Application registrations", ScanApplications),
                ("Windows services",         ScanServices),
                ("Fonts",                    ScanFonts),
                ("Help files",               ScanHelpFiles),
                ("Compatibility flags",      ScanAppCompat),
                ("App history (MuiCache)",   ScanMuiCache),
                ("Installer folders",        ScanInstallerFolders),
                ("Firewall rules",           ScanFirewallRules),
            };
            // Each step is wrapped by Run. An exception inside one category leaves the issues it
            // already added in the list, and the later categories still run; only cancellation
            // leaves Scan early.
            foreach ((string label, Action<Action<RegistryIssue>, CancellationToken> scan) in steps)
                Run(label, progress, cancellationToken, () => scan(Add, cancellationToken));

            // The "Done." message is only reported when no cancellation was thrown before this
            // point.
            progress?.Report("Done.");
            // Safe rows first; inside each group, keep like kinds together so the list groups naturally.
            return issues.OrderBy(i => !i.Safe ? 1 : 0).ThenBy(i => i.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Entry, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Runs one category's scan behind a try/catch, so a single key that throws can't abort the whole
        /// scan - the other categories still get listed.
        /// </summary>
        private static void Run(string label, IProgress<string>? progress, CancellationToken cancellationToken, Action scan)
        {
            // This checks cancellation before the progress text changes, so a cancelled scan never
            // announces a category it will not run. The scanners also check the token inside their
            // own loops.
            cancellationToken.ThrowIfCancellationRequested(); // the cancel button works between categories
            progress?.Report("Checking " + label + "...");
            // Any exception other than cancellation ends only this category. Issues added before
            // the throw stay in the list.
            try { scan(); }
            catch (OperationCanceledException) { throw; } // let cancellation escape instead of swallowing it
            catch { /* unreadable key: leave this spot alone */ }
        }

        /// <summary>Where the user is told the backups are kept.</summary>
        public static string BackupRoot => Path.Combine(AppPaths.DataDir, "registry-cleaner-backup");

        /// <summary>
        /// True when fixing this entry needs an administrator - it lives in HKLM, or in HKCR with a
        /// machine-wide copy under HKLM\Software\Classes, which a normal account can't write.
        /// </summary>
        public static bool NeedsAdmin(RegistryIssue issue)
        {
            // Either spelling of the machine hive means the entry is machine-wide, so an
            // administrator is needed.
            string keyPath = issue.KeyPath;
            if (keyPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) ||
                keyPath.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)) return true;
            // Any hive other than HKLM or HKCR, for example HKCU, needs no elevation.
            if (!keyPath.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase) &&
                !keyPath.StartsWith(@"HKEY_CLASSES_ROOT\", StringComparison.OrdinalIgnoreCase)) return false;

            // The slash separates the hive name from the rest of the path. A bare "HKCR\" has its
            // slash as the last character, so there is no subpath to map and the answer is false.
            int slash = keyPath.IndexOf('\\');
            if (slash < 0 || slash == keyPath.Length - 1) return false;
            // Rewrites the HKCR path to its machine half, for example HKCR\CLSID\{x} becomes
            // HKLM\Software\Classes\CLSID\{x}. If RegPath cannot resolve that path, the answer is
            // false.
            if (!RegPath.TryResolve(@"HKLM\Software\Classes\" + keyPath.Substring(slash + 1), out RegistryKey? root, out string? sub))
                return false;
            using RegistryKey? key = root!.OpenSubKey(sub!);
            // A key-level issue needs admin when the machine copy of the key exists. A value-level
            // issue needs admin only when that machine copy also holds the same value name. If the
            // entry lives only in the user half, no elevation is needed.
            return key != null && (!issue.IsValue || key.GetValueNames().Contains(issue.ValueName, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Backs the selected entries up, removes them, and writes the combined undo file.</summary>
        public (int fixedCount, int failed, string backupFolder) Fix(IEnumerable<RegistryIssue> issues)
        {
            // The folder name is a timestamp to the second in a fixed-width format. Because of
            // that format, an ordinal sort of folder names in ListBackups is also a sort by time.
            string backupFolder = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // CreateDirectory is not wrapped in a try, so if the backup folder cannot be made, the
            // method throws before anything is deleted.
            Directory.CreateDirectory(backupFolder);

            // A null entry records a failed export. Later rows on the same key then skip straight
            // to the already-gone check instead of running reg.exe again.
            Dictionary<string, string?> backups = new(StringComparer.OrdinalIgnoreCase); // key -> exported file (null = export failed)
            // Only successful exports are listed here, in the order they were made, and that order
            // is the order of the undo file.
            List<string> files = new();                                                 // the exports, for the undo file
            // Rows whose key was already gone also count here, not just rows that were actually
            // deleted.
            int fixedCount = 0;
            int failed = 0;
            List<string> log = new();

            foreach (RegistryIssue issue in issues)
            {
                try
                {
                    // Back the key up once even if several picked rows share it.
                    if (!backups.TryGetValue(issue.KeyPath, out string? backupFile))
                    {
                        // The running count of distinct keys becomes the numeric file prefix. For
                        // example, the third distinct key gets index 2 and a name starting
                        // "0002-". Failed exports use up an index too, because their null is also
                        // stored.
                        backupFile = BackupKey(issue.KeyPath, backupFolder, backups.Count);
                        backups[issue.KeyPath] = backupFile;
                        if (backupFile != null) files.Add(backupFile);
                    }
                    // Export failed (the key is locked/protected): don't delete without a safety copy.
                    // But when the key is already gone, the work is done.
                    if (backupFile == null)
                    {
                        // RegPath.Exists checks the key, not the value. A value-level row whose
                        // key has disappeared is counted as done, while a row whose key is present
                        // but could not be exported counts as failed.
                        if (!RegPath.Exists(issue.KeyPath)) { fixedCount++; log.Add("Already gone: " + issue.Entry); }
                        else { failed++; log.Add("Skipped, backup failed: " + issue.Entry); }
                        // Skips the delete, so nothing is removed without a backup file behind it.
                        continue;
                    }

                    // A value issue removes only that one value. A key issue removes the whole
                    // subtree under the key.
                    bool removed = issue.IsValue ? DeleteValue(issue.KeyPath, issue.ValueName) : DeleteKey(issue.KeyPath);
                    if (removed) { fixedCount++; log.Add("Removed: " + issue.Entry); }
                    else { failed++; log.Add("Could not remove (access denied?): " + issue.Entry); }
                }
                catch (Exception ex)
                {
                    // An exception from one row is logged with its message and counted. The loop
                    // then moves on to the remaining rows.
                    failed++;
                    log.Add("Failed: " + issue.Entry + " — " + ex.Message);
                }
            }

            // The undo file is built after every row has been handled, from whatever exports
            // succeeded, including exports for rows whose delete later failed.
            WriteUndoFile(backupFolder, files);
            // If the log cannot be written, the error is ignored; the counts and folder are
            // returned either way.
            try { File.WriteAllLines(Path.Combine(backupFolder, "changes.log"), log); } catch { }
            return (fixedCount, failed, backupFolder);
        }

        /// <summary>Backup folders that still hold their undo file, newest first.</summary>
        public static List<string> ListBackups()
        {
            // Any error while listing, such as an unreadable backup root, gives an empty list
            // instead of an exception.
            try
            {
                // Before the first cleanup there is no backup root yet, so the list is empty.
                if (!Directory.Exists(BackupRoot)) return new List<string>();
                // Folders without the undo file, such as a run where no export succeeded, are left
                // out. The ordinal descending sort on the timestamp names puts the newest cleanup
                // first.
                return Directory.GetDirectories(BackupRoot)
                    .Where(d => File.Exists(Path.Combine(d, UndoFileName)))
                    .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Puts a backup's keys back by importing its undo file with reg.exe, under the app's own identity.
        /// </summary>
        public static (bool ok, string message) Restore(string folder)
        {
            // Only the combined undo file is imported. The per-key exports next to it are not used
            // here.
            string file = Path.Combine(folder, UndoFileName);
            // A folder from ListBackups always had this file when it was listed, but it can be
            // deleted in the meantime, so the check is repeated here.
            if (!File.Exists(file)) return (false, "That backup has no undo file.");
            try
            {
                // ArgumentList quotes each argument itself, so a backup path with spaces reaches
                // reg.exe as a single argument.
                ProcessStartInfo psi = new("reg.exe");
                psi.ArgumentList.Add("import");
                psi.ArgumentList.Add(file);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Standard error is captured so that a failed import can pass Windows' own message
                // back to the caller.
                psi.RedirectStandardError = true;
                using Process? proc = Process.Start(psi);
                if (proc == null) return (false, "Could not start reg.exe.");
                // The read starts before the wait. If reg.exe writes a lot of error text, it can
                // then never block on a full pipe while this method waits for it to exit.
                Task<string> errorTask = proc.StandardError.ReadToEndAsync();
                // A reg.exe that stalls must not hang this call forever: give up after a minute and say so.
                if (!proc.WaitForExit(60000))
                {
                    // Kill(true) also ends any child processes. If the kill fails, that is
                    // ignored, because the timeout message is returned either way.
                    try { proc.Kill(true); } catch { }
                    return (false, "reg.exe did not finish within a minute. The backup may be partly " +
                        "imported; run the undo again.");
                }
                // The process has exited at this point, so the stderr read finishes and this call
                // does not block for long.
                string error = errorTask.GetAwaiter().GetResult();
                // Only exit code 0 counts as success. Any other code returns the trimmed error
                // text from reg.exe.
                return proc.ExitCode == 0
                    ? (true, "Every entry from that cleanup was put back.")
                    : (false, "Windows reported a problem importing the backup: " + error.Trim());
            }
            catch (Exception ex)
            {
                // Failures while starting or managing the process come back as a message instead
                // of an exception.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Combines the individual per-key exports into one .reg that puts every fixed key back. Each export
        /// is "Windows Registry Editor Version 5.00, blank line, key header, values" - only the bodies after
        /// the first line are kept.
        /// </summary>
        private static void WriteUndoFile(string folder, List<string> files)
        {
            // With no exports there is nothing to undo, so no file is written and ListBackups will
            // not offer this folder.
            if (files.Count == 0) return;
            try
            {
                StringBuilder combined = new();
                // The combined file keeps a single format header; each export's own header line is
                // dropped below.
                combined.AppendLine("Windows Registry Editor Version 5.00");
                foreach (string file in files)
                {
                    // ReadAllText picks up the encoding from the byte-order mark, so UTF-16
                    // exports from reg.exe are read as text and not as raw bytes.
                    string text = File.ReadAllText(file);
                    // The cut is made at the first line feed, so the carriage return of a CRLF
                    // header goes away with the header line.
                    int firstLineEnd = text.IndexOf('\n');
                    // This makes each export body start on a new line, even if the previous one
                    // did not end with a line break.
                    combined.AppendLine();
                    // An export with no line break at all adds nothing but the blank line.
                    combined.Append(firstLineEnd >= 0 ? text.Substring(firstLineEnd + 1) : "");
                }
                // The file is written as UTF-16 with a byte-order mark, matching the "Version
                // 5.00" header. If anything in this block throws, no undo file is left for this
                // folder.
                File.WriteAllText(Path.Combine(folder, UndoFileName), combined.ToString(), Encoding.Unicode);
            }
            catch { }
        }

        // ================================ scans ================================

        private static void ScanRun(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Each RunKeys location is a list of values whose data is a command line. Each value
            // is checked on its own, and a missing program is reported as a value-level issue on
            // that key.
            foreach (string location in RunKeys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using RegistryKey? key = OpenKey(location);
                if (key == null) continue;
                // Under a WOW6432Node key, the redirected 32-bit spelling of a path is checked as
                // well before the program is called missing.
                bool wow = IsWow(location);
                foreach (string valueName in SafeValueNames(key))
                {
                    // Data that is not a string, or that yields no fully qualified executable
                    // path, becomes null. IsMissingFile treats null as not missing, so such values
                    // are never flagged.
                    string? exe = FileFromCommand(key.GetValue(valueName) as string);
                    if (IsMissingFile(exe, wow))
                        add(new RegistryIssue("Startup entry - program missing", location, valueName, exe) { Category = "Startup program" });
                }
            }
        }

        /// <summary>
        /// Task Manager's Startup tab keeps an on/off record per startup item under StartupApproved. A record
        /// whose Run entry or Startup-folder file no longer exists is a leftover. Matching is by name only.
        /// </summary>
        private static void ScanStartupApproved(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Every Run entry and every Startup-folder file counts as live, whichever key the record is under.
            HashSet<string> liveRunNames = new(StringComparer.OrdinalIgnoreCase);
            // The names are collected from every RunKeys location, across both hives and the
            // policy keys. A record under the HKLM approval key therefore counts as live when an
            // HKCU Run value has the same name, and the other way round.
            foreach (string location in RunKeys)
            {
                using RegistryKey? key = OpenKey(location);
                if (key != null) liveRunNames.UnionWith(SafeValueNames(key));
            }
            HashSet<string> liveStartupFiles = new(StringComparer.OrdinalIgnoreCase);
            // Both the per-user and the all-users Startup folders count; only the file names are
            // kept, matching how the approval records are named.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                try
                {
                    string path = Environment.GetFolderPath(folder);
                    // GetFolderPath returns an empty string for a folder that is not defined, so
                    // the empty path is skipped. Errors while reading a folder are ignored, and
                    // that folder simply adds no names.
                    if (path.Length > 0 && Directory.Exists(path))
                        foreach (string file in Directory.EnumerateFiles(path)) liveStartupFiles.Add(Path.GetFileName(file));
                }
                catch { }
            }

            // This walks two hives with three approval keys each, six locations in all.
            foreach (string hive in new[] { @"HKCU", @"HKLM" })
                foreach (string key in new[] { "Run", "Run32", "StartupFolder" })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string location = hive + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + key;
                    using RegistryKey? approved = OpenKey(location);
                    if (approved == null) continue;
                    // StartupFolder records are matched against Startup-folder file names. Run and
                    // Run32 records are matched against Run value names.
                    bool isFolderKey = key == "StartupFolder";
                    foreach (string valueName in SafeValueNames(approved))
                    {
                        // The unnamed default value is never an approval record.
                        if (string.IsNullOrEmpty(valueName)) continue;
                        // For example, a record named "Foo.lnk" under StartupFolder is live while
                        // a Foo.lnk file exists in either Startup folder. A record named "Foo"
                        // under Run is live while any Run key has a value named "Foo".
                        if (isFolderKey ? liveStartupFiles.Contains(valueName) : liveRunNames.Contains(valueName)) continue;
                        // The record's own name is shown as the entry, since it holds no path.
                        // Only the value is removed, never the approval key itself.
                        add(new RegistryIssue("Startup approval - item removed", location, valueName, valueName) { Category = "Startup program" });
                    }
                }
        }

        /// <summary>
        /// Each subkey of an uninstall root is one installed-program entry. It is flagged only when
        /// everything about it that can be checked, its folder and its uninstaller, is gone, and
        /// the whole subkey is then removed.
        /// </summary>
        private static void ScanUninstall(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string root in UninstallKeys)
            {
                using RegistryKey? rootKey = OpenKey(root);
                if (rootKey == null) continue;
                bool wow = IsWow(root);
                foreach (string subName in SafeSubKeyNames(rootKey))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using RegistryKey? key = rootKey.OpenSubKey(subName);
                    if (key == null) continue;
                    // Entries flagged as system components, as managed by Windows Installer, as
                    // not removable, or as children of another entry are skipped. IsSet treats a
                    // nonzero DWORD, or any non-empty string other than "0", as set.
                    if (IsSet(key, "SystemComponent") || IsSet(key, "WindowsInstaller") || IsSet(key, "NoRemove")
                        || IsSet(key, "ParentKeyName"))
                        continue;
                    // Entries with a missing or blank DisplayName are skipped, and the trimmed
                    // name is what the user sees.
                    string displayName = (key.GetValue("DisplayName") as string)?.Trim() ?? "";
                    if (displayName.Length == 0) continue;
                    // Windows updates are listed here too; they are not programs to clean up.
                    if (displayName.StartsWith("Update for ", StringComparison.OrdinalIgnoreCase) ||
                        displayName.StartsWith("Security Update for ", StringComparison.OrdinalIgnoreCase) ||
                        displayName.StartsWith("Hotfix for ", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Quotes and surrounding spaces are stripped, variables are expanded and a
                    // trailing backslash is removed. For example, "%ProgramFiles%\Foo\" becomes
                    // C:\Program Files\Foo when ProgramFiles is on C.
                    string? location = (key.GetValue("InstallLocation") as string)?.Trim().Trim('"');
                    if (!string.IsNullOrEmpty(location)) location = Environment.ExpandEnvironmentVariables(location).TrimEnd('\\');
                    // QuietUninstallString is tried only when UninstallString yields no usable
                    // path.
                    string? uninstaller = FileFromCommand(key.GetValue("UninstallString") as string)
                                       ?? FileFromCommand(key.GetValue("QuietUninstallString") as string);

                    // The length test leaves drive roots alone: "C:\" has already been trimmed to
                    // "C:", and anything of three characters or fewer is never judged as a missing
                    // folder.
                    bool locationCheckable = !string.IsNullOrEmpty(location) && location!.Length > 3 && Checkable(location);
                    bool uninstallerCheckable = uninstaller != null && Checkable(uninstaller);
                    // When neither part can be checked, for example a network path, an unready
                    // drive or an unexpanded variable, the entry is never reported.
                    if (!locationCheckable && !uninstallerCheckable) continue;

                    // The folder counts as gone only when it is absent, is also absent at its
                    // redirected spelling for WOW entries, and is not a protected location.
                    bool locationGone = locationCheckable
                                        && !Directory.Exists(location)
                                        && (!wow || !Directory.Exists(WowAlternative(location!)))
                                        && !IsProtectedPath(location!);
                    bool uninstallerGone = uninstallerCheckable && IsMissingFile(uninstaller, wow);
                    // Every part that can be checked must be gone.
                    if ((locationCheckable && !locationGone) || (uninstallerCheckable && !uninstallerGone)) continue;

                    // The issue type and the path shown both follow the uninstaller when it could
                    // be checked, and the folder otherwise. The empty value name makes this a
                    // key-level issue.
                    add(new RegistryIssue(
                        uninstallerCheckable ? "Uninstall entry - program removed" : "Uninstall entry - folder missing",
                        root + "\\" + subName, "", displayName + " → " + (uninstallerCheckable ? uninstaller! : location!))
                    { Category = "Uninstall entry" });
                }
            }
        }

        /// <summary>
        /// App Paths subkeys name a program in their default value and may add a "Path" search
        /// folder. A missing program flags the whole subkey, while a missing search folder flags
        /// only the "Path" value.
        /// </summary>
        private static void ScanAppPaths(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string root in AppPathKeys)
            {
                using RegistryKey? rootKey = OpenKey(root);
                if (rootKey == null) continue;
                bool wow = IsWow(root);
                foreach (string subName in SafeSubKeyNames(rootKey))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using RegistryKey? key = rootKey.OpenSubKey(subName);
                    if (key == null) continue;
                    // The default value is read with the empty name.
                    string? exe = FileFromCommand(key.GetValue("") as string);
                    if (IsMissingFile(exe, wow))
                    {
                        add(new RegistryIssue("App path - program missing", root + "\\" + subName, "", exe)
                        { Category = "Application path" });
                        // The whole key is already flagged, so its Path value is not checked as
                        // well.
                        continue;
                    }
                    // Only the outer quotes and spaces are stripped here; variables are expanded
                    // in the next step.
                    string? folder = (key.GetValue("Path") as string)?.Trim().Trim('"');
                    if (!string.IsNullOrEmpty(folder))
                    {
                        // "Path" is a search folder, not a file location - don't flag a value that looks
                        // like a list of folders or isn't a plain path.
                        folder = Environment.ExpandEnvironmentVariables(folder!).TrimEnd(';', '\\');
                        // The folder is flagged only when it is a single checkable folder that is
                        // missing, is also missing at its WOW spelling, and is not protected. For
                        // example, "C:\A;C:\B" holds a semicolon and is never judged.
                        if (!string.IsNullOrEmpty(folder) && !folder.Contains(';') && Checkable(folder)
                            && !Directory.Exists(folder)
                            && (!wow || !Directory.Exists(WowAlternative(folder!)))
                            && !IsProtectedPath(folder!))
                        {
                            // This is a value-level issue: only the Path value is deleted, and the
                            // program registration stays.
                            add(new RegistryIssue("App path - search folder missing", root + "\\" + subName, "Path", folder)
                            { Category = "Application path" });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks HKCR\CLSID and its WOW6432Node twin. A class key is flagged only when at least one
        /// of its server subkeys names a missing file and none of them is usable.
        /// </summary>
        private static void ScanCom(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string root in ClsidRoots)
            {
                using RegistryKey? clsid = OpenKey(@"HKCR\" + root);
                if (clsid == null) continue;
                bool wow = IsWow(root);
                string[] names = SafeSubKeyNames(clsid);
                for (int i = 0; i < names.Length; i++)
                {
                    // The mask checks for cancellation once every 256 classes, at i = 0, 256, 512
                    // and so on, instead of on every one of the many CLSID keys.
                    if ((i & 0xFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                    string className = names[i];
                    // Subkeys that do not start with a brace are not class IDs and are passed
                    // over.
                    if (!className.StartsWith('{')) continue;

                    // A class is broken only when every server it names is missing.
                    string? brokenFile = null;
                    string? brokenName = null;
                    bool anyPointsUsable = false;
                    foreach ((string sub, string issueType) in new[] { ("InprocServer32", "COM server - DLL missing"),
                                                                      ("LocalServer32",  "COM server - program missing"),
                                                                      ("InprocHandler32","COM handler - DLL missing") })
                    {
                        using RegistryKey? server = clsid.OpenSubKey(className + "\\" + sub);
                        if (server == null) continue;
                        string? file = FileFromCommand(server.GetValue("") as string);
                        // A server whose path cannot be parsed or is not fully qualified cannot be
                        // judged. It is treated as still usable, which keeps the class off the
                        // list.
                        if (file == null) { anyPointsUsable = true; continue; }
                        if (IsMissingFile(file, wow))
                        {
                            // The ??= assignments keep the first missing server in this order:
                            // InprocServer32, LocalServer32, InprocHandler32. Its file and type
                            // are what the row shows.
                            brokenFile ??= file;
                            brokenName ??= issueType;
                        }
                        else anyPointsUsable = true;
                    }
                    // A class with no server subkeys at all also leaves brokenFile null and is
                    // skipped.
                    if (brokenFile == null || anyPointsUsable) continue; // still usable through another server

                    // The whole class key is removed, including every server subkey under it.
                    add(new RegistryIssue(brokenName!,
                        @"HKCR\" + root + @"\" + className, "", brokenFile) { Category = "COM / ActiveX" });
                }
            }
        }

        /// <summary>
        /// TypeLib registrations under HKCR\TypeLib\{GUID}\{version}\{locale}\(win32|win64|win64a). Same
        /// conservative rule as COM: only flagged when none of its paths points somewhere that exists.
        /// </summary>
        private static void ScanTypeLibraries(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Every version, locale and platform leaf of a library is examined before deciding. A
            // single path that exists, or that cannot be judged, keeps the library.
            foreach (string root in TypeLibRoots)
            {
                using RegistryKey? typeLibs = OpenKey(@"HKCR\" + root);
                if (typeLibs == null) continue;
                bool wow = IsWow(root);
                foreach (string libName in SafeSubKeyNames(typeLibs))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using RegistryKey? library = typeLibs.OpenSubKey(libName);
                    if (library == null) continue;
                    string? brokenFile = null;
                    bool anyPointsUsable = false;
                    foreach (string version in SafeSubKeyNames(library))
                    {
                        using RegistryKey? versionKey = library.OpenSubKey(version);
                        if (versionKey == null) continue;
                        foreach (string locale in SafeSubKeyNames(versionKey))
                        {
                            using RegistryKey? localeKey = versionKey.OpenSubKey(locale);
                            if (localeKey == null) continue;
                            foreach (string sub in new[] { "win32", "win64", "win64a" })
                            {
                                using RegistryKey? leaf = localeKey.OpenSubKey(sub);
                                // A missing leaf key, or a default value that is not a string,
                                // gives null and is skipped.
                                string? raw = (leaf?.GetValue("") as string)?.Trim().Trim('"');
                                if (raw == null) continue;
                                string path = NormalizePath(raw);
                                // A win32 leaf is treated as 32-bit even under the native TypeLib
                                // root, so its redirected spelling is also checked. For example, a
                                // System32 path is then also looked for under SysWOW64.
                                if (IsMissingFile(path, wow || sub == "win32")) brokenFile ??= path;
                                else anyPointsUsable = true;
                            }
                        }
                    }
                    // As with COM, a library with no readable paths is left alone.
                    if (brokenFile == null || anyPointsUsable) continue;

                    add(new RegistryIssue("Type library - file missing",
                        @"HKCR\" + root + @"\" + libName, "", brokenFile) { Category = "Type library" });
                }
            }
        }

        /// <summary>
        /// In SharedDLLs the value name itself is the file path, and the data holds a count that is
        /// not read. Each missing file is reported on its own as a value-level issue.
        /// </summary>
        private static void ScanSharedDlls(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string root in SharedDllKeys)
            {
                using RegistryKey? key = OpenKey(root);
                if (key == null) continue;
                bool wow = IsWow(root);
                foreach (string valueName in SafeValueNames(key))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string file = NormalizePath(valueName.Trim().Trim('"'));
                    if (IsMissingFile(file, wow))
                        add(new RegistryIssue("Shared DLL - file missing", root, valueName, file) { Category = "Shared DLL" });
                }
            }
        }

        /// <summary>
        /// For every ".ext" key, each value name under OpenWithProgids is a ProgID. The value is
        /// flagged when HKCR has no key with that ProgID's name. No file on disk is checked here.
        /// </summary>
        private static void ScanFileAssociations(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            using RegistryKey? classes = OpenKey("HKCR");
            if (classes == null) return;
            foreach (string extKey in SafeSubKeyNames(classes))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only extension keys start with a dot; ProgID and class keys are skipped.
                if (!extKey.StartsWith('.')) continue;
                using RegistryKey? openWith = classes.OpenSubKey(extKey + "\\OpenWithProgids");
                if (openWith == null) continue;
                foreach (string progId in SafeValueNames(openWith))
                {
                    if (string.IsNullOrWhiteSpace(progId)) continue;
                    if (progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase)) continue; // Store apps are never in HKCR\<progid>
                    using RegistryKey? progIdKey = classes.OpenSubKey(progId);
                    // Only the ProgID name under the extension's OpenWithProgids is removed; the
                    // extension key itself stays.
                    if (progIdKey == null)
                        add(new RegistryIssue("File association - program missing",
                            @"HKCR\" + extKey + @"\OpenWithProgids", progId, progId) { Category = "File association" });
                }
            }
        }

        /// <summary>
        /// HKCR\Applications\&lt;program&gt; entries whose open command names a program that no longer exists.
        /// </summary>
        private static void ScanApplications(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            using RegistryKey? apps = OpenKey(@"HKCR\Applications");
            // This scanner reads only the HKCR Applications key, with no WOW6432Node twin.
            if (apps == null) return;
            foreach (string name in SafeSubKeyNames(apps))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using RegistryKey? open = apps.OpenSubKey(name + @"\shell\open\command");
                if (open == null) continue;
                // The open command's program is judged with no WOW alternative, so only its
                // literal path is checked.
                string? path = FileFromCommand(open.GetValue("") as string);
                if (IsMissingFile(path, false))
                    add(new RegistryIssue("Registered application - program missing",
                        @"HKCR\Applications\" + name, "", path) { Category = "Registered application" });
            }
        }

        /// <summary>
        /// Each handler key under the roots in ShellExtensionRoots points to a COM class. The
        /// handler is flagged when that class is not registered in either CLSID view, or when every
        /// server it names is missing.
        /// </summary>
        private static void ScanShellExtensions(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            using RegistryKey? classes = OpenKey("HKCR");
            if (classes == null) return;
            foreach (string baseKey in ShellExtensionRoots)
            {
                using RegistryKey? extRoot = classes.OpenSubKey(baseKey);
                if (extRoot == null) continue;
                foreach (string handlerName in SafeSubKeyNames(extRoot))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using RegistryKey? handler = extRoot.OpenSubKey(handlerName);
                    if (handler == null) continue;
                    // The default value is tried first, then a "CLSID" value. A handler with
                    // neither gives an empty string.
                    string clsid = (handler.GetValue("") as string ?? handler.GetValue("CLSID") as string ?? "").Trim();
                    // Handler subkeys are often named by their CLSID, so use the name when no value gives one.
                    if (!clsid.StartsWith('{') && handlerName.StartsWith('{')) clsid = handlerName;
                    // Anything not wrapped in braces is left alone, so a handler that cannot be
                    // tied to a class is never flagged.
                    if (!clsid.StartsWith('{') || !clsid.EndsWith('}')) continue; // literal class name, not a CLSID
                    // Looks the class up in both CLSID views through ComServerState.
                    var (state, resolvedFile) = ComServerState(clsid);
                    // Only Unregistered and FileMissing produce a row. A class with no checkable
                    // server, or with one server that still exists, is kept. Either way the
                    // handler key is removed, never the CLSID key.
                    if (state == ComState.Unregistered)
                        add(new RegistryIssue("Shell extension - registration missing",
                            @"HKCR\" + baseKey + @"\" + handlerName, "", clsid) { Category = "Shell extension" });
                    else if (state == ComState.FileMissing)
                        add(new RegistryIssue("Shell extension - file missing", @"HKCR\" + baseKey + @"\" + handlerName, "", resolvedFile ?? clsid) { Category = "Shell extension" });
                }
            }
        }

        /// <summary>Win32 services (own or shared process) whose program is gone. Drivers are left alone.</summary>
        private static void ScanServices(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Only services in the current control set are read. Each flagged service's whole key
            // is the issue, and it starts unticked because Safe is false.
            const string servicesKey = @"HKLM\System\CurrentControlSet\Services";
            using RegistryKey? services = OpenKey(servicesKey);
            if (services == null) return;
            foreach (string name in SafeSubKeyNames(services))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using RegistryKey? service = services.OpenSubKey(name);
                if (service == null) continue;
                // A Type that is missing or not a DWORD reads as 0 and fails the next test.
                int type = (service.GetValue("Type") as int?).GetValueOrDefault();
                // The 0x30 bits are the own-process and shared-process Win32 service types, and
                // the low four bits are the driver types. For example, 0x10 and 0x110 pass, while
                // 0x1 (kernel driver) and 0x2 (file system driver) are skipped.
                if ((type & 0x30) == 0 || (type & 0x0F) != 0) continue;
                string? imagePath = service.GetValue("ImagePath") as string;
                // A service without an ImagePath has nothing to check.
                if (string.IsNullOrWhiteSpace(imagePath)) continue;
                string? exe = FileFromCommand(imagePath);
                // IsMissingFile is called with no WOW alternative, so a path that cannot be judged
                // or is protected keeps the service.
                if (!IsMissingFile(exe, false)) continue;
                add(new RegistryIssue("Service - program missing", servicesKey + @"\" + name, "", exe)
                { Category = "Service", Safe = false });
            }
        }

        /// <summary>
        /// Each font value's data is either a bare file name, taken as relative to the Windows
        /// Fonts folder, or a full path. A missing file flags only that value.
        /// </summary>
        private static void ScanFonts(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string location in FontKeys)
            {
                using RegistryKey? key = OpenKey(location);
                if (key == null) continue;
                foreach (string valueName in SafeValueNames(key))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string value = (key.GetValue(valueName) as string)?.Trim().Trim('"') ?? "";
                    if (value.Length == 0) continue;
                    // For example, "arial.ttf" is looked up as Windows\Fonts\arial.ttf, while a
                    // rooted value is normalized and used as it is.
                    string file = Path.IsPathRooted(value) ? NormalizePath(value) : Path.Combine(FontsDir, value);
                    // This test uses Checkable and File.Exists directly instead of IsMissingFile,
                    // so fonts inside the Windows folder are judged too. A directory with the
                    // font's name does not count as present.
                    if (!Checkable(file) || File.Exists(file)) continue;
                    // A bare file name may also be a font installed for the current user only.
                    if (!Path.IsPathRooted(value) && File.Exists(Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Fonts", value)))
                        continue;
                    // The row shows the resolved full path, but only the font's value is removed.
                    add(new RegistryIssue("Font - file missing", location, valueName, file) { Category = "Font" });
                }
            }
        }

        /// <summary>Help registrations: each value names a help file, its data the folder it lives in.</summary>
        private static void ScanHelpFiles(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Each value pairs a help file name with its folder. The two are joined into one path
            // before the check, with the WOW spelling also tried for WOW6432Node keys.
            foreach (string location in HelpKeys)
            {
                using RegistryKey? key = OpenKey(location);
                if (key == null) continue;
                bool wow = IsWow(location);
                foreach (string valueName in SafeValueNames(key))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The folder is normalized, so variables and \SystemRoot\ forms resolve before
                    // the join.
                    string folder = NormalizePath((key.GetValue(valueName) as string)?.Trim().Trim('"') ?? "");
                    // The unnamed default value and values with an empty folder are skipped.
                    if (string.IsNullOrEmpty(valueName) || folder.Length == 0) continue;
                    string file = Path.Combine(folder, valueName);
                    if (IsMissingFile(file, wow))
                        add(new RegistryIssue("Help file - missing", location, valueName, file) { Category = "Help file" });
                }
            }
        }

        /// <summary>
        /// In these compatibility keys each value name is a program's full path, and the data holds
        /// the flags. A missing program flags that one value.
        /// </summary>
        private static void ScanAppCompat(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            foreach (string location in AppCompatKeys)
            {
                using RegistryKey? key = OpenKey(location);
                if (key == null) continue;
                foreach (string valueName in SafeValueNames(key))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string file = NormalizePath(valueName.Trim().Trim('"'));
                    if (IsMissingFile(file, false))
                        add(new RegistryIssue("Compatibility record - program missing", location, valueName, file) { Category = "Compatibility flag" });
                }
            }
        }

        /// <summary>Explorer's cache of program names; each value name starts with the program's path.</summary>
        private static void ScanMuiCache(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            // Only the current user's cache is read.
            const string muiCacheKey = @"HKCU\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
            using RegistryKey? key = OpenKey(muiCacheKey);
            if (key == null) return;
            foreach (string valueName in SafeValueNames(key))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The name is cut after the first ".exe", so any suffix after the path is dropped.
                // For example, "C:\Tools\app.exe.FriendlyAppName" gives C:\Tools\app.exe. Names
                // without ".exe" are skipped.
                int end = valueName.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (end < 0) continue;
                string exe = valueName.Substring(0, end + 4);
                if (IsMissingFile(exe, false))
                    add(new RegistryIssue("App history - program missing", muiCacheKey, valueName, exe) { Category = "App history" });
            }
        }

        /// <summary>
        /// Each value name under Installer\Folders is a folder path recorded by Windows Installer.
        /// A folder that no longer exists flags that one value.
        /// </summary>
        private static void ScanInstallerFolders(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            const string foldersKey = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Installer\Folders";
            using RegistryKey? key = OpenKey(foldersKey);
            if (key == null) return;
            foreach (string valueName in SafeValueNames(key))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The trailing backslash is removed so that Directory.Exists and the length test
                // both see a plain folder path.
                string folder = NormalizePath(valueName.Trim().Trim('"')).TrimEnd('\\');
                // At least four characters are required, which leaves drive roots such as "C:"
                // alone.
                if (folder.Length >= 4 && Checkable(folder) && !Directory.Exists(folder) && !IsProtectedPath(folder))
                    add(new RegistryIssue("Installer folder - missing", foldersKey, valueName, folder) { Category = "Installer folder" });
            }
        }

        /// <summary>
        /// Each firewall rule is one pipe-separated value. Its "|App=" field names the program, and
        /// a missing program flags that value, unticked.
        /// </summary>
        private static void ScanFirewallRules(Action<RegistryIssue> add, CancellationToken cancellationToken)
        {
            using RegistryKey? rules = OpenKey(FirewallRulesKey);
            if (rules == null) return;
            foreach (string valueName in SafeValueNames(rules))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string data = rules.GetValue(valueName) as string ?? "";
                // A rule with no App field applies to any program and is skipped.
                int start = data.IndexOf("|App=", StringComparison.OrdinalIgnoreCase);
                if (start < 0) continue;
                start += "|App=".Length;
                int end = data.IndexOf('|', start);
                // For example, data "v2.30|Action=Allow|App=C:\x\y.exe|Name=Foo|" gives
                // C:\x\y.exe. When there is no closing pipe, the field runs to the end of the
                // data.
                string app = (end < 0 ? data.Substring(start) : data.Substring(start, end - start)).Trim();
                // Wildcard patterns and the "System" pseudo-program are not file paths, so they
                // are never judged.
                if (app.Length == 0 || app.Contains('*') || app.Equals("System", StringComparison.OrdinalIgnoreCase)) continue;
                string path = NormalizePath(app);
                if (!IsMissingFile(path, false)) continue;
                // The rule's readable Name field is shown when present. A missing name, or one
                // stored as an "@" resource reference, falls back to the raw value name.
                string name = RuleField(data, "Name") ?? valueName;
                // Only this rule's value is removed; all rules live as values of the one
                // FirewallRules key.
                add(new RegistryIssue("Firewall rule - program missing", FirewallRulesKey, valueName, name + " → " + path)
                { Category = "Firewall rule", Safe = false });
            }
        }

        /// <summary>Reads one "|Field=value" part of a firewall rule; an indirect "@resource" string gives null.</summary>
        private static string? RuleField(string data, string field)
        {
            // The match includes the leading pipe, so a field name that appears inside another
            // field's text is not taken for this field.
            int start = data.IndexOf("|" + field + "=", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            // The extra two characters skip the pipe and the equals sign. For "Name", the start
            // moves past "|Name=", 4 + 2 = 6 characters.
            start += field.Length + 2;
            int end = data.IndexOf('|', start);
            string value = end < 0 ? data.Substring(start) : data.Substring(start, end - start);
            // Names stored as resource references are returned as null, so the caller shows
            // something else.
            return value.StartsWith('@') ? null : value;
        }

        /// <summary>How far a COM class's registration still works.</summary>
        private enum ComState
        {
            Unregistered,    // no CLSID key at all
            NoCheckableFile, // registered, but no server path that can be checked
            FileMissing,     // a checkable server that's gone
            Ok               // at least one checkable server still exists
        }

        /// <summary>
        /// Resolves a COM class's registration under HKCR\CLSID and HKCR\WOW6432Node\CLSID, returning its
        /// state and, when a server is missing or found, that server's file.
        /// </summary>
        private static (ComState state, string? resolvedFile) ComServerState(string clsid)
        {
            // The state only moves forward: Unregistered, then NoCheckableFile once a class key is
            // found, then FileMissing once a missing server is seen. Ok ends the search.
            ComState state = ComState.Unregistered;
            string? resolved = null;
            foreach (string clsidRoot in new[] { @"HKCR\CLSID\", @"HKCR\WOW6432Node\CLSID\" })
            {
                using RegistryKey? root = OpenKey(clsidRoot + clsid);
                if (root == null) continue;
                // Finding the class in either view is enough to count it as registered.
                if (state == ComState.Unregistered) state = ComState.NoCheckableFile;
                // Servers under the WOW6432Node view also get their redirected spelling checked.
                bool wow = clsidRoot.Contains("WOW6432Node");
                foreach (string sub in new[] { "InprocServer32", "LocalServer32" })
                {
                    using RegistryKey? key = root.OpenSubKey(sub);
                    if (key == null) continue;
                    string? file = FileFromCommand(key.GetValue("") as string);
                    // A server whose path cannot be parsed leaves the state unchanged instead of
                    // counting as missing or present.
                    if (file == null) continue;
                    // The first missing server is the one remembered. A server that still exists
                    // returns Ok straight away, even if the other view named a missing file. For
                    // example, a missing native InprocServer32 with an existing WOW one gives Ok.
                    if (IsMissingFile(file, wow)) { resolved ??= file; if (state == ComState.NoCheckableFile) state = ComState.FileMissing; }
                    else return (ComState.Ok, file);
                }
            }
            // This point is reached only when no server in either view exists. If no server was
            // missing either, the state is Unregistered or NoCheckableFile and the resolved file
            // is null.
            return (state, resolved);
        }

        /// <summary>
        /// Pulls the absolute file path out of a registry command string: quoted ("C:\x\y.exe" /arg),
        /// unquoted with arguments after the file's extension, environment-variable and NT-prefixed forms,
        /// and rundll32/regsvr32 commands, where the real file is the DLL in the arguments. Returns null when
        /// no fully qualified .dll/.exe/.cpl/.sys/.ocx/.scr path can be found.
        /// </summary>
        public static string? FileFromCommand(string? command)
        {
            // A null or blank command has no file.
            if (string.IsNullOrWhiteSpace(command)) return null;
            // Normalizing first expands variables and rewrites native prefixes, so the quote and
            // extension checks below see an ordinary path.
            string cmd = NormalizePath(command!.Trim());

            string exe;
            string rest;
            if (cmd.StartsWith('"'))
            {
                // This finds the closing quote. Without one, IndexOf returns -1, and that also
                // lands in the early return.
                int end = cmd.IndexOf('"', 1);
                // A closing quote at index 1 means the quoted text is empty.
                if (end < 2) return null;          // "": -> the path part is empty
                exe = cmd.Substring(1, end - 1);
                // Everything after the closing quote is argument text, which rundll32 and regsvr32
                // need below.
                rest = cmd.Substring(end + 1);
            }
            else
            {
                // Unquoted: the path can contain spaces, so anchor on where the extension ends instead of
                // taking the first token, and treat the leftover as argument text.
                int dllEnd = cmd.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
                int exeEnd = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // When both extensions appear, the earlier one wins. When only one appears, Max
                // picks it over the other's -1.
                int end = dllEnd >= 0 && exeEnd >= 0 ? Math.Min(dllEnd, exeEnd) : Math.Max(dllEnd, exeEnd);
                // The other extensions are looked for only when neither ".dll" nor ".exe" appears
                // anywhere in the command.
                if (end < 0) end = IndexOfAny(cmd, ".cpl", ".sys", ".ocx", ".scr"); // other executable extensions
                if (end < 0) return null;          // no recognizable file part in this command at all
                // The four characters added cover the dot and the three-letter extension.
                exe = cmd.Substring(0, end + 4);
                rest = cmd.Substring(end + 4);
            }
            exe = exe.Trim();
            // Only the file name part is compared, so rundll32 or regsvr32 is recognized wherever
            // it lives.
            string filename = Path.GetFileName(exe);

            // For rundll32/regsvr32 the real file is in the arguments: before the comma (rundll32) or the
            // leading token after any flags (regsvr32).
            if (filename.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase) ||
                filename.Equals("regsvr32.exe", StringComparison.OrdinalIgnoreCase))
            {
                string trimmedRest = rest.Trim();
                // Strip regsvr32's known flags when followed by a space.
                foreach (string flag in new[] { "/s", "/u", "/i", "/n" })
                    if (trimmedRest.StartsWith(flag + " ", StringComparison.OrdinalIgnoreCase)) trimmedRest = trimmedRest.Substring(flag.Length).Trim();
                // For a quoted DLL the cut is at the closing quote; otherwise it is at the first
                // comma. With no comma the whole remaining text is the server.
                int endArgs = trimmedRest.StartsWith('"') ? trimmedRest.IndexOf('"', 1) : trimmedRest.IndexOf(',');
                // For example, rundll32.exe "C:\Lib\x.dll",Entry gives C:\Lib\x.dll: the substring
                // keeps the opening quote, and the quote trim removes it.
                string server = (endArgs > 0 ? trimmedRest.Substring(0, endArgs) : trimmedRest).Trim().Trim('"').Trim();
                // A rundll32 or regsvr32 line that names no fully qualified DLL gives null, so the
                // host program itself is never judged.
                return Path.IsPathFullyQualified(server) && server.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? server : null;
            }

            // The quoted form must also end in one of these extensions. A quoted folder or a .bat
            // file gives null.
            bool looksLikeFile = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith(".ocx", StringComparison.OrdinalIgnoreCase)
                              || exe.EndsWith(".scr", StringComparison.OrdinalIgnoreCase);
            // Only a fully qualified path naming a real executable kind is judged.
            return Path.IsPathFullyQualified(exe) && looksLikeFile ? exe : null;
        }

        /// <summary>
        /// Returns the earliest position of any needle, compared without regard to case, or -1 when
        /// none is found.
        /// </summary>
        private static int IndexOfAny(string text, params string[] needles)
        {
            int best = -1;
            foreach (string needle in needles)
            {
                int idx = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0 && (best < 0 || idx < best)) best = idx;
            }
            return best;
        }

        /// <summary>Expands env vars and strips the NT native-path prefixes Windows records at install time.</summary>
        private static string NormalizePath(string raw)
        {
            // \??\ and \\?\ are native forms of a DOS path; \SystemRoot\ (or SystemRoot\ without the leading
            // backslash) is how Windows records many component locations - e.g. "\SystemRoot\System32\shell32.dll" -
            // so both must become real paths or a present file would be judged missing.
            string p = Environment.ExpandEnvironmentVariables(raw ?? "");
            // The four-character prefixes "\??\" and "\\?\" are removed, leaving an ordinary drive
            // path.
            if (p.StartsWith(@"\??\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p.Substring(4);
            // For example, "\SystemRoot\System32\x.dll" becomes the Windows folder followed by
            // "\System32\x.dll".
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                p = WindowsDir + p.Substring(@"\SystemRoot".Length);
            else if (p.StartsWith(@"SystemRoot\", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(WindowsDir, p.Substring(@"SystemRoot\".Length));
            // Paths without any of these forms come back with only their variables expanded.
            return p;
        }

        /// <summary>Extracts the executable path from a command string, handling quotes, env vars and bare paths.</summary>
        public static string? ExeFromCommand(string? command) => FileFromCommand(command);

        /// <summary>
        /// Read once per process. IsProtectedPath, NormalizePath and WowAlternative all build on
        /// it.
        /// </summary>
        private static readonly string WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        /// <summary>
        /// The base folder for bare font file names in ScanFonts.
        /// </summary>
        private static readonly string FontsDir = Path.Combine(WindowsDir, "Fonts");

        /// <summary>
        /// Read by ScanRun for the entries themselves, and by ScanStartupApproved as the list of
        /// names that count as live.
        /// </summary>
        private static readonly string[] RunKeys =
        {
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunServices",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunServicesOnce",
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunServices",
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunServicesOnce",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };

        /// <summary>
        /// The WOW6432Node root makes IsWow true, so its paths also get their redirected spelling
        /// checked.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        /// <summary>
        /// The same three roots as for uninstall entries: native machine, WOW machine and current
        /// user.
        /// </summary>
        private static readonly string[] AppPathKeys =
        {
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\App Paths",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\App Paths",
        };

        /// <summary>
        /// Only machine-wide roots; the value names are the file paths.
        /// </summary>
        private static readonly string[] SharedDllKeys =
        {
            @"HKLM\Software\Microsoft\Windows\CurrentVersion\SharedDLLs",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs",
        };

        /// <summary>
        /// These paths are relative to HKCR. The WOW6432Node prefix is still seen by IsWow.
        /// </summary>
        private static readonly string[] ClsidRoots = { "CLSID", @"WOW6432Node\CLSID" };
        private static readonly string[] TypeLibRoots = { "TypeLib", @"WOW6432Node\TypeLib" };

        /// <summary>Shell extension handler lists under HKCR whose entries name a COM class.</summary>
        private static readonly string[] ShellExtensionRoots =
        {
            @"*\shellex\ContextMenuHandlers",
            @"*\shellex\PropertySheetHandlers",
            @"AllFilesystemObjects\shellex\ContextMenuHandlers",
            @"Directory\shellex\ContextMenuHandlers",
            @"Directory\Background\shellex\ContextMenuHandlers",
            @"Directory\shellex\PropertySheetHandlers",
            @"Folder\shellex\ContextMenuHandlers",
            @"Drive\shellex\ContextMenuHandlers",
            @"Drive\shellex\PropertySheetHandlers",
            @"lnkfile\shellex\ContextMenuHandlers",
            @"Directory\shellex\CopyHookHandlers",
        };

        /// <summary>
        /// Only the Layers keys exist in both hives; the two Compatibility Assistant keys are read
        /// for the current user only.
        /// </summary>
        private static readonly string[] AppCompatKeys =
        {
            @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
            @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
            @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store",
            @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Persisted",
        };

        /// <summary>
        /// Includes the WOW6432Node copies, so IsWow applies to their paths.
        /// </summary>
        private static readonly string[] HelpKeys =
        {
            @"HKLM\Software\Microsoft\Windows\Help",
            @"HKLM\Software\Microsoft\Windows\HTML Help",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\Help",
            @"HKLM\Software\WOW6432Node\Microsoft\Windows\HTML Help",
        };

        /// <summary>
        /// Both hives; the per-user key pairs with the per-user Fonts folder check in ScanFonts.
        /// </summary>
        private static readonly string[] FontKeys =
        {
            @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\Fonts",
            @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts",
        };

        /// <summary>Cached readiness per drive letter - cleared at the start of each scan.</summary>
        private static readonly Dictionary<char, bool> DriveReady = new();
        /// <summary>
        /// Every read and write of DriveReady, including the clear in Scan, takes this lock.
        /// </summary>
        private static readonly object DriveGate = new();

        /// <summary>
        /// Only judges local, fully qualified paths on a fixed or removable drive that is ready. Unexpanded
        /// variables, UNC paths, network and disconnected drives are skipped, so a scan never waits on them
        /// and never calls something missing that is only unreachable.
        /// </summary>
        private static bool Checkable(string path)
        {
            // A path is not checkable if it is blank, holds an unexpanded variable, is a UNC path,
            // is not fully qualified, or is not in drive-letter form. For example,
            // "%ProgramFiles%\x.exe" and "\\server\share\x.exe" are never judged.
            if (string.IsNullOrWhiteSpace(path) || path.Contains('%') || path.StartsWith(@"\\", StringComparison.Ordinal)
                || !Path.IsPathFullyQualified(path) || path.Length < 3 || path[1] != ':') return false;
            // Upper-casing lets "c:\..." and "C:\..." share one cache entry.
            char letter = char.ToUpperInvariant(path[0]);
            lock (DriveGate)
            {
                if (!DriveReady.TryGetValue(letter, out bool ready))
                {
                    // One DriveInfo check per letter per scan; a letter that can't be checked counts as not ready.
                    try { DriveInfo info = new(letter.ToString()); ready = info.IsReady && info.DriveType is DriveType.Fixed or DriveType.Removable; }
                    catch { ready = false; }
                    // Results are cached for the rest of the scan, so a drive that becomes ready
                    // in the middle of a scan is still treated as not ready.
                    DriveReady[letter] = ready;
                }
                return ready;
            }
        }

        /// <summary>
        /// The shared test every scanner except ScanFonts uses. Missing means checkable, not
        /// protected, absent as a file and as a folder, and for WOW entries also absent at the
        /// redirected spelling.
        /// </summary>
        private static bool IsMissingFile(string? path, bool wow)
        {
            // A null path, meaning no file could be found in the value, is never reported.
            if (path == null) return false;
            // A path that cannot be judged, or that lies in a protected location, always counts as
            // present.
            if (!Checkable(path) || IsProtectedPath(path)) return false;
            try
            {
                if (File.Exists(path)) return false;
                // A registration under a WOW6432Node key may name the native spelling of a folder that a
                // 32-bit program really lives in under its redirected spelling; check that one too.
                if (wow)
                {
                    string alt = WowAlternative(path);
                    // WowAlternative returns the same string instance when it has no rewrite, so
                    // the reference test avoids probing the same path twice.
                    if (!ReferenceEquals(alt, path) && File.Exists(alt)) return false;
                }
                // A folder with that name also counts as present.
                return !Directory.Exists(path);
            }
            catch
            {
                // One unreadable entry must not abort the whole scan - report it as ambiguous, not broken.
                return false;
            }
        }

        /// <summary>
        /// True for locations never reported as broken even if something stale still names one: the Windows
        /// folder, Store apps, and self-updating Microsoft components (Edge, Defender, OneDrive, Office
        /// Click-to-Run) whose registrations are managed by those components themselves.
        /// </summary>
        public static bool IsProtectedPath(string path)
        {
            // An empty path counts as protected, so it is never reported either.
            if (string.IsNullOrEmpty(path)) return true;
            // The backslash is added to the prefix so that only paths inside the Windows folder
            // match. For example, a sibling folder whose name merely starts with "Windows" does
            // not.
            if (path.StartsWith(WindowsDir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)) return true; // Microsoft Store apps
            // These are substring tests anywhere in the path, not tests on a fixed folder.
            if (path.Contains(@"Microsoft\Edge", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"EdgeUpdate", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"EdgeWebView", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"Windows Defender", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"Microsoft\OneDrive", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"Microsoft Office\root", StringComparison.OrdinalIgnoreCase)
                || path.Contains(@"\Common Files\microsoft shared\ClickToRun", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// A key path counts as 32-bit whenever it contains WOW6432Node anywhere, whatever its
        /// case.
        /// </summary>
        private static bool IsWow(string keyPath) =>
            keyPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The redirected spelling a 32-bit program on 64-bit Windows really uses: "Program Files" becomes
        /// "Program Files (x86)" and "Windows\System32" becomes "Windows\SysWOW64". Returns the same path
        /// when neither applies.
        /// </summary>
        private static string WowAlternative(string path)
        {
            // Both folders are looked up on every call, not cached.
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // For example, "C:\Program Files\Foo\a.exe" becomes "C:\Program Files
            // (x86)\Foo\a.exe". The test needs both folders to be known and the path to lie inside
            // Program Files.
            if (programFiles.Length > 0 && programFilesX86.Length > 0
                && path.StartsWith(programFiles + @"\", StringComparison.OrdinalIgnoreCase))
                return programFilesX86 + path.Substring(programFiles.Length);

            string system32 = Path.Combine(WindowsDir, "System32"), syswow64 = Path.Combine(WindowsDir, "SysWOW64");
            // For example, Windows\System32\x.dll becomes Windows\SysWOW64\x.dll. The System32
            // folder itself, with no trailing part, is not rewritten.
            if (path.StartsWith(system32 + @"\", StringComparison.OrdinalIgnoreCase))
                return syswow64 + path.Substring(system32.Length);
            return path; // no known redirector spelling for this path
        }

        /// <summary>
        /// A missing value is not set. A DWORD is set when it is nonzero. A string is set when it
        /// is non-empty and not "0". Any other type, such as a QWORD or binary data, counts as not
        /// set.
        /// </summary>
        private static bool IsSet(RegistryKey key, string name)
        {
            object? value = key.GetValue(name);
            if (value is int i) return i != 0;
            return value is string s && s.Length > 0 && s != "0";
        }

        /// <summary>
        /// A key that refuses to list its subkeys yields an empty array, so the caller's loop
        /// simply does nothing.
        /// </summary>
        private static string[] SafeSubKeyNames(RegistryKey key)
        {
            try { return key.GetSubKeyNames(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// As with subkeys, an unreadable value list becomes empty instead of throwing.
        /// </summary>
        private static string[] SafeValueNames(RegistryKey key)
        {
            try { return key.GetValueNames(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Opens the key read-only from a full path such as "HKCU\...". A path RegPath cannot
        /// resolve, or an open that throws, both give null.
        /// </summary>
        private static RegistryKey? OpenKey(string fullPath)
        {
            if (!RegPath.TryResolve(fullPath, out RegistryKey? root, out string? sub)) return null;
            try { return root!.OpenSubKey(sub!); }
            catch { return null; }
        }

        /// <summary>Exports a key tree to a .reg file. Returns the file path, or null if nothing could be exported.</summary>
        private static string? BackupKey(string keyPath, string folder, int index)
        {
            // The last part of the path names the file. For example, HKCR\CLSID\{x} gives "{x}".
            string leaf = keyPath.Substring(keyPath.LastIndexOf('\\') + 1);
            // For example, index 3 with leaf "Foo" gives "0003-Foo.reg". The number keeps files
            // unique even when two keys share a leaf name.
            string file = Path.Combine(folder, $"{index:D4}-{Sanitize(leaf)}.reg");
            try
            {
                ProcessStartInfo psi = new("reg.exe");
                psi.ArgumentList.Add("export");
                // The path is handed to reg.exe as it is, so it must use a root spelling that
                // reg.exe accepts, such as HKLM, HKCU or HKCR.
                psi.ArgumentList.Add(keyPath);
                psi.ArgumentList.Add(file);
                // "/y" overwrites an existing file without asking.
                psi.ArgumentList.Add("/y");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using Process? proc = Process.Start(psi);
                // If reg.exe cannot start, takes longer than 20 seconds, or exits with a nonzero
                // code, there is no backup for the key.
                if (proc == null || !proc.WaitForExit(20000) || proc.ExitCode != 0) return null;
                FileInfo info = new(file);
                // An export that left no file, or an empty one, also counts as failed.
                return info.Exists && info.Length > 0 ? file : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Removes the value from every writable half of the key. It succeeds only if it deleted
        /// something and the value can no longer be seen through the original path.
        /// </summary>
        private static bool DeleteValue(string keyPath, string name)
        {
            bool any = false;
            foreach (string writePath in WritablePaths(keyPath))
            {
                if (!RegPath.TryResolve(writePath, out RegistryKey? root, out string? subPath)) continue;
                try
                {
                    using RegistryKey? key = root!.OpenSubKey(subPath!, true);
                    // A half where the key does not exist, or cannot be opened for writing, is
                    // skipped.
                    if (key == null) continue;
                    // A value that exists but holds null is still found through the name list, so
                    // only a truly absent name skips this half.
                    if (key.GetValue(name) == null && !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    // Passing false stops DeleteValue from throwing if the value disappears
                    // between the check and the delete.
                    key.DeleteValue(name, false);
                    any = true;
                }
                catch { }
            }
            using RegistryKey? leftover = OpenKey(keyPath); // gone from every hive it needed to come out of
            // If the value was found in no half, the result is false even when it is already gone.
            // For HKCR paths, the reopen reads the merged view, so a copy left in the other half
            // makes the result false.
            return any && (leftover == null || !leftover.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Deletes the whole subtree in every writable half of the key. The outcome is judged by
        /// whether the key can still be found, not by whether each delete succeeded.
        /// </summary>
        private static bool DeleteKey(string keyPath)
        {
            foreach (string writePath in WritablePaths(keyPath))
            {
                if (!RegPath.TryResolve(writePath, out RegistryKey? root, out string? subPath)) continue;
                // Passing false makes a half that lacks the key a no-op; access errors are ignored
                // here and show up in the final check.
                try { root!.DeleteSubKeyTree(subPath!, false); }
                catch { }
            }
            // For HKCR paths this checks the merged view, so any half that could not be deleted
            // makes the result false.
            return !RegPath.Exists(keyPath); // gone, whether this run or an earlier one removed it
        }

        /// <summary>
        /// HKCR is a merged view of HKCU\Software\Classes and HKLM\Software\Classes, so an HKCR entry has to
        /// be removed from both halves; any other path is written as it is.
        /// </summary>
        private static IEnumerable<string> WritablePaths(string keyPath)
        {
            // Only the "HKCR\" spelling is split. Every scanner in this class builds its HKCR
            // paths with that prefix.
            if (keyPath.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase))
            {
                string rest = keyPath.Substring(@"HKCR\".Length);
                // The per-user half comes first, then the machine half. Each one is tried
                // separately by the delete methods.
                yield return @"HKCU\Software\Classes\" + rest;
                yield return @"HKLM\Software\Classes\" + rest;
            }
            else yield return keyPath;
        }

        /// <summary>
        /// Makes a key's last name usable as part of a file name.
        /// </summary>
        private static string Sanitize(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (invalid.Contains(chars[i]) || chars[i] == '\\') chars[i] = '_';
            string s = new(chars);
            // Names are capped at 60 characters, so a long key name cannot push the backup path
            // too far.
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }
    }
}
