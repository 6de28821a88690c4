/*
 * Lists the fixed drives and runs Windows' own defrag.exe on them: /A analyzes, /O picks the right
 * optimization for the media (TRIM for SSDs, defragmentation for hard drives).
 */
namespace QuanoNix.Services;

public sealed class DriveRow
{
    public string Letter { get; set; } = "";
    public string Media { get; set; } = "";
    public bool IsSsd => Media == "SSD";
    public string Free { get; set; } = "";
    public string Size { get; set; } = "";
    /// <summary>The last analysis or optimisation outcome, e.g. "4% fragmented".</summary>
    public string Result { get; set; } = "";
}

public static class DefragService
{
    public static Task<List<DriveRow>> GetDrivesAsync(CancellationToken ct) => Task.Run(() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new DriveRow { Letter = d.Name.TrimEnd('\\', ':') })
            .ToList(), ct);

    public static Task AnalyzeAsync(DriveRow drive, IProgress<string> output, CancellationToken ct) =>
        RunAsync(drive, "/A /U /V", output, ct);

    public static Task OptimizeAsync(DriveRow drive, IProgress<string> output, CancellationToken ct) =>
        RunAsync(drive, "/O /U /V", output, ct);

    private static async Task RunAsync(DriveRow drive, string switches, IProgress<string> output, CancellationToken ct)
    {
        int code = await ProcessRunner.RunAsync("defrag.exe", $"{drive.Letter}: {switches}", output, ct);
        if (code != 0) output.Report($"(defrag finished with code {code})");
    }
}
