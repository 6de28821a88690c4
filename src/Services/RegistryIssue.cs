/*
 * One registry problem found by RegistryCleanerService: a whole key, or a single value when
 * ValueName is set. Safe rows come pre-ticked; the rest need the user's review.
 */
using System.ComponentModel;

namespace QuanoNix.Services;

public sealed class RegistryIssue : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public RegistryIssue(string type, string keyPath, string valueName, string entry)
    {
        Type = type;
        KeyPath = keyPath;
        ValueName = valueName;
        Entry = entry;
    }

    public string Type { get; }
    public string KeyPath { get; }
    public string ValueName { get; }
    /// <summary>What the row points at (the missing program, file or folder) as shown to the user.</summary>
    public string Entry { get; }
    public string Category { get; init; } = "Other";
    public bool Safe { get; init; } = true;
    public bool IsValue => ValueName.Length > 0;
    /// <summary>Stable key the user's ignore list stores: the key path, plus the value name for a value.</summary>
    public string IgnoreKey => IsValue ? KeyPath + "|" + ValueName : KeyPath;

    private bool _selected;
    public bool Selected
    {
        get => _selected;
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    }

    public override string ToString() => $"{Type}: {Entry}";
}
