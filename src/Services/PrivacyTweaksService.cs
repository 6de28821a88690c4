/*
 * Defines privacy toggles as data: each tweak lists registry DWORDs with their on values, plus an
 * optional Apply hook.
 */
using Microsoft.Win32;
using System.Linq;

namespace QuanoNix.Services;

/// <summary>
/// One HKCU/HKLM registry DWORD with its "privacy on" value.
/// </summary>
public sealed record PrivacyValue(bool Machine, string Key, string Name, int OnValue);

/// <summary>
/// One toggle, backed by <see cref="Values"/> or by an optional <see cref="Apply"/> hook.
/// </summary>
public sealed record PrivacyTweak(
    string Group,
    string Title,
    string Description,
    IReadOnlyList<PrivacyValue> Values,
    Action<bool>? Apply = null)
{
    /// <summary>
    /// An empty Values list gives false. Policy keys need admin under HKCU too.
    /// </summary>
    public bool NeedsAdmin => Values.Any(v => v.Machine || v.Key.Contains(@"\Policies\", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The privacy page's toggles. A tweak is on when every value holds its on value; turning it off
/// deletes the values, so Windows goes back to its own default.
/// </summary>
public static class PrivacyTweaksService
{
    private const string Policies = @"SOFTWARE\Policies\Microsoft\Windows\";

    public static IReadOnlyList<PrivacyTweak> Tweaks { get; } = new List<PrivacyTweak>
    {
        new("Telemetry", "Send only required diagnostic data", "Sets the diagnostic data policy to its lowest level.",
            [new(true, Policies + "DataCollection", "AllowTelemetry", 0)]),
        new("Telemetry", "Stop activity history", "Windows stops recording and uploading the apps and files you use.",
            [new(true, Policies + "System", "PublishUserActivities", 0), new(true, Policies + "System", "UploadUserActivities", 0)]),
        new("Telemetry", "Stop feedback requests", "Windows no longer asks how it is doing.",
            [new(false, @"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0)]),
        new("Telemetry", "Turn off crash reporting", "Error reports are no longer sent to Microsoft.",
            [new(true, Policies + "Windows Error Reporting", "Disabled", 1)]),
        new("Ads", "Turn off the advertising ID", "Apps cannot use your ID to show personalised ads.",
            [new(false, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)]),
        new("Ads", "Turn off tailored experiences", "Diagnostic data is not used for tips and offers.",
            [new(false, @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0)]),
        new("Ads", "Hide the language list from websites", "Websites cannot read your language list to pick local content.",
            [new(false, @"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1)]),
        new("Ads", "Stop web results in Start search", "Start searches only this PC.",
            [new(false, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1)]),
        new("AI", "Turn off Copilot", "Removes Windows Copilot.",
            [new(false, Policies + "WindowsCopilot", "TurnOffWindowsCopilot", 1)]),
        new("AI", "Turn off Recall snapshots", "Windows stops saving snapshots of your screen.",
            [new(true, Policies + "WindowsAI", "DisableAIDataAnalysis", 1)]),
        new("Location", "Turn off location", "Apps and Windows cannot use your location.",
            [new(true, Policies + "LocationAndSensors", "DisableLocation", 1)]),
    };

    private static RegistryKey Root(PrivacyValue v) => v.Machine ? Registry.LocalMachine : Registry.CurrentUser;

    public static bool IsOn(PrivacyTweak tweak)
    {
        if (tweak.Values.Count == 0) return false;
        try
        {
            return tweak.Values.All(v =>
            {
                using var key = Root(v).OpenSubKey(v.Key);
                return key?.GetValue(v.Name) is int value && value == v.OnValue;
            });
        }
        catch (Exception) { return false; }
    }

    public static bool Set(PrivacyTweak tweak, bool turnOn, out string detail)
    {
        try
        {
            foreach (var v in tweak.Values)
            {
                if (turnOn)
                {
                    using var key = Root(v).CreateSubKey(v.Key, writable: true);
                    key.SetValue(v.Name, v.OnValue, RegistryValueKind.DWord);
                }
                else
                {
                    using var key = Root(v).OpenSubKey(v.Key, writable: true);
                    key?.DeleteValue(v.Name, throwOnMissingValue: false);
                }
            }
            tweak.Apply?.Invoke(turnOn);
            detail = "";
            return true;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }
}
