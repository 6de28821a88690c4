/*
 * Reads and applies the debloat catalogue. A tweak is on when every one of its On values is in
 * place; Set writes the On or Off list. A choice's selected option is the first whose values are
 * all in place. Tweaks tied to an optional Windows feature are read and switched through DISM.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace QuanoNix.Services;

public static class DebloatService
{
    private static DebloatCatalog? _catalog;

    /// <summary>
    /// The catalogue is read from the embedded resource on first use and then kept for the life of
    /// the process.
    /// </summary>
    public static DebloatCatalog Catalog => _catalog ??= Load();

    private static DebloatCatalog Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuanoNix.Data.debloat.json")!;
        // Property names match case-insensitively, and a JSON null yields an empty catalogue.
        return JsonSerializer.Deserialize<DebloatCatalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
    }

    /// <summary>
    /// A tweak with an empty On list is never reported as on.
    /// </summary>
    public static bool IsOn(DebloatTweak tweak) => tweak.On.Count > 0 && tweak.On.All(InPlace);

    public static bool IsOn(DebloatChoice choice, DebloatChoiceOption option) => option.On.Count > 0 && option.On.All(InPlace);

    /// <summary>
    /// Options are tried in listed order, so the first one wins when several match; null means no
    /// option is fully in place.
    /// </summary>
    public static string? SelectedOption(DebloatChoice choice) => choice.Options.FirstOrDefault(o => IsOn(choice, o))?.Id;

    public static bool Set(DebloatTweak tweak, bool turnOn, out string error) => Write(turnOn ? tweak.On : tweak.Off, out error);

    /// <summary>
    /// Selecting an option only writes its own values; the values of the other options are left as
    /// they are.
    /// </summary>
    public static bool SetOption(DebloatChoice choice, DebloatChoiceOption option, out string error) => Write(option.On, out error);

    private static bool InPlace(DebloatOp op)
    {
        try
        {
            using var key = StartLookService.Root(op.Hive).OpenSubKey(op.Key);
            var value = key?.GetValue(op.Name);
            // A DWORD is read back as an int, so a value stored as another kind, e.g. the string
            // "1" checked against Dword 1, is not in place.
            if (op.Dword is int dword) return value is int v && v == dword;
            if (op.Text != null) return value is string s && s == op.Text;
            // With neither Dword nor Text set, the op means deletion, so it is in place when the
            // value or its key is absent.
            return value == null;
        }
        catch { return false; }
    }

    private static bool Write(IEnumerable<DebloatOp> ops, out string error)
    {
        error = "";
        try
        {
            // Ops are written in order, and the first exception ends the loop; writes made before
            // it stay in place.
            foreach (var op in ops)
            {
                var root = StartLookService.Root(op.Hive);
                if (op.Dword == null && op.Text == null)
                {
                    // Deleting from a missing key does nothing, and a missing value does not
                    // throw.
                    using var existing = root.OpenSubKey(op.Key, writable: true);
                    existing?.DeleteValue(op.Name, throwOnMissingValue: false);
                    continue;
                }
                // CreateSubKey opens the key, or creates it along with any missing parents.
                using var key = root.CreateSubKey(op.Key, writable: true);
                if (op.Dword is int dword) key.SetValue(op.Name, dword, RegistryValueKind.DWord);
                else key.SetValue(op.Name, op.Text!, RegistryValueKind.String);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Feature name to DISM state ("Enabled", "Disabled", ...); names DISM does not list are missing.</summary>
    public static async Task<Dictionary<string, string>> FeatureStatesAsync(IEnumerable<string> features, CancellationToken ct)
    {
        var wanted = new HashSet<string>(features, StringComparer.OrdinalIgnoreCase);
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        try
        {
            // Output lines are collected under a lock as they arrive. A DISM failure is ignored
            // and yields whatever was parsed, while a cancellation propagates.
            await ProcessRunner.RunAsync("dism.exe", "/English /Online /Get-Features /Format:Table", new SyncProgress(l => { lock (lines) lines.Add(l); }), ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        foreach (var line in lines)
        {
            var parts = line.Split('|');
            // Table rows look like "Name | State". Spaces are removed from the state, so "Disable
            // Pending" becomes "DisablePending".
            if (parts.Length == 2 && wanted.Contains(parts[0].Trim())) states[parts[0].Trim()] = parts[1].Trim().Replace(" ", "");
        }
        return states;
    }

    public static async Task<(bool ok, string message)> SetFeatureAsync(string feature, bool on, CancellationToken ct)
    {
        // /All also enables the parent features that the feature depends on.
        var verb = on ? "/Enable-Feature /All" : "/Disable-Feature";
        try
        {
            var code = await ProcessRunner.RunAsync("dism.exe", $"/English /Online {verb} /FeatureName:{feature} /NoRestart", null, ct);
            // 3010 is DISM's code for success that needs a restart, and it is reported as a
            // success.
            return code switch
            {
                0 => (true, on ? "enabled." : "removed."),
                3010 => (true, (on ? "enabled" : "removed") + ". Restart the PC to finish."),
                _ => (false, $"DISM ended with code {code}."),
            };
        }
        catch (OperationCanceledException) { return (false, "Cancelled."); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Ends Explorer and starts it again if Windows does not do so by itself.</summary>
    public static void RestartExplorer()
    {
        foreach (var p in Process.GetProcessesByName("explorer"))
        {
            try { p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
        // The pause gives Windows time to restart the shell by itself, so a second explorer is
        // only launched when none has come back.
        Thread.Sleep(1500);
        if (Process.GetProcessesByName("explorer").Length == 0)
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
    }
}
