/*
 * Each public method opens its own Task Scheduler connection through Connect, then looks up a
 * folder and works on a task by name through late-bound calls. Exists, Delete and SetEnabled first
 * pass their path through Split. Register uses the root folder and passes the name through
 * unchanged. No connection or other state is kept between calls.
 */
using System;

namespace QuanoNix.Services;

/// <summary>
/// Windows Task Scheduler automation — a native replacement for schtasks.exe.
///
/// This drives the Task Scheduler 2.0 COM object (Schedule.Service) in-process,
/// so reading, registering, toggling and deleting tasks run with no process
/// creation at all.
///
/// Tasks are driven by late binding (a COM IDispatch object). Exists, Delete and
/// SetEnabled are wrapped: any failure makes the method report the task as
/// absent / not applied. Register throws on failure.
/// </summary>
public static class TaskSchedulerHelper
{
    // TaskCreation.CreateOrUpdate, LogonType.InteractiveToken.
    private const int CreateOrUpdate = 6;
    private const int InteractiveToken = 3;

    private static dynamic Connect()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, so that case becomes a
        // clear exception instead of a failure inside CreateInstance.
        dynamic root = Activator.CreateInstance(
            Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler is not available."))!;
        // With no arguments this connects to the local machine as the current user, and it must
        // come before any GetFolder call on the service object.
        root.Connect();
        return root;
    }

    /// <summary>Splits a "\Folder\TaskName" path into its folder and name parts.</summary>
    private static (string folder, string name) Split(string path)
    {
        // For "Foo\Bar" this gives "\Foo\Bar", last is 4, folder "\Foo" and name "Bar". For "Task"
        // it gives "\Task", last is 0, folder "\" and name "Task".
        var trimmed = path.StartsWith(@"\", StringComparison.Ordinal) ? path : @"\" + path;
        var last = trimmed.LastIndexOf('\\');
        var folder = last == 0 ? @"\" : trimmed[..last];
        return (folder, trimmed[(last + 1)..]);
    }

    /// <summary>True when the task exists. Failure (missing task, no COM) returns false.</summary>
    public static bool Exists(string path)
    {
        try
        {
            var (folder, name) = Split(path);
            // A missing task or folder makes GetFolder or GetTask throw, which lands in the catch
            // below.
            dynamic task = Connect().GetFolder(folder).GetTask(name);
            return task != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registers (creates or overwrites) <paramref name="name"/> in the root
    /// folder from a full XML task definition. Throws on failure.
    /// </summary>
    public static void Register(string name, string xml)
    {
        // Unlike the other methods there is no try here, so COM errors, such as invalid XML, reach
        // the caller.
        dynamic folder = Connect().GetFolder(@"\");
        // RegisterTask(path, xmlText, flags, userId, password, logonType, sddl)
        folder.RegisterTask(name, xml, CreateOrUpdate, null, null, InteractiveToken, null);
    }

    /// <summary>Deletes the task. Returns false if it didn't exist or the delete failed.</summary>
    public static bool Delete(string path)
    {
        try
        {
            // The second argument of DeleteTask is reserved and passed as 0.
            var (folder, name) = Split(path);
            Connect().GetFolder(folder).DeleteTask(name, 0);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Enables or disables the task. Returns false if the task is missing or the change failed.</summary>
    public static bool SetEnabled(string path, bool enabled)
    {
        try
        {
            var (folder, name) = Split(path);
            dynamic task = Connect().GetFolder(folder).GetTask(name);
            // Assigning Enabled on the registered task applies the change without registering the
            // task again.
            task.Enabled = enabled;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
