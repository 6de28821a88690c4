/*
 * Holds the files a scan found, each tagged with its rule, group and root folder, plus totals and
 * how long the scan took.
 */
using System.Collections.Generic;
using QuanoNix.Services;

namespace QuanoNix.Models;

/// <summary>One cleanable file, keeping the rule it belongs to.</summary>
public sealed class ScanItem
{
    public string FullPath { get; set; } = "";
    public long Size { get; set; }
    public string RuleId { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Group { get; set; } = "";
    public string Root { get; set; } = "";    // which top-level folder it was found under
    public int MinAgeDays { get; set; }
}

public sealed class ScanReport
{
    public List<ScanItem> Items { get; } = new();

    /// <summary>
    /// Keys compare case-insensitively, so "C:\Temp" and "c:\temp" share one entry.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, int> Roots { get; } =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stored, not summed from Items, so it holds whatever the code filling the report sets;
    /// TotalFiles, by contrast, always equals Items.Count.
    /// </summary>
    public long TotalBytes { get; set; }
    public int TotalFiles => Items.Count;
    public System.TimeSpan Duration { get; set; }
    public string FormattedTotal => PathUtil.FormatSize(TotalBytes);
}
