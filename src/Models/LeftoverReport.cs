/*
 * Collects leftover items and works out per-kind counts and a byte total by scanning the list on
 * every read, so the figures always match the current items.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuanoNix.Models;

public sealed class LeftoverReport
{
    public List<LeftoverItem> Items { get; } = new();
    public int FileCount     => Items.Count(i => i.Kind == LeftoverKind.File);
    /// <summary>
    /// Registry keys and registry values count together as one figure.
    /// </summary>
    public int RegistryCount => Items.Count(i => i.Kind is LeftoverKind.RegistryKey or LeftoverKind.RegistryValue);
    public int ServiceCount  => Items.Count(i => i.Kind == LeftoverKind.Service);
    public int TaskCount     => Items.Count(i => i.Kind == LeftoverKind.ScheduledTask);
    /// <summary>
    /// Only file items add to the byte total; sizes on other kinds are ignored.
    /// </summary>
    public long TotalBytes   => Items.Where(i => i.Kind == LeftoverKind.File).Sum(i => i.SizeBytes);
    public bool IsEmpty      => Items.Count == 0;
}
