/*
 * Counters and error text from one clean pass, tallying deleted, recycled and in-use files
 * separately, each with its byte total.
 */
using System.Collections.Generic;

namespace QuanoNix.Models;

public sealed class CleanResult
{
    public int Deleted { get; set; }
    public int Failed { get; set; }
    public int InUse { get; set; }
    public long InUseBytes { get; set; }
    public long FreedBytes { get; set; }
    public int Recycled { get; set; }
    public long RecycledBytes { get; set; }
    public int FoldersRemoved { get; set; }
    public List<string> Errors { get; } = new();
}
