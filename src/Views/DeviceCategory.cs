/*
 * Turns a raw PnP class name, plus the device name, into a friendly group title, an icon glyph and
 * a sort order, which DriverRow stores as Category, Glyph and CategoryOrder. Class names are
 * trimmed and upper-cased before matching, so case and surrounding spaces do not matter.
 * IsPlumbing separately names seven classes to leave out of the friendly list. Some of these, such
 * as VOLUME, have no case in Describe and would fall to the generic branch.
 */
using System;

namespace QuanoNix.Views;

/// <summary>
/// Maps raw Windows PnP class names to friendly group names, icons and a sort
/// order.
/// </summary>
public static class DeviceCategory
{
    public static (string Title, string Glyph, int Order) Describe(string? deviceClass, string device)
    {
        string cls = (deviceClass ?? "").Trim().ToUpperInvariant();
        string name = device ?? "";
        // The wireless check is used only for the NET class, where it chooses between two glyphs.
        bool net = name.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Wireless", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("WLAN", StringComparison.OrdinalIgnoreCase) >= 0;

        // Known classes sort 1 to 25, empty and unrecognised classes share 30, and the software
        // classes sort 40 to 42 after them. For example, "volume" becomes "VOLUME", matches no
        // case, and yields ("Volume", order 30).
        return cls switch
        {
            "DISPLAY"          => ("Display adapters", "\uE7F4", 1),
            "MEDIA"            => ("Sound, video and game controllers", "\uE767", 2),
            "AUDIOENDPOINT"    => ("Audio inputs and outputs", name.IndexOf("Microphone", StringComparison.OrdinalIgnoreCase) >= 0 ? "\uE720" : "\uE767", 3),
            "NET"              => ("Network adapters", net ? "\uE701" : "\uE839", 4),
            "BLUETOOTH"        => ("Bluetooth", "\uE702", 5),
            "SYSTEM"           => ("System devices", "\uE977", 6),
            "USB"              => ("Universal Serial Bus controllers", "\uE88E", 7),
            "USBDEVICE"        => ("USB devices", "\uE88E", 8),
            "HDC"              => ("IDE ATA/ATAPI controllers", "\uEDA2", 9),
            "SCSIADAPTER"      => ("Storage controllers", "\uEDA2", 10),
            "DISKDRIVE"        => ("Disk drives", "\uEDA2", 11),
            "CAMERA"           => ("Cameras", "\uE722", 12),
            "IMAGE"            => ("Imaging devices", "\uE722", 13),
            "HIDCLASS"         => ("Human Interface Devices", "\uE765", 14),
            "KEYBOARD"         => ("Keyboards", "\uE765", 15),
            "MOUSE"            => ("Mice and other pointing devices", "\uE962", 16),
            "MONITOR"          => ("Monitors", "\uE7F4", 17),
            "PRINTER" or "PRINTQUEUE" => ("Printers", "\uE749", 18),
            "BIOMETRIC"        => ("Biometric devices", "\uE928", 19),
            "SECURITYDEVICES"  => ("Security devices", "\uE72E", 20),
            "BATTERY"          => ("Batteries", "\uE83F", 21),
            "PROCESSOR"        => ("Processors", "\uE950", 22),
            "FIRMWARE"         => ("Firmware", "\uE950", 23),
            "PORTS"            => ("Ports (COM & LPT)", "\uE950", 24),
            "COMPUTER"         => ("Computer", "\uE977", 25),
            // Software plumbing is listed so it is not silently dropped, but
            // it sorts last.
            "SOFTWARECOMPONENT" => ("Software components", "\uE713", 40),
            "SOFTWAREDEVICE"    => ("Software devices", "\uE713", 41),
            "EXTENSION"         => ("Extensions", "\uE713", 42),
            "" => ("Other devices", "\uE950", 30),
            _ => (Title(cls), "\uE950", 30),
        };
    }

    /// <summary>Windows' own bookkeeping devices, hidden from the friendly list.</summary>
    public static bool IsPlumbing(string? deviceClass)
    {
        // Normalises the class the same way Describe does, so matching ignores case and
        // surrounding spaces.
        string cls = (deviceClass ?? "").Trim().ToUpperInvariant();
        return cls is "VOLUME" or "VOLUMESNAPSHOT" or "SOFTWAREDEVICE" or "LEGACYDRIVER"
            or "SOFTWARECOMPONENT" or "EXTENSION" or "PRINTQUEUE";
    }

    private static string Title(string cls)
    {
        // Guards cls[0] on empty input. Otherwise the first letter is kept and the rest
        // lower-cased, so "NETSERVICE" becomes "Netservice".
        if (cls.Length == 0) return "Other devices";
        // Fall back to a readable form of the raw class name.
        return char.ToUpperInvariant(cls[0]) + cls[1..].ToLowerInvariant();
    }
}
