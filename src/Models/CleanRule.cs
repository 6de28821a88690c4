/*
 * A cleaning rule is a set of target locations, each with a file pattern, plus an optional minimum
 * file age and an optional special-case tag.
 */
using System.Collections.Generic;

namespace QuanoNix.Models;

public sealed class CleanRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "Other";
    public string Description { get; set; } = "";
    public bool DefaultEnabled { get; set; } = true;
    public bool Advanced { get; set; }
    public List<CleanTarget> Targets { get; set; } = new();
    public int MinAgeDays { get; set; }
    public string? Special { get; set; }

    /// <summary>
    /// Matches "recyclebin" in any letter case; a null Special gives false, since string.Equals
    /// with a null argument returns false.
    /// </summary>
    public bool IsRecycleBin => string.Equals(Special, "recyclebin", System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>A path, folder pattern, or exact file, optionally searched inside subfolders.</summary>
public sealed class CleanTarget
{
    public string Path { get; set; } = "";
    public string Pattern { get; set; } = "*";
    public bool Recurse { get; set; }
}
