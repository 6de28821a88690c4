/*
 * Builds one display row for each physical disk that the Windows Storage Management WMI provider
 * lists, turning raw provider numbers into ready-made text. For each disk, Read takes temperature,
 * wear, power-on hours and uncorrected error counts from the related reliability counters, then
 * weighs them with the disk's own HealthStatus to give a verdict and advice. All numeric
 * properties are read through Number, so a missing or non-numeric value becomes null instead of an
 * exception. ReadAsync runs the whole blocking read on the thread pool, and its token is checked
 * only before the read starts.
 */
using System.Management;

namespace QuanoNix.Services;

/// <summary>One disk in the Storage page's Health panel: what the drive is and whether it is OK.</summary>
/// <remarks>
/// Every value arrives already formatted ("Good", "31 °C", "Not reported"), so the panel can be a plain
/// read-only table.
/// </remarks>
public sealed record DiskHealthRow(
    string Name, string Type, string Size, string Verdict,
    string Temperature, string Wear, string PowerOn, string Errors, string Advice);

/// <summary>Reads per-disk health for the Storage page from Windows' own storage-health data.</summary>
/// <remarks>
/// Windows records every drive's condition whether or not the maker's monitoring tool is installed, so
/// this works on any machine. Temperature, wear and power-on time come from
/// <c>MSFT_StorageReliabilityCounter</c>.
/// </remarks>
public static class DiskHealthService
{
    /// <summary>Scope for the Windows Storage Management provider, which exposes physical disks directly.</summary>
    public const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

    /// <summary>Runs the read on a thread-pool thread.</summary>
    public static Task<List<DiskHealthRow>> ReadAsync(CancellationToken ct)
        => Task.Run(Read, ct);

    /// <summary>
    /// Queries every physical disk.
    ///
    /// WMI reads can be slow on some machines (a drive that stops answering can hold one call for a
    /// long time), so this must not be called on the UI thread.
    /// </summary>
    private static List<DiskHealthRow> Read()
    {
        var rows = new List<DiskHealthRow>();
        using var searcher = new ManagementObjectSearcher(new ManagementScope(StorageScope),
            new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));

        foreach (ManagementBaseObject item in searcher.Get())
        {
            // Releases each disk's WMI object at the end of its own iteration rather than after
            // the loop.
            using var disk = (ManagementObject)item;
            long? temperature = null, wear = null, powerOn = null;
            long errors = 0;

            // When a drive does not implement MSFT_StorageReliabilityCounter the related set is simply
            // empty, so temperature and wear stay blank rather than guessed.
            try
            {
                // If a disk returns more than one counter object, each pass overwrites the values
                // from the one before, so the last one wins.
                foreach (ManagementBaseObject r in disk.GetRelated("MSFT_StorageReliabilityCounter"))
                using (r)
                {
                    temperature = Number(r, "Temperature");
                    wear = Number(r, "Wear");
                    powerOn = Number(r, "PowerOnHours");
                    // A missing read or write count counts as 0, so a drive that reports only 3
                    // write errors shows 3.
                    errors = (Number(r, "ReadErrorsUncorrected") ?? 0) + (Number(r, "WriteErrorsUncorrected") ?? 0);
                }
            }
            catch { /* this drive does not expose reliability counters */ }

            long? windows = Number(disk, "HealthStatus");
            // The switch arms are tried in order. A null status or 5 is Unknown before anything
            // else. Status 0 becomes Warning when uncorrected errors are above 0 or wear is 90 or
            // more, and is Good otherwise. Status 1 is Warning, and any other value is Failing.
            // Example: status 0, errors 0, wear 92 gives Warning with the rated-life advice; the
            // same disk at wear 40 gives Good.
            bool unknown = windows is null or 5;

            (string verdict, string advice) = (unknown, windows, errors, wear) switch
            {
                (true, _, _, _) => ("Unknown", "This drive does not report its health, which is common for USB and pooled drives."),
                (_, 0, > 0, _) or (_, 0, _, >= 90) => ("Warning",
                    errors > 0 ? "The drive has reported data errors. Back it up and watch it closely."
                               : "This SSD is close to its rated life. Plan to replace it."),
                (_, 0, _, _) => ("Good", "No problems reported."),
                (_, 1, _, _) => ("Warning", "Windows reports a problem with this drive. Back it up now and plan to replace it."),
                _ => ("Failing", "Windows reports a problem with this drive. Back it up now and plan to replace it."),
            };

            // A zero or missing temperature or power-on count shows "Not reported", but wear 0
            // shows "0% used" because only null counts as missing. Trim drops an empty label, so
            // an unknown bus leaves just "SSD".
            rows.Add(new DiskHealthRow(
                Name: (disk["FriendlyName"] as string) ?? "",
                Type: $"{MediaName(Number(disk, "MediaType"))} {BusName(Number(disk, "BusType"))}".Trim(),
                Size: PathUtil.FormatSize(Number(disk, "Size") ?? 0),
                Verdict: verdict,
                Temperature: temperature is > 0 ? $"{temperature} °C" : "Not reported",
                Wear: wear is null ? "Not reported" : $"{wear}% used",
                PowerOn: powerOn is > 0 ? $"{powerOn:N0} hours" : "Not reported",
                Errors: errors.ToString("N0"),
                Advice: advice));
        }
        return rows;
    }

    /// <summary>Maps the provider's MediaType number to a short label.</summary>
    public static string MediaName(long? media) => media switch
    {
        3 => "HDD", // the drive uses spinning platters
        4 => "SSD", // solid-state
        5 => "SCM", // storage-class memory such as Intel Optane
        _ => "",    // unknown media gets no label rather than a guessed one
    };

    /// <summary>Maps the provider's BusType number to the interface name. Unknown numbers stay blank.</summary>
    private static string BusName(long? bus) => bus switch
    {
        1 => "SCSI",
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        17 => "NVMe",
        _ => "",
    };

    /// <summary>
    /// A WMI property as a number, or null when the query did not return it or it is not numeric.
    /// The base type covers <c>ManagementObject</c> and the related objects <c>GetRelated</c> returns.
    /// </summary>
    public static long? Number(ManagementBaseObject item, string name)
    {
        // A property the object does not carry, or text that is not a number, ends here as null.
        try { return item[name] is { } value ? Convert.ToInt64(value) : null; }
        catch { return null; }
    }
}
