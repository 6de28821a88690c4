/*
 * Deletes scanned items, or moves them to the Recycle Bin, counting freed, in-use and failed
 * files, then removes folders left empty under the scanned roots (never a root itself, nor a
 * folder under an exclusion).
 */
using System.Runtime.InteropServices;
using QuanoNix.Models;

namespace QuanoNix.Services;

public sealed class Cleaner
{
    /// <summary>
    /// Win32 error codes for a file that another process holds open or has locked; such files count
    /// as in use, not as failed.
    /// </summary>
    private const int ErrorSharingViolation = 32, ErrorLockViolation = 33;

    public CleanResult Clean(IEnumerable<ScanItem> items, bool toRecycleBin, IProgress<string>? progress,
        CancellationToken ct, IDictionary<string, int>? roots = null, IList<string>? exclusions = null)
    {
        var result = new CleanResult();
        // Exclusions are expanded once up front, and any that expand to an empty string are
        // dropped.
        var excluded = (exclusions ?? []).Select(PathUtil.Expand).Where(e => e.Length > 0).ToList();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // The Recycle Bin entry is a placeholder path, not a file: it empties the whole bin
            // and counts as one deletion.
            if (item.FullPath == Scanner.RecycleBinPath)
            {
                try { result.FreedBytes += EmptyRecycleBin(ct); result.Deleted++; }
                catch (Exception ex) { result.Failed++; result.Errors.Add("Recycle Bin: " + ex.Message); }
                continue;
            }

            progress?.Report(item.FullPath);
            try
            {
                // A file that is already gone is skipped without being counted anywhere.
                if (!File.Exists(item.FullPath)) continue;
                if (toRecycleBin)
                {
                    if (NativeMethods.SendToRecycleBin(item.FullPath)) { result.Recycled++; result.RecycledBytes += item.Size; }
                    else { result.Failed++; result.Errors.Add(item.FullPath); }
                    continue;
                }
                // Clearing the attributes first lets read-only files be deleted.
                File.SetAttributes(item.FullPath, FileAttributes.Normal);
                File.Delete(item.FullPath);
                result.Deleted++;
                result.FreedBytes += item.Size;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation)
            {
                // An HResult of 0x80070020 keeps 32 in its low 16 bits, so a sharing violation
                // lands here and its size is counted as in use.
                result.InUse++;
                result.InUseBytes += item.Size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Failed++;
                result.Errors.Add(item.FullPath + ": " + ex.Message);
            }
        }

        // Only the root paths are used here; their counts are ignored. Empty folders are swept
        // after all deletions, so folders this run emptied are removed too.
        foreach (var root in roots?.Keys ?? Enumerable.Empty<string>())
            if (root != Scanner.RecycleBinPath && Directory.Exists(root))
                result.FoldersRemoved += RemoveEmptyFolders(root, excluded, ct);
        return result;
    }

    /// <summary>Empties every drive's Recycle Bin and returns the bytes it held.</summary>
    public long EmptyRecycleBin(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (bytes, count) = NativeMethods.QueryRecycleBin();
        // An empty bin skips the shell call and reports zero bytes.
        if (count == 0) return 0;
        int hr = SHEmptyRecycleBin(IntPtr.Zero, null, 0x7 /* no confirmation, progress or sound */);
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);
        // The size is measured before emptying, so the returned bytes are what the bin held.
        return bytes;
    }

    private static int RemoveEmptyFolders(string folder, List<string> excluded, CancellationToken ct)
    {
        int removed = 0;
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(folder))
            {
                ct.ThrowIfCancellationRequested();
                // Reparse points such as junctions and symbolic links are neither entered nor
                // deleted, and excluded subtrees are left whole.
                if (new FileInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint)
                    || excluded.Any(e => PathUtil.IsUnder(sub, e))) continue;
                // Children are handled first, so a folder that holds only empty folders becomes
                // empty itself and is removed in the same pass.
                removed += RemoveEmptyFolders(sub, excluded, ct);
                if (!Directory.EnumerateFileSystemEntries(sub).Any())
                {
                    Directory.Delete(sub);
                    removed++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An access or IO error stops the walk of this folder but keeps the count of folders
        // already removed below it.
        return removed;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);
}
