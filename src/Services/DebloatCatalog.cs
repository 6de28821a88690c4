/*
 * The Windows debloat catalogue: switchable tweaks and multi-option choices, each a list of
 * registry writes, or for a tweak with Feature an optional Windows feature. Loaded by
 * DebloatService from Data/debloat.json.
 */
namespace QuanoNix.Services;

public sealed class DebloatCatalog
{
    public List<DebloatTweak> Tweaks { get; set; } = new();
    public List<DebloatChoice> Choices { get; set; } = new();
}

public sealed class DebloatTweak
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "Other";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Optional Windows feature name; such a tweak is switched through DISM, not On/Off.</summary>
    public string? Feature { get; set; }
    public List<DebloatOp> On { get; set; } = new();
    public List<DebloatOp> Off { get; set; } = new();
    public bool Recommended { get; set; }
    /// <summary>"explorer", "signout", "reboot" or null.</summary>
    public string? Restart { get; set; }
}

public sealed class DebloatChoice
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "Other";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<DebloatChoiceOption> Options { get; set; } = new();
}

public sealed class DebloatChoiceOption
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public List<DebloatOp> On { get; set; } = new();
}

/// <summary>One registry value: a DWORD when Dword is set, a string when Text is set, deleted when neither is.</summary>
public sealed class DebloatOp
{
    public string Hive { get; set; } = "hkcu";
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int? Dword { get; set; }
    public string? Text { get; set; }
}
