/*
 * Installs Microsoft Update Catalog drivers: Download fetches each item's cabinet through
 * CatalogService and unpacks it into a temporary folder, Install adds and installs the unpacked
 * INF files with pnputil. Every item ends with an InstallResult the way DriverUpdateService sets it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace QuanoNix.Services;

public static class CatalogInstaller
{
    /// <summary>
    /// Captures the INF name pnputil prints for an added driver, e.g. "Published Name: oem42.inf"
    /// gives oem42.inf.
    /// </summary>
    private static readonly Regex PublishedName = new(@"Published Name:\s*(oem\d+\.inf)", RegexOptions.IgnoreCase);

    /// <summary>Unpacked packages ready to install; disposing deletes the temporary folder.</summary>
    public sealed class Batch : IDisposable
    {
        /// <summary>
        /// A fresh GUID for each batch keeps two batches from sharing a folder.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "QuanoNix-drivers-" + Guid.NewGuid().ToString("N"));
        public List<(DriverUpdateItem Item, string Folder)> Packages { get; } = new();
        public int Count => Packages.Count;

        public void Dispose()
        {
            // Cleanup errors are swallowed, so a file that cannot be deleted leaves the folder
            // behind instead of throwing from Dispose.
            try { if (Directory.Exists(Root)) Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Items rejected here never reach Packages. Each one gets a failed InstallResult through Fail,
    /// and one item's error does not stop the rest.
    /// </summary>
    public static Batch Download(IReadOnlyList<DriverUpdateItem> items, Action<string> log)
    {
        var batch = new Batch();
        Directory.CreateDirectory(batch.Root);
        foreach (var item in items)
        {
            try
            {
                var url = CatalogService.GetDownloadUrl(item.UpdateId);
                if (url == null) { Fail(item, "the Catalog offers no download for it", log); continue; }

                // The folder and cabinet are named after the number of packages accepted so far,
                // e.g. 0 and 0.cab before any has been accepted.
                var folder = Path.Combine(batch.Root, batch.Count.ToString());
                Directory.CreateDirectory(folder);
                var cab = Path.Combine(batch.Root, batch.Count + ".cab");
                log("Downloading: " + item.Title);
                CatalogService.Download(url, cab);
                if (!CatalogService.IsCabinet(cab)) { Fail(item, "the download is not a driver package", log); continue; }

                // A nonzero expand.exe exit code rejects the item, and so does an unpack that has
                // no INF file anywhere below the folder.
                if (Run("expand.exe", ["-F:*", cab, folder], out _) != 0 || !Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).Any())
                {
                    Fail(item, "the package could not be unpacked", log);
                    continue;
                }
                batch.Packages.Add((item, folder));
            }
            catch (Exception ex) { Fail(item, "the download failed (" + ex.Message + ")", log); }
        }
        return batch;
    }

    public static (bool allOk, bool reboot, string summary) Install(Batch batch, Action<string> log)
    {
        int done = 0;
        bool reboot = false;
        foreach (var (item, folder) in batch.Packages)
        {
            // 0 installed, 3010 installed and needs a restart; anything else failed.
            var code = Run("pnputil.exe", ["/add-driver", Path.Combine(folder, "*.inf"), "/subdirs", "/install"], out var output);
            // The published INF name is recorded whenever pnputil prints one, even when the exit
            // code counts as a failure.
            var inf = PublishedName.Match(output);
            if (inf.Success) item.InstalledInf = inf.Groups[1].Value;
            if (code == 0 || code == 3010)
            {
                item.InstallResult = code == 3010 ? "reboot" : "installed";
                // One package that needs a restart is enough to set the reboot flag for the whole
                // batch.
                reboot |= code == 3010;
                done++;
                log("Installed: " + item.Title);
            }
            else Fail(item, $"pnputil could not install it (code {code})", log);
        }
        var summary = $"Installed {done:N0} of {batch.Count:N0} Catalog driver(s)." + (reboot ? " Restart Windows to finish." : "");
        // allOk is measured against the packages that reached Install, so items dropped during
        // Download do not count against it; their failure is kept in their InstallResult.
        return (done == batch.Count, reboot, summary);
    }

    private static void Fail(DriverUpdateItem item, string why, Action<string> log)
    {
        item.InstallResult = "failed: " + why;
        log("Failed: " + item.Title + ": " + why);
    }

    private static int Run(string file, string[] args, out string output)
    {
        // Standard output is redirected so pnputil's text can be searched. ReadToEnd drains it
        // before WaitForExit, so the child is not left blocked on a full pipe.
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }
}
