/*
 * Finds what an uninstalled program left behind. Folders are matched by name under the usual
 * install and data roots, either directly ("Widget Pro") or under the publisher's folder
 * ("Acme\Widget Pro"); the publisher folder itself and shared folders (Common Files, Microsoft,
 * the roots themselves) are never offered. Registry keys come from the program's uninstall entry
 * and its Software keys, services from their executable's folder, and tasks from their name.
 */
using System.Management;
using System.Text.RegularExpressions;
using QuanoNix.Models;

namespace QuanoNix.Services;

public sealed class LeftoverScanner
{
    /// <summary>
    /// Folder names compared case-insensitively by IsSafeTarget; a folder with one of these names
    /// is never offered, wherever it is.
    /// </summary>
    private static readonly string[] SharedNames =
    {
        "Common Files", "Microsoft", "Microsoft Shared", "Windows", "WindowsApps", "Windows NT",
        "Packages", "Programs", "Temp", "Installer", "Package Cache", "Internet Explorer", "dotnet",
    };

    private readonly IReadOnlyList<(string Root, string Category)> _roots;

    /// <summary>Scans the given roots; without them, Program Files, ProgramData, AppData and the Start menu.</summary>
    public LeftoverScanner(IReadOnlyList<(string Root, string Category)>? roots = null)
    {
        // Special folders that resolve to an empty path on this system are dropped before
        // scanning.
        _roots = roots ?? new (Environment.SpecialFolder Folder, string Category)[]
        {
            (Environment.SpecialFolder.ProgramFiles, "Program files"),
            (Environment.SpecialFolder.ProgramFilesX86, "Program files"),
            (Environment.SpecialFolder.CommonApplicationData, "Program data"),
            (Environment.SpecialFolder.ApplicationData, "App data"),
            (Environment.SpecialFolder.LocalApplicationData, "App data"),
            (Environment.SpecialFolder.CommonPrograms, "Start menu"),
            (Environment.SpecialFolder.Programs, "Start menu"),
        }.Select(r => (Environment.GetFolderPath(r.Folder), r.Category)).Where(r => r.Item1.Length > 0).ToList();
    }

    public LeftoverReport Scan(InstalledProgram program, IProgress<string>? progress, CancellationToken ct)
    {
        var report = new LeftoverReport();
        // The install location is expanded and stripped of trailing separators before it is used
        // as a folder and as the prefix for service paths; an empty or missing folder is not
        // added.
        var install = PathUtil.Expand(program.InstallLocation).TrimEnd('\\', '/');
        if (install.Length > 0 && Directory.Exists(install))
            AddFolder(report, install, "Program folder");

        var names = NameKeys(program);
        // Company suffixes are cut before keying, e.g. "Acme, Inc." becomes "Acme" and then the
        // key "acme".
        var publisher = Key(Regex.Replace(program.Publisher, @"[, ]+(Inc|Ltd|LLC|GmbH|Corp|Corporation|Co)\b\.?", "", RegexOptions.IgnoreCase));
        progress?.Report("Looking for leftover folders…");
        // Distinct drops repeated root and category pairs, e.g. when two special folders resolve
        // to the same path with the same category.
        foreach (var (root, category) in _roots.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            foreach (var dir in Children(root))
            {
                var key = Key(Path.GetFileName(dir));
                // A name match adds the folder itself. A publisher match only adds the children
                // that match a name key, and a publisher key shorter than 3 characters is never
                // used.
                if (names.Contains(key)) AddFolder(report, dir, category);
                else if (publisher.Length >= 3 && key == publisher)
                    foreach (var child in Children(dir).Where(c => names.Contains(Key(Path.GetFileName(c)))))
                        AddFolder(report, child, category);
            }
        }

        progress?.Report("Looking for leftover registry entries, services and tasks…");
        AddRegistry(report, program);
        AddServices(report, install);
        // An empty publisher makes the second task name start with a backslash, and that name is
        // skipped.
        foreach (var task in new[] { program.Name, program.Publisher + "\\" + program.Name })
            if (!task.StartsWith('\\') && TaskSchedulerHelper.Exists(task))
                report.Items.Add(new LeftoverItem { Kind = LeftoverKind.ScheduledTask, Category = "Scheduled task", Target = task });
        return report;
    }

