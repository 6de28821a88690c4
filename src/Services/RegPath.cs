/*
 * Turns a "HKLM\Software\..." style path into its hive and subkey.
 */
using Microsoft.Win32;

namespace QuanoNix.Services;

public static class RegPath
{
    public static bool TryResolve(string? path, out RegistryKey? root, out string? subKey)
    {
        root = null;
        subKey = null;
        if (string.IsNullOrWhiteSpace(path)) return false;
        string trimmed = path.Trim().TrimEnd('\\');
        int slash = trimmed.IndexOf('\\');
        string hive = slash < 0 ? trimmed : trimmed[..slash];
        root = hive.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
            "HKCR" or "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
            "HKU" or "HKEY_USERS" => Registry.Users,
            "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
            _ => null,
        };
        if (root == null) return false;
        subKey = slash < 0 ? "" : trimmed[(slash + 1)..];
        return true;
    }

    public static bool Exists(string? path)
    {
        if (!TryResolve(path, out var root, out var sub)) return false;
        try
        {
            using var key = root!.OpenSubKey(sub!);
            return key != null;
        }
        catch { return false; }
    }
}
