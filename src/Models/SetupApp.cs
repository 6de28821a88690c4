/*
 * Data for setting up a new PC: installed Store and desktop apps with protection and removal
 * hints, a grouped catalog of installable apps, and the combined scan holding both. SetupState is
 * a saved list of removals and installs, and SetupReport gathers a SetupStepResult for each
 * automated step along with start and finish times, restore-point status and junk-cleaning totals.
 */
using System.Collections.Generic;
using QuanoNix.Services;

namespace QuanoNix.Models;

public enum SetupAppKind { Store, Desktop }

/// <summary>A Store app (AppX) or a desktop program we can name, with choices
/// about removing it and re-installing it on this PC.</summary>
public sealed class SetupApp
{
    /// <summary>
    /// Init-only, so an app's facts are fixed once the object is created.
    /// </summary>
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public string TypeLabel { get; init; } = "";      // "Store app" or "Desktop"
    public SetupAppKind Kind { get; init; }
    public long SizeBytes { get; init; }

    public bool IsProtected { get; init; }            // needed by Windows
    public string ProtectReason { get; init; } = "";
    public bool SuggestRemove { get; init; }          // preloaded vendor/consumer app

    public string PackageName { get; init; } = "";    // AppX package name
    public string FullName { get; init; } = "";       // AppX full name (for reinstall)
    public string FamilyName { get; init; } = "";
    /// <summary>
    /// Nullable, so readers must check for null before using the attached program.
    /// </summary>
    public InstalledProgram? Program { get; init; }

    /// <summary>
    /// Blank when the size is zero or less.
    /// </summary>
    public string FormattedSize => SizeBytes > 0 ? PathUtil.FormatSize(SizeBytes) : "";
}

public sealed class SetupCatalogApp
{
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string Id { get; init; } = "";
}

public sealed class SetupCatalogGroup
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Get-only list, so callers add apps to the existing list rather than replacing it.
    /// </summary>
    public List<SetupCatalogApp> Apps { get; } = new();
}

public sealed class SetupScan
{
    public List<SetupApp> Apps { get; } = new();
    public List<SetupCatalogGroup> Catalog { get; } = new();
    public List<ServiceRow> Services { get; } = new();
    /// <summary>
    /// These counts are stored, not computed from Apps, and change only when set.
    /// </summary>
    public int StoreCount { get; set; }
    public int DesktopCount { get; set; }
    public int SuggestedCount { get; set; }
    public long SuggestedBytes { get; set; }
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string Warning { get; set; } = "";
}

public sealed class SetupActionOutcome
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>A saved setup: what to remove and what to put back on this PC. Replayable.</summary>
public sealed class SetupState
{
    /// <summary>
    /// Each list starts empty, so a fresh state asks for no removals or installs.
    /// </summary>
    public List<string> RemoveStore { get; set; } = new();      // package full names
    public List<string> RemoveDesktop { get; set; } = new();    // desktop app keys
    public List<string> Install { get; set; } = new();          // catalog app names
    public List<string> RemoveServices { get; set; } = new();   // service names
}

/// <summary>What one automated-setup step did, and whether it succeeded.</summary>
public sealed class SetupStepResult
{
    public bool Ok { get; set; }
    public string Action { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class SetupReport
{
    /// <summary>
    /// Defaults to the product name.
    /// </summary>
    public string Tool { get; set; } = "QuanoNix";
    /// <summary>
    /// Both times are UTC; FinishedUtc minus StartedUtc gives the run length.
    /// </summary>
    public System.DateTime StartedUtc { get; set; }
    public System.DateTime FinishedUtc { get; set; }
    public bool RestorePointCreated { get; set; }
    public string RestorePointMessage { get; set; } = "";
    public long JunkBytesFreed { get; set; }
    public int JunkFilesRemoved { get; set; }
    public List<SetupStepResult> Results { get; } = new();
}
