/*
 * Builds display text from a pipe-separated Raw string.
 */
namespace QuanoNix.Views;

/// <summary>One row of the results list.</summary>
public sealed record SkippedRow(string Raw)
{
    /// <summary>The product name, and then its version.</summary>
    public string Display
    {
        get
        {
            string[] parts = Raw.Split('|', 3);
            // With three fields, "a|1.2|Foo" gives "Foo  —  version 1.2". With one field, the
            // version is empty.
            string? name = parts.Length == 3 ? parts[2] : parts[0];
            string? version = parts.Length >= 2 ? parts[1] : "";

            return name + "  —  version " + version;
        }
    }
}
