/*
 * Finds files with identical contents under a set of root folders and returns them grouped into
 * numbered sets. ScanAsync first walks the roots into a dictionary keyed by file size and drops
 * any size held by only one file. It then passes each remaining size group through
 * GroupByHashAsync, first on the opening 64 KB and then, for sizes above that, on the whole file.
 * Each hash bucket that survives becomes one set, with the newest copy left unchecked. IsProtected
 * filters the walk and is also called by the shredder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace QuanoNix.Services
{
    /// <summary>One file found to be a copy of another. Bindable so the page can show check marks.</summary>
    public sealed class DuplicateFile : INotifyPropertyChanged
    {
        public int Set { get; init; }              // files sharing a Set are identical copies
        public string FullPath { get; init; } = "";
        public long Size { get; init; }
        public DateTime Modified { get; init; }

        private bool _isChecked;
        public event PropertyChangedEventHandler? PropertyChanged;

        public string SizeText => PathUtil.FormatSize(Size);
        public string ModifiedText => Modified.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so assigning the same value
        /// again sends no notification.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { if (_isChecked != value) { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } } }
    }

    /// <summary>
    /// Finds files that are exact copies of each other, based on their contents.
    ///
    /// Three checks decide it: same size, same opening piece, same whole-file fingerprint.
    /// The middle check is a shortcut — most files look completely different after the first
    /// 64 kilobytes, so it weeds those out without reading the whole file. What survives
    /// gets read fully. Sizes that turn out unique are skipped early, so this stays quick on
    /// big folders instead of reading everything.
    /// </summary>
    public static class DuplicateFinderService
    {
        /// <summary>
        /// Serves three purposes: the length of the quick-check read, the FileStream buffer size,
        /// and the cutoff at or below which the quick check already covers the whole file.
        /// </summary>
        private const int PartialBytes = 64 * 1024;

        public static async Task<List<DuplicateFile>> ScanAsync(IReadOnlyList<string> roots, long minBytes,
            IProgress<string>? progress, CancellationToken ct)
        {
            // 1. Collect candidates by size. Missing or unreadable places are skipped.
            var bySize = new Dictionary<long, List<string>>();
            // Compares paths case-insensitively, so a file reached through roots that differ only
            // in letter case is counted once.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reparse points are skipped, so links and junctions are never followed into other
            // trees, and folders that deny access are passed over instead of throwing.
            var walk = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline,
                ReturnSpecialDirectories = false
            };
            int found = 0;
            foreach (var root in roots)
            {
                // An error while walking one root ends only that root. Files it already added stay
                // in bySize, and cancellation still propagates to the caller.
                try
                {
                    foreach (var f in Directory.EnumerateFiles(root, "*", walk))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (IsProtected(f) || !seenPaths.Add(f)) continue;   // protected path, or already gathered from an overlapping root
                        // A file that vanishes or cannot be examined between listing and this
                        // point is dropped silently and does not count toward progress.
                        try
                        {
                            var fi = new FileInfo(f);
                            // Skip files that live only online: reading them back would pull the
                            // whole file down from the cloud.
                            if (fi.Length < minBytes || (fi.Attributes & (FileAttributes)0x400000) != 0) continue;  // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
                            if (!bySize.TryGetValue(fi.Length, out var list)) { list = new List<string>(); bySize[fi.Length] = list; }
                            list.Add(f);
                        }
                        catch { continue; }
                        // Reports progress once every 1,024 listed files.
                        if ((++found & 1023) == 0) progress?.Report($"Listed {found:N0} files…");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { progress?.Report($"Could not read {root}: {ex.Message}"); }
            }

            // 2. Any size with only one file can't have a copy. Then compare.
            var candidates = bySize.Where(p => p.Value.Count > 1).ToList();
            var results = new List<DuplicateFile>();
            // Set numbers start at 1 and keep rising across all sizes, so each number is unique in
            // the result.
            int nextSet = 0;
            int checkedSizes = 0;
            foreach (var group in candidates)
            {
                ct.ThrowIfCancellationRequested();
                if ((++checkedSizes & 31) == 0)
                    progress?.Report($"Comparing contents… {checkedSizes:N0} of {candidates.Count:N0}");

                // Quick check: first 64 KB must match too.
                var byPart = await GroupByHashAsync(group.Value, PartialBytes, ct);
                // Worked example: for a 40,000-byte group, the quick read takes all 40,000 bytes,
                // so its buckets are final. For a 1 MB group, each bucket is read again in full
                // and may split further.
                foreach (var part in byPart)
                {
                    // A file smaller than 64 KB would be read in full twice for nothing.
                    List<List<string>> realGroups = group.Key <= PartialBytes
                        ? new List<List<string>> { part }
                        : await GroupByHashAsync(part, long.MaxValue, ct);   // whole file

                    foreach (var real in realGroups)
                    {
                        var set = ++nextSet;
                        // Keep the newest copy; mark the rest for removal.
                        var files = real.Select(f => new DuplicateFile { Set = set, FullPath = f, Size = group.Key, Modified = File.GetLastWriteTime(f) })
                                        .OrderByDescending(d => d.Modified).ToList();
                        // After sorting newest first, index 0 stays unchecked and every later copy
                        // is checked. Files with equal times keep their listed order, because
                        // OrderByDescending is stable.
                        for (int i = 1; i < files.Count; i++) files[i].IsChecked = true;
                        results.AddRange(files);
                    }
                }
            }

            // Files that could not be read while hashing are absent here, and a group left with
            // one readable file produces no set.
            return results;
        }

        /// <summary>
        /// Reads each file in the group (first <paramref name="limit"/> bytes, or the whole file)
        /// and buckets them by SHA-256.
        /// </summary>
        private static async Task<List<List<string>>> GroupByHashAsync(List<string> files, long limit, CancellationToken ct)
        {
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                string hash;
                try
                {
                    // Open with generous sharing so a file in use elsewhere can still be read.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, PartialBytes, useAsync: true);
                    // long.MaxValue means the whole file is streamed into SHA-256 without being
                    // held in memory.
                    if (limit == long.MaxValue)
                        hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                    else
                    {
                        // Allocates limit bytes, so limit must be small, such as PartialBytes.
                        // ReadAtLeastAsync reads until the buffer is full or the file ends, and
                        // only the bytes actually read are hashed.
                        var buf = new byte[limit];
                        int read = await stream.ReadAtLeastAsync(buf, buf.Length, throwOnEndOfStream: false, ct);
                        hash = Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, read)));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { continue; }   // can't read it — skip it
                if (!groups.TryGetValue(hash, out var list)) { list = new List<string>(); groups[hash] = list; }
                list.Add(file);
            }
            return groups.Values.Where(g => g.Count > 1).ToList();   // a single file can't form a pair
        }

        /// <summary>True if a file lives somewhere Windows itself depends on.</summary>
        public static bool IsProtected(string path)
        {
            // Checks the Windows folder, both Program Files folders, ProgramData, and the user's
            // roaming and local app data. A folder with no path on this system comes back empty
            // and is skipped.
            foreach (var sf in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                                       Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                                       Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                var root = Environment.GetFolderPath(sf);
                if (root.Length > 0 && PathUtil.IsUnder(path, root)) return true;
            }
            return false;
        }
    }
}
