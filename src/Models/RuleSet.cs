/*
 * A versioned list of cleaning rules plus a list of retired entries.
 */
using System.Collections.Generic;

namespace QuanoNix.Models;

public sealed class RuleSet
{
    public int Version { get; set; } = 1;
    public List<CleanRule> Rules { get; set; } = new();
    public List<string> Retired { get; set; } = new();
}
