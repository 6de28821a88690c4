/*
 * One thing left behind by an uninstalled program (a file, registry key or value, service or
 * scheduled task) shown as a selectable row with display text. Only IsSelected raises change
 * notification, so a bound checkbox updates while the other properties are read as they were set.
 */
namespace QuanoNix.Models;

public enum LeftoverKind { File, RegistryKey, RegistryValue, Service, ScheduledTask }

public sealed class LeftoverItem : System.ComponentModel.INotifyPropertyChanged
{
    public LeftoverKind Kind { get; set; }
    public string Category { get; set; } = "";
    public string Target { get; set; } = "";    // full path, reg key, service name or task name
    public string Detail { get; set; } = "";    // value name
    public long SizeBytes { get; set; }

    /// <summary>
    /// Starts selected, so every found item is included until the user clears it.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        // Notifies only on a real change, so setting the same value twice raises no event.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public string KindLabel => Kind switch
    {
        LeftoverKind.File => "File",
        LeftoverKind.RegistryKey => "Registry key",
        LeftoverKind.RegistryValue => "Registry value",
        LeftoverKind.Service => "Service",
        LeftoverKind.ScheduledTask => "Task",
        _ => "Item",
    };

    /// <summary>
    /// Shows the value name after its key only for registry values that have one, e.g. Target
    /// "HKCU\Software\X" and Detail "Path" give "HKCU\Software\X  →  Path".
    /// </summary>
    public string Display => Kind == LeftoverKind.RegistryValue && Detail.Length > 0
        ? Target + "  →  " + Detail
        : Target;

    /// <summary>
    /// Blank when SizeBytes is zero or less, so unsized items show no size text.
    /// </summary>
    public string FormattedSize => SizeBytes > 0 ? Services.PathUtil.FormatSize(SizeBytes) : "";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
