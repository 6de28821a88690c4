/*
 * Builds the startup list by reading the Run, Run32 and RunOnce registry values, the per-user and
 * all-users Startup folders and Store app task states, then merges in entries kept in a JSON
 * backup file. For Run, Run32 and folder entries, the enabled state comes from binary flags under
 * StartupApproved, so Disable and Enable rewrite only that flag and leave the entry where it is.
 * RunOnce entries have no flag, so disabling one moves its value into the backup file, and Enable
 * writes it back from there. Delete first moves a shortcut, or writes a text record of a registry
 * value, into a startup-deleted folder under AppPaths.DataDir, and only then removes the entry.
 * Disable, Enable and Delete report failure through a bool and an error string rather than by
 * throwing.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace QuanoNix.Services;

/// <summary>Reads every place an app can ask to launch at sign-in: run keys, startup folders, RunOnce, startup approval, and Store app startup.</summary>
public sealed class StartupService
{
    /// <summary>
    /// Run32Key is the WOW6432Node copy of Run. It is read from HKLM only, listed as MachineRun32,
    /// and flagged under StartupApproved\Run32.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

    // Windows' own startup manager. The OS records an enabled/disabled flag per entry here.
    private const string ApprovedRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    // Microsoft Store app startup tasks, one per app under the user's registry.
    private const string StoreTasksKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    /// <summary>
    /// Shared by LoadBackups and SaveBackups: output is indented, and property names match without
    /// regard to case when the backup file is read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Legacy backups are merged last because AddLegacyBackups matches each saved copy against the
    /// live entries gathered before it.
    /// </summary>
    public List<StartupEntry> GetEntries()
    {
        var list = new List<StartupEntry>();
        AddRegistry(list, Registry.CurrentUser, RunKey, StartupKind.UserRun);
        AddRegistry(list, Registry.LocalMachine, RunKey, StartupKind.MachineRun);
        AddRegistry(list, Registry.LocalMachine, Run32Key, StartupKind.MachineRun32);
        AddRegistry(list, Registry.CurrentUser, RunOnceKey, StartupKind.UserRunOnce);
        AddRegistry(list, Registry.LocalMachine, RunOnceKey, StartupKind.MachineRunOnce);
        AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupKind.UserStartupFolder);
        AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupKind.MachineStartupFolder);
        AddStoreApps(list);
        AddLegacyBackups(list);
        // OrderBy on !IsEnabled sorts false before true, so enabled entries come first and each
        // group is ordered by name ignoring case. For example, enabled 'zed' comes before disabled
        // 'Alpha'.
        return list.OrderBy(e => !e.IsEnabled).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Folds the saved list of disabled entries back into the live list.</summary>
    private static void AddLegacyBackups(List<StartupEntry> list)
    {
        // Earlier builds saved a copy of an entry to a file before turning it off. When the live entry still exists,
        // it is switched off through StartupApproved instead and the saved copy is dropped. Anything without a live
        // counterpart is shown as a disabled entry that can be restored.
        var backups = LoadBackups();
        // Set only when a backup is dropped, so the file is rewritten only if its contents
        // changed.
        var changed = false;
        // Iterates over a copy because matched backups are removed from the list inside the loop.
        foreach (var b in backups.ToList())
        {
            // Folder backups match by file name alone, because the saved copy's path differs from
            // the live shortcut's path. Registry backups match by value name, ignoring case.
            var match = b.IsFolder
                ? list.FirstOrDefault(e => e.Kind == b.Kind && string.Equals(Path.GetFileName(e.Target), Path.GetFileName(b.FolderPath), StringComparison.OrdinalIgnoreCase))
                : list.FirstOrDefault(e => e.Kind == b.Kind && string.Equals(e.Target, b.Target, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
            {
                // The live value is intact. Mark it disabled and drop the stray copy.
                if (match.IsEnabled && ApprovedLocation(match.Kind) is not null)
                {
                    // If the flag can't be written, continue skips the removal below. The backup
                    // then stays in the file and is tried again on the next GetEntries, while the
                    // live entry stays listed as enabled.
                    try { SetApproved(match, false); match.IsEnabled = false; } catch { continue; }
                }

                // The saved shortcut copy is no longer needed.
                if (b.IsFolder)
                {
                    try { if (File.Exists(b.FolderPath)) File.Delete(b.FolderPath); } catch { }
                }

                backups.Remove(b);
                changed = true;
            }
            else
            {
                // Listed as disabled with IsLegacyBackup set, so Enable sends it to RestoreBackup
                // and Delete sends it to the backup branch. Folder copies use FolderPath as
                // Target, so FindBackup's first match finds them.
                list.Add(new StartupEntry
                {
                    Name = b.Name, Command = b.Command, Kind = b.Kind,
                    Location = Describe(b.Kind), Target = b.IsFolder ? b.FolderPath : b.Target,
                    IsEnabled = false, IsLegacyBackup = true
                });
            }
        }
        // Save errors are swallowed. The same backups are then matched and dropped again on the
        // next pass.
        if (changed) { try { SaveBackups(backups); } catch { } }
    }

    /// <summary>
    /// Matches by kind and target first, using FolderPath for folder copies. It then falls back to
    /// kind plus exact, case-sensitive name, and returns null when neither matches.
    /// </summary>
    private static Backup? FindBackup(List<Backup> list, StartupEntry entry) =>
        list.FirstOrDefault(b => b.Kind == entry.Kind
            && (b.IsFolder ? string.Equals(b.FolderPath, entry.Target, StringComparison.OrdinalIgnoreCase)
                           : string.Equals(b.Target, entry.Target, StringComparison.OrdinalIgnoreCase)))
        ?? list.FirstOrDefault(b => b.Kind == entry.Kind && b.Name == entry.Name);

    private static bool IsFolderKind(StartupKind kind) => kind is StartupKind.UserStartupFolder or StartupKind.MachineStartupFolder;

    private static string Describe(StartupKind kind) => kind switch
    {
        StartupKind.UserRun => "Current user (registry)",
        StartupKind.MachineRun => "All users (registry)",
        StartupKind.MachineRun32 => "All users (registry, 32-bit)",
        StartupKind.UserRunOnce => "Current user, run once",
        StartupKind.MachineRunOnce => "All users, run once",
        StartupKind.UserStartupFolder => "Current user (Startup folder)",
        StartupKind.MachineStartupFolder => "All users (Startup folder)",
        StartupKind.StoreApp => "Microsoft Store app",
        _ => "Unknown"
    };

    /// <summary>
    /// Only the five registry kinds map to a key. Folder and Store kinds return a null hive, which
    /// DisableRunOnce, RestoreBackup and Delete turn into an 'Unsupported location.' error.
    /// </summary>
    private static (RegistryKey? hive, string path) RegistryLocation(StartupKind kind) => kind switch
    {
        StartupKind.UserRun => (Registry.CurrentUser, RunKey),
        StartupKind.MachineRun => (Registry.LocalMachine, RunKey),
        StartupKind.MachineRun32 => (Registry.LocalMachine, Run32Key),
        StartupKind.UserRunOnce => (Registry.CurrentUser, RunOnceKey),
        StartupKind.MachineRunOnce => (Registry.LocalMachine, RunOnceKey),
        _ => (null, "")
    };

    /// <summary>
    /// Each value name in the key becomes one entry whose Target is the value name. A missing key
    /// adds nothing.
    /// </summary>
    private static void AddRegistry(List<StartupEntry> list, RegistryKey hive, string sub, StartupKind kind)
    {
        try
        {
            using var key = hive.OpenSubKey(sub);
            if (key is null) return;
            foreach (var name in key.GetValueNames())
            {
                // Skips the key's unnamed default value, whose name is empty.
                if (string.IsNullOrWhiteSpace(name)) continue;
                // GetValue expands environment variables in expandable strings here, so Command
                // holds the expanded text. Delete and DisableRunOnce read the raw form instead.
                list.Add(new StartupEntry
                {
                    Name = name,
                    Command = key.GetValue(name)?.ToString() ?? "",
                    Kind = kind,
                    Location = Describe(kind),
                    Target = name,
                    IsEnabled = IsApproved(kind, name)
                });
            }
        }
        catch { /* A hive we can't read is just skipped. */ }
    }

    private static void AddFolder(List<StartupEntry> list, string folder, StartupKind kind)
    {
        try
        {
            // GetFolderPath can return an empty string when a special folder isn't defined; that
            // case lands here and adds nothing.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                // The file name with its extension is the key StartupApproved uses for folder
                // entries, matching ApprovedValueName.
                var file = Path.GetFileName(path);

                // desktop.ini is how Explorer decorates the folder itself, it isn't a program.
                if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // Hidden and system files are skipped, so nothing the user can't see gets listed.
                try { if ((File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; } catch { }

                // If reading the attributes failed, the file is still listed. Name drops the
                // extension for display, while Target keeps the full path that Delete and
                // ApprovedValueName rely on.
                list.Add(new StartupEntry
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Command = path,
                    Kind = kind,
                    Location = Describe(kind),
                    Target = path,
                    IsEnabled = IsApproved(kind, file)
                });
            }
        }
        catch { }
    }

    // --- Enabled / disabled ----------------------------------------------------------------------------------------

    /// <summary>The one location a kind's on/off state is recorded under, or null when the entry is present or absent and there's nothing else to toggle.</summary>
    private static (RegistryKey hive, string path)? ApprovedLocation(StartupKind kind) => kind switch
    {
        StartupKind.UserRun => (Registry.CurrentUser, ApprovedRoot + "Run"),
        StartupKind.MachineRun => (Registry.LocalMachine, ApprovedRoot + "Run"),
        StartupKind.MachineRun32 => (Registry.LocalMachine, ApprovedRoot + "Run32"),
        StartupKind.UserStartupFolder => (Registry.CurrentUser, ApprovedRoot + "StartupFolder"),
        StartupKind.MachineStartupFolder => (Registry.LocalMachine, ApprovedRoot + "StartupFolder"),
        _ => null
    };

    /// <summary>For folder shortcuts the key is the shortcut's file name, not its full path, so that's what's looked up and written.</summary>
    private static string ApprovedValueName(StartupEntry entry) => IsFolderKind(entry.Kind) ? Path.GetFileName(entry.Target) : entry.Target;

    /// <summary>True when Windows is set to run it, also true when there's no record at all.</summary>
    private static bool IsApproved(StartupKind kind, string valueName)
    {
        // A null location, as for RunOnce and Store kinds, counts as enabled.
        var loc = ApprovedLocation(kind);
        if (loc is null) return true;
        try
        {
            using var key = loc.Value.hive.OpenSubKey(loc.Value.path);
            // Only the low bit of byte 0 decides: 0x02 reads as enabled and 0x03 as disabled. A
            // missing, empty or non-binary value, or a read error, falls through to true.
            if (key?.GetValue(valueName) is byte[] data && data.Length > 0)
                return (data[0] & 1) == 0;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Throws for kinds with no StartupApproved key. Callers either check ApprovedLocation first or
    /// catch the exception.
    /// </summary>
    private static void SetApproved(StartupEntry entry, bool enabled)
    {
        var loc = ApprovedLocation(entry.Kind) ?? throw new InvalidOperationException("Unsupported location.");

        // 12 bytes. Byte 0 is the flag (even means on, odd means off); when disabled, bytes 4..11 hold the time it was turned off.
        var data = new byte[12];
        // When enabling, bytes 1 to 11 stay zero. When disabling, the 8-byte FILETIME of the
        // current moment is copied into bytes 4 to 11.
        if (enabled) data[0] = 0x02;
        else { data[0] = 0x03; BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4); }

        // CreateSubKey creates the StartupApproved key if it doesn't exist yet. Writing under HKLM
        // usually needs elevation, and the resulting access error becomes Friendly's administrator
        // message.
        using var key = loc.hive.CreateSubKey(loc.path, true) ?? throw new UnauthorizedAccessException();
        key.SetValue(ApprovedValueName(entry), data, RegistryValueKind.Binary);
    }

    /// <summary>Back to Windows' default of no record, which means enabled. Used when something is deleted or restored so no stray flag is left behind.</summary>
    private static void RemoveApproved(StartupEntry entry)
    {
        var loc = ApprovedLocation(entry.Kind);
        if (loc is null) return;
        try
        {
            // Opened writable. A missing key or value, or any failure, leaves things as they are
            // and raises no error.
            using var key = loc.Value.hive.OpenSubKey(loc.Value.path, true);
            key?.DeleteValue(ApprovedValueName(entry), false);
        }
        catch { }
    }

    // --- Microsoft Store apps ---------------------------------------------------------------------------------------

    private static void AddStoreApps(List<StartupEntry> list)
    {
        // Reads task states for the current user only. A package that can't be read is skipped
        // without losing the others.
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(StoreTasksKey);
            if (root is null) return;
            foreach (var pkg in root.GetSubKeyNames())
            {
                try
                {
                    using var tasks = root.OpenSubKey(pkg);
                    if (tasks is null) continue;
                    foreach (var task in tasks.GetSubKeyNames())
                    {
                        using var t = tasks.OpenSubKey(task);
                        // Tasks without an integer State value are not listed.
                        if (t?.GetValue("State") is not int state) continue;

                        // States 2 and 4 mean the task is enabled, by the user or by policy.
                        list.Add(new StartupEntry
                        {
                            Name = FriendlyPackageName(pkg),
                            Command = pkg + " (" + task + ")",
                            Kind = StartupKind.StoreApp,
                            Location = Describe(StartupKind.StoreApp),
                            Target = pkg + "\\" + task,
                            IsEnabled = state == 2 || state == 4
                        });
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>"Microsoft.ZuneMusic_8wekyb3d8bbwe" → "ZuneMusic".</summary>
    private static string FriendlyPackageName(string family)
    {
        // Takes the text before the first underscore, then whatever follows its last dot:
        // 'Foo.Bar_x' gives 'Bar' and 'Foo_x' gives 'Foo'. 'Foo._x' keeps 'Foo.' because the dot
        // is the last character.
        var head = family.Split('_')[0];
        var dot = head.LastIndexOf('.');
        return dot < 0 || dot == head.Length - 1 ? head : head[(dot + 1)..];
    }

    /// <summary>
    /// entry.Target is 'package\task', so the path resolves to that task's own key under
    /// StoreTasksKey.
    /// </summary>
    private static bool SetStoreState(StartupEntry entry, bool enabled, out string error)
    {
        error = "";
        using var key = Registry.CurrentUser.OpenSubKey(StoreTasksKey + "\\" + entry.Target, true);
        if (key is null) { error = "The app's startup task is gone. It may have been uninstalled."; return false; }

        // States 3 and 4 are refused before anything is written, matching the policy message
        // below.
        if (key.GetValue("State") is int current && (current is 3 or 4))
        {
            error = "This app's startup is set by a group policy and can't be changed here.";
            return false;
        }
        // Writes 2 to enable or 1 to disable, as a DWORD. AddStoreApps reads 2 back as enabled.
        key.SetValue("State", enabled ? 2 : 1, RegistryValueKind.DWord);
        return true;
    }

    // --- Disable / enable / delete ----------------------------------------------------------------------------------

    public bool Disable(StartupEntry entry, out string error)
    {
        error = "";
        try
        {
            // Rejects entries that are already disabled, including legacy backups, which are
            // always listed as disabled.
            if (!entry.IsEnabled) { error = "That item is already disabled."; return false; }

            if (entry.Kind == StartupKind.StoreApp) return SetStoreState(entry, false, out error);

            // The Run keys, Run32, and the Startup folders all have a real place to record an on/off state,
            // so the entry stays where it is and only its flag changes.
            if (ApprovedLocation(entry.Kind) is not null)
            {
                SetApproved(entry, false);
                return true;
            }

            // Of the kinds Describe names, only the RunOnce ones reach this call, because every
            // other kind either has an approved location or is a Store app.
            return DisableRunOnce(entry, out error);
        }
        catch (Exception ex) { error = Friendly(ex); return false; }
    }

    /// <summary>
    /// The legacy check comes before ApprovedLocation because a legacy entry's value or shortcut is
    /// gone, so setting only its flag would not bring it back.
    /// </summary>
    public bool Enable(StartupEntry entry, out string error)
    {
        error = "";
        try
        {
            if (entry.IsEnabled) { error = "That item is already enabled."; return false; }
            if (entry.IsLegacyBackup) return RestoreBackup(entry, out error);
            if (entry.Kind == StartupKind.StoreApp) return SetStoreState(entry, true, out error);
            if (ApprovedLocation(entry.Kind) is not null) { SetApproved(entry, true); return true; }

            // Reached by disabled entries that have no approved location and are neither legacy
            // backups nor Store apps.
            error = "No saved copy for this item.";
            return false;
        }
        catch (Exception ex) { error = Friendly(ex); return false; }
    }

    /// <summary>
    /// A copy is always kept first: the shortcut is moved, or a text record of the value is
    /// written, into the quarantine folder before the entry is removed.
    /// </summary>
    public bool Delete(StartupEntry entry, out string error)
    {
        error = "";
        try
        {
            if (entry.Kind == StartupKind.StoreApp)
            {
                error = "Store apps can't be removed from startup, only disabled. Uninstall the app to remove it completely.";
                return false;
            }

            var quarantine = Path.Combine(AppPaths.DataDir, "startup-deleted");
            Directory.CreateDirectory(quarantine);
            // Each quarantined file is prefixed with the local time to the second. Two deletes of
            // the same name within one second share a file name, and the later one overwrites the
            // earlier.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            if (entry.IsLegacyBackup)
            {
                // A saved entry only exists in the backup list: its copy is quarantined and the record dropped.
                var backups = LoadBackups();
                var b = FindBackup(backups, entry);
                if (b is null) { error = "No saved copy for this item."; return false; }

                // A folder copy that is already missing is simply dropped from the list. A
                // registry copy has no file, so it is recorded as text.
                if (b.IsFolder && File.Exists(b.FolderPath))
                    File.Move(b.FolderPath, Path.Combine(quarantine, stamp + "_" + Path.GetFileName(b.FolderPath)), true);
                else if (!b.IsFolder)
                    File.WriteAllText(Path.Combine(quarantine, stamp + "_" + SafeName(entry.Name) + ".txt"),
                        $"Name: {b.Target}\r\nLocation: {Describe(b.Kind)}\r\nCommand: {b.Command}\r\n");

                backups.Remove(b);
                SaveBackups(backups);
                return true;
            }

            if (IsFolderKind(entry.Kind))
            {
                if (!File.Exists(entry.Target)) { error = "The shortcut is no longer in the Startup folder."; return false; }
                File.Move(entry.Target, Path.Combine(quarantine, stamp + "_" + Path.GetFileName(entry.Target)), true);
                RemoveApproved(entry);
                return true;
            }

            var (hive, sub) = RegistryLocation(entry.Kind);
            if (hive is null) { error = "Unsupported location."; return false; }

            using var key = hive.OpenSubKey(sub, true);
            if (key is null) { error = "Cannot open the registry key."; return false; }

            // Reads the raw text so the record keeps any unexpanded %VARIABLES%.
            var value = key.GetValue(entry.Target, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is null) { error = "Entry no longer exists."; return false; }

            // Registry.CurrentUser returns one shared instance, so reference equality identifies
            // the hive. Every other hive that reaches this line is HKLM.
            var hiveName = ReferenceEquals(hive, Registry.CurrentUser) ? "HKCU" : "HKLM";
            // The record is written before DeleteValue, so if writing fails, the exception reaches
            // the catch and the value is left in place.
            File.WriteAllText(Path.Combine(quarantine, stamp + "_" + SafeName(entry.Name) + ".reg.txt"),
                $"Name: {entry.Target}\r\nKey: {hiveName}\\{sub}\r\nCommand: {value}\r\n");

            key.DeleteValue(entry.Target, false);

            // Clear its on/off record too, so no stray flag is left behind.
            RemoveApproved(entry);

            return true;
        }
        catch (Exception ex) { error = Friendly(ex); return false; }
    }

    // --- RunOnce, which has no on/off state -------------------------------------------------------------------------
    //
    // RunOnce entries have no StartupApproved record, so disabling one removes the value and keeps a saved copy
    // that Enable writes back.

    private static bool DisableRunOnce(StartupEntry entry, out string error)
    {
        error = "";
        // RunOnce kinds always map to a registry location, so this check only guards against other
        // kinds.
        var (hive, sub) = RegistryLocation(entry.Kind);
        if (hive is null) { error = "Unsupported location."; return false; }

        using var key = hive.OpenSubKey(sub, true);
        var value = key?.GetValue(entry.Target, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (key is null || value is null) { error = "Entry no longer exists."; return false; }

        // The copy is saved before the value is deleted. If saving throws, Disable's catch reports
        // the error and the value stays.
        AddBackup(new Backup { Name = entry.Name, Command = value.ToString() ?? "", Kind = entry.Kind, Target = entry.Target, IsFolder = false });
        key.DeleteValue(entry.Target, false);
        return true;
    }

    /// <summary>
    /// Folder copies are moved back into the folder above the one that holds them, and registry
    /// copies are written back as values. In both cases the stale StartupApproved flag is cleared
    /// and the backup record is dropped.
    /// </summary>
    private static bool RestoreBackup(StartupEntry entry, out string error)
    {
        error = "";
        var list = LoadBackups();
        var backup = FindBackup(list, entry);
        if (backup is null) { error = "No saved copy for this item."; return false; }

        if (backup.IsFolder)
        {
            if (!File.Exists(backup.FolderPath)) { error = "The disabled shortcut is missing."; return false; }
            // Goes up two levels from the copy's path: 'X\Startup\sub\app.lnk' gives
            // 'X\Startup\app.lnk'.
            var original = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(backup.FolderPath)!)!, Path.GetFileName(backup.FolderPath));
            File.Move(backup.FolderPath, original, true);
            RemoveApproved(new StartupEntry { Kind = backup.Kind, Target = original });
        }
        else
        {
            var (hive, sub) = RegistryLocation(backup.Kind);
            if (hive is null) { error = "Unsupported location."; return false; }

            // CreateSubKey recreates the Run or RunOnce key if it has been removed.
            using var key = hive.CreateSubKey(sub, true)!;
            // A command containing any '%' is stored as an expandable string, so
            // '%ProgramFiles%\a.exe' is written as ExpandString.
            var kind = backup.Command.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String;
            key.SetValue(backup.Target, backup.Command, kind);
            RemoveApproved(new StartupEntry { Kind = backup.Kind, Target = backup.Target });
        }

        list.Remove(backup);
        SaveBackups(list);
        return true;
    }

    // --- Disabled-entry backup --------------------------------------------------------------------------------------
    //
    // Entries turned off by removing them (RunOnce, and anything earlier builds disabled) are kept in a file so they
    // still show up in the list and can be restored.

    private sealed class Backup
    {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public StartupKind Kind { get; set; }
        public string Target { get; set; } = "";
        /// <summary>
        /// Chooses FolderPath as the location of the copy. Registry copies leave FolderPath empty
        /// and use Target as the value name.
        /// </summary>
        public bool IsFolder { get; set; }
        public string FolderPath { get; set; } = "";
    }

    /// <summary>
    /// Replaces each character that isn't allowed in file names with '_', so 'a:b' becomes 'a_b'.
    /// </summary>
    private static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Access failures get the administrator hint; any other exception shows its own message.
    /// </summary>
    private static string Friendly(Exception ex) =>
        ex is UnauthorizedAccessException or System.Security.SecurityException
            ? "Windows denied access. Run QuanoNix as administrator and try again."
            : ex.Message;

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields an empty list rather than an
    /// error. With strict set, an unreadable or malformed file throws instead, so the caller does not
    /// save an empty list over copies it could not read.
    /// </summary>
    private static List<Backup> LoadBackups(bool strict = false)
    {
        try
        {
            if (File.Exists(AppPaths.DisabledStartupFile))
                return JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(AppPaths.DisabledStartupFile), Json) ?? new();
        }
        catch when (!strict) { }
        return new();
    }

    private static void AddBackup(Backup backup)
    {
        var list = LoadBackups(strict: true);
        // Replaces any earlier copy with the same kind and exact target, so disabling the same
        // value twice keeps one record.
        list.RemoveAll(b => b.Kind == backup.Kind && b.Target == backup.Target);
        list.Add(backup);
        SaveBackups(list);
    }

    private static void SaveBackups(List<Backup> list)
    {
        AppPaths.Ensure();
        // Overwrites the whole file with the current list.
        File.WriteAllText(AppPaths.DisabledStartupFile, JsonSerializer.Serialize(list, Json));
    }
}
