/*
 * Holds the data a driver scan passes on: one row for each candidate update, and a result that
 * groups the rows, the installed drivers and the catalog outcome. InstallSucceeded is true only
 * when InstallResult is exactly "installed" or "reboot". CanInstall needs either a stored update
 * object or a non-empty UpdateId. Complete needs every condition at once, so a missing or
 * incomplete catalog, or zero queries, marks the scan as unfinished even when Windows Update was
 * read. WindowsUpdateOk starts false and CatalogOk starts true. OutdatedCount is simply the row
 * count, with no filter.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using QuanoNix.Core;

namespace QuanoNix.Services;

/// <summary>One candidate driver update — from Windows Update or a catalog package.</summary>
/// <remarks>
/// Both sources are carried by one type; where a row came from is shown in its own Source column.
/// </remarks>
public sealed class DriverUpdateItem
{
    /// <summary>Whether this row is expected to clear the device's problem flag.</summary>
    public bool FixesProblem { get; set; }

    /// <summary>True for <see cref="InstallResult"/> <c>installed</c> or <c>reboot</c> — both mean the package itself
    /// was accepted; a pending reboot is still a successful install.</summary>
    public bool InstallSucceeded => InstallResult == "installed" || InstallResult == "reboot";

    /// <summary>Where this row came from; "Windows Update" by default.</summary>
    public string Source { get; set; } = "Windows Update";

    /// <summary>Title as reported by the source.</summary>
    public string Title { get; set; } = "";

    /// <summary>True when there is an update object or an update id to install from.</summary>
    public bool CanInstall => Update != null || UpdateId.Length > 0;

    /// <summary>
    /// Starts true, so a row is selected unless something clears it; nothing in this type reads the
    /// flag.
    /// </summary>
    public bool Selected { get; set; } = true;
    /// <summary>
    /// Blank by default, like every text field here, so a row never carries null text.
    /// </summary>
    public string Device { get; set; } = "";
    /// <summary>
    /// Kept as plain text; nothing in this type compares it with Version.
    /// </summary>
    public string Installed { get; set; } = "";
    /// <summary>The device class ("Display").</summary>
    public string DriverClass { get; set; } = "";

    /// <summary>The driver's maker ("AMD").</summary>
    public string Manufacturer { get; set; } = "";

    /// <summary>Driver version as the source reports it.</summary>
    public string Version { get; set; } = "";

    /// <summary>Download size from the source; blank when unknown.</summary>
    public string Size { get; set; } = "";

    /// <summary>Driver date yyyy-MM-dd as supplied by the source.</summary>
    public string Date { get; set; } = "";

    /// <summary>Free-text note shown with the row.</summary>
    public string Note { get; set; } = "";

    /// <summary>The source's own update object, if any.</summary>
    internal object? Update { get; set; }           // typed loosely to avoid leaking COM types into views

    /// <summary>The source's update id.</summary>
    public string UpdateId { get; set; } = "";

    /// <summary>Text used to match this row against installed devices.</summary>
    public string SearchKey { get; set; } = "";

    /// <summary>The INF this package lays down once installed (e.g. "oem42.inf"), blank until an install knows it.</summary>
    public string InstalledInf { get; set; } = "";

    /// <summary>What happened when this row was installed: installed / reboot / exit-code N / not-applicable / blank
    /// if it was never attempted.</summary>
    public string InstallResult { get; set; } = "";
}

/// <summary>
/// What one driver scan produced; <see cref="Complete"/> separates a real result from one that merely finished.
/// </summary>
public sealed class DriverScanResult
{
    /// <summary>Windows Update and the catalog were both read successfully and at least one query ran.</summary>
    public bool Complete => WindowsUpdateOk
        && CatalogOk
        && Catalog != null && !Catalog.Incomplete
        && QueryCount > 0;

    /// <summary>False when the Windows Update list itself could not be read.</summary>
    public bool WindowsUpdateOk { get; set; }

    /// <summary>False when the catalog check failed.</summary>
    public bool CatalogOk { get; set; } = true;

    /// <summary>Every installed driver found by the scan.</summary>
    public List<InstalledDriver> Installed { get; set; } = [];

    /// <summary>Every update found, from both sources, without installing anything.</summary>
    public List<DriverUpdateItem> Updates { get; set; } = [];

    /// <summary>The catalog outcome, or null when there was nothing to look up.</summary>
    public CatalogScanResult? Catalog { get; set; }

    /// <summary>How many Windows Update queries ran.</summary>
    public int QueryCount { get; set; }

    /// <summary>The number of updates found.</summary>
    public int OutdatedCount => Updates.Count;
}

/*
 * Builds a list of driver offers for this PC and carries out the Windows Update part of installing
 * them. ScanAsync reads installed drivers and problem devices through WMI, asks the Windows Update
 * Agent and the Microsoft Update Catalog for offers, and hands everything to Combine, which keeps
 * at most one offer per hardware search key; offers the user skipped are then filtered out.
 * Windows Update items keep their live COM object in Update, and Install downloads and installs
 * only those items. BackupDrivers can only export the old packages while they are still current,
 * so it belongs before Install. Verify reads the InstallResult strings that Install writes.
 */
