/*
 * Tallies what removing leftovers did, counting files, registry entries, services and tasks,
 * keeping a capped list of error messages and holding two trace path strings.
 */
using System.Collections.Generic;

namespace QuanoNix.Models;

public sealed class TraceRemovalResult
{
    public int FilesRemoved { get; set; }
    public int FilesDeferred { get; set; }  // queued for removal after a reboot — not an error
    public int FilesFailed { get; set; }
    public long BytesRemoved { get; set; }
    public int RegistryRemoved { get; set; }
    public int RegistryFailed { get; set; }
    public int ServicesRemoved { get; set; }
    public int TasksRemoved { get; set; }
    public List<string> Errors { get; } = new();
    public string TraceFile { get; set; } = "";
    public string TraceFolder { get; set; } = "";

    /// <summary>
    /// Deferred files count as problems even though they are not errors, so a pending reboot still
    /// flags the result.
    /// </summary>
    public bool HasProblems => FilesFailed > 0 || RegistryFailed > 0 || Errors.Count > 0 || FilesDeferred > 0;
    public void AddError(string target, string message)
    {
        // Keeps at most 300 messages; for example, the 301st call adds nothing.
        if (Errors.Count < 300) Errors.Add(target + " — " + message);
    }
}
