/*
 * Finds shortcuts (.lnk) on the desktops, in the Start menus and in Quick Launch whose target is
 * gone, and the empty folders there. The target is read from the shortcut's LinkInfo block (the
 * Shell Link file format), so no shell object is needed. A target on a drive that is not present
 * (a USB stick, a network share) is not judged, because it may come back.
 */
using System.Text;

namespace QuanoNix.Services;

public static class BrokenItemsService
{
    public static List<BrokenItem> Scan(IProgress<string>? progress, CancellationToken ct)
    {
        string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
        return Scan(new[]
        {
            (Folder(Environment.SpecialFolder.DesktopDirectory), "Desktop"),
            (Folder(Environment.SpecialFolder.CommonDesktopDirectory), "All users' desktop"),
            (Folder(Environment.SpecialFolder.Programs), "Start menu"),
            (Folder(Environment.SpecialFolder.CommonPrograms), "All users' Start menu"),
            (Path.Combine(Folder(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch"), "Quick Launch"),
        }, progress, ct);
    }

    public static List<BrokenItem> Scan(IEnumerable<(string Folder, string Scope)> places, IProgress<string>? progress, CancellationToken ct)
    {
        var found = new List<BrokenItem>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var (folder, scope) in places)
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            progress?.Report("Checking " + scope + "…");
            foreach (var file in Directory.EnumerateFiles(folder, "*.lnk", options))
            {
                ct.ThrowIfCancellationRequested();
                var target = ReadTarget(file);
                if (target == null) continue;
                var root = Path.GetPathRoot(target);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || File.Exists(target) || Directory.Exists(target)) continue;
                found.Add(new BrokenItem { Kind = "Shortcut", FullPath = file, Scope = scope, Target = target, Detail = "Points at a file that is gone" });
            }
            foreach (var dir in Directory.EnumerateDirectories(folder, "*", options))
            {
                ct.ThrowIfCancellationRequested();
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    found.Add(new BrokenItem { Kind = "Empty folder", FullPath = dir, Scope = scope, Target = dir, Detail = "Holds nothing" });
            }
        }
        return found;
    }

    /// <summary>The local target path of a .lnk file, or null when it has none or cannot be read.</summary>
    private static string? ReadTarget(string file)
    {
        try
        {
            var data = File.ReadAllBytes(file);
            if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C) return null;
            var flags = BitConverter.ToInt32(data, 0x14);
            int at = 0x4C;
            if ((flags & 0x1) != 0) at += 2 + BitConverter.ToUInt16(data, at);      // HasLinkTargetIDList
            if ((flags & 0x2) == 0) return null;                                       // no LinkInfo
            var headerSize = BitConverter.ToInt32(data, at + 4);
            var infoFlags = BitConverter.ToInt32(data, at + 8);
            if ((infoFlags & 0x1) == 0) return null;                                   // no local path
            if (headerSize >= 0x24)
                return Utf16(data, at + BitConverter.ToInt32(data, at + 0x1C)) + Utf16(data, at + BitConverter.ToInt32(data, at + 0x20));
            return Ansi(data, at + BitConverter.ToInt32(data, at + 0x10)) + Ansi(data, at + BitConverter.ToInt32(data, at + 0x18));
        }
        catch { return null; }
    }

    private static string Ansi(byte[] data, int at)
    {
        int end = Array.IndexOf(data, (byte)0, at);
        return Encoding.Latin1.GetString(data, at, end - at);
    }

    private static string Utf16(byte[] data, int at)
    {
        int end = at;
        while (data[end] != 0 || data[end + 1] != 0) end += 2;
        return Encoding.Unicode.GetString(data, at, end - at);
    }
}