public static class DriverUpdateService
{
    /// <summary>What is currently installed, with enough detail to decide whether "newer" means 'newer'.</summary>
    public static List<InstalledDriver> GetInstalledDrivers()
    {
        // Rows from both WMI queries collect here. A problem device either replaces its matching
        // signed-driver row or is appended as a new row.
        var result = new List<InstalledDriver>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every signed driver Windows currently has installed.
        using (var searcher = new ManagementObjectSearcher(
            "SELECT DeviceName, DriverVersion, DriverDate, Manufacturer, DeviceClass, HardwareID, InfName, " +
            "DriverProviderName, DeviceID FROM Win32_PnPSignedDriver WHERE DeviceName IS NOT NULL"))
        {
            // Each row is disposed after reading. Fields become trimmed strings, empty when WMI
            // gives null, and DriverDate is reduced to yyyy-MM-dd so ParseDate can read it later.
            foreach (ManagementObject row in searcher.Get())
            {
                using (row)
                {
                    var deviceId = Text(row["DeviceID"]);
                    if (deviceId.Length > 0) seen.Add(deviceId);

                    // DeviceID is kept so the problem-device pass can find this row again.
                    // ProblemCode is not set here, so a signed-driver row counts as working unless
                    // the second query marks it.
                    result.Add(new InstalledDriver(
                        Text(row["DeviceName"]), Text(row["DriverVersion"]), DateText(row["DriverDate"]),
                        Text(row["Manufacturer"]), Text(row["DeviceClass"]), Text(row["HardwareID"]))
                    {
                        InfName = Text(row["InfName"]),
                        Provider = Text(row["DriverProviderName"]),
                        DeviceId = deviceId,
                    });
                }
            }
        }

        // Devices Windows reports with a problem code. These codes are left out:
        // 22 = disabled by the user. 24 = not present / empty bay. 45 = unplugged.
        try
        {
            // The query already drops devices whose code is zero. The zero test below only catches
            // a null code that was turned into 0.
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, HardwareID, ConfigManagerErrorCode, PNPClass, Manufacturer " +
                "FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
            {
                foreach (ManagementObject row in searcher.Get())
                {
                    using (row)
                    {
                        // A null code becomes 0 and is skipped by the same test that drops the
                        // listed codes.
                        var code = Convert.ToInt32(row["ConfigManagerErrorCode"] ?? 0);
                        if (code is 0 or 22 or 24 or 45) continue;

                        var deviceId = Text(row["DeviceID"]);

                        // WMI hands HardwareID back as a collection of strings, not one string.
                        // Text() would call ToString() on it, which returns the type name, and
                        // the whole id search then fails silently for every device in this list.
                        var hardwareId = row["HardwareID"] is string[] ids
                            ? string.Join(";", ids)
                            : Text(row["HardwareID"]);

                        // Matching is by DeviceID, ignoring case, and only the first matching
                        // signed-driver row is updated. That device keeps its name and version,
                        // gains a problem code and sorts to the top of the list.
                        var existing = result.FirstOrDefault(d =>
                            string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            // `with` makes a copy, so the list slot is replaced rather than the
                            // record changed. The hardware id from this query wins when it is
                            // non-empty; otherwise the signed row's id stays.
                            result[result.IndexOf(existing)] = existing with
                            {
                                ProblemCode = code,
                                HardwareId = hardwareId.Length > 0 ? hardwareId : existing.HardwareId,
                            };
                            continue;
                        }

                        // A device with no signed-driver row gets an empty version and date.
                        // ParseVersion and ParseDate later read these as unknown: null, treated as
                        // 0.0, and DateTime.MinValue.
                        var name = Text(row["Name"]);
                        result.Add(new InstalledDriver(
                            name.Length > 0 ? name : "Unknown device", "", "",
                            Text(row["Manufacturer"]), Text(row["PNPClass"]), hardwareId)
                        {
                            DeviceId = deviceId,
                            ProblemCode = code,
                        });
                    }
                }
            }
        }
        catch
        {
            // Optional extra data; a machine where this WMI class won't open still gets a full list.
        }

        // Problem devices come first, then all rows by device name, ignoring case.
        return result
            .OrderByDescending(d => d.HasProblem)
            .ThenBy(d => d.Device, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// What Windows Update currently offers for this machine, as the COM automation reports it.
    /// </summary>
    public static List<DriverUpdateItem> SearchUpdates(Action<string> log)
    {
        // Microsoft.Update.Session is the automation API for Windows Update. The searcher is set
        // to search online before the query runs.
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"))!;
        // The session and searcher are late-bound through dynamic, so a missing member only fails
        // at run time. ScanAsync catches that and reports it as a Windows Update failure.
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.Online = true;

        // Ask Microsoft Update (ServerSelection=2). If the property can't be set, the searcher's
        // default server is used.
        try { searcher.ServerSelection = 2; } catch { /* keep the default server */ }

        log("Asking Windows Update for driver updates...");

        // Criteria: not installed, driver-type updates, not hidden. The call blocks until the
        // agent answers.
        dynamic coll = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0").Updates;

        int count = coll.Count;

        var list = new List<DriverUpdateItem>();
        for (int i = 0; i < count; i++)
        {
            // Item(i) is zero-based, which matches the loop.
            dynamic u = coll.Item(i);

            // Every property read goes through Safe, so one unreadable field leaves an empty value
            // rather than dropping the update. Title also fills Device; Combine overwrites Device
            // with the installed device's name when the offer matches one.
            string title = Safe(() => (string)u.Title, "");

            // Update holds the COM object that Install later acts on. SearchKey becomes "" when
            // CatalogService.SearchKey returns null; such updates never match an installed device
            // and reach Combine's second loop. For size, a MaxDownloadSize of 1,572,864 bytes
            // shows as "1.5 MB".
            list.Add(new DriverUpdateItem
            {
                Device = title,
                Title = title,
                DriverClass = Safe(() => (string)u.DriverClass, ""),
                Manufacturer = Safe(() => (string)u.DriverManufacturer, ""),
                Version = CatalogService.ParseVersionFromTitle(title)?.ToString() ?? "",
                Date = Safe(() => ((DateTime)u.DriverVerDate).ToString("yyyy-MM-dd"), ""),
                Size = FormatSize(Safe(() => Convert.ToInt64(u.MaxDownloadSize), 0L)),
                SearchKey = CatalogService.SearchKey(Safe(() => (string)u.DriverHardwareID, "")) ?? "",
                Update = u,
            });
        }

        log($"{count} Windows Update driver(s) found.");
        return list;
    }

    /// <summary>Searches both sources and merges them into one list whose selection decides what gets installed.</summary>
    public static async Task<DriverScanResult> ScanAsync(Action<string> log, Action<string> status,
        IReadOnlyList<string>? skipped = null,
        CancellationToken ct = default)
    {
        // Each source is optional. Windows Update failing must not stop the PC showing what is
        // installed, and the catalogue being down must not stop the Windows Update half.
        var result = new DriverScanResult();

        status("Reading installed drivers...");
        // ConfigureAwait(true) resumes on the caller's captured context, so the status and log
        // calls between stages run there. The token only stops a stage that has not started yet; a
        // stage that is running is checked afterwards with ThrowIfCancellationRequested.
        result.Installed = await Task.Run(GetInstalledDrivers, ct).ConfigureAwait(true);
        log($"Found {result.Installed.Count:N0} installed driver(s).");
        ct.ThrowIfCancellationRequested();

        status("Asking Windows Update...");
        List<DriverUpdateItem> windowsUpdate;
        // Cancellation is rethrown before the general catch, so a cancel is not logged as a search
        // failure.
        try
        {
            windowsUpdate = await Task.Run(() => SearchUpdates(log), ct).ConfigureAwait(true);
            result.WindowsUpdateOk = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // The merge still runs with an empty Windows Update list, so only catalogue offers can
            // appear.
            windowsUpdate = new List<DriverUpdateItem>();
            result.WindowsUpdateOk = false;
            log("Windows Update search failed: " + e.Message);
        }
        ct.ThrowIfCancellationRequested();

        // One catalogue query per distinct device, not per installed driver. A lot of installed
        // drivers share an id - Windows keeps a row per signed package.
        var queries = result.Installed
            .Select(d => (d, key: CatalogService.SearchKey(d.HardwareId)))
            .Where(x => x.key != null)
            .GroupBy(x => x.key!, x => new CatalogQuery(x.key!, x.d.Manufacturer ?? ""))
            .Select(g => g.First())
            .ToList();

        // Drivers whose hardware id gives no search key are left out. For each key, only the first
        // row's manufacturer is sent, so five rows sharing one key give a single query.
        result.QueryCount = queries.Count;
        status($"Checking {queries.Count:N0} device(s) on the Microsoft Update Catalog...");
        try
        {
            result.Catalog = await Task.Run(() => CatalogService.Scan(queries, log), ct).ConfigureAwait(true);
            result.CatalogOk = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            result.CatalogOk = false;
            log("Microsoft Catalog check failed: " + e.Message);
        }
        ct.ThrowIfCancellationRequested();

        // If the catalogue scan threw or gave no candidates, an empty dictionary lets Combine run
        // on Windows Update offers alone.
        var catalog = result.Catalog?.Candidates
            ?? new Dictionary<string, CatalogCandidate>();

        // Skipping is applied after Combine, so a skipped offer is removed even when Combine had
        // selected it.
        var skip = skipped?.ToList() ?? new List<string>();
        result.Updates = Combine(result.Installed, windowsUpdate, catalog)
            .Where(i => !IsSkipped(skip, i))
            .ToList();
        return result;
    }

    /// <summary>
    /// Whether this offer is one the user chose not to be offered again. Compares by both
    /// the hardware id and the version, because "skip" is about that exact release: a newer one
    /// must still be able to appear.
    /// </summary>
    private static bool IsSkipped(IReadOnlyList<string> skipped, DriverUpdateItem item)
    {
        foreach (var entry in skipped)
        {
            var p = entry.Split('|', 3);
            if (p.Length < 2) continue;
            if (string.Equals(p[0], item.SearchKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p[1], item.Version, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches each installed driver to its newest offer, from Windows Update and from Microsoft's
    /// own driver catalogue.
    /// </summary>
    public static List<DriverUpdateItem> Combine(
        IReadOnlyList<InstalledDriver> installed,
        IReadOnlyList<DriverUpdateItem> windowsUpdate,
        IReadOnlyDictionary<string, CatalogCandidate> catalog)
    {
        // handled collects every key seen among installed drivers, whether or not an offer
        // results. The second loop uses it so it does not re-list Windows Update offers that were
        // already weighed against a known device.
        var result = new List<DriverUpdateItem>();
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Several rows can describe the same hardware ID (one per signed package). Comparing each
        // to every offer would add the same row many times, so group to one decision per device.
        foreach (var g in installed
            .Select(d => (d, key: CatalogService.SearchKey(d.HardwareId)))
            .Where(x => x.key is not null)
            .GroupBy(x => x.key!, StringComparer.OrdinalIgnoreCase))
        {
            var key = g.Key;

            // Sort explicitly so a device with a fault comes first, then the lowest version.
            var driver = g.Select(x => x.d)
                .OrderByDescending(d => d.HasProblem)
                .ThenBy(d => ParseVersion(d.Version) ?? new Version(0, 0))
                .First();
            handled.Add(key);

            // A missing version becomes 0.0. IsNewer then accepts every offer, and
            // newVersionScheme stays false.
            var installedVersion = ParseVersion(driver.Version) ?? new Version(0, 0);
            // ParseDate gives MinValue for empty or pre-2000 dates.
            var installedDate = ParseDate(driver.Date);

            // The newest of the offers for this device.
            var offers = new List<Offer>();

            // Every Windows Update offer with this key is a candidate. Offers with an unparsable
            // version are dropped.
            foreach (var item in windowsUpdate.Where(u =>
                string.Equals(u.SearchKey, key, StringComparison.OrdinalIgnoreCase)))
            {
                var updateVersion = ParseVersion(item.Version);
                if (updateVersion != null) offers.Add(new Offer(item, null, updateVersion, ParseDate(item.Date)));
            }

            // The catalogue supplies at most one candidate per key.
            if (catalog.TryGetValue(key, out var candidate))
            {
                var catalogVersion = ParseVersion(candidate.Version);
                if (catalogVersion != null) offers.Add(new Offer(null, candidate, catalogVersion, ParseDate(candidate.Date)));
            }

            // A problem device accepts every offer whatever its version; for a working device
            // IsNewer decides.
            var ahead = offers.Where(o =>
                driver.HasProblem || IsNewer(o.Version, o.Date, installedVersion, installedDate, o.WindowsUpdate != null)).ToList();
            if (ahead.Count == 0) continue; // already current, or only older/sideways entries

            // On a broken device whatever the maker offers is the fix, whichever version it names.
            var best = ahead
                .OrderByDescending(o => o.Version.Major == installedVersion.Major || driver.HasProblem ? o.Version : new Version(0, 0))
                .ThenByDescending(o => o.Date)
                .ThenByDescending(o => o.WindowsUpdate != null) // Windows Update packaging installs cleanly by id
                .First();

            // Set when the device works, the best offer changes the major version, and the
            // installed driver gave a real one. Such offers, like replacements of in-box drivers,
            // are listed but start unselected. Example: installed 27.x and best 31.x gives the
            // "different version numbering" note and Selected false.
            var newVersionScheme = !driver.HasProblem && best.Version.Major != installedVersion.Major && installedVersion.Major != 0;
            // The problem note reuses the driver's Status text in lower case.
            var note = driver.HasProblem ? "Fixes: " + driver.Status.ToLowerInvariant()
                : driver.IsInbox ? "Replaces Windows' built-in driver with the maker's"
                : newVersionScheme ? "Newer release date (different version numbering)" : "";
            var selected = driver.HasProblem || !(driver.IsInbox || newVersionScheme);

            // A Windows Update winner is the same object SearchUpdates built, so the assignments
            // below change it in place. A catalogue winner becomes a new item with no Update
            // object, so Install passes over it.
            var updateItem = best.WindowsUpdate ?? new DriverUpdateItem
            {
                Source = "Microsoft Catalog",
                Title = best.Catalog!.Title,
                DriverClass = driver.DriverClass,
                Manufacturer = driver.Manufacturer,
                Version = best.Catalog.Version,
                Date = best.Catalog.Date,
                SearchKey = key,
                UpdateId = best.Catalog.UpdateId,
            };
            if (best.WindowsUpdate != null) updateItem.Source = "Windows Update";

            updateItem.Device = driver.Device;
            // A working device shows its version. A problem device shows its version plus "
            // (broken)", or "None" when it has no version.
            updateItem.Installed = driver.HasProblem
                ? (driver.Version.Length > 0 ? driver.Version + " (broken)" : "None")
                : driver.Version;
            // BackupDrivers exports the package named here.
            updateItem.InstalledInf = driver.InfName;
            updateItem.Note = note;
            updateItem.FixesProblem = driver.HasProblem;
            updateItem.Selected = selected;
            result.Add(updateItem);
        }

        // Updates for hardware ids this machine did not report individually (rare).
        foreach (var item in windowsUpdate)
        {
            // Offers with an empty key always pass. Offers for a handled key are dropped here,
            // even ones that lost the comparison above.
            if (!string.IsNullOrEmpty(item.SearchKey) && handled.Contains(item.SearchKey)) continue;
            // The rest keep their own Selected value.
            if (string.IsNullOrEmpty(item.Device)) item.Device = item.Title;
            item.Source = "Windows Update";
            item.Note = "Offered by Windows Update for this PC";
            result.Add(item);
        }

        // Problem items come first, then selected items, then all by device name.
        return result
            .OrderByDescending(i => i.FixesProblem)
            .ThenByDescending(i => i.Selected)
            .ThenBy(i => i.Device, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// One offer for a device: where it came from, what it is, and when.
    /// Version and date are held separately because they can disagree about which
    /// is newer.
    /// </summary>
    private sealed record Offer(DriverUpdateItem? WindowsUpdate, CatalogCandidate? Catalog, Version Version, DateTime Date);

    /// <summary>
    /// Decides whether an offer is worth showing. Version wins when both sides use the same
    /// major version; when it differs the release date is the only basis that still means anything.
    /// </summary>
    private static bool IsNewer(Version offered, DateTime offeredDate, Version installed, DateTime installedDate, bool fromWindowsUpdate)
    {
        if (installed.Major == 0) return true; // installed driver gave no version to compare against

        // Same numbering scheme: the version number decides.
        if (offered.Major == installed.Major) return offered > installed;

        // Different scheme. The date is all there is; the offer must be more than a day newer.
        // Without both dates only a Windows Update offer is taken as newer.
        if (offeredDate != DateTime.MinValue && installedDate != DateTime.MinValue) return offeredDate > installedDate.AddDays(1);
        // The date test above needs more than a day's margin: an offer dated one day after the
        // installed driver is not newer, while two days after is. This line is reached when the
        // major versions differ and a date is missing; then only a Windows Update offer is taken
        // as newer.
        return fromWindowsUpdate;
    }

    /// <summary>
    /// Parsed with the invariant culture. Unparsable text or a year before 2000 becomes MinValue,
    /// which IsNewer treats as unknown and which sorts last when offers are ordered by date.
    /// </summary>
    private static DateTime ParseDate(string text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year >= 2000
            ? d : DateTime.MinValue;

    /// <summary>
    /// Exports the currently installed version of every driver about to be replaced, so the old
    /// package can be reinstalled from disk if the new one turns out to be wrong.
    /// </summary>
    /// <returns>The backup folder, or null if there was nothing to back up.</returns>
    public static string? BackupDrivers(IEnumerable<DriverUpdateItem> items, Action<string> log)
    {
        // Only package names of the form oem*.inf are exported, each once whatever its case; other
        // packages get no backup.
        var infs = items.Select(i => i.InstalledInf)
            .Where(inf => inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                && inf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (infs.Count == 0) return null;

        // Each run gets one folder stamped to the second under the app data directory. Each
        // package gets its own subfolder, so oem12.inf goes to "oem12".
        var root = Path.Combine(AppPaths.DataDir, "driver-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        int saved = 0;
        foreach (var inf in infs)
        {
            try
            {
                var dest = Path.Combine(root, Path.GetFileNameWithoutExtension(inf));
                Directory.CreateDirectory(dest);
                // Arguments are the package ("oemNNN.inf") and where to put it.
                var psi = new ProcessStartInfo("pnputil.exe")
                {
                    ArgumentList = { "/export-driver", inf, dest },
                    UseShellExecute = false, CreateNoWindow = true,
                };
                // A package counts as saved only if pnputil exits with 0 within 120,000 ms (two
                // minutes). A failure or timeout on one package does not stop the others.
                using var p = Process.Start(psi);
                if (p != null && p.WaitForExit(120_000) && p.ExitCode == 0) saved++;
            }
            catch { }
        }

        log(saved > 0 ? $"Backed up {saved:N0} current driver(s) to {root}" : "Could not back up the current drivers (continuing; the restore point still covers them).");
        // Folders may exist for failed exports, but null is returned unless at least one export
        // succeeded.
        return saved > 0 ? root : null;
    }

    /// <summary>
    /// Downloads and installs every *Windows Update* driver among the given items.
    /// </summary>
    public static (bool allOk, bool reboot, string summary) Install(IReadOnlyList<DriverUpdateItem> items, Action<string> log)
    {
        // Only items carrying a Windows Update COM object are installed. Catalogue items keep
        // whatever InstallResult they had.
        var chosen = items.Where(i => i.Update != null).ToList();
        if (chosen.Count == 0) return (true, false, "Nothing to install from Windows Update.");

        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"))!;
        // UpdateColl is the collection type that the downloader and installer take.
        dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"))!;

        // Hardware vendors ship the EULA inside the driver package, and it blocks unattended downloads.
        foreach (var item in chosen)
        {
            dynamic u = item.Update!;
            try
            {
                // Errors while accepting the EULA are ignored, and the update is still queued.
                if (!(bool)u.EulaAccepted) u.AcceptEula();
            }
            catch { }
            coll.Add(u);
        }

        log($"Downloading {chosen.Count} driver update(s) from Windows Update...");
        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = coll;
        dynamic download = downloader.Download();
        // An unreadable ResultCode is read as 2, so the run goes on to the per-update IsDownloaded
        // check.
        int downloadCode = Safe(() => (int)download.ResultCode, 2);

        // 2 = succeeded, 3 = succeeded with errors; anything else means nothing usable came down.
        if (downloadCode != 2 && downloadCode != 3)
        {
            // Each item gets the "failed: " prefix, which Verify cuts off when it reports the
            // reason.
            foreach (var item in chosen) item.InstallResult = $"failed: Windows Update could not download it (code {downloadCode})";
            return (false, false, $"Windows Update could not download the drivers (code {downloadCode}).");
        }

        // Install only what actually downloaded. Installing an item whose IsDownloaded flag is still
        // false wastes the attempt and produces a misleading failure code for that one driver.
        dynamic ready = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"))!;
        var toInstall = new List<DriverUpdateItem>();
        // ready and toInstall are filled in the same order, so install result i below belongs to
        // toInstall[i]. An IsDownloaded value that cannot be read counts as downloaded.
        for (int i = 0; i < chosen.Count; i++)
        {
            dynamic u = chosen[i].Update!;
            if (Safe(() => (bool)u.IsDownloaded, true)) { ready.Add(u); toInstall.Add(chosen[i]); }
            else
            {
                chosen[i].InstallResult = "failed: Windows Update could not download it";
                log("Download failed: " + chosen[i].Title);
            }
        }
        if (toInstall.Count == 0) return (false, false, "None of the Windows Update drivers downloaded.");

        log($"Installing {toInstall.Count} driver update(s)...");
        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = ready;
        // Turned off so the installer does not stop to ask for source media. An error while
        // setting it is ignored.
        try { installer.AllowSourcePrompts = false; } catch { }
        dynamic result = installer.Install();

        bool reboot = Safe(() => (bool)result.RebootRequired, false);
        // failed starts with the updates that never downloaded.
        int failed = chosen.Count - toInstall.Count; // could not even download

        for (int i = 0; i < toInstall.Count; i++)
        {
            // An unreadable per-update result falls back to 4, which is neither 2 nor 3, so the
            // item counts as failed.
            int code = Safe(() => (int)result.GetUpdateResult(i).ResultCode, 4);

            // 2 = succeeded, 3 = succeeded with errors.
            if (code == 2 || code == 3)
            {
                // When a restart is needed, every successful item gets "reboot", and Verify
                // reports it as waiting for a restart.
                toInstall[i].InstallResult = reboot ? "reboot" : "installed";
                log("Installed: " + toInstall[i].Title);
            }
            else
            {
                toInstall[i].InstallResult = $"failed: Windows Update could not install it (code {code})";
                failed++;
                log("Failed (code " + code + "): " + toInstall[i].Title);
            }
        }

        // Example: 5 chosen, 1 not downloaded and 1 failed install give failed 2 and done 3, so
        // the summary reads "Installed 3 of 5" and allOk is false.
        int done = chosen.Count - failed;
        string summary = $"Installed {done:N0} of {chosen.Count:N0} Windows Update driver(s)." + (reboot ? " Restart Windows to finish." : "");
        return (failed == 0, reboot, summary);
    }

    /// <summary>Creates a restore point first, since driver updates can make a machine unbootable.</summary>
    public static bool CreateRestorePoint(Action<string> log)
    {
        // Create returns a success flag and a message. The message is logged either way; the
        // caller gets only the flag.
        var (ok, msg) = RestorePoint.Create("QuanoNix driver update", 10);
        log(msg);
        return ok;
    }

    /// <summary>
    /// The official place to fetch this driver from, for when our package cannot be used at all.
    /// The maker's own site matches their own name; anything else falls back to a web search of the
    /// device plus its vendor.
    /// </summary>
    public static string MakerSiteFor(InstalledDriver driver)
    {
        // A null manufacturer becomes empty, matches no maker and leads to the search fallback.
        var who = driver.Manufacturer ?? "";
        // The checks run in order, and the first name found in the manufacturer wins.
        if (who.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            return "https://www.nvidia.com/Download/index.aspx";
        // The word boundaries stop the three letters matching inside words: "Corporation" contains
        // them but fails \bATI\b.
        if (who.Contains("AMD", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(who, @"\bATI\b", RegexOptions.IgnoreCase))
            return "https://www.amd.com/en/support/download/drivers.html";
        if (who.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return "https://www.intel.com/content/www/us/en/download-center/home.html";
        if (who.Contains("Realtek", StringComparison.OrdinalIgnoreCase))
            return "https://www.realtek.com/en/downloads";

        // The query joins manufacturer, device and a fixed phrase, trims it and escapes it for a
        // URL query string. With no manufacturer it starts at the device name.
        var search = (who + " " + driver.Device + " driver download").Trim();
        return "https://www.bing.com/search?q=" + Uri.EscapeDataString(search);
    }

    /// <summary>
    /// What actually changed, worded so that "newer in the catalogue" does not get claimed as
    /// "fixed" when Windows did not confirm a change, and so it does not mislead when the new file
    /// is *there* but Windows still answers with an older (or the built-in) package.
    /// </summary>
    public static List<string> Verify(IReadOnlyList<DriverUpdateItem> items, IReadOnlyList<InstalledDriver> installed)
    {
        var lines = new List<string>();

        // Only items whose CanInstall is true are reported, each as exactly one line.
        foreach (var item in items.Where(i => i.CanInstall))
        {
            // Device and title are joined with a dash only when they differ, ignoring case.
            var name = item.Device.Length > 0 && !string.Equals(item.Device, item.Title, StringComparison.OrdinalIgnoreCase)
                ? item.Device + " — " + item.Title : item.Title;

            if (!item.InstallSucceeded)
            {
                // Install's failure texts begin with "failed: " (8 characters), which is cut off.
                // Any other unsuccessful result gets a generic reason.
                var why = item.InstallResult.StartsWith("failed: ", StringComparison.Ordinal)
                    ? item.InstallResult.Substring(8) : "it was not installed";
                lines.Add("Failed: " + name + ": " + why + ".");
                continue;
            }

            // The installed list passed in is matched on the item's own search key.
            var current = installed.Where(d => string.Equals(
                CatalogService.SearchKey(d.HardwareId), item.SearchKey, StringComparison.OrdinalIgnoreCase)).ToList();

            var wanted = ParseVersion(item.Version);
            // With no matching device, or an offered version that won't parse, nothing can be
            // compared, so the line rests on Install's own result.
            if (current.Count == 0 || wanted == null)
            {
                lines.Add(item.InstallResult == "reboot"
                    ? "Installed (restart Windows to finish): " + name
                    : "Installed: " + name + (item.Update != null ? " (Windows Update reported success)." : "."));
                continue;
            }

            // Compare against the highest version now installed for the device, and say so plainly
            // when the package was added but Windows kept its own package.
            var now = current.OrderByDescending(d => ParseVersion(d.Version) ?? new Version(0, 0)).First();
            // The row with the highest version is used; unparsable versions rank as 0.0.
            var nowVersion = ParseVersion(now.Version);

	            if (nowVersion != null && nowVersion >= wanted)
	            {
	                lines.Add("Verified: " + name + " is now " + now.Version + ".");
	            }
	            else if (item.InstallResult == "reboot")
	            {
	                // A pending restart is offered as the reason for a lower version before the
	                // built-in-driver check is made.
	                lines.Add($"Installed: {name}. The device still shows {now.Version}; restart Windows to finish.");
	            }
                else if (now.IsInbox || string.Equals(now.Manufacturer, "Microsoft", StringComparison.OrdinalIgnoreCase)
                    || now.Manufacturer.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                {
                    // Windows' in-box driver ranked higher for the device than the vendor's package,
                    // so the package stays staged and Windows keeps its own copy until further action.
                    lines.Add($"Added to Windows: {name}. Windows is still using its built-in driver for {now.Device} ({now.Version}), so this package doesn't replace it.");
                }
                else
                {
                    // Remaining case: a driver that is neither in-box nor from Microsoft still
                    // ranks ahead of the installed package.
                    lines.Add($"Added to Windows: {name}, but {now.Device} still uses {now.Version} (update is {item.Version}). Windows ranks the current driver higher for this exact device; a restart may change that.");
                }
        }

        return lines;
    }

    /// <summary>
    /// Text is trimmed first. Null, empty or anything Version cannot parse gives null; at least
    /// major.minor is needed, so "1" fails.
    /// </summary>
    private static Version? ParseVersion(string? text)
        => Version.TryParse(text?.Trim(), out var v) ? v : null;

    /// <summary>
    /// Any value is turned into a trimmed string through ToString, and null becomes "".
    /// </summary>
    private static string Text(object? value) => value?.ToString()?.Trim() ?? "";

    /// <summary>
    /// A value that is not a string, an empty string, or a string the converter rejects all give
    /// "".
    /// </summary>
    private static string DateText(object? value)
    {
        // Win32_PnPSignedDriver gives a WMI datetime: "20030805000000.000000-000".
        try { return value is string s && s.Length > 0 ? ManagementDateTimeConverter.ToDateTime(s).ToString("yyyy-MM-dd") : ""; }
        catch { return ""; }
    }

    /// <summary>Reads a COM property that may not exist; these come from Microsoft's own objects.</summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        // Any exception returns the fallback, including a runtime binder error when the COM object
        // lacks the member.
        try { return read(); } catch { return fallback; }
    }

    private static string FormatSize(long bytes)
    {
        // Zero or a negative size gives "". For example, 2048 bytes gives "2 KB" and 500 gives
        // "500 B".
        if (bytes <= 0) return "";
        if (bytes >= 1024 * 1024) return (bytes / (1024d * 1024d)).ToString("0.0") + " MB";
        if (bytes >= 1024) return (bytes / 1024d).ToString("0") + " KB";
        return bytes + " B";
    }
}
