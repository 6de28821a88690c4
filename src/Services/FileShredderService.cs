/*
 * Overwrites each listed file with random data for the requested number of passes, truncates it to
 * zero length, renames it to a random name, and deletes it. Files are handled one at a time. Each
 * file ends either counted as done or in the skipped list with a reason, unless cancellation stops
 * the whole run. Protected locations are rejected through DuplicateFinderService.IsProtected, and
 * reparse points are also refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace QuanoNix.Services
{
    /// <summary>
    /// Overwrites files and then deletes them.
    ///
    /// Deleting a file normally just forgets where it lives — the data stays on the disk until
    /// something else happens to use that space, which a scan can recover. Overwriting it first
    /// with random noise is what makes removal actually mean removal.
    /// </summary>
    public static class FileShredderService
    {
        private const int BufferSize = 1024 * 1024;   // 1 MB at a time

        public static (int ok, List<(string file, string reason)> skipped) Shred(IReadOnlyList<string> files, int passes,
                                                                                IProgress<string>? progress,
                                                                                CancellationToken ct = default)
        {
            var skipped = new List<(string, string)>();
            int ok = 0;
            // One buffer is reused for every file, pass and chunk.
            var buffer = new byte[BufferSize];

            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report("Shredding " + Path.GetFileName(file) + "…");

                try
                {
                    // Only some locations make sense to overwrite. Wiping from inside a system
                    // folder breaks Windows itself — refuse that outright.
                    if (DuplicateFinderService.IsProtected(file)) { skipped.Add((file, "system and program folders are protected")); continue; }

                    // Links and junctions point somewhere else. Wiping one would overwrite the
                    // real file it points at. Refuse.
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) { skipped.Add((file, "this is a link or junction, so it was left alone")); continue; }

                    File.SetAttributes(file, FileAttributes.Normal);  // strip read-only so it can be written
                    // The length is read once, so every pass writes exactly the original size.
                    long length = new FileInfo(file).Length;

                    // Several passes of random data over the file, then collapse its length to
                    // zero before the final unlink (so size reads 0).
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        for (int pass = 0; pass < passes; pass++)
                        {
                            // Each pass starts again from offset 0, over the same bytes the
                            // previous pass wrote.
                            stream.Position = 0;
                            long remaining = length;
                            while (remaining > 0)
                            {
                                // Cancelling mid-file leaves that file on disk, partly overwritten
                                // and not renamed.
                                ct.ThrowIfCancellationRequested();
                                // Worked example: a 2.5 MB file is written as chunks of 1 MB, 1 MB
                                // and 0.5 MB.
                                int chunk = (int)Math.Min(remaining, BufferSize);
                                RandomNumberGenerator.Fill(buffer.AsSpan(0, chunk));
                                stream.Write(buffer, 0, chunk);
                                remaining -= chunk;
                            }
                            // Each pass is forced to disk before the next one starts overwriting
                            // it.
                            stream.Flush(flushToDisk: true);
                        }
                        stream.SetLength(0);
                    }

                    // Rename first to a random name so even the directory entry gives no clue.
                    string tombstone = Path.Combine(Path.GetDirectoryName(file) ?? "", Path.GetRandomFileName());
                    // The file is renamed inside its own folder first, then deleted under the
                    // random name.
                    File.Move(file, tombstone);
                    File.Delete(tombstone);
                    ok++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { skipped.Add((file, ex.Message)); }
            }

            // ok counts files fully deleted; skipped holds every refusal or exception message.
            return (ok, skipped);
        }
    }
}
