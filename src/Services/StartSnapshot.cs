/*
 * Registry values captured by StartLookService before Start and taskbar changes, so Undo can put
 * them back. Kind is the RegistryValueKind name; the payload field that matches it is filled.
 */
namespace QuanoNix.Services;

public sealed class StartSnapshot
{
    public DateTime SavedUtc { get; set; }
    public List<StartRegValue> Values { get; set; } = new();
}

public sealed class StartRegValue
{
    public string Hive { get; set; } = "";
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Kind { get; set; }
    public bool Exists { get; set; }
    public int? Dword { get; set; }
    public long? Qword { get; set; }
    public string? Text { get; set; }
    public string? Base64 { get; set; }
    public string[]? Multi { get; set; }
}
