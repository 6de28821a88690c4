/*
 * Turns on the recommended debloat entries that are not Windows features, then every privacy
 * tweak, skipping any already on and tallying outcomes into one result. A failed change is
 * recorded and the run carries on. PendingCounts applies the same filters to report what Apply
 * would change, without changing anything.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuanoNix.Services;

/// <summary>What the one-click Recommended Setup run actually did.</summary>
public sealed class RecommendedSetupResult
{
    public int Applied { get; set; }
    public int AlreadyOn { get; set; }
    public int Failed { get; set; }
    public bool NeedsExplorerRestart { get; set; }
    /// <summary>
    /// Each entry reads "Title: error" for a tweak whose Set call returned false.
    /// </summary>
    public List<string> Errors { get; } = new();

    public string Summary()
    {
        var s = $"Applied {Applied:N0} setting(s).";
        if (AlreadyOn > 0) s += $" {AlreadyOn:N0} were already on.";
        // Example: Applied 3, AlreadyOn 0 and Failed 1 give "Applied 3 setting(s). 1 could not be
        // changed (...)".
        if (Failed > 0) s += $" {Failed:N0} could not be changed (most need administrator rights or a newer version of Windows).";
        return s;
    }
}

/// <summary>
/// Applies every one-click-safe recommended setting in one go - the debloater's Recommended
/// entries (Windows features excluded) plus all privacy/telemetry settings.
/// </summary>
public static class RecommendedSetupService
{
    public static RecommendedSetupResult Apply()
    {
        var result = new RecommendedSetupResult();

        foreach (var t in DebloatService.Catalog.Tweaks.Where(t => t.Recommended && t.Feature == null))
        {
            if (DebloatService.IsOn(t)) { result.AlreadyOn++; continue; }
            if (DebloatService.Set(t, turnOn: true, out var err))
            {
                result.Applied++;
                // Only debloat tweaks whose Restart is "explorer", in any letter case, set this
                // flag; privacy tweaks never do.
                if (string.Equals(t.Restart, "explorer", System.StringComparison.OrdinalIgnoreCase))
                    result.NeedsExplorerRestart = true;
            }
            else { result.Failed++; result.Errors.Add($"{t.Title}: {err}"); }
        }

        foreach (var t in PrivacyTweaksService.Tweaks)
        {
            if (PrivacyTweaksService.IsOn(t)) { result.AlreadyOn++; continue; }
            if (PrivacyTweaksService.Set(t, turnOn: true, out var err)) result.Applied++;
            else { result.Failed++; result.Errors.Add($"{t.Title}: {err}"); }
        }

        return result;
    }

    /// <summary>Settings the run would change.</summary>
    public static (int debloat, int privacy) PendingCounts()
    {
        // Keeps Apply's filter so this count matches what a run would attempt.
        var d = DebloatService.Catalog.Tweaks.Count(t => t.Recommended && t.Feature == null && !DebloatService.IsOn(t));
        var p = PrivacyTweaksService.Tweaks.Count(t => !PrivacyTweaksService.IsOn(t));
        return (d, p);
    }
}
