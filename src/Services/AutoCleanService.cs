/*
 * Performs one unattended clean and manages two Task Scheduler tasks that launch this executable:
 * one on a calendar schedule with the auto-clean switch, one at this user's logon with the tray
 * switch. RunNow filters the loaded rules, scans, cleans, stores the totals in settings and
 * appends a line to a log file, which ReadLastResult reads back. The scheduling methods build task
 * XML and hand it to TaskSchedulerHelper on a thread-pool thread, so UI callers can await them
 * without blocking.
 */
namespace QuanoNix.Services;

using System.Globalization;
using System.Security;
using QuanoNix.Models;

/// <summary>
/// Runs a Smart Clean pass without showing the UI. Used by the "--autoclean" switch that the
/// scheduled task uses. Skips advanced rules, Recycle Bin rules and privacy rules.
/// </summary>
public static class AutoCleanService
{
    public const string Argument = "--autoclean";
    public const string TrayArgument = "--tray";
    private const string TaskName = "QuanoNix Auto Clean";
    private const string TrayTaskName = "QuanoNix Tray";

    public static string LogFile => Path.Combine(AppPaths.DataDir, "autoclean.log");

    /// <summary>Runs one clean pass synchronously. Returns after the work is done.</summary>
    public static void RunNow()
    {
        try
        {
            var s = App.Settings.Current;

            // Only simple, low-risk rules that the customer has switched on.
            var active = App.Rules.Rules.Where(r =>
                !r.Advanced && !r.IsRecycleBin && !string.Equals(r.Group, "Privacy", StringComparison.OrdinalIgnoreCase) &&
                s.RuleOn(r)).ToList();

            // Scan with the same knobs the customer used in Smart Clean, so a group off in the
            // picker is off here too.
            var report = new Scanner().Scan(active, s.Exclusions, null, CancellationToken.None);

            // The scan's roots map is copied into a new case-insensitive dictionary, so the
            // cleaner compares path keys ignoring case and does not receive the report's own map.
            var result = new Cleaner().Clean(report.Items, s.DeleteToRecycleBin, null, CancellationToken.None,
                new Dictionary<string, int>(report.Roots, StringComparer.OrdinalIgnoreCase), s.Exclusions);

            s.LastFreedBytes = result.FreedBytes;
            s.LastDeletedCount = result.Deleted;
            s.LastCleanUtc = DateTime.UtcNow;
            App.Settings.Save();
            Log($"Cleaned {result.Deleted:N0} files and freed {PathUtil.FormatSize(result.FreedBytes)}.");
        }
        catch (Exception ex)
        {
            // Any exception from filtering, scanning, cleaning or saving ends the pass here and is
            // logged instead of thrown, so the caller goes on to shut down normally.
            Log("Auto clean failed: " + ex.Message);
        }
    }

    private static void Log(string message)
    {
        // Lines use local time to the minute, then two spaces, then the message. Write failures
        // are ignored, so logging never stops a clean.
        try { File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + message + Environment.NewLine); }
        catch { /* non-critical */ }
    }

    /// <summary>The most recent auto-clean result line, or "" when there is none.</summary>
    public static string ReadLastResult()
    {
        // Returns the last log line, which can be a failure line as well as a result line.
        try { return File.Exists(LogFile) ? File.ReadLines(LogFile).LastOrDefault() ?? "" : ""; }
        catch { return ""; }
    }

    public static Task<bool> IsScheduledAsync() => Task.Run(() => TaskSchedulerHelper.Exists(TaskName));

    public static Task<(bool ok, string error)> ScheduleAsync(string schedule, string time)
    {
        // schedule: the Automation page's Tag, "daily" | "weekdays" | "weekly"; time: "HH:mm"
        var start = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T" + time + ":00";
        // "weekdays" runs Monday to Friday; "monthly" runs on day 1 of all twelve months; anything
        // else, "weekly" included, runs weekly on Sunday.
        var recurrence = schedule switch
        {
            "daily" => "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>",
            "weekdays" => "<ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek><Monday/><Tuesday/><Wednesday/><Thursday/><Friday/></DaysOfWeek></ScheduleByWeek>",
            "monthly" => "<ScheduleByMonth><DaysOfMonth><Day>1</Day></DaysOfMonth>" +
                         "<Months><January/><February/><March/><April/><May/><June/><July/><August/><September/><October/><November/><December/></Months></ScheduleByMonth>",
            _ => "<ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek><Sunday/></DaysOfWeek></ScheduleByWeek>",
        };
        var trigger = $"<CalendarTrigger><StartBoundary>{start}</StartBoundary>{recurrence}</CalendarTrigger>";
        return RegisterAsync(TaskName, trigger, Argument);
    }

    public static Task<bool> RemoveAsync() => Task.Run(() => TaskSchedulerHelper.Delete(TaskName));

    /// <summary>Start Lanrenor Essentials minimised to the tray when this user signs in.</summary>
    public static Task<bool> IsTrayAtLogonAsync() => Task.Run(() => TaskSchedulerHelper.Exists(TrayTaskName));

    public static Task<(bool ok, string error)> SetTrayAtLogonAsync(bool on)
    {
        // Turning it off only deletes the task: the bool is the delete result and the error text
        // is always empty.
        if (!on) return Task.Run<(bool, string)>(() => (TaskSchedulerHelper.Delete(TrayTaskName), ""));

        // A per-user logon trigger: runs only after this specific user signs in.
        var trigger = "<LogonTrigger><UserId>" + SecurityElement.Escape(CurrentUser) + "</UserId></LogonTrigger>";
        return RegisterAsync(TrayTaskName, trigger, TrayArgument);
    }

    private static string CurrentUser => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>Registers a task that runs Lanrenor Essentials as the signed-in user, elevated.</summary>
    private static Task<(bool ok, string error)> RegisterAsync(string name, string trigger, string argument)
    {
        // Runs as the signed-in user (interactive token), with the highest rights the user can use.
        var xml = $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>{{trigger}}</Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{{SecurityElement.Escape(CurrentUser)}}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{{SecurityElement.Escape(AdminLaunch.ExePath)}}</Command>
                  <Arguments>{{argument}}</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
        // In the XML, IgnoreNew drops a start while a run is still going, StartWhenAvailable runs
        // a start that was missed, and PT0S removes the time limit. The user and executable path
        // are escaped, but trigger and argument are inserted as given, so callers pass only
        // prebuilt XML and constant switches.
        return Task.Run(() =>
        {
            // A registration error comes back as its message with ok set to false rather than as
            // an exception.
            try { TaskSchedulerHelper.Register(name, xml); return (true, ""); }
            catch (Exception ex) { return (false, ex.Message); }
        });
    }
}
