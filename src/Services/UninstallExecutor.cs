/*
 * Removes the ticked leftovers of one program and records each step. RemoveAll creates a
 * timestamped history folder and kills the given processes. It then walks the items in order: each
 * registry key is exported to a .reg file before it is deleted, and files and folders go to
 * RemovePath, which hands folders to RemoveDirectory and falls back to deletion on restart. Every
 * action appends a TraceEntry and updates the shared TraceRemovalResult counters. After the loop,
 * empty parent folders are pruned and WriteTrace writes the result and entries to trace.json in
 * the same folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using QuanoNix.Models;

namespace QuanoNix.Services;

/// <summary>
/// Removes the leftovers the user ticked, backs up registry keys first, and writes a trace of
/// what was done.
/// </summary>
public sealed class UninstallExecutor
{
    /// <summary>
    /// One row of trace.json: Kind is the action type RemoveAll writes, Outcome the text returned
    /// for that action, and Size the recorded byte size, which is zero for every item that is not a
    /// file.
    /// </summary>
    private sealed record TraceEntry(string Kind, string Category, string Target, string Detail, long Size, string Outcome);

    /// <summary>Removes everything in <paramref name="items"/> that is selected.</summary>
    public TraceRemovalResult RemoveAll(InstalledProgram program,
        IReadOnlyList<LeftoverItem> items, bool toRecycleBin,
        IReadOnlyList<int> closeProcessIds, IProgress<string>? progress, CancellationToken ct)
    {
        var result = new TraceRemovalResult();

        // Evidence folder for this removal (Rule 0c).
        var folderName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Sanitize(program.Name)}";
        // The folder name is the local time in yyyyMMdd-HHmmss form, a dash, and the sanitized
        // program name, so two removals of the same program in the same second would produce the
        // same name.
        var trace = Path.Combine(AppPaths.UninstallHistoryDir, folderName);
        // On a clash, a dash and the first six hex characters of a fresh GUID are appended, so the
        // earlier trace folder stays untouched.
        if (Directory.Exists(trace))                          // never collide
            trace = trace + "-" + Guid.NewGuid().ToString("N")[..6];
        var backupFolder = Path.Combine(trace, "registry-backup");
        // CreateDirectory also creates the trace folder itself, so it exists before any .reg
        // export or trace.json write.
        Directory.CreateDirectory(backupFolder);

        // Set before any removal, so both paths are in the result even when nothing gets removed.
        result.TraceFolder = trace;
        result.TraceFile = Path.Combine(trace, "trace.json");

        var entries = new List<TraceEntry>();
        // A case-insensitive set of registry paths already exported; several selected values under
        // one key produce a single .reg file.
        var backedUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Close running copies before deleting their files.
        foreach (var pid in closeProcessIds)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var proc = Process.GetProcessById(pid);
                progress?.Report($"Closing {proc.ProcessName}…");
                // Kills the whole process tree and then waits at most five seconds. Any exception,
                // such as the process having already exited or access being denied, is swallowed.
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(5000);
            }
            catch { /* already gone or protected — carry on */ }
        }

        foreach (var item in items)
        {
            // Cancellation is checked before each item. A cancelled run throws out of RemoveAll
            // before WriteTrace, so trace.json is not written, although any .reg exports made so
            // far remain.
            ct.ThrowIfCancellationRequested();
            // Unticked items are skipped here and leave no trace entry.
            if (!item.IsSelected) continue;

            switch (item.Kind)
            {
                case LeftoverKind.Service:
                    progress?.Report($"Removing service {item.Target}…");
                    // A failed service delete only adds an error; unlike the registry cases, it
                    // raises no failure counter.
                    var svcOk = RemoveService(item.Target);
                    if (svcOk) result.ServicesRemoved++; else result.AddError(item.Target, "The service could not be deleted (it may need a restart).");
                    entries.Add(new TraceEntry("Service", item.Category, item.Target, "", 0, svcOk ? "removed" : "failed"));
                    break;

                case LeftoverKind.ScheduledTask:
                    progress?.Report($"Removing task {item.Target}…");
                    var taskOk = TaskSchedulerHelper.Delete(item.Target);
                    if (taskOk) result.TasksRemoved++; else result.AddError(item.Target, "The scheduled task could not be deleted.");
                    entries.Add(new TraceEntry("Task", item.Category, item.Target, "", 0, taskOk ? "removed" : "failed"));
                    break;

                case LeftoverKind.RegistryKey:
                    progress?.Report($"Removing {item.Target}…");
                    // The export runs before the delete. BackupRegistry returns nothing, so the
                    // delete goes ahead whatever the export did.
                    BackupRegistry(item.Target, backupFolder, backedUp);
                    var keyOk = DeleteRegistryKey(item.Target);
                    if (keyOk) result.RegistryRemoved++; else { result.RegistryFailed++; result.AddError(item.Target, "Registry key could not be deleted (administrator rights?)"); }
                    entries.Add(new TraceEntry("RegistryKey", item.Category, item.Target, "", 0, keyOk ? "removed" : "failed"));
                    break;

                case LeftoverKind.RegistryValue:
                    progress?.Report($"Removing {item.Target}\\{item.Detail}…");
                    // For a value, the whole containing key is exported, and only once per key
                    // because of backedUp.
                    BackupRegistry(item.Target, backupFolder, backedUp);
                    var valOk = DeleteRegistryValue(item.Target, item.Detail);
                    if (valOk) result.RegistryRemoved++; else { result.RegistryFailed++; result.AddError(item.Target + "\\" + item.Detail, "Registry value could not be deleted."); }
                    entries.Add(new TraceEntry("RegistryValue", item.Category, item.Target, item.Detail, 0, valOk ? "removed" : "failed"));
                    break;

                case LeftoverKind.File:
                    progress?.Report($"Removing {item.Target}…");
                    // RemovePath updates the file counters itself and returns the outcome text
                    // that goes into the trace.
                    var outcome = RemovePath(item.Target, item.SizeBytes, toRecycleBin, result, ct);
                    entries.Add(new TraceEntry("File", item.Category, item.Target, "", item.SizeBytes, outcome));
                    break;
            }
        }

        // Remove folders that are now empty, climbing only from ticked items.
        foreach (var item in items.Where(i => i.Kind == LeftoverKind.File && i.IsSelected))
            PruneEmptyParents(item.Target);

        // Written last so the summary counters reflect every action above.
        WriteTrace(result, program, entries);
        return result;
    }

    // ---- file removal ----

    /// <summary>Removes a file or folder, recording the byte size before it goes.</summary>
    private static string RemovePath(string path, long sizeHint, bool toRecycleBin, TraceRemovalResult result, CancellationToken ct)
    {
        // Paths under the running build's folder or the data folder are skipped before any other
        // check, and count as neither removed nor failed.
        if (IsSelfTarget(path))
            return "skipped (belongs to QuanoNix)";

        try
        {
            // A symlink or junction must be unlinked, never followed.
            if (IsLink(path))
            {
                try
                {
                    // A directory link is deleted with recursive set to false, so nothing inside
                    // its target is enumerated or deleted.
                    if (Directory.Exists(path)) Directory.Delete(path, false);
                    else File.Delete(path);

                    // A removed link counts as one file but adds no bytes, since its target stays.
                    result.FilesRemoved++;
                    return "removed link (target left alone)";
                }
                catch (Exception e)
                {
                    result.FilesFailed++;
                    result.AddError(path, $"This is a link or junction, so its target was left alone: {e.Message}");
                    return "failed";
                }
            }

            // Ordinary folders go to RemoveDirectory, which handles the Recycle Bin choice itself.
            if (Directory.Exists(path))
                return RemoveDirectory(path, sizeHint, toRecycleBin, result, ct);

            // A path that no longer exists is reported as already gone, without touching any
            // counter.
            if (!File.Exists(path))
                return "already gone";

            if (toRecycleBin)
            {
                if (NativeMethods.SendToRecycleBin(path))
                {
                    result.FilesRemoved++;
                    // BytesRemoved grows by the size recorded at scan time, not by a size measured
                    // now.
                    result.BytesRemoved += sizeHint;
                    return "recycled";
                }
                result.FilesFailed++;
                result.AddError(path, "The shell refused to move it to the Recycle Bin.");
                return "failed";
            }

            // Clearing the attributes first lets a read-only file be deleted; otherwise
            // File.Delete would throw UnauthorizedAccessException.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            result.FilesRemoved++;
            result.BytesRemoved += sizeHint;
            return "deleted";
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException)
        {
            // Still in use — queue it for the next restart rather than failing.
            if (NativeMethods.ScheduleDeleteOnReboot(path))
            {
                // A deferred file counts in FilesDeferred, not FilesRemoved, and its bytes are not
                // added.
                result.FilesDeferred++;
                return "scheduled for deletion on restart";
            }
            result.FilesFailed++;
            result.AddError(path, "Access denied.");
            return "failed";
        }
        catch (IOException e)
        {
            // An IOException, such as a sharing violation, gets the same restart fallback, and its
            // message is kept in the outcome text.
            if (NativeMethods.ScheduleDeleteOnReboot(path))
            {
                result.FilesDeferred++;
                return "scheduled for deletion on restart (" + e.Message + ")";
            }
            result.FilesFailed++;
            result.AddError(path, e.Message);
            return "failed";
        }
        catch (Exception e)
        {
            // Any other exception is a plain failure, with no restart fallback.
            result.FilesFailed++;
            result.AddError(path, e.Message);
            return "failed";
        }
    }

    /// <summary>Removes a folder, falling back to per-file handling for anything busy.</summary>
    private static string RemoveDirectory(string dir, long sizeHint, bool toRecycleBin, TraceRemovalResult result, CancellationToken ct)
    {
        // With the Recycle Bin chosen, the whole folder moves as one unit and counts as one
        // removed item with the full recorded size.
        if (toRecycleBin)
        {
            if (NativeMethods.SendToRecycleBin(dir))
            {
                result.FilesRemoved++;
                result.BytesRemoved += sizeHint;
                return "recycled folder";
            }
            result.FilesFailed++;
            result.AddError(dir, "The shell refused to move the folder to the Recycle Bin.");
            return "failed";
        }

        // Delete file by file so one locked file does not strand the rest.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // Counts only files that could neither be deleted nor scheduled for restart; a file
        // scheduled for restart does not raise it.
        var deferred = 0;
        // Entries marked as reparse points are skipped, so the walk does not descend through links
        // into other folders, and unreadable subfolders are passed over instead of throwing.
        foreach (var file in Directory.EnumerateFiles(dir, "*", opts))
        {
            ct.ThrowIfCancellationRequested();
            // Each deleted file adds one to FilesRemoved; bytes are added only once, for the
            // folder, below.
            try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); result.FilesRemoved++; }
            catch (Exception e)
            {
                if (NativeMethods.ScheduleDeleteOnReboot(file)) { result.FilesDeferred++; continue; }
                deferred++; result.FilesFailed++;
                result.AddError(file, e.Message);
            }
        }

        try
        {
            // Removes what is left of the tree, and throws if anything in it cannot be removed,
            // such as a locked file that is only scheduled for restart.
            Directory.Delete(dir, recursive: true);
            result.FilesRemoved++;
            result.BytesRemoved += sizeHint;
            // The folder itself adds one more to FilesRemoved, so a folder holding three files
            // counts four.
            return deferred == 0 ? "deleted folder" : "deleted folder (some files deferred)";
        }
        catch (Exception e)
        {
            result.AddError(dir, e.Message);
            // With deferred at zero (every file deleted or scheduled for restart) the folder is
            // reported as left in place, otherwise as failed; FilesFailed is not raised here.
            return deferred == 0 ? "folder left in place" : "failed";
        }
    }

    /// <summary>Walks up from a removed path and deletes any parent folder that is now empty.</summary>
    private static void PruneEmptyParents(string path)
    {
        try
        {
            // Starts at the path itself when it is still a folder, otherwise at its parent.
            var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            var climbed = 0;
            // Climbs at most six levels. It stops at the first folder that is missing, is rejected
            // by LeftoverScanner.IsSafeTarget, or has any entry. For a removed C:\A\B\C\file.txt
            // it tries C, then B, then A.
            while (!string.IsNullOrEmpty(dir) && climbed++ < 6
                && Directory.Exists(dir)
                && LeftoverScanner.IsSafeTarget(dir)
                && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                // A non-recursive delete throws if an entry appeared in the meantime, and that
                // exception is swallowed below.
                Directory.Delete(dir, recursive: false);
                dir = Path.GetDirectoryName(dir);
            }
        }
        catch { /* leaving an empty folder behind is harmless */ }
    }

    private static bool IsLink(string path)
    {
        // Any failure reading the attributes, such as a missing path, is treated as not a link, so
        // the caller falls through to its existence checks.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return false; }
    }

    /// <summary>Rule 5 — this tool must never uninstall itself or remove its own data.</summary>
    private static bool IsSelfTarget(string path) =>
        PathUtil.IsUnder(path, AppContext.BaseDirectory) || PathUtil.IsUnder(path, AppPaths.DataDir);

    // ---- registry ----

    /// <summary>Exports a key to the trace folder before it is deleted (Rule 0c).</summary>
    private static void BackupRegistry(string fullPath, string backupFolder, HashSet<string> backedUp)
    {
        // HashSet.Add returns false for a path already exported in this run, so each key is
        // written once.
        if (!backedUp.Add(fullPath)) return;
        // Sanitize turns the key path into a file name; for example, HKCU\Software\Example becomes
        // HKCU_Software_Example.reg, because backslashes are invalid in file names.
        var file = Path.Combine(backupFolder, Sanitize(fullPath) + ".reg");
        // Two keys whose names sanitize alike each keep their own export.
        if (File.Exists(file)) file = Path.Combine(backupFolder, Sanitize(fullPath) + "-" + backedUp.Count + ".reg");
        // With /y, reg export overwrites an existing file of the same name without prompting.
        RunTool("reg.exe", "export", fullPath, file, "/y");
    }

    private static bool DeleteRegistryKey(string fullPath)
    {
        // A path that RegPath cannot resolve counts as a failure.
        if (!RegPath.TryResolve(fullPath, out var hive, out var sub)) return false;
        try
        {
            // With throwOnMissingSubKey set to false, a missing key raises nothing, so success is
            // judged by checking afterwards that the key is gone.
            hive.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
            return !RegPath.Exists(fullPath);
        }
        catch { return false; }
    }

    private static bool DeleteRegistryValue(string fullPath, string valueName)
    {
        if (!RegPath.TryResolve(fullPath, out var hive, out var sub)) return false;
        try
        {
            using var key = hive.OpenSubKey(sub, writable: true);
            // A missing key is a failure, but a missing value under an existing key counts as
            // removed, because DeleteValue is told not to throw.
            if (key == null) return false;
            key.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        }
        catch { return false; }
    }

    // ---- services and tasks ----

    private static bool RemoveService(string name)
    {
        // Stop waits up to five seconds and its result is ignored. The half-second pause comes
        // before Delete, whose WMI return code alone decides success.
        WindowsServices.Stop(name, 5);
        System.Threading.Thread.Sleep(500);
        return WindowsServices.Delete(name);
    }

    // ---- trace and helpers ----

    private static void WriteTrace(TraceRemovalResult result, InstalledProgram program, List<TraceEntry> entries)
    {
        try
        {
            // In this anonymous object, projected members keep their PascalCase names such as Name
            // and FilesRemoved, while renamed members use the lowercase names written here.
            var doc = new
            {
                tool = "QuanoNix",
                version = typeof(UninstallExecutor).Assembly.GetName().Version?.ToString(),
                timestampUtc = DateTime.UtcNow,
                program = new { program.Name, program.Version, program.Publisher, program.InstallLocation, program.RegistryKey },
                summary = new
                {
                    result.FilesRemoved,
                    result.FilesDeferred,
                    result.FilesFailed,
                    bytesRemoved = result.BytesRemoved,
                    result.RegistryRemoved,
                    result.RegistryFailed,
                    result.ServicesRemoved,
                    result.TasksRemoved,
                },
                removed = entries,
                errors = result.Errors,
            };
            // Any failure writing the trace is swallowed, so it cannot fail the removal it
            // records.
            File.WriteAllText(result.TraceFile, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* the trace is a safety net, not a dependency */ }
    }

    private static bool RunTool(string fileName, params string[] arguments)
    {
        try
        {
            // Both streams are redirected and read asynchronously before waiting, so a tool that
            // writes a lot cannot stall on a full pipe.
            var psi = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList quotes each argument separately, so paths containing spaces arrive
            // intact.
            foreach (var argument in arguments) psi.ArgumentList.Add(argument);
            using var p = Process.Start(psi);
            if (p is null) return false;
            var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
            // After 30 seconds the tool and its child processes are killed, and the call reports
            // failure.
            if (!p.WaitForExit(30000)) { try { p.Kill(true); } catch { } return false; }
            so.GetAwaiter().GetResult(); se.GetAwaiter().GetResult();
            // Success means exit code zero; any exception also yields false.
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>Makes a value safe to use as a folder or file name.</summary>
    private static string Sanitize(string value)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var c in value) sb.Append(bad.Contains(c) ? '_' : c);
        var s = sb.ToString().Trim();
        // Each invalid file-name character has already become an underscore. The result is
        // trimmed, an empty result becomes item, and anything longer than 120 characters is cut to
        // 120.
        return s.Length == 0 ? "item" : s.Length > 120 ? s[..120] : s;
    }
}
