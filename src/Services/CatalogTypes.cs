/*
 * What CatalogService is asked and what it answers: one query per device search key, at most one
 * candidate per key, and the counts of a whole scan.
 */
namespace QuanoNix.Services;

public sealed record CatalogQuery(string Key, string Manufacturer);

public sealed record CatalogCandidate(string Key, string Version, string Title, string Date, string UpdateId);

public sealed class CatalogScanResult
{
    public Dictionary<string, CatalogCandidate> Candidates { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int Keys { get; set; }
    public int KeysFailed { get; set; }
    public int KeysWithCandidate => Candidates.Count;
    public int RowsSeen { get; set; }
    public int RowsRejected { get; set; }
    public int RowsUnusable { get; set; }
    /// <summary>Some keys were not checked or their lookup failed.</summary>
    public bool Incomplete => KeysFailed > 0;
}
