/*
 * Uninstall attempt outcome: started, finished or cancelled, an optional exit code, and whether
 * the program remains installed.
 */
namespace QuanoNix.Models;

public sealed class UninstallOutcome
{
    public bool Started { get; set; }
    public bool Completed { get; set; }
    public bool Cancelled { get; set; }
    public int? ExitCode { get; set; }
    public bool StillInstalled { get; set; }
    public string Message { get; set; } = "";
}