    /// <summary>
    /// False for folders no single program owns: drive roots, the install and data roots, the
    /// Windows folder and everything in it, the user's own folders and shared folder names.
    /// </summary>
    public static bool IsSafeTarget(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        // Normalizing and trimming make both "C:\" and "C:" equal the trimmed drive root, which is
        // rejected.
        var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
        if (full.Length == 0 || Path.GetPathRoot(full)?.TrimEnd('\\', '/') == full) return false;
        if (SharedNames.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase)) return false;

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && PathUtil.IsUnder(full, windows)) return false;
        foreach (Environment.SpecialFolder special in Enum.GetValues(typeof(Environment.SpecialFolder)))
        {
            var known = Environment.GetFolderPath(special);
            // The test runs the other way round here: a path is rejected when a known folder lies
            // beneath it, e.g. a user profile folder, which contains Desktop.
            if (known.Length > 0 && PathUtil.IsUnder(known, full)) return false;
        }
        return true;
    }

    /// <summary>"Widget Pro 2.1 (x64)" by "Acme" gives "widgetpro21x64", "widgetpro" and, for "Acme Widget", "widget".</summary>
    private static HashSet<string> NameKeys(InstalledProgram program)
    {
        // The pattern removes parenthesised parts, a version number with everything after it, and
        // a trailing architecture tag, e.g. "Foo Editor v3 Beta" gives "Foo Editor".
        var plain = Regex.Replace(program.Name, @"\s*\(.*?\)|\s+v?\d+([.\d]*)\b.*$|\s+(x64|x86|64-bit|32-bit)$", "", RegexOptions.IgnoreCase);
        var keys = new HashSet<string> { Key(program.Name), Key(plain) };
        var firstWord = program.Publisher.Split(' ', ',')[0];
        // An empty publisher gives an empty first word and adds no key.
        if (firstWord.Length > 0 && plain.StartsWith(firstWord + " ", StringComparison.OrdinalIgnoreCase))
            keys.Add(Key(plain[firstWord.Length..]));
        // Keys under 3 characters are dropped, so very short names do not match unrelated folders.
        keys.RemoveWhere(k => k.Length < 3);
        return keys;
    }

    /// <summary>
    /// Keys keep only lowercased letters and digits, so "Widget-Pro" and "Widget Pro" both give
    /// "widgetpro".
    /// </summary>
    private static string Key(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static IEnumerable<string> Children(string dir)
    {
        // An unreadable root or folder yields no children instead of ending the scan.
        try { return Directory.GetDirectories(dir); }
        catch { return Array.Empty<string>(); }
    }

    private static void AddFolder(LeftoverReport report, string dir, string category)
    {
        // A folder inside one already reported is skipped, so the program folder added first hides
        // its own subfolders.
        if (!IsSafeTarget(dir) || report.Items.Any(i => i.Kind == LeftoverKind.File && PathUtil.IsUnder(dir, i.Target))) return;
        // The size is measured in full with no cancellation token.
        var size = DiskAnalyzerService.GetDirectorySize(dir, CancellationToken.None);
        report.Items.Add(new LeftoverItem { Kind = LeftoverKind.File, Category = category, Target = dir, SizeBytes = size });
    }

    private static void AddRegistry(LeftoverReport report, InstalledProgram program)
    {
        try
        {
            if (RegPath.Exists(program.RegistryKey))
                report.Items.Add(new LeftoverItem { Kind = LeftoverKind.RegistryKey, Category = "Registry - uninstall entry", Target = program.RegistryKey });
            // Each hive is tried with Publisher\Name and with Name alone. A double backslash,
            // which an empty publisher produces, skips that path, and an empty name skips them
            // all.
            foreach (var hive in new[] { @"HKCU\Software", @"HKLM\SOFTWARE", @"HKLM\SOFTWARE\WOW6432Node" })
                foreach (var path in new[] { hive + "\\" + program.Publisher + "\\" + program.Name, hive + "\\" + program.Name })
                    if (program.Name.Length > 0 && !path.Contains(@"\\") && RegPath.Exists(path))
                        report.Items.Add(new LeftoverItem { Kind = LeftoverKind.RegistryKey, Category = "Registry - software key", Target = path });
        }
        catch { /* no registry here */ }
    }

    private static void AddServices(LeftoverReport report, string install)
    {
        // Without an install folder no service can be matched, so WMI is not queried.
        if (install.Length == 0) return;
        try
        {
            // Every installed service is listed through WMI; any WMI error leaves the report
            // without services.
            using var searcher = new ManagementObjectSearcher("SELECT Name, PathName FROM Win32_Service");
            foreach (ManagementObject service in searcher.Get())
                using (service)
                {
                    // For a quoted PathName such as "C:\Widget\svc.exe" -k, trimming the quotes
                    // and cutting at the next quote leaves C:\Widget\svc.exe for the folder test.
                    var exe = (service["PathName"] as string ?? "").Trim().Trim('"');
                    if (PathUtil.IsUnder(exe.Split('"')[0], install))
                        report.Items.Add(new LeftoverItem { Kind = LeftoverKind.Service, Category = "Service", Target = (string)service["Name"] });
                }
        }
        catch { /* WMI unavailable */ }
    }
}
