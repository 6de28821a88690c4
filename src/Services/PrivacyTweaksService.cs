/*
 * Defines privacy toggles as data: each tweak lists registry DWORDs with their on values, plus an
 * optional Apply hook.
 */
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
    /// An empty Values list gives false.
    /// </summary>
    public bool NeedsAdmin => Values.Any(v => v.Machine);
}
