/*
 * Suggests which Windows services can be disabled and makes the change in a way that can be
 * undone. Scan reads several sources: the saved start modes, the WMI dependency map, the
 * Win32_Service rows with each executable's publisher, and counts of event 7036 from the System
 * log. It builds one ServiceRow per service, lets Judge label it, and sorts the rows. TurnOff
 * records a service's current start mode in a JSON file before setting it to Disabled. Restore
 * reapplies that entry and deletes it, so the file is the state shared by scans and both actions.
 */
using System.IO;
using System.Text.Json;
using System.Management;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace QuanoNix.Services;

public static class ServiceOptimizerService
{
    /// <summary>
    /// Maps each service name to the start mode it had before TurnOff first disabled it; the path
    /// is rebuilt from AppPaths.DataDir on every access.
    /// </summary>
    private static string BackupFile => Path.Combine(AppPaths.DataDir, "service-backup.json");

    public static List<ServiceRow> Scan(IProgress<string>? progress, CancellationToken ct)
    {
        var saved = ReadBackup();
        var dependents = ReadDependents(ct);
        var all = ReadServices(ct);

        progress?.Report("Reading service start history...");
        // ReadStartCounts needs the service list because it matches event text back to display
        // names, so it must run after ReadServices; a coverage of 0 means no history could be
        // read.
        var (starts, coverageDays) = ReadStartCounts(all, ct);

        var rows = new List<ServiceRow>();
        foreach (var s in all)
        {
            ct.ThrowIfCancellationRequested();
            var running = s.State.Equals("Running", StringComparison.OrdinalIgnoreCase);
            // Curated and CuratedTitles are built from the same Catalog, so when this lookup
            // succeeds the CuratedTitles index on the next line cannot miss.
            bool curated = Curated.TryGetValue(s.Name, out string? safeWhen);
            // The title falls back from the WMI display name, to the catalog title, to the raw
            // service name.
            string title = s.DisplayName.Length > 0 ? s.DisplayName : (curated ? CuratedTitles[s.Name] : s.Name);
            var deps = dependents.TryGetValue(s.Name, out var d) ? d : new List<string>();
            int count = starts.TryGetValue(s.Name, out int c) ? c : 0;
            // DependentsText lists at most four names, so six dependents A to F show as "6: A, B,
            // C, D...".
            var row = new ServiceRow
            {
                Name = s.Name, Title = title, Description = s.Description,
                SafeWhen = safeWhen ?? "", IsCurated = curated, PathName = s.PathName,
                Company = s.Company, IsMicrosoft = s.IsMicrosoft,
                HasDependents = deps.Count > 0, DependentsCount = deps.Count,
                DependentsText = deps.Count == 0 ? "None"
                    : $"{deps.Count}: {string.Join(", ", deps.Take(4))}{(deps.Count > 4 ? "..." : "")}",
                StartCount30 = count, LastStartText = "",
                StartMode = s.StartMode, State = s.State,
                Saved = saved.TryGetValue(s.Name, out var was) ? was : ""
            };
            Judge(row, curated, safeWhen ?? "", running, deps, coverageDays);
            rows.Add(row);
        }
        // Rows are ordered by SortGroup first, then by title using the current culture and
        // ignoring case.
        rows.Sort((a, b) => { int g = a.SortGroup.CompareTo(b.SortGroup);
            return g != 0 ? g : string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase); });
        return rows;
    }

    // What we do to each service. Dependents and core services always win,
    // because turning those off breaks Windows in ways that are hard to undo.
    private static void Judge(ServiceRow row, bool curated, string safeWhen, bool running,
                              List<string> deps, int coverageDays)
    {
        // The checks run in a fixed order and the first match returns. A disabled service is
        // labelled Already off even if it is core or has dependents. The leftover-file rule can
        // never override the core or dependents rules.
        if (row.StartMode.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
        { row.SetSuggestion("Already off", "It is already disabled." + (curated ? " " + safeWhen : ""), 3); return; }

        if (IsCore(row.Name))
        { row.SetSuggestion("Keep", "Windows needs this service.", 2); return; }

        if (deps.Count > 0)
        { row.SetSuggestion("Keep", $"{deps.Count} service(s) depend on it: {string.Join(", ", deps.Take(3))}{(deps.Count > 3 ? "..." : "")}", 2); return; }

        // The file is gone but the service entry remains - safe leftover.
        if (row.PathName.Length > 0 && !FileExists(row.PathName))
        { row.SetSuggestion("Safe to turn off", "Its program file is gone, so this is a leftover entry.", 0); return; }

        // Only a service that is enabled, not core, has no dependents and has an existing program
        // file reaches here. A curated one is Safe only while stopped and Review while running.
        if (curated)
        {
            if (running) row.SetSuggestion("Review", "Running now. Safe when: " + safeWhen, 1);
            else row.SetSuggestion("Safe to turn off", "Not running. Safe when: " + safeWhen, 0);
            return;
        }

        // Not on the curated list. Decide from provenance and recent activity.
        if (!row.IsMicrosoft)
        {
            // For example, StartCount30 = 12 and coverageDays = 7 give "It changed state 12
            // time(s) in the last 7 day(s)". Non-Microsoft services always end as Review here and
            // are never suggested as Safe.
            string recent = coverageDays <= 0 ? "Start history is not available on this PC"
                : row.StartCount30 > 0 ? $"It changed state {row.StartCount30:N0} time(s) in the last {coverageDays} day(s)"
                : $"No state changes recorded in the last {coverageDays} day(s)";
            if (running) row.SetSuggestion("Review", "Third-party service, running now. " + recent + ".", 1);
            else row.SetSuggestion("Review", $"Third-party service, set to start {row.StartMode.ToLowerInvariant()} but stopped. " + recent + ".", 1);
            return;
        }

        // Reached by services that ReadPublisher marked as Microsoft, which includes binaries with
        // no company name that sit under the Windows folder.
        row.SetSuggestion("Keep", "Microsoft service, not on the optional list. Leave it alone.", 2);
    }

    /// <summary>
    /// Besides the fixed set, names are matched by prefix, so a per-user instance named with an
    /// added suffix after the base name still counts as core.
    /// </summary>
    public static bool IsCore(string name)
    {
        if (Core.Contains(name)) return true;
        return name.StartsWith("WpnUserService", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("CDPUserSvc", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("OneSyncSvc", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PimIndexMaintenanceSvc", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("UnistoreSvc", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("UserDataSvc", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PrintWorkflow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive, so WMI names match regardless of their casing.
    /// </summary>
    private static readonly HashSet<string> Core = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs","RpcEptMapper","DcomLaunch","Power","PlugPlay","AudioSrv","AudioEndpointBuilder",
        "CryptSvc","Dnscache","Dhcp","EventLog","Schedule","Winmgmt","ProfSvc","UserManager",
        "SamSs","LanmanServer","LanmanWorkstation","gpsvc","BFE","mpssvc","WdNisSvc","WinDefend",
        "Sense","SecurityHealthService","WlanSvc","netprofm","nsi","NlaSvc","Themes","StateRepository",
        "TokenBroker","ShellHWDetection","SystemEventsBroker","BrokerInfrastructure","TimeBrokerSvc",
        "CoreMessagingRegistrar","EventSystem","SENS","FontCache","KeyIso","CertPropSvc","DeviceInstall",
        "DsmSvc","W32Time","Appinfo","seclogon","sppsvc","TrustedInstaller","wuauserv","WaaSMedicSvc",
        "UsoSvc","Wcmsvc","DusmSvc","WpnService","CDPSvc","TabletInputService","TermService","SessionEnv",
        "UmRdpService","WinRM","hwpolicy","FileInfo","Filetrace","SgrmBroker","webthreatdefsvc",
        "webthreatdefusersvc","VaultSvc","TextInputManagementService","SecurityHealthService"
    };

    // Only things where "safe when" can be stated as fact.
    private static readonly (string Name, string Title, string SafeWhen)[] Catalog =
    {
        ("Fax", "Fax", "You do not send faxes from this PC."),
        ("RemoteRegistry", "Remote Registry", "Nobody manages this PC's registry over the network."),
        ("RetailDemo", "Retail Demo", "Always. This is for store display PCs."),
        ("MapsBroker", "Downloaded Maps Manager", "You do not use the Windows Maps app."),
        ("WMPNetworkSvc", "Windows Media Player Sharing", "You do not share media to other devices from Media Player."),
        ("icssvc", "Mobile Hotspot", "You do not share this PC's connection as a hotspot."),
        ("PhoneSvc", "Phone Service", "You do not make calls through this PC."),
        ("DiagTrack", "Diagnostics and Telemetry", "You do not want usage data sent to Microsoft."),
        ("dmwappushservice", "Device Management Push", "This PC is not managed by a company."),
        ("WerSvc", "Windows Error Reporting", "You do not need crash reports sent to Microsoft."),
        ("XblAuthManager", "Xbox Live Sign-in", "You do not play Xbox or Game Pass titles on this PC."),
        ("XblGameSave", "Xbox Live Game Save", "You do not play Xbox or Game Pass titles on this PC."),
        ("XboxNetApiSvc", "Xbox Live Networking", "You do not play Xbox or Game Pass titles on this PC."),
        ("XboxGipSvc", "Xbox Accessories", "You do not use an Xbox controller or accessory."),
        ("Spooler", "Print Spooler", "This PC never prints or uses PDF printers."),
        ("bthserv", "Bluetooth Support", "This PC has no Bluetooth devices."),
        ("SCardSvr", "Smart Card", "You do not sign in with a smart card."),
        ("TapiSrv", "Telephony", "You do not use dial-up or telephone software.")
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so two Catalog entries whose names differ only in
    /// case would make the class fail to initialise.
    /// </summary>
    private static readonly Dictionary<string, string> Curated =
        Catalog.ToDictionary(c => c.Name, c => c.SafeWhen, StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> CuratedTitles =
        Catalog.ToDictionary(c => c.Name, c => c.Title, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// PathName holds the executable path extracted by ExecutablePath, not the raw WMI command line
    /// with its arguments.
    /// </summary>
    private sealed record ServiceInfo(string Name, string DisplayName, string Description,
                                      string State, string StartMode, string PathName,
                                      bool IsMicrosoft, string Company);

    // ------------------------------------------------------------------ reading
    private static List<ServiceInfo> ReadServices(CancellationToken ct)
    {
        var list = new List<ServiceInfo>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name,DisplayName,Description,State,StartMode,PathName FROM Win32_Service");
        using var items = searcher.Get();

        // Many services share one .exe (svchost). Cache the publisher per file.
        var cache = new Dictionary<string, (bool ms, string co)>(StringComparer.OrdinalIgnoreCase);
        foreach (ManagementBaseObject item in items)
        {
            ct.ThrowIfCancellationRequested();
            // A row that fails to read is skipped rather than ending the scan, while the
            // cancellation check sits before the try so it still propagates.
            try
            {
                string name = Text(item, "Name");
                if (name.Length == 0) continue;
                string exe = ExecutablePath(Text(item, "PathName"));
                // Empty paths are cached too, and ReadPublisher returns (false, "") for them.
                if (!cache.TryGetValue(exe, out var info))
                {
                    info = ReadPublisher(exe);
                    cache[exe] = info;
                }
                list.Add(new ServiceInfo(name, Text(item, "DisplayName"), Text(item, "Description"),
                                         Text(item, "State"), Text(item, "StartMode"), exe, info.ms, info.co));
            }
            catch { }
        }
        return list;
    }

    private static string Text(ManagementBaseObject item, string property)
    {
        // Returns an empty string when the property is null, is not a string, or cannot be read,
        // so callers never see null.
        try { return (item[property] as string)?.Trim() ?? ""; } catch { return ""; }
    }

    // PathName is usually "C:\...\svchost.exe -k netsvcs". Take the program part.
    private static string ExecutablePath(string pathName)
    {
        string path = pathName.Trim();
        if (path.Length == 0) return "";

        // A quoted path keeps only the text inside the quotes, e.g. "C:\Program Files\X\x.exe"
        // -run gives C:\Program Files\X\x.exe. A bare "" has its closing quote at index 1, so it
        // is left for the final Trim.
        if (path.StartsWith('"'))
        {
            int close = path.IndexOf('"', 1);
            if (close > 1) path = path.Substring(1, close - 1);
        }
        else
        {
            // An unquoted path is cut just after the first ".exe", e.g.
            // C:\Windows\system32\svchost.exe -k netsvcs gives C:\Windows\system32\svchost.exe. A
            // path without ".exe" is kept whole.
            int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) path = path.Substring(0, exe + 4);
        }
        return PathUtil.Expand(path).Trim('"');
    }

    // True when Microsoft published it.
    private static (bool Microsoft, string Company) ReadPublisher(string exe)
    {
        // An empty path yields (false, "") before any file access.
        if (exe.Length == 0) return (false, "");
        try
        {
            if (File.Exists(exe))
            {
                string company = FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? "";
                // The StartsWith test already covers the exact "Microsoft Corporation" match, so
                // any company name beginning with Microsoft counts.
                bool ms = company.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                       || company.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
                // A file with no company name counts as Microsoft only when it lies under the
                // Windows folder.
                if (!ms && company.Length == 0)
                    ms = PathUtil.IsUnder(exe, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                return (ms, company);
            }
        }
        catch { }
        // Reached when the file does not exist or reading its version info threw. The publisher is
        // then judged only by location, and the company name is left empty.
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return (win.Length > 0 && PathUtil.IsUnder(exe, win), "");
    }

    /// <summary>name -> list of services that depend on it.</summary>
    private static Dictionary<string, List<string>> ReadDependents(CancellationToken ct)
    {
        // Any failure of the WMI query leaves the map empty or partial, so affected services
        // simply appear to have no dependents.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var found = new ManagementObjectSearcher(
                "SELECT Antecedent,Dependent FROM Win32_DependentService");
            using var rows = found.Get();
            foreach (ManagementBaseObject row in rows)
            {
                ct.ThrowIfCancellationRequested();
                string? antecedent = row["Antecedent"] as string;
                string? dependent = row["Dependent"] as string;
                // In Win32_DependentService the Antecedent is the service depended upon, so the
                // map is keyed by it and lists the services that need it.
                string on = ReferenceName(antecedent);
                string who = ReferenceName(dependent);
                if (on.Length == 0 || who.Length == 0) continue;
                if (!result.TryGetValue(on, out var list)) { list = new List<string>(); result[on] = list; }
                // The same dependent is added once per antecedent, compared without case.
                if (!list.Contains(who, StringComparer.OrdinalIgnoreCase)) list.Add(who);
            }
        }
        catch { }
        return result;
    }

    private static string ReferenceName(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return "";
        // Win32_Service.Name="RpcSs" - pull out the value after Name=.
        int at = reference.IndexOf("Name=", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return "";
        // For example, \\PC\root\cimv2:Win32_Service.Name="RpcSs" leaves "RpcSs" after Name=, and
        // stripping the quotes gives RpcSs. A reference without Name= yields an empty string and
        // is skipped by the caller.
        string rest = reference.Substring(at + 5).Trim();
        if (rest.StartsWith('"')) rest = rest.Substring(1).TrimEnd('"');
        return rest;
    }

    // Event 7036 = a service entered the running or stopped state. We count how
    // often each service did that in the last 30 days.
    // The event names the service by its display name, which we match back to
    // the registry name.
    private static (Dictionary<string, int> Counts, int CoverageDays) ReadStartCounts(List<ServiceInfo> services, CancellationToken ct)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byDisplay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When display names repeat, the first service keeps the mapping. Names shorter than four
        // characters are left out, so the substring fallback below cannot match them.
        foreach (var s in services)
            if (s.DisplayName.Length >= 4 && !byDisplay.ContainsKey(s.DisplayName))
                byDisplay[s.DisplayName] = s.Name;

        int coverageDays = 0;
        try
        {
            // 2592000000 milliseconds is 30 × 24 × 3600 × 1000, i.e. 30 days back from now.
            string since = "*[System[(EventID=7036) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";
            // Reverse direction reads the newest events first, so each record read is older than
            // the last.
            var query = new EventLogQuery("System", PathType.LogName, since) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            int budget = 30000;
            bool truncated = false;
            DateTime? oldest = null;
            for (EventRecord? record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                ct.ThrowIfCancellationRequested();
                // At most 30000 events are read. Hitting that limit stops the loop and reports
                // coverage as the full 30 days.
                if (budget-- <= 0) { truncated = true; break; }
                using (record)
                {
                    // Because reading runs newest first, this ends up holding the time of the
                    // last, oldest event read.
                    oldest = record.TimeCreated;
                    string? display = null;
                    try { if (record.Properties.Count > 0) display = record.Properties[0].Value as string; } catch { }
                    string? target = null;
                    // The first event property is tried as the display name; only when it gives no
                    // match is the formatted message searched.
                    if (!string.IsNullOrWhiteSpace(display) && byDisplay.TryGetValue(display!.Trim(), out var found))
                    { target = found; }
                    else
                    {
                        // Fall back to matching the message text.
                        string message;
                        try { message = record.FormatDescription() ?? ""; } catch { message = ""; }
                        // Longer names are tried first, so a message naming "Windows Update Medic
                        // Service" is not credited to "Windows Update", whose name it contains.
                        foreach (var pair in byDisplay.OrderByDescending(c => c.Key.Length))
                            if (message.Contains(pair.Key, StringComparison.OrdinalIgnoreCase))
                            { target = pair.Value; break; }
                    }
                    if (target != null)
                    {
                        counts.TryGetValue(target, out int c);
                        counts[target] = c + 1;
                    }
                }
            }
            if (truncated) coverageDays = 30;
            else if (oldest != null)
            {
                // For example, an oldest event 2.3 days ago rounds up to 3 days. One 10 minutes
                // ago rounds up to 1, and the result is capped at 30.
                coverageDays = Math.Max(1, (int)Math.Ceiling((DateTime.Now - oldest.Value).TotalDays));
                coverageDays = Math.Min(30, coverageDays);
            }
        }
        catch { }
        return (counts, coverageDays);
    }

    // ------------------------------------------------------------------ acting
    public static bool TurnOff(ServiceRow row, out string error)
    {
        // Rows labelled Keep by Judge are refused here. Other labels, including Review, can be
        // turned off.
        if (row.Suggestion == "Keep")
        { error = "Not changed: " + row.Reason; return false; }
        try
        {
            var saved = ReadBackup();
            // The start mode is saved only when no entry exists yet, so turning a service off
            // twice keeps the first original. The backup is written before the change is
            // attempted.
            if (!saved.ContainsKey(row.Name))
            {
                saved[row.Name] = row.StartMode;
                WriteBackup(saved);
            }
            using var service = Open(row.Name);
            // ChangeStartMode returns 0 on success. Any other value is reported as the error, and
            // the backup entry stays in place.
            uint code = Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", new object[] { "Disabled" }));
            if (code != 0) { error = "Windows refused the change (code " + code + ")."; return false; }
            WindowsServices.Stop(row.Name, 15);
            // The row's start mode and state are read back from WMI instead of being assumed from
            // the request.
            Refresh(row);
            row.Saved = saved[row.Name];
            row.SetSuggestion("Already off", "Turned off by QuanoNix. Restore puts the original start type back.", 3);
            error = "";
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public static bool Restore(ServiceRow row, out string error)
    {
        try
        {
            var saved = ReadBackup();
            // Only services with a backup entry can be restored; a missing or unreadable backup
            // file means nothing can be restored.
            if (!saved.TryGetValue(row.Name, out string? want))
            { error = "QuanoNix did not change this service, so there is nothing to restore."; return false; }
            using var service = Open(row.Name);
            // Win32_Service reports automatic start as "Auto", but ChangeStartMode expects
            // "Automatic", so the saved value is translated.
            string mode = want.Equals("Auto", StringComparison.OrdinalIgnoreCase) ? "Automatic" : want;
            uint code = Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", new object[] { mode }));
            if (code != 0) { error = "Windows refused the change (code " + code + ")."; return false; }
            // The service is started again only for Automatic; Manual or other modes leave it
            // stopped.
            if (mode == "Automatic") WindowsServices.Start(row.Name, 15);
            // The entry is removed only after Windows accepted the change, so a refused restore
            // can be retried.
            saved.Remove(row.Name);
            WriteBackup(saved);
            Refresh(row);
            row.Saved = "";
            row.SetSuggestion("Review", "Restored to " + mode + ". Reopen the page to re-check it.", 1);
            error = "";
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static ManagementObject Open(string name)
    {
        // Single quotes are removed so the name cannot end the quoted key inside the WMI object
        // path.
        return new ManagementObject("Win32_Service.Name='" + name.Replace("'", "") + "'");
    }

    private static void Refresh(ServiceRow row)
    {
        using var s = Open(row.Name);
        // Get loads the current properties of the object before StartMode and State are read.
        s.Get();
        row.StartMode = (string)s["StartMode"];
        row.State = (string)s["State"];
    }

    private static bool FileExists(string exe)
    {
        // If the check throws, the file is treated as present, so the leftover rule in Judge is
        // not triggered by a path that cannot be checked.
        try { return File.Exists(exe); } catch { return true; }
    }

    // ------------------------------------------------------------------ backup
    private static Dictionary<string, string> ReadBackup()
    {
        try
        {
            // A missing file, invalid JSON or a null result all give an empty dictionary.
            if (File.Exists(BackupFile))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BackupFile))
                       ?? new Dictionary<string, string>();
        }
        catch { }
        return new Dictionary<string, string>();
    }

    private static void WriteBackup(Dictionary<string, string> saved)
    {
        AppPaths.Ensure();
        // The whole map is rewritten each time, and write errors propagate to the catch in TurnOff
        // or Restore.
        File.WriteAllText(BackupFile, JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// Maps each suggestion label to a colour; Keep and any other label fall to the default colour.
    /// </summary>
    public static System.Windows.Media.Brush SuggestionBrush(string suggestion) => suggestion switch
    {
        "Safe to turn off" => System.Windows.Media.Brushes.LightGreen,
        "Review" => System.Windows.Media.Brushes.Gold,
        "Already off" => System.Windows.Media.Brushes.Gray,
        _ => System.Windows.Media.Brushes.LightSkyBlue
    };
}
