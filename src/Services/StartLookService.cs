/*
 * Captures, restores and stores the registry values that Start menu tweaks and the accent colour
 * change, and also writes and reads the accent colour directly. Capture walks every registry op of
 * the given tweaks and choices, plus a fixed list of accent values. It reads each distinct
 * hive/key/name once into a StartSnapshot and records missing values with Exists false. Restore
 * replays such a snapshot: it rewrites captured values with their recorded kind and deletes values
 * that were absent. Capture has to run before SetAccent or any tweak if Restore is to bring back
 * the earlier state. Save, Load and ClearSaved keep one snapshot as JSON at
 * AppPaths.StartSnapshotFile.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace QuanoNix.Services;

public static class StartLookService
{
    private const string DwmKey = @"Software\Microsoft\Windows\DWM";
    private const string ExplorerAccentKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    // ---------- snapshot (read / restore registry values) ----------

    public static StartSnapshot Capture(IEnumerable<DebloatTweak> tweaks, IEnumerable<DebloatChoice> choices)
    {
        var snap = new StartSnapshot { SavedUtc = System.DateTime.UtcNow };
        // Keys are hive|key|name and compare without regard to case, as registry paths do. A value
        // touched by several ops is read only once, at its first occurrence.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var op in Ops(tweaks, choices))
        {
            var k = op.Hive + "|" + op.Key + "|" + op.Name;
            if (!seen.Add(k))
            {
                continue;
            }
            snap.Values.Add(Read(op.Hive, op.Key, op.Name));
        }
        // Colour-related values we touch directly (not via a debloat op).
        foreach (var (hive, key, name) in AccentValues())
        {
            var k = hive + "|" + key + "|" + name;
            // The value is added only if no op has already captured it, so a snapshot never holds
            // two entries for one registry value.
            if (seen.Add(k))
            {
                snap.Values.Add(Read(hive, key, name));
            }
        }
        return snap;
    }

    /// <summary>
    /// These are exactly the seven values SetAccent writes, so a snapshot that includes them lets
    /// Restore undo a SetAccent call.
    /// </summary>
    private static IEnumerable<(string hive, string key, string name)> AccentValues()
    {
        yield return ("hkcu", DwmKey, "AccentColor");
        yield return ("hkcu", DwmKey, "ColorizationColor");
        yield return ("hkcu", DwmKey, "ColorizationAfterglow");
        yield return ("hkcu", ExplorerAccentKey, "AccentColorMenu");
        yield return ("hkcu", ExplorerAccentKey, "StartColorMenu");
        yield return ("hkcu", DwmKey, "ColorPrevalence");
        yield return ("hkcu", PersonalizeKey, "ColorPrevalence");
    }

    // ---------- accent colour (Settings-compatible format) ----------

    /// <summary>Applies an accent colour the way Settings writes it (ABGR DWORD + both colourization values).</summary>
    public static void SetAccent(int r, int g, int b)
    {
        // Packs the colour as 0xAABBGGRR with red in the lowest byte, so r=0x10, g=0x20, b=0x30
        // gives 0xFF302010. unchecked lets a pattern with the top bit set become a negative int
        // for the DWord write. Channels are taken as 0–255 and are not masked, so a larger value
        // would spill into the next byte.
        var abgr = unchecked((int)(0xFF000000 | ((uint)b << 16) | ((uint)g << 8) | (uint)r));
        // Same colour with a fixed high byte of 0xC4 instead of 0xFF, so the example above gives
        // 0xC4302010. Both colourization values receive this number.
        var colorization = unchecked((int)(0xC4000000 | ((uint)b << 16) | ((uint)g << 8) | (uint)r));

        // CreateSubKey opens the key, or creates it when it is missing, so the writes also work on
        // a profile where the key has never been set.
        using (var dwm = Registry.CurrentUser.CreateSubKey(DwmKey, writable: true))
        {
            dwm.SetValue("AccentColor", abgr, RegistryValueKind.DWord);
            dwm.SetValue("ColorizationColor", colorization, RegistryValueKind.DWord);
            dwm.SetValue("ColorizationAfterglow", colorization, RegistryValueKind.DWord);
            dwm.SetValue("ColorPrevalence", 1, RegistryValueKind.DWord);
        }
        using (var explorer = Registry.CurrentUser.CreateSubKey(ExplorerAccentKey, writable: true))
        {
            explorer.SetValue("AccentColorMenu", abgr, RegistryValueKind.DWord);
            explorer.SetValue("StartColorMenu", abgr, RegistryValueKind.DWord);
        }
        using (var pers = Registry.CurrentUser.CreateSubKey(PersonalizeKey, writable: true))
        {
            pers.SetValue("ColorPrevalence", 1, RegistryValueKind.DWord);
        }
    }

    /// <summary>The current DWM accent as RGB, or null if not set.</summary>
    public static (int r, int g, int b)? CurrentAccent()
    {
        // Any registry exception is swallowed and reported as null, the same as a missing key or a
        // value that is not a DWord int.
        try
        {
            using (var dwm = Registry.CurrentUser.OpenSubKey(DwmKey))
            {
                if (dwm?.GetValue("AccentColor") is int v)
                {
                    // Reverses SetAccent's packing: v = 0xFF302010, which is negative as an int,
                    // yields (0x10, 0x20, 0x30). The masks drop the sign bits that the arithmetic
                    // shift brings in.
                    return (v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Yields the ops in each tweak's On and Off lists, but only the On lists of choice options.
    /// </summary>
    private static IEnumerable<DebloatOp> Ops(IEnumerable<DebloatTweak> tweaks, IEnumerable<DebloatChoice> choices)
    {
        foreach (var t in tweaks)
        {
            foreach (var op in t.On)
            {
                yield return op;
            }

            foreach (var op in t.Off)
            {
                yield return op;
            }
        }
        foreach (var c in choices)
        {
            foreach (var o in c.Options)
            {
                foreach (var op in o.On)
                {
                    yield return op;
                }
            }
        }
    }

    /// <summary>
    /// Maps the lowercase hive names used by ops and snapshots to registry roots. The match is
    /// case-sensitive, and any other name throws NotSupportedException, which Read and Restore
    /// catch for each value.
    /// </summary>
    internal static RegistryKey Root(string hive) => hive switch
    {
        "hkcu" => Registry.CurrentUser,
        "hklm" => Registry.LocalMachine,
        "hkcr" => Registry.ClassesRoot,
        "hkusers" => Registry.Users,
        _ => throw new System.NotSupportedException("Unsupported registry hive: " + hive),
    };

    /// <summary>
    /// Exists stays false when the key or value is missing, and Restore then deletes the value. A
    /// value of an unsupported kind, or one whose read throws, is kept as present with no payload
    /// kind, so Restore reports it and leaves it alone.
    /// </summary>
    private static StartRegValue Read(string hive, string key, string name)
    {
        var entry = new StartRegValue { Hive = hive, Key = key, Name = name };
        try
        {
            using (var root = Root(hive))
            using (var sk = root.OpenSubKey(key))
            {
                if (sk is null)
                {
                    return entry; // Exists = false
                }
                // DoNotExpandEnvironmentNames keeps %VAR% references literal, so an ExpandString
                // value is stored and later restored unexpanded.
                var raw = sk.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw is null)
                {
                    return entry;
                }
                entry.Exists = true;
                var kind = sk.GetValueKind(name);
                // Kind is kept as the enum name, for example "DWord". Restore switches on these
                // same strings, so the two must stay in step.
                entry.Kind = kind.ToString();
                switch (kind)
                {
                    case RegistryValueKind.DWord:
                        entry.Dword = System.Convert.ToInt32(raw);
                        break;
                    case RegistryValueKind.QWord:
                        entry.Qword = System.Convert.ToInt64(raw);
                        break;
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        entry.Text = raw as string ?? raw.ToString();
                        break;
                    case RegistryValueKind.Binary:
                        entry.Base64 = System.Convert.ToBase64String(raw as byte[] ?? System.Array.Empty<byte>());
                        break;
                    case RegistryValueKind.MultiString:
                        entry.Multi = raw as string[];
                        break;
                    default:
                        break; // unsupported kind: Restore reports it instead of deleting it
                }
            }
        }
        catch
        {
            entry.Exists = true;
            entry.Kind = null;
        }
        return entry;
    }

    /// <summary>
    /// Returns how many entries were written or deleted, plus one message for each entry that
    /// failed. One failing value does not stop the rest.
    /// </summary>
    public static (int restored, List<string> errors) Restore(StartSnapshot snapshot)
    {
        var restored = 0;
        var errors = new List<string>();
        foreach (var v in snapshot.Values)
        {
            try
            {
                using (var root = Root(v.Hive))
                {
                    // An entry captured as absent is deleted to return to that state. If its key
                    // cannot be opened, nothing is deleted, yet the entry still counts as
                    // restored.
                    if (!v.Exists)
                    {
                        using (var sk = root.OpenSubKey(v.Key, writable: true))
                        {
                            sk?.DeleteValue(v.Name, throwOnMissingValue: false);
                            restored++;
                        }
                        continue;
                    }
                    // Present values are written with the kind recorded at capture, under a key
                    // that is created if needed. A missing payload falls back to 0, an empty
                    // string or an empty array.
                    using (var sk = root.CreateSubKey(v.Key, writable: true))
                    {
                        switch (v.Kind)
                        {
                            case "DWord":
                                sk.SetValue(v.Name, v.Dword ?? 0, RegistryValueKind.DWord);
                                break;
                            case "QWord":
                                sk.SetValue(v.Name, v.Qword ?? 0L, RegistryValueKind.QWord);
                                break;
                            case "ExpandString":
                                sk.SetValue(v.Name, v.Text ?? "", RegistryValueKind.ExpandString);
                                break;
                            case "String":
                                sk.SetValue(v.Name, v.Text ?? "", RegistryValueKind.String);
                                break;
                            case "Binary":
                                sk.SetValue(v.Name, System.Convert.FromBase64String(v.Base64 ?? ""), RegistryValueKind.Binary);
                                break;
                            case "MultiString":
                                sk.SetValue(v.Name, v.Multi ?? System.Array.Empty<string>(), RegistryValueKind.MultiString);
                                break;
                            default:
                                errors.Add(v.Key + "\\" + v.Name + ": unsupported value kind");
                                // continue skips the count below, so an unknown Kind string counts
                                // only as an error.
                                continue;
                        }
                        restored++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                errors.Add(v.Key + "\\" + v.Name + ": " + ex.Message);
            }
        }
        return (restored, errors);
    }

    // ---------- persistence ----------

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Output is indented and camelCase. JsonOptions matches names without regard to case, so Load
    /// reads these names back as well as PascalCase ones.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Any failure is swallowed, so callers cannot tell whether the snapshot was stored.
    /// </summary>
    public static void Save(StartSnapshot snapshot)
    {
        try
        {
            AppPaths.Ensure();
            File.WriteAllText(AppPaths.StartSnapshotFile, JsonSerializer.Serialize(snapshot, WriteOptions));
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Returns null both when no snapshot was saved and when the file cannot be read or parsed.
    /// </summary>
    public static StartSnapshot? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.StartSnapshotFile))
            {
                return null;
            }
            return JsonSerializer.Deserialize<StartSnapshot>(File.ReadAllText(AppPaths.StartSnapshotFile), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A file that is already gone is left alone, and errors while deleting are ignored.
    /// </summary>
    public static void ClearSaved()
    {
        try
        {
            if (File.Exists(AppPaths.StartSnapshotFile))
            {
                File.Delete(AppPaths.StartSnapshotFile);
            }
        }
        catch
        {
        }
    }
}
