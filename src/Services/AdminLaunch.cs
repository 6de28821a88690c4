/*
 * Reads and writes the per-user compatibility value that makes Windows run this executable as
 * administrator. The value is named after the running executable's full path and lives under the
 * Layers key in HKCU.
 */
namespace QuanoNix.Services;

using Microsoft.Win32;

/// <summary>
/// The app always runs elevated (the "highestAvailable" manifest), so a brand new user sees one
/// UAC prompt and everything works. For users who want to skip the prompt, Windows can be told
/// "always run this app as administrator": the RUNASADMIN flag on the app's registry key, in HKCU.
/// </summary>
public static class AdminLaunch
{
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string Flag = "~ RUNASADMIN";

    public static string ExePath => Environment.ProcessPath ?? "";

    public static bool IsFlagSet()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LayersKey);
            // A missing key, a missing value, a value without RUNASADMIN, or any registry error
            // all count as not set.
            return (key?.GetValue(ExePath) as string)?.Contains("RUNASADMIN", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch { return false; }
    }

    public static void SetFlag(bool on)
    {
        // With no process path there is no value name to write, so nothing changes.
        if (string.IsNullOrEmpty(ExePath)) return;
        using var key = Registry.CurrentUser.CreateSubKey(LayersKey);
        if (on) key.SetValue(ExePath, Flag, RegistryValueKind.String);
        else key.DeleteValue(ExePath, throwOnMissingValue: false);
    }
}
