/*
 * Measures how much disk space each entry directly inside a chosen folder uses, and returns the
 * entries largest first with each one's share of the total. Analyze lists the folder's children,
 * sizes files by their length and sizes folders through GetDirectorySize, which walks the subtree
 * with an explicit stack instead of recursion. Both methods check the cancellation token as they
 * go and leave out anything they cannot read rather than failing.
 */
using System.IO;
using QuanoNix.Models;

namespace QuanoNix.Services;

/// <summary>Disk space analysis for the Disk Analyzer tab.</summary>
/// <remarks>
/// Each immediate child of a root folder is measured — files directly, directories recursively — and the
/// result is sorted largest-first so the user sees straight away what is eating the disk.
/// Only one level deep is expanded at a time; the UI lets the user drill into a folder to analyze it in turn.
/// </remarks>
public static class DiskAnalyzerService
{
    /// <summary>Measures a folder and its immediate children, sorted largest first.</summary>
    public static List<DirEntry> Analyze(string root, CancellationToken ct, IProgress<string>? progress)
    {
        var rows = new List<DirEntry>();
        // A blank or missing root returns an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return rows;

        // A folder that cannot be listed yields an empty result; a broken entry inside it must never
        // sink the whole scan.
        IEnumerable<string> children;
        try { children = Directory.EnumerateFileSystemEntries(root); }
        catch { return rows; }

        foreach (var child in children)
        {
            // Checked before each child is measured; a cancel here throws
            // OperationCanceledException out of Analyze.
            ct.ThrowIfCancellationRequested();
            try
            {
                // An entry that is now neither an existing directory nor an existing file, such as
                // one deleted since the listing, matches neither branch and is left out. So is a
                // junction or directory symlink, which GetDirectorySize would otherwise follow.
                if (Directory.Exists(child) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                {
                    progress?.Report($"Measuring {Path.GetFileName(child)}…");
                    long size = GetDirectorySize(child, ct);
                    rows.Add(new DirEntry { Path = child, Name = Path.GetFileName(child), IsDirectory = true, Size = size });
                }
                else if (File.Exists(child))
                {
                    rows.Add(new DirEntry { Path = child, Name = Path.GetFileName(child), IsDirectory = false, Size = new FileInfo(child).Length });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* unmeasurable entry — leave it out rather than guess */ }
        }

        // Percentages are shares of the measured rows only. Example: sizes 300 and 100 give a
        // total of 400, so 75.0 and 25.0. If every size is 0, each row gets 0.0 instead of
        // dividing by zero.
        long total = rows.Sum(r => r.Size);
        foreach (var row in rows)
            row.Percent = total > 0 ? row.Size * 100.0 / total : 0.0;

        return rows.OrderByDescending(r => r.Size).ToList();
    }

    /// <summary>Iterative total size of all files under root. Unreadable directories and
    /// reparse points (junctions, symlinks) are skipped rather than followed — following a junction could
    /// walk outside the selected root or loop.</summary>
    public static long GetDirectorySize(string root, CancellationToken ct)
    {
        long total = 0L;
        var pending = new Stack<string>();
        // Holds directories still to read; the loop ends when it is empty, so deep trees never
        // deepen the call stack.
        pending.Push(root);
        // IgnoreInaccessible skips entries we are not permitted to read instead of throwing midway through.
        // Reparse points are skipped so junctions/symlinks are never followed; recursion is done manually
        // with the stack above.
        var e = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*", e))
                {
                    try { total += new FileInfo(file).Length; } catch { /* deleted/locked mid-scan — skip */ }
                }
            }
            catch { /* directory disappeared or access denied — skip this branch */ }
            // Subfolders are listed apart from files, so a folder whose files cannot be listed
            // still has its subfolders walked.
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir, "*", e))
                    pending.Push(sub);
            }
            catch { /* unreadable branch — skip */ }
        }
        return total;
    }
}
