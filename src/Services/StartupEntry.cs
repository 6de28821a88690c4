/*
 * Describes one startup item: its name, command, location, launch target and kind, with an enabled
 * flag that Status shows as text.
 */
namespace QuanoNix.Services;

public sealed class StartupEntry
{
    public string     Name { get; set; } = "";
    public string     Command { get; set; } = "";
    public string     Location { get; set; } = "";
    public string     Target { get; set; } = "";     // file path to open / launch (when known)
    public StartupKind Kind { get; set; }
    public bool       IsEnabled { get; set; } = true;
    public bool       IsLegacyBackup { get; set; }
    /// <summary>
    /// Store apps are the only kind that cannot be deleted.
    /// </summary>
    public bool       CanDelete  => Kind != StartupKind.StoreApp;
    public string     Status     => IsEnabled ? "Enabled" : "Disabled";
}
