/*
 * The 1-click scan: one pass over junk files (every switched-on rule, advanced ones included; with
 * none switched on the part is skipped and Junk stays null), the registry, drivers and the system
 * drive. Each part reports progress under its OneClickStep, and a part that
 * fails records its error and lets the others run. The fix helpers reuse each part's own service.
 */
using System.Management;
using System.Text.RegularExpressions;
using QuanoNix.Models;

namespace QuanoNix.Services;

public sealed record OneClickProgress(OneClickStep Step, string Message);

public sealed class OneClickScanResult
{
    public ScanReport? Junk { get; set; }
    public int JunkAreas => Junk?.Items.Select(i => i.RuleId).Distinct().Count() ?? 0;
    public long JunkBytes => Junk?.TotalBytes ?? 0;
    public int JunkFiles => Junk?.TotalFiles ?? 0;
    public int JunkRuleCount { get; set; }
    public string JunkError { get; set; } = "";
    public bool AnyJunk => JunkFiles > 0;

    public List<RegistryIssue> Registry { get; set; } = new();
    public string RegistryError { get; set; } = "";
    /// <summary>Machine-wide entries left out of Registry because this process is not elevated.</summary>
    public int RegistryNeedsAdmin { get; set; }
    public int SafeRegistryCount => OneClickScanService.SafeIssues(Registry).Count;
    public bool AnySafeRegistry => SafeRegistryCount > 0;

    public DriverScanResult? Drivers { get; set; }
    public int DriverUpdates => Drivers?.Updates.Count ?? 0;
    public string DriversError { get; set; } = "";
    public bool AnyDriverUpdates => DriverUpdates > 0;

    public DriveRow? Drive { get; set; }
    public bool DriveAnalyzed { get; set; }
    public string DriveMessage { get; set; } = "";
    public bool DriveNeedsAdmin { get; set; }
}

public sealed class OneClickScanService
{
    private static readonly Regex Fragmented = new(@"fragmented space\s*=\s*(\d+)\s*%", RegexOptions.IgnoreCase);

    private readonly IReadOnlyList<CleanRule> _rules;
    private readonly AppSettings _settings;

    public OneClickScanService() : this(App.Rules.Rules, App.Settings.Current) { }

    public OneClickScanService(IEnumerable<CleanRule> rules, AppSettings settings)
    {
        _settings = settings;
        _rules = rules.Where(settings.RuleOn).ToList();
    }

    public async Task<OneClickScanResult> ScanAsync(IProgress<OneClickProgress>? progress, CancellationToken ct)
    {
        var result = new OneClickScanResult { JunkRuleCount = _rules.Count };
        void Report(OneClickStep step, string message) => progress?.Report(new OneClickProgress(step, message));

        if (_rules.Count > 0) await Part(() => Task.Run(() =>
        {
            result.Junk = new Scanner().Scan(_rules, _settings.Exclusions, new SyncProgress(m => Report(OneClickStep.Junk, m)), ct);
        }, ct), e => result.JunkError = e);

        await Part(() => Task.Run(() =>
        {
            var issues = new RegistryCleanerService().Scan(new SyncProgress(m => Report(OneClickStep.Registry, m)), ct, _settings.RegistryIgnore.ToList());
            if (!Elevation.IsElevated) result.RegistryNeedsAdmin = issues.RemoveAll(RegistryCleanerService.NeedsAdmin);
            result.Registry = issues;
        }, ct), e => result.RegistryError = e);

        await Part(async () => result.Drivers = await DriverUpdateService.ScanAsync(
            _ => { }, m => Report(OneClickStep.Drivers, m), _settings.SkippedDriverVersions, ct), e => result.DriversError = e);

        Report(OneClickStep.Drive, "Checking the system drive...");
        await Part(() => ScanDriveAsync(result, ct), e => result.DriveMessage = "The system drive could not be checked: " + e);
        return result;
    }

    /// <summary>Runs one part; anything but a cancel is recorded through fail and the scan goes on.</summary>
    private static async Task Part(Func<Task> run, Action<string> fail)
    {
        try { await run(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { fail(ex.Message); }
    }

    private static async Task ScanDriveAsync(OneClickScanResult result, CancellationToken ct)
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        if (root.Length < 2 || root[1] != ':') { result.DriveMessage = "The system drive could not be found."; return; }

        var info = new DriveInfo(root);
        var drive = new DriveRow
        {
            Letter = root[..1].ToUpperInvariant(),
            Free = PathUtil.FormatSize(info.AvailableFreeSpace),
            Size = PathUtil.FormatSize(info.TotalSize),
            Media = await Task.Run(() => MediaOf(root[0]), ct),
        };
        result.Drive = drive;

        if (!Elevation.IsElevated)
        {
            result.DriveNeedsAdmin = true;
            result.DriveMessage = drive.IsSsd ? "Trimming needs administrator rights." : "Analysing needs administrator rights.";
            return;
        }
        if (drive.IsSsd)
        {
            drive.Result = "ready to trim";
            result.DriveAnalyzed = true;
            result.DriveMessage = "The SSD can be trimmed.";
            return;
        }

        var lines = new List<string>();
        await DefragService.AnalyzeAsync(drive, new SyncProgress(l => { lock (lines) lines.Add(l); }), ct);
        var match = lines.Select(l => Fragmented.Match(l)).FirstOrDefault(m => m.Success);
        if (match == null) { result.DriveMessage = "Windows did not report the fragmentation."; return; }
        drive.Result = match.Groups[1].Value + "% fragmented";
        result.DriveAnalyzed = true;
        result.DriveMessage = "Analysed.";
    }

    /// <summary>"SSD", "HDD" or "" for the physical disk behind a drive letter.</summary>
    private static string MediaOf(char letter)
    {
        var scope = new ManagementScope(DiskHealthService.StorageScope);
        using var partitions = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter}'"));
        foreach (ManagementBaseObject partition in partitions.Get())
        {
            using var disks = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{partition["DiskNumber"]}'"));
            foreach (ManagementBaseObject disk in disks.Get()) return DiskHealthService.MediaName(DiskHealthService.Number(disk, "MediaType"));
        }
        return "";
    }

    /// <summary>The entries marked safe, which the 1-click fix may remove without review.</summary>
    public static List<RegistryIssue> SafeIssues(List<RegistryIssue> issues) => issues.Where(i => i.Safe).ToList();

    public static CleanResult CleanJunk(ScanReport report, IProgress<(int done, int total)> progress, CancellationToken ct)
    {
        var settings = App.Settings.Current;
        int done = 0, total = report.TotalFiles;
        var result = new Cleaner().Clean(report.Items, settings.DeleteToRecycleBin,
            new SyncProgress(_ => progress.Report((++done, total))), ct, report.Roots, settings.Exclusions);
        settings.LastFreedBytes = result.FreedBytes;
        settings.LastDeletedCount = result.Deleted;
        settings.LastCleanUtc = DateTime.UtcNow;
        App.Settings.Save();
        return result;
    }

    public static (int fixedCount, int failed, string backupFolder) FixRegistry(List<RegistryIssue> issues) =>
        new RegistryCleanerService().Fix(issues);

    public static async Task OptimizeDriveAsync(DriveRow drive, IProgress<string> progress, CancellationToken ct)
    {
        await DefragService.OptimizeAsync(drive, progress, ct);
        drive.Result = drive.IsSsd ? "trimmed" : "defragmented";
    }
}
