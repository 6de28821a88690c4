/*
 * Holds the current AppSettings and reads or writes them as JSON at AppPaths.SettingsFile. A
 * missing or unreadable file leaves the defaults in place.
 */
using System.Text.Json;
using QuanoNix.Models;

namespace QuanoNix.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Options) ?? new();
        }
        catch { Current = new(); }
    }

    public void Save()
    {
        AppPaths.Ensure();
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(Current, Options));
    }
}
