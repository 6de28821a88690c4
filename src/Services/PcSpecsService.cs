/*
 * Gathers machine specifications into section, property and value rows from several sources:
 * registry keys, Environment, a kernel32 memory query, WPF system parameters, DriveInfo and
 * NetworkInformation. Collect runs each section reader in a fixed order through Safely, so a
 * reader that throws yields one "Could not read" row for its section and the later sections still
 * run. Each reader is a lazy iterator, so its code runs only while Safely enumerates it. Registry
 * lookups go through Reg, which turns a missing key or a blank value into the shared Unknown text.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using QuanoNix.Models;

namespace QuanoNix.Services;

public static class PcSpecsService
{
    /// <summary>
    /// Sentinel for absent registry data; OsRows compares against it to detect a missing
    /// DisplayVersion.
    /// </summary>
    private const string Unknown = "Unknown";

    public static List<SpecRow> Collect()
    {
        List<SpecRow> rows = [];
        Safely(rows, "Computer", ComputerRows);
        Safely(rows, "Operating system", OsRows);
        Safely(rows, "Processor", CpuRows);
        Safely(rows, "Memory", MemoryRows);
        Safely(rows, "Graphics", GpuRows);
        Safely(rows, "Display", DisplayRows);
        Safely(rows, "Storage", DiskRows);
        Safely(rows, "Network", NetworkRows);
        return rows;
    }

    /// <summary>
    /// Because read() is a lazy iterator, exceptions surface during the foreach rather than at the
    /// call, so the catch covers them. Rows yielded before the failure stay in the list, and the
    /// error row follows them.
    /// </summary>
    private static void Safely(List<SpecRow> rows, string section, Func<IEnumerable<(string Property, string Value)>> read)
    {
        try
        {
            foreach ((string property, string value) in read())
                rows.Add(new SpecRow(section, property, value));
        }
        catch (Exception ex)
        {
            rows.Add(new SpecRow(section, "Could not read", ex.Message));
        }
    }

    private static IEnumerable<(string, string)> ComputerRows()
    {
        // May be null; Reg then reports Unknown for every BIOS-backed row instead of throwing.
        using RegistryKey? bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        yield return ("Name", Environment.MachineName);
        yield return ("Manufacturer", Reg(bios, "SystemManufacturer"));
        yield return ("Model", Reg(bios, "SystemProductName"));
        yield return ("Motherboard", $"{Reg(bios, "BaseBoardManufacturer")} {Reg(bios, "BaseBoardProduct")}".Trim());
        yield return ("BIOS version", Reg(bios, "BIOSVersion"));
        yield return ("BIOS date", Reg(bios, "BIOSReleaseDate"));
        // TickCount64 is milliseconds since system start.
        yield return ("Uptime", FormatUptime(Environment.TickCount64));
    }

    private static IEnumerable<(string, string)> OsRows()
    {
        using RegistryKey? cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

        // Windows 11 keeps the "Windows 10" product name, so correct it
        // from the build number.
        string product = Reg(cv, "ProductName");
        // An unparsable or missing build becomes 0, which skips the rename. Example: "Windows 10
        // Pro" with build 22631 becomes "Windows 11 Pro".
        int build = int.TryParse(Reg(cv, "CurrentBuild"), out int b) ? b : 0;
        if (build >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
            product = "Windows 11" + product["Windows 10".Length..];

        string display = Reg(cv, "DisplayVersion");
        if (display == Unknown)
            display = Reg(cv, "ReleaseId");

        yield return ("Windows", product);
        yield return ("Version", display);
        yield return ("Build", $"{Reg(cv, "CurrentBuild")}.{Reg(cv, "UBR")}");
        yield return ("Architecture", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());

        // Only a DWORD value matches; it is read as Unix seconds and shown as a local short date,
        // and otherwise the row is left out.
        if (cv?.GetValue("InstallDate") is int installed)
            yield return ("Installed", DateTimeOffset.FromUnixTimeSeconds(installed).LocalDateTime.ToString("d"));
    }

    private static IEnumerable<(string, string)> CpuRows()
    {
        // Reads only the first processor's key; the logical count comes from Environment instead.
        using RegistryKey? cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        yield return ("Name", Reg(cpu, "ProcessorNameString"));
        // Example: a ~MHz DWORD of 3600 gives "3.60 GHz".
        if (cpu?.GetValue("~MHz") is int mhz)
            yield return ("Base speed", $"{mhz / 1000.0:0.00} GHz");
        yield return ("Logical processors", Environment.ProcessorCount.ToString());
    }

    private static IEnumerable<(string, string)> MemoryRows()
    {
        // The API requires dwLength to hold the struct size before the call.
        MemoryStatusEx status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // This throw happens on first enumeration, so Safely turns it into the section's error
        // row.
        if (!GlobalMemoryStatusEx(ref status))
            throw new InvalidOperationException("Windows did not report memory.");

        yield return ("Installed", PathUtil.FormatSize((long)status.ullTotalPhys));
        yield return ("Available now", PathUtil.FormatSize((long)status.ullAvailPhys));
        yield return ("In use", $"{status.dwMemoryLoad}%");
    }

    private static IEnumerable<(string, string)> GpuRows()
    {
        using RegistryKey? gpuClass = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (gpuClass == null)
            yield break;

        // Keeps only four-digit subkeys such as "0000", which skips non-numeric subkeys.
        foreach (string sub in gpuClass.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
        {
            using RegistryKey? adapter = gpuClass.OpenSubKey(sub);
            // Subkeys without a DriverDesc string produce no rows at all.
            if (adapter?.GetValue("DriverDesc") is not string name)
                continue;
            yield return ("Adapter", name.Trim());

            object? memory = adapter.GetValue("HardwareInformation.qwMemorySize");
            // The size may be stored as a QWORD or as binary; four-byte binary is read unsigned,
            // and any other form gives 0, which hides the row.
            long bytes = memory switch
            {
                long l => l,
                byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                _ => 0
            };
            if (bytes > 0)
                yield return ("Video memory", PathUtil.FormatSize(bytes));
            yield return ("Driver version", Reg(adapter, "DriverVersion"));
        }
    }

    private static IEnumerable<(string, string)> DisplayRows()
    {
        // WPF reports these in device-independent units, truncated here, so on a scaled display
        // they differ from the physical pixel count.
        yield return ("Primary resolution", $"{(int)SystemParameters.PrimaryScreenWidth} x {(int)SystemParameters.PrimaryScreenHeight}");
    }

    private static IEnumerable<(string, string)> DiskRows()
    {
        // Skips network drives and drives that are not ready, such as an empty removable drive,
        // whose size properties would throw.
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType != DriveType.Network && d.IsReady))
        {
            string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "" : $" ({drive.VolumeLabel})";
            // "C:\" is shown as "C:", followed by the volume label in parentheses when it is not
            // blank.
            yield return ($"{drive.Name.TrimEnd('\\')}{label}",
                $"{drive.DriveType}, {drive.DriveFormat}, {PathUtil.FormatSize(drive.TotalSize)} total, {PathUtil.FormatSize(drive.AvailableFreeSpace)} free");
        }
    }

    private static IEnumerable<(string, string)> NetworkRows()
    {
        NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface adapter in adapters)
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            // Uses the first IPv4 unicast address; IPv6-only adapters show the fallback text.
            string ip = adapter.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?.Address.ToString() ?? "no IPv4 address";
            // Speed is bits per second, divided with integer division: 1_000_000_000 gives "1000
            // Mbps". Zero or negative speeds omit the part.
            string speed = adapter.Speed > 0 ? $", {adapter.Speed / 1_000_000} Mbps" : "";
            yield return (adapter.Description, $"{adapter.NetworkInterfaceType}, {ip}{speed}");
        }
    }

    private static string Reg(RegistryKey? key, string name)
    {
        string? value = key?.GetValue(name)?.ToString();
        // Non-string values are rendered with ToString, and surrounding whitespace is trimmed.
        return string.IsNullOrWhiteSpace(value) ? Unknown : value.Trim();
    }

    private static string FormatUptime(long milliseconds)
    {
        TimeSpan up = TimeSpan.FromMilliseconds(milliseconds);
        // Example: 90,061,000 ms gives "1 d 1 h 1 min". Under a day the days part is dropped.
        return up.Days > 0 ? $"{up.Days} d {up.Hours} h {up.Minutes} min" : $"{up.Hours} h {up.Minutes} min";
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Field order and types must match the native layout, since the struct is marshalled by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
