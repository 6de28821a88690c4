/*
 * Turns each outdated device's hardware ID into a catalog search key, searches the catalog once
 * per distinct key and picks at most one driver row per key. Scan drives this: it dedupes keys,
 * runs FetchWithRetry and Choose on up to four keys at a time, and gathers counts and candidates
 * into one CatalogScanResult under a shared lock. A candidate's update ID can go to
 * GetDownloadUrl, and its link to Download; both check the host against the same allow-list, and
 * IsCabinet can test the saved file. All HTTP goes through one shared client and blocks the
 * calling thread.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace QuanoNix.Services;

/// <summary>
/// Checks devices whose drivers Windows Update flagged as outdated against the Microsoft Update Catalog for
/// anything newer than what is already installed.
///
/// As with the availability scan, one unreachable query is marked failed and is never evidence that nothing exists.
/// </summary>
public static class CatalogService
{
    /// <summary>
    /// One client is shared by every search, link lookup and download, so its timeout and user
    /// agent apply to all of them.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Upper bound on distinct keys searched in one Scan; keys past it are counted as failed
    /// instead of searched.
    /// </summary>
    private const int MaxKeys = 250;

    /// <summary>
    /// Splits an ID into its bus prefix and the remainder after the backslash; any other bus makes
    /// KeyFor return null.
    /// </summary>
    private static readonly Regex DeviceId = new(@"^(?<bus>PCI|USB|ACPI|HDAUDIO|STORAGE)\\(?<id>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Finds the vendor/device pair anywhere in the remainder, ignoring subsystem or revision parts
    /// around it.
    /// </summary>
    private static readonly Regex VenDev = new(@"VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VidPid = new(@"VID_[0-9A-F]{4}&PID_[0-9A-F]{4}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Strips one or more trailing revision qualifiers from ACPI names, e.g. "INT33A0&amp;REV_0002"
    /// becomes "INT33A0".
    /// </summary>
    private static readonly Regex RevSuffix = new(@"(&REV_[0-9A-F]{4})+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches two to four dot-separated numbers at the very end of a title, optionally followed by
    /// a closing parenthesis, which keeps matches within what Version.TryParse accepts.
    /// </summary>
    private static readonly Regex TitleVersion = new(@"(?<v>[0-9]+(?:\.[0-9]+){1,3})\s*\)?\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is a 36-character update ID taken from the row's id attribute before "_R" and a row
    /// number; group 2 is the row's inner HTML, matched lazily so each match stops at its own
    /// closing tag.
    /// </summary>
    private static readonly Regex RowRx = new(
        "<tr[^>]*id=\"([0-9a-fA-F\\-]{36})_R\\d+\"[^>]*>([\\s\\S]*?)</tr>", RegexOptions.Compiled);
    private static readonly Regex CellRx = new("<td[^>]*>([\\s\\S]*?)</td>", RegexOptions.Compiled);
    /// <summary>
    /// Used by Clean: tags become spaces before whitespace runs collapse, so text from adjacent
    /// tags doesn't run together.
    /// </summary>
    private static readonly Regex TagRx = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex SpaceRx = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Picks absolute http or https links out of the download dialog's text, stopping at quotes,
    /// whitespace or angle brackets.
    /// </summary>
    private static readonly Regex LinkRx = new(@"https?://[^'""\s<>]+", RegexOptions.Compiled);

    /// <summary>
    /// Entries with a leading dot match any subdomain by suffix; the others must equal the host
    /// exactly.
    /// </summary>
    private static readonly string[] AllowedHosts =
    [
        "download.windowsupdate.com",
        ".download.windowsupdate.com",
        ".dl.delivery.mp.microsoft.com",
        "download.microsoft.com",
    ];

    /// <summary>
    /// Prefixes that identify a device class but never a driver package.
    /// </summary>
    private static readonly string[] SkippedIdPrefixes =
    [
        "ROOT\\", "SWD\\", "SWC\\", "PRINTENUM", "HTREE\\", "MS_",
    ];

    /// <summary>
    /// Some drivers are installed with no registered manufacturer at all. Their title begins with an ordinary word
    /// (“Update for Windows…”), so a catalog package that shares no word with it still could not be recognised as a
    /// different vendor’s — unless the device ID names the vendor.
    /// </summary>
    private static readonly HashSet<string> GenericTitleWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Update", "Driver", "Drivers", "System", "Windows", "Advanced", "Chipset", "High", "Definition", "Firmware",
        "Software", "Component", "Package", "Patch", "Security", "Feature", "Cumulative", "Net", "WLAN", "Bluetooth",
        "Audio", "Graphics", "Camera",
    };

    /// <summary>
    /// PCI, USB and HD-Audio vendor identifiers mapped to how each shows up in a driver title or in the Windows
    /// “Manufacturer” strings.
    /// </summary>
    private static readonly Dictionary<string, string[]> VendorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["8086"] = ["Intel"], ["8087"] = ["Intel"], ["INTC"] = ["Intel"], ["INT"] = ["Intel"],
        ["10DE"] = ["NVIDIA"], ["0955"] = ["NVIDIA"], ["NVDA"] = ["NVIDIA"],
        ["1002"] = ["AMD", "ATI", "Advanced Micro Devices"], ["1022"] = ["AMD", "Advanced Micro Devices"], ["AMDI"] = ["AMD"],
        ["10EC"] = ["Realtek"], ["0BDA"] = ["Realtek"],
        ["14E4"] = ["Broadcom"], ["0A5C"] = ["Broadcom"],
        ["168C"] = ["Qualcomm", "Atheros", "Killer"], ["17CB"] = ["Qualcomm"], ["0CF3"] = ["Qualcomm", "Atheros"],
        ["1969"] = ["Qualcomm", "Atheros", "Killer"], ["QCOM"] = ["Qualcomm"],
        ["1D6A"] = ["Marvell", "Aquantia"], ["11AB"] = ["Marvell"], ["1B4B"] = ["Marvell"],
        ["1B21"] = ["ASMedia"], ["174C"] = ["ASMedia"],
        ["1106"] = ["VIA"], ["2109"] = ["VIA"],
        ["1217"] = ["O2Micro", "O2 Micro"],
        ["1180"] = ["Ricoh"],
        ["144D"] = ["Samsung"], ["04E8"] = ["Samsung"],
        ["1532"] = ["Razer"],
        ["046D"] = ["Logitech"],
        ["1B1C"] = ["Corsair"],
        ["1038"] = ["SteelSeries"],
        ["045E"] = ["Microsoft"], ["1414"] = ["Microsoft"], ["MSFT"] = ["Microsoft"],
        ["0B05"] = ["ASUS", "ASUSTeK"], ["1043"] = ["ASUS", "ASUSTeK"],
        ["13D3"] = ["IMC", "AzureWave"],
        ["0489"] = ["Foxconn"],
        ["1912"] = ["Renesas"], ["1033"] = ["Renesas", "NEC"],
        ["15B7"] = ["SanDisk", "Western Digital", "WD"],
        ["1987"] = ["Phison"],
        ["126F"] = ["Silicon Motion"],
        ["1C5C"] = ["SK hynix", "Hynix"],
        ["1344"] = ["Micron", "Crucial"],
        ["1E0F"] = ["KIOXIA", "Toshiba"],
        ["06CB"] = ["Synaptics"], ["04F3"] = ["ELAN"], ["ELAN"] = ["ELAN"], ["SYNA"] = ["Synaptics"],
        ["1395"] = ["Sennheiser", "EPOS"],
        ["0D8C"] = ["C-Media"], ["1102"] = ["Creative"], ["041E"] = ["Creative"],
        ["2357"] = ["TP-Link"],
        ["0846"] = ["NETGEAR"],
        ["0E8D"] = ["MediaTek"], ["14C3"] = ["MediaTek"],
    };

    /// <summary>
    /// Finds the vendor code after "\VEN_" or "\VID_" in a search key, e.g.
    /// "PCI\VEN_10EC&amp;DEV_8168" gives "10EC"; a three-character code stops at the ampersand.
    /// </summary>
    private static readonly Regex VendorPart = new(@"\\(?:VEN|VID)_(?<v>[0-9A-Z]{3,4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A hardware ID, most specific first, for one outdated device. A vendor and device pair is the exact match;
    /// subsystem and revision qualifiers are dropped because a driver listed for the device is still the right
    /// driver if its subsystem differs. Generic class identifiers are never useful, and a blank result means the
    /// device has nothing worth searching for.
    /// </summary>
    public static string? SearchKey(string hardwareId)
    {
        // Null, empty or blank input has no key.
        if (string.IsNullOrWhiteSpace(hardwareId)) return null;

        // The value may hold several IDs separated by NUL or semicolons; the first one that yields
        // a key wins.
        foreach (var raw in hardwareId.Split(['\0', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Uppercased so keys from IDs that differ only in case come out identical.
            var key = KeyFor(raw.Trim().ToUpperInvariant());
            if (key is not null) return key;
        }
        return null;
    }

    private static string? KeyFor(string first)
    {
        // Braced IDs give no key.
        if (first.Length == 0 || first.StartsWith('{')) return null;
        foreach (var prefix in SkippedIdPrefixes)
        {
            if (first.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        }
        // Volume and disk IDs under STORAGE give no key even though STORAGE is an accepted bus.
        if (first.StartsWith(@"STORAGE\VOLUME", StringComparison.OrdinalIgnoreCase) ||
            first.StartsWith(@"STORAGE\DISK", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // ACPI IDs in the PNP or MSFT vendor form are dropped here; plain "ACPI\PNP..." names are
        // dropped further down.
        if (first.StartsWith(@"ACPI\VEN_PNP&", StringComparison.OrdinalIgnoreCase) ||
            first.StartsWith(@"ACPI\VEN_MSFT&", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = DeviceId.Match(first);
        if (!parts.Success) return null;

        var bus = parts.Groups["bus"].Value.ToUpperInvariant();
        var id = parts.Groups["id"].Value;

        // e.g. "PCI\VEN_8086&DEV_A0F0&SUBSYS_12345678&REV_20" gives "PCI\VEN_8086&DEV_A0F0".
        var venDev = VenDev.Match(id);
        if (venDev.Success) return $"{bus}\\{venDev.Value.ToUpperInvariant()}";

        var vidPid = VidPid.Match(id);
        // e.g. "USB\VID_046D&PID_C52B&REV_1203" gives "USB\VID_046D&PID_C52B".
        if (vidPid.Success) return $"{bus}\\{vidPid.Value.ToUpperInvariant()}";

        // ACPI IDs without a pair fall back to the whole name minus revisions, so "ACPI\INT33A0"
        // stays as it is while "ACPI\PNP0C0A" is dropped; other buses without a pair give no key.
        if (bus == "ACPI")
        {
            var name = RevSuffix.Replace(id, "");
            if (name.Length > 0 && !name.StartsWith("PNP", StringComparison.OrdinalIgnoreCase))
            {
                return $"ACPI\\{name}";
            }
        }
        return null;
    }

    /// <summary>
    /// The key is percent-escaped so its backslash and ampersands travel as part of one query
    /// value.
    /// </summary>
    public static string PageUrl(string key) =>
        "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(key);

    /// <summary>
    /// Searches each distinct key and keeps, per device, the newest package listed that targets client Windows.
    /// Keys repeat under many device instances, so this is bounded by the number of distinct drivers, not devices.
    /// </summary>
    public static CatalogScanResult Scan(IEnumerable<CatalogQuery> queries, Action<string> log)
    {
        var result = new CatalogScanResult();
        // Queries sharing a key, ignoring case, collapse to the first one, whose Manufacturer is
        // then used in the vendor check for all of them.
        var keys = queries.Where(q => !string.IsNullOrWhiteSpace(q.Key))
            .GroupBy(q => q.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        // Keys records the distinct count before the cap below trims the list.
        result.Keys = keys.Count;
        if (keys.Count == 0) return result;

        if (keys.Count > MaxKeys)
        {
            log($"Catalog: checking the first {MaxKeys} of {keys.Count} devices; the rest count as not checked.");
            result.KeysFailed += keys.Count - MaxKeys;
            keys = keys.Take(MaxKeys).ToList();
        }

        // Build 22000 or later counts as Windows 11; this decides which family Choose scores
        // highest.
        var windows11 = Environment.OSVersion.Version.Build >= 22_000;
        var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        // gate guards every write to result and every log call; done counts finished keys across
        // threads.
        var gate = new object();
        var done = 0;

        // Each key's log lines are collected locally and written together under the lock, so they
        // are not interleaved with another key's.
        Parallel.ForEach(keys, new ParallelOptions { MaxDegreeOfParallelism = 4 }, query =>
        {
            var lines = new List<string>();
            try
            {
                var rows = FetchWithRetry(query.Key);
                var candidate = Choose(rows, query.Key, query.Manufacturer, windows11, arm64,
                    out var unusable, out var rejected);

                lock (gate)
                {
                    // rows.Count includes rows Choose skipped for classification, so RowsSeen can
                    // exceed the unusable and rejected counts plus the chosen row.
                    result.RowsSeen += rows.Count;
                    result.RowsUnusable += unusable;
                    result.RowsRejected += rejected;
                    if (candidate is not null) result.Candidates[query.Key] = candidate;
                }

                if (candidate is not null)
                    lines.Add($"  newest listed: {candidate.Version} ({candidate.Date}) — {candidate.Title}");
                else if (rows.Count == 0)
                    lines.Add("  the catalog has no package for this device.");
                else
                    lines.Add($"  {rows.Count} row(s), none usable ({unusable} without a version, {rejected} for another OS, platform or vendor).");
            }
            catch (Exception ex)
            {
                // Any exception, including a second network failure after the retry, marks this
                // key failed while the other keys go on.
                lock (gate) { result.KeysFailed++; }
                lines.Add("  catalog lookup failed: " + ex.Message);
            }

            var n = Interlocked.Increment(ref done);
            lock (gate)
            {
                log($"Microsoft Catalog {n} of {keys.Count}: {query.Key}");
                foreach (var line in lines) log(line);
            }
        });

        log($"Microsoft Catalog: {result.KeysWithCandidate} of {keys.Count} device(s) have a usable driver." +
            (result.KeysFailed > 0 ? $" {result.KeysFailed} not checked or failed." : ""));
        return result;
    }

    /// <summary>
    /// A network error or timeout (HttpClient reports timeouts as TaskCanceledException) gets one
    /// retry after 1.5 seconds; a second failure, or any other exception, goes up to Scan.
    /// </summary>
    private static List<CatalogRow> FetchWithRetry(string key)
    {
        try
        {
            return Fetch(key);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Thread.Sleep(1500);
            return Fetch(key);
        }
    }

    /// <summary>
    /// Resolves the download page for one catalog row. The packages live on Microsoft's download host; anything else
    /// on the page is ignored so that a compromised or unexpected response cannot redirect a later download.
    /// </summary>
    public static string? GetDownloadUrl(string updateId)
    {
        // The update ID fills both uidInfo and updateID in a one-element JSON array, which is then
        // percent-encoded as the updateIDs form field.
        var template = "[{\"size\":0,\"languages\":\"\",\"uidInfo\":\"" + updateId + "\",\"updateID\":\"" + updateId + "\"}]";
        var request = $"updateIDs={Uri.EscapeDataString(template)}" +
                      "&updateIDsBlockedForImport=&wsusApiPresent=&contentImport=&sku=&serverName=&ssl=&portNumber=&version=";

        using var post = new StringContent(request, Encoding.UTF8, "application/x-www-form-urlencoded");
        // Blocks until the whole body is read; the body is scanned whatever the status, and a page
        // with no allowed links gives null.
        var body = Http.PostAsync("https://www.catalog.update.microsoft.com/DownloadDialog.aspx", post)
            .GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();

        // Links keep their order of appearance, duplicates are dropped by Uri equality, and hosts
        // outside the allow-list are skipped.
        var seen = new List<Uri>();
        foreach (Match m in LinkRx.Matches(body))
        {
            if (!Uri.TryCreate(m.Value, UriKind.Absolute, out var uri)) continue;
            if (!IsMicrosoftDownloadHost(uri.Host)) continue;
            if (!seen.Contains(uri)) seen.Add(uri);
        }

        // Cabinet archives are preferred; otherwise the first allowed link is used.
        var chosen = seen.FirstOrDefault(u => u.AbsolutePath.EndsWith(".cab", StringComparison.OrdinalIgnoreCase))
            ?? seen.FirstOrDefault();
        return chosen?.AbsoluteUri;
    }

    /// <summary>
    /// Reads the first four bytes and compares them with a fixed signature; a shorter file, a
    /// mismatch or any open or read error gives false.
    /// </summary>
    public static bool IsCabinet(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[4];
            return stream.Read(header, 0, 4) == 4 && header[0] == 0x4D && header[1] == 0x53 && header[2] == 0x43 && header[3] == 0x46;
        }
        catch
        {
            return false;
        }
    }

    public static void Download(string url, string path)
    {
        // The host is checked again here, so a URL from any caller must pass the allow-list before
        // a request is made; a malformed URL throws from the Uri constructor.
        var uri = new Uri(url);
        if (!IsMicrosoftDownloadHost(uri.Host)) throw new InvalidOperationException("Refusing to download from " + uri.Host);

        // Completing on headers lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var response = Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        // A failed status throws before File.Create, so no file at path is created or overwritten
        // for it.
        response.EnsureSuccessStatusCode();
        using var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using var target = File.Create(path);
        source.CopyTo(target);
    }

    private static CatalogCandidate? Choose(List<CatalogRow> rows, string key, string manufacturer,
        bool windows11, bool arm64, out int unusable, out int rejected)
    {
        unusable = 0;
        rejected = 0;
        // Each usable row keeps its parsed version and a platform score used for ranking.
        var usable = new List<(CatalogRow Row, Version Version, int PlatformScore)>();

        var targetFamily = windows11 ? "windows 11" : "windows 10";

        foreach (var row in rows)
        {
            // Only driver packages are considered; firmware and other classifications are skipped.
            if (!row.Classification.StartsWith("Drivers", StringComparison.OrdinalIgnoreCase)) continue;

            // The version column is tried first; only when it is blank or unparsable is a trailing
            // version taken from the title.
            var version = ParseVersion(row.Version) ?? ParseVersionFromTitle(row.Title);
            if (version is null) { unusable++; continue; }

            var os = row.Products.ToLowerInvariant();
            var title = row.Title.ToLowerInvariant();
            // Server-only means the products mention Windows Server but never the word client; any
            // arm64 mention in products or title rejects the row unless this process runs as
            // Arm64.
            var serverOnly = os.Contains("windows server") && !os.Contains("client");
            var armOnly = (os.Contains("arm64") || title.Contains("arm64")) && !arm64;
            if (serverOnly || armOnly || !VendorMatches(row.Title, manufacturer, key)) { rejected++; continue; }

            // Scores are 10 when products or title name this system's family, 5 for other client
            // Windows names ("windows 1" also matches 10 and 11), and 0 otherwise.
            var platform = 0;
            if (os.Contains(targetFamily) || title.Contains(targetFamily)) platform = 10;
            else if (os.Contains("windows 1") || os.Contains("windows 8") || os.Contains("windows 7") ||
                     os.Contains("windows client")) platform = 5;

            usable.Add((row, version, platform));
        }

        if (usable.Count == 0) return null;

        var best = usable
            .OrderByDescending(r => r.PlatformScore)
            .ThenByDescending(r => r.Version)
            .ThenByDescending(r => ParseDate(r.Row.Date))
            .First();

        return new CatalogCandidate(key, best.Version.ToString(), best.Row.Title, ShowDate(best.Row.Date), best.Row.UpdateId);
    }

    /// <summary>
    /// Catalog search is keyword-based, and the exact device keys it is given often return rows for another
    /// manufacturer's hardware that happens to share an identifier. A driver is only shown or installed when
    /// its title names a vendor that belongs to the device. Where nothing identifies a vendor at all the row is
    /// kept, because there is no basis for deciding either way.
    /// </summary>
    private static bool VendorMatches(string title, string manufacturer, string key)
    {
        // Holds names that would confirm the row: those from the key's vendor code plus the first
        // word of a real manufacturer string.
        var expected = new List<string>();

        var idVendor = VendorPart.Match(key);
        // Codes missing from VendorNames, and keys without a \VEN_ or \VID_ part, add nothing.
        if (idVendor.Success && VendorNames.TryGetValue(idVendor.Groups["v"].Value, out var names))
        {
            expected.AddRange(names);
        }

        // Only a real manufacturer string is trusted for this. “Standard system devices”, “(Standard device driver)”
        // and the like are not, and “Microsoft” names a vendor, but not necessarily the one that made the hardware.
        var maker = FirstWord(manufacturer);
        // e.g. "Realtek Semiconductor Corp." adds "Realtek"; a first word shorter than three
        // characters adds nothing.
        if (maker.Length >= 3 && !IsGenericMaker(manufacturer)) expected.Add(maker);

        if (expected.Count == 0) return true;
        // A name may match anywhere in the title, ignoring case, not only as a whole word.
        if (expected.Any(name => title.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)) return true;

        // No name matched. That is acceptable only when the title does not commit to a different vendor at all.
        var titleVendor = FirstWord(title);
        // e.g. for key "PCI\VEN_10EC&DEV_8168", a title starting "Intel Corporation" is rejected
        // because "Intel" is neither short nor generic, while "Update for" passes.
        return titleVendor.Length < 3 || GenericTitleWords.Contains(titleVendor);
    }

    private static bool IsGenericMaker(string manufacturer)
    {
        // Blank, parenthesised, and Standard-, Generic-, Microsoft- or Unknown-prefixed strings
        // count as naming no hardware vendor.
        var m = manufacturer.Trim();
        return m.Length == 0 || m.StartsWith("(", StringComparison.Ordinal) ||
               m.StartsWith("Standard", StringComparison.OrdinalIgnoreCase) ||
               m.StartsWith("Generic", StringComparison.OrdinalIgnoreCase) ||
               m.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
               m.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstWord(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Splits on spaces and common punctuation, then trims quotes and hyphens, so "(Standard
        // system devices)" gives "Standard".
        var parts = text.Split([' ', ',', '.', '(', ')', '/'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "" : parts[0].Trim('\'', '"', '-');
    }

    /// <summary>
    /// An unparsable date becomes MinValue, year 1, and so shows as empty.
    /// </summary>
    private static string ShowDate(string text) => ParseDate(text).Year >= 2000 ? text : "";

    private static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Version.TryParse accepts two to four numeric components; anything else, including a
        // component too large for int, gives null.
        return Version.TryParse(text.Trim(), out var v) ? v : null;
    }

    /// <summary>
    /// Many catalog rows omit the version column but carry it in the title (“Driver (RndisMPagApp), 5.50.13793.0”).
    /// </summary>
    public static Version? ParseVersionFromTitle(string title)
    {
        // The optional parenthesis and spaces after the number let a title ending "(1.2)" match
        // too.
        var m = TitleVersion.Match(title.Trim());
        return m.Success ? ParseVersion(m.Groups["v"].Value) : null;
    }

    /// <summary>
    /// Reads the catalog's US month-first dates whatever the machine's culture; failure returns
    /// MinValue, which sorts below every real date.
    /// </summary>
    private static DateTime ParseDate(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    /// <summary>
    /// e.g. "x.dl.delivery.mp.microsoft.com" passes by suffix, but "dl.delivery.mp.microsoft.com"
    /// itself is shorter than the suffix and fails.
    /// </summary>
    private static bool IsMicrosoftDownloadHost(string host) =>
        AllowedHosts.Any(h => h.StartsWith('.')
            ? host.EndsWith(h, StringComparison.OrdinalIgnoreCase)
            : string.Equals(host, h, StringComparison.OrdinalIgnoreCase));

    private static List<CatalogRow> Fetch(string key)
    {
        // An error status makes GetStringAsync throw HttpRequestException, which FetchWithRetry
        // retries once.
        var html = Http.GetStringAsync(PageUrl(key)).GetAwaiter().GetResult();
        var rows = new List<CatalogRow>();

        foreach (Match row in RowRx.Matches(html))
        {
            // Each cell is reduced to plain text; cell 0 is not used in the mapping below.
            var cells = CellRx.Matches(row.Groups[2].Value)
                .Select(c => Clean(c.Groups[1].Value)).ToList();

            // Cells after the first: Title, Products, Classification, Last Updated, Version, Size.
            if (cells.Count < 7) continue;

            // Group 1 is the update ID later handed to GetDownloadUrl.
            rows.Add(new CatalogRow(row.Groups[1].Value, cells[1], cells[2], cells[3], cells[4], cells[5]));
        }
        return rows;
    }

    /// <summary>
    /// Tags become spaces, entities are decoded, then whitespace runs collapse to one space and the
    /// ends are trimmed.
    /// </summary>
    private static string Clean(string html) =>
        SpaceRx.Replace(WebUtility.HtmlDecode(TagRx.Replace(html, " ")), " ").Trim();

    private static HttpClient CreateClient()
    {
        // The ten-minute timeout covers each whole request, so it also bounds the length of a full
        // file download.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The user agent carries the first three version parts, or "0.0.0" when the assembly has
        // no version.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("QuanoNix/" + version);
        return client;
    }

    /// <summary>
    /// Field order follows the cell mapping in Fetch.
    /// </summary>
    private sealed record CatalogRow(string UpdateId, string Title, string Products, string Classification, string Date, string Version);
}
