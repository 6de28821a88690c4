/*
 * Drives Windows services through WMI Win32_Service objects. Open builds the object for one
 * service name. Stop and Start invoke the service method, then poll State through WaitFor until
 * the wanted state appears or the wait runs out. SetStartMode and Delete instead read the method's
 * return code. Every public method except State catches all exceptions and returns false.
 */
using System.Management;

namespace QuanoNix.Services;

/// <summary>
/// Controls Windows services through WMI.
/// </summary>
public static class WindowsServices
{
    /// <summary>
    /// Single quotes are removed from the name so it cannot end the quoted key in the WMI object
    /// path.
    /// </summary>
    private static ManagementObject Open(string name) => new($"Win32_Service.Name='{name.Replace("'", "")}'");

    /// <summary>The running state of a service, such as Running, Stopped or Paused.</summary>
    public static string State(string name)
    {
        using var mo = Open(name);
        // Get loads the instance; an unknown service throws here, and State does not catch it.
        mo.Get();
        return mo["State"] as string ?? "";
    }

    /// <summary>Asks a service to stop and waits for it. Returns true when the service is stopped.</summary>
    public static bool Stop(string name, int waitSeconds = 20)
    {
        try
        {
            using var mo = Open(name);
            mo.Get();
            // An already stopped service returns true without StopService being called.
            if (string.Equals(mo["State"] as string, "Stopped", StringComparison.OrdinalIgnoreCase)) return true;
            mo.InvokeMethod("StopService", null);
            return WaitFor(name, "Stopped", waitSeconds);
        }
        catch { return false; }
    }

    /// <summary>Starts a service and waits for it. Returns true when the service is running.</summary>
    public static bool Start(string name, int waitSeconds = 20)
    {
        try
        {
            using var mo = Open(name);
            mo.Get();
            // The StartService return code is not read; success is decided only by seeing Running
            // within the wait.
            mo.InvokeMethod("StartService", null);
            return WaitFor(name, "Running", waitSeconds);
        }
        catch { return false; }
    }

    /// <summary>
    /// Sets a service's start type. <paramref name="mode"/> is one of Automatic, Manual, Disabled.
    /// </summary>
    public static bool SetStartMode(string name, string mode)
    {
        try
        {
            using var mo = Open(name);
            // Win32_Service methods return 0 on success, so any other code is reported as false.
            return Convert.ToUInt32(mo.InvokeMethod("ChangeStartMode", new object[] { mode })) == 0;
        }
        catch { return false; }
    }

    /// <summary>Removes a service.</summary>
    public static bool Delete(string name)
    {
        try
        {
            using var mo = Open(name);
            return Convert.ToUInt32(mo.InvokeMethod("Delete", null)) == 0;
        }
        catch { return false; }
    }

    private static bool WaitFor(string name, string state, int seconds)
    {
        // Polls twice a second, seconds × 2 times: with 5 seconds that is ten checks, about five
        // seconds in all. An exception from State passes to the caller's catch, which returns
        // false.
        for (var i = 0; i < seconds * 2; i++)
        {
            if (string.Equals(State(name), state, StringComparison.OrdinalIgnoreCase)) return true;
            Thread.Sleep(500);
        }
        return false;
    }
}
