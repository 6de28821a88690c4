/*
 * Appends driver-scan and install messages to one text file in the app's data folder, holding a
 * shared lock for each write and ignoring any I/O error. Start opens a run with a dated header
 * that carries the app version, and it is the only place the file is rotated.
 */
using System.IO;

namespace QuanoNix.Services;

/// <summary>
/// Log of driver scans and installs, kept in the app's data folder so every question afterwards about
/// what happened has one place to look.
/// </summary>
public static class DriverLog
{
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>The log file itself.</summary>
    public static string FilePath => Path.Combine(AppPaths.DataDir, "driver-updates.log");

    /// <summary>Marks a fresh scan or install pass; a run is separated by a blank line.</summary>
    public static void Start(string headline)
    {
        try
        {
            lock (Gate)
            {
                AppPaths.Ensure();
                // Why the cap: the log accrues over time. Once it passes the limit it is rotated to a single
                // ".1" file, replacing any previous one.
                FileInfo fi = new(FilePath);
                // Size is checked only when a run starts, so lines written during a run can push
                // the file past 2 MiB until the next Start.
                if (fi.Exists && fi.Length > MaxBytes) File.Move(FilePath, FilePath + ".1", overwrite: true);
                File.AppendAllText(FilePath,
                    $"{Environment.NewLine}=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {headline}  (v{Version()}) ==={Environment.NewLine}");
            }
        }
        catch
        {
            // Why silent: logging must never be the reason a machine's drivers were not found.
        }
    }

    /// <summary>Appends one time-stamped line.</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                AppPaths.Ensure();
                File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch { /* same rule as Start */ }
    }

    private static string Version() => typeof(DriverLog).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static readonly object Gate = new();
}
