/*
 * Creates a System Restore point through WMI (root\default:SystemRestore). When minimumHours is
 * above zero and a restore point newer than that already exists, none is made and that one counts.
 */
using System.Management;

namespace QuanoNix.Core;

public static class RestorePoint
{
    /// <summary>
    /// Restore point type and event type values passed to CreateRestorePoint; ApplicationInstall
    /// and ModifySettings are the two types this method picks between.
    /// </summary>
    private const int ApplicationInstall = 0, ModifySettings = 12, BeginSystemChange = 100;

    public static (bool Ok, string Message) Create(string description, int minimumHours = 0)
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            // Zero or a negative value skips the search, so a new point is always requested.
            if (minimumHours > 0)
            {
                using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT CreationTime FROM SystemRestore"));
                foreach (ManagementObject point in searcher.Get())
                {
                    // CreationTime arrives as a WMI datetime string; the converter turns it into a
                    // local DateTime so it can be compared with DateTime.Now.
                    var made = ManagementDateTimeConverter.ToDateTime((string)point["CreationTime"]);
                    // With minimumHours 24, a point made 3 hours ago gives 3h < 24h, so the first
                    // such point found ends the call as a success.
                    if (DateTime.Now - made < TimeSpan.FromHours(minimumHours))
                        return (true, $"A restore point from {made:g} is recent enough; no new one was needed.");
                }
            }

            using var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            using var args = restore.GetMethodParameters("CreateRestorePoint");
            args["Description"] = description;
            args["RestorePointType"] = description.Contains("driver", StringComparison.OrdinalIgnoreCase) ? ApplicationInstall : ModifySettings;
            args["EventType"] = BeginSystemChange;
            using var result = restore.InvokeMethod("CreateRestorePoint", args, null);
            // Only ReturnValue 0 counts as created; any other code is passed back in the message.
            uint code = Convert.ToUInt32(result["ReturnValue"]);
            return code == 0
                ? (true, "Restore point created.")
                : (false, $"Windows could not create a restore point (code {code}). Is System Protection on for drive C:?");
        }
        catch (Exception ex)
        {
            return (false, "Could not create a restore point: " + ex.Message);
        }
    }
}
