/*
 * Holds the data a driver scan passes on: one row for each candidate update, and a result that
 * groups the rows, the installed drivers and the catalog outcome. InstallSucceeded is true only
 * when InstallResult is exactly "installed" or "reboot". CanInstall needs either a stored update
 * object or a non-empty UpdateId. Complete needs every condition at once, so a missing or
 * incomplete catalog, or zero queries, marks the scan as unfinished even when Windows Update was
 * read. WindowsUpdateOk starts false and CatalogOk starts true. OutdatedCount is simply the row
 * count, with no filter.
 */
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
