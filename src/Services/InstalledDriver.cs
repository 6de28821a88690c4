/*
 * Holds one driver's details together with Windows' problem code for its device. The code drives
 * HasProblem and the wording of Status.
 */
using System;

namespace QuanoNix.Services
{
    /// <summary>
    /// One piece of driver software installed on this PC, with the state Windows reports
    /// for its device.
    /// </summary>
    public sealed record InstalledDriver(string Device, string Version, string Date, string Manufacturer,
                                         string DriverClass, string HardwareId)
    {
        public string InfName { get; init; } = "";      // the driver's file name, e.g. oem8.inf
        public string Provider { get; init; } = "";     // who published it
        public string DeviceId { get; init; } = "";
        /// <summary>
        /// Status uses fixed text for the listed codes. Any other nonzero code, such as 22, reads
        /// "Problem (code 22)", and zero reads "Windows built-in" or "OK" depending on IsInbox.
        /// </summary>
        public int ProblemCode { get; init; }           // 0 = fine. Windows' CM_PROB_* number otherwise.

        /// <summary>
        /// IsInbox needs both a Microsoft provider and an INF name not starting with "oem". So a
        /// Microsoft provider with oem8.inf reports "OK", not built-in.
        /// </summary>
        public bool HasProblem => ProblemCode != 0;

        /// <summary>Windows shipping its own driver.</summary>
        public bool IsInbox => Provider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                               && !InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase);

        /// <summary>Plain-English line — lead with what happened, not the number.</summary>
        public string Status => ProblemCode switch
        {
            0  => IsInbox ? "Windows built-in" : "OK",
            28 => "No driver installed",
            1 or 18 => "Needs reinstall",
            10 => "Cannot start",
            31 => "Not working",
            39 or 41 => "Driver damaged",
            43 => "Device reported a problem",
            _  => "Problem (code " + ProblemCode + ")"
        };
    }
}
