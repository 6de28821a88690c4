/*
 * Walks each rule's targets and lists the files that would be cleaned. Excluded paths, files newer
 * than the rule's MinAgeDays and unreadable folders are skipped. A recycle-bin rule adds one item
 * that stands for the whole bin.
 */
using QuanoNix.Models;

namespace QuanoNix.Services;

public sealed class Scanner
{
    public const string RecycleBinPath = "Recycle Bin";

    public ScanReport Scan(IEnumerable<CleanRule> rules, IList<string> exclusions, IProgress<string>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var report = new ScanReport();
        var excluded = exclusions.Select(PathUtil.Expand).Where(e => e.Length > 0).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in rules)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(rule.Name);
            if (rule.IsRecycleBin)
            {
                var (bytes, count) = NativeMethods.QueryRecycleBin();
                if (count > 0) Add(report, rule, RecycleBinPath, bytes, RecycleBinPath);
                continue;
            }

            var cutoff = DateTime.UtcNow.AddDays(-rule.MinAgeDays);
            foreach (var target in rule.Targets)
            {
                string root = PathUtil.Expand(target.Path);
                if (root.Length == 0 || excluded.Any(e => PathUtil.IsUnder(root, e))) continue;

                IEnumerable<string> files;
                if (File.Exists(root)) files = new[] { root };
                else if (Directory.Exists(root))
                    files = Directory.EnumerateFiles(root, target.Pattern, new EnumerationOptions
                    {
                        RecurseSubdirectories = target.Recurse,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                    });
                else continue;

                try
                {
                    foreach (var file in files)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!seen.Add(file) || excluded.Any(e => PathUtil.IsUnder(file, e))) continue;
                        try
                        {
                            var info = new FileInfo(file);
                            if (rule.MinAgeDays > 0 && info.LastWriteTimeUtc > cutoff) continue;
                            Add(report, rule, file, info.Length, root);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        report.Duration = DateTime.UtcNow - started;
        return report;
    }

    private static void Add(ScanReport report, CleanRule rule, string path, long size, string root)
    {
        report.Items.Add(new ScanItem
        {
            FullPath = path, Size = size, RuleId = rule.Id, RuleName = rule.Name,
            Group = rule.Group, Root = root, MinAgeDays = rule.MinAgeDays,
        });
        report.TotalBytes += size;
        report.Roots[root] = report.Roots.TryGetValue(root, out var n) ? n + 1 : 1;
    }
}
