/*
 * User preferences plus figures from the last clean, each given a default so a newly constructed
 * instance is usable before any saved values are applied. RuleOn and EnabledRules read the rule
 * choices the same way for every junk scan.
 */
using System.Collections.Generic;

namespace QuanoNix.Models;

public sealed class AppSettings
{
    public bool DeleteToRecycleBin { get; set; } = false;
    public bool ShowAdvanced { get; set; } = false;
    public bool ConfirmBeforeClean { get; set; } = true;
    public bool RunAsAdministrator { get; set; } = true;
    public List<string> Exclusions { get; set; } = new();
    public bool KeepInTray { get; set; } = true;
    public bool TrayHintShown { get; set; }
    public string UpdateFeed { get; set; } = "";
    public string LastOfferedUpdate { get; set; } = "";
    public List<string> SkippedDriverVersions { get; set; } = new();
    public List<string> RegistryIgnore { get; set; } = new();
    public bool RestorePointBeforeRegistryFix { get; set; } = true;
    /// <summary>
    /// Per-rule on/off choices, keyed by string; empty by default, so no rule has a stored choice
    /// yet.
    /// </summary>
    public Dictionary<string, bool> RuleEnabled { get; set; } = new();

    /// <summary>The user's choice for a rule, or the rule's default when none is stored.</summary>
    public bool RuleOn(CleanRule rule) => RuleEnabled.TryGetValue(rule.Id, out var on) ? on : rule.DefaultEnabled;

    /// <summary>The rules a junk scan runs: switched on, and advanced ones only when they are shown.</summary>
    public List<CleanRule> EnabledRules(IEnumerable<CleanRule> rules) =>
        rules.Where(r => (!r.Advanced || ShowAdvanced) && RuleOn(r)).ToList();

    public long LastFreedBytes { get; set; }
    public int LastDeletedCount { get; set; }
    /// <summary>
    /// Null by default, meaning no clean time has been recorded.
    /// </summary>
    public System.DateTime? LastCleanUtc { get; set; }
}
