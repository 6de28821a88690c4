/*
 * Checks a feed for a newer build, then fetches and launches it. A feed is either a web address or
 * a folder, and ManifestLocation turns it into the path of the update.json manifest. CheckAsync
 * reads and validates that manifest, compares versions and returns an UpdateCheck. FetchAsync
 * takes that UpdateCheck, copies the named package from beside the manifest into a temp folder and
 * compares its SHA-256 with the manifest's. IsInstaller tells whether the local file is an .exe
 * for RunInstaller. CheckAsync turns errors into a Failed result, while FetchAsync throws them.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace QuanoNix.Services;

/// <summary>
/// The outcome of asking the update feed for a newer build.
/// </summary>
public sealed class UpdateCheck
{
    public UpdateStatus Status { get; init; }
    /// <summary>
    /// The 1.0.0 default and the empty strings stay in place for Failed results, which set only
    /// Status and Message.
    /// </summary>
    public Version Latest { get; init; } = new(1, 0, 0);
    public string FileName { get; init; } = "";
    /// <summary>
    /// Empty when the manifest gave no checksum for a plain package, in which case FetchAsync skips
    /// verification.
    /// </summary>
    public string Sha256 { get; init; } = "";
    public string Notes { get; init; } = "";
    public string Message { get; init; } = "";
}

/// <summary>Looks for a newer QuanoNix and, on request, fetches it.</summary>
public static class UpdateService
{
    /// <summary>
    /// Where the tool measures itself against, and where new builds are published. Only used when
    /// the SETUP settings do not name a feed, so a build still knows how to find its successor.
    /// </summary>
    public const string DefaultFeed = "https://updates.example/pctools/";
    /// <summary>The running build — the one every newer feed is measured against.</summary>
    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>The running build's folder.</summary>
    public static string InstallDir { get; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>The feed the SETUP settings point at, or the fallback when they are empty.</summary>
    public static string ResolveFeed(string configured)
    {
        // Blank or whitespace-only settings fall back to DefaultFeed; anything else is trimmed and
        // passed through PathUtil.Expand.
        return string.IsNullOrWhiteSpace(configured) ? DefaultFeed : PathUtil.Expand(configured.Trim());
    }

    /// <summary>
    /// Reads the feed's update file and compares its version with the running build's. Never throws:
    /// a feed that cannot be reached or does not make sense yields a <see cref="UpdateStatus.Failed"/>
    /// result, and the application carries on working. A network feed must be HTTPS, so a package on
    /// its way to running as the signed-in user cannot be swapped in transit.
    /// </summary>
    public static async Task<UpdateCheck> CheckAsync(string feed, CancellationToken ct)
    {
        try
        {
            // Only a plain http feed is refused here; https and folder feeds continue.
            if (IsUrl(feed) && feed.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return Failed("Update feeds must use HTTPS so the download cannot be altered on the way.");

            // The manifest is read as text over HTTP or from disk and bound case-insensitively
            // onto Manifest; malformed JSON or a missing file throws and lands in the catch below.
            var manifest = JsonSerializer.Deserialize<Manifest>(await ReadTextAsync(ManifestLocation(feed), ct), Options);
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                return Failed("The update file does not name a version.");

            // Version.TryParse needs at least major.minor, so a bare 3 is rejected.
            if (!Version.TryParse(manifest.Version.Trim(), out var latest))
                return Failed($"\"{manifest.Version}\" is not a version number.");
            // Either a plain file or an installer must be named; the checksum requirement below
            // applies only to the installer.
            if (string.IsNullOrWhiteSpace(manifest.File) && string.IsNullOrWhiteSpace(manifest.Installer))
                return Failed("The update file does not name a package.");

            if (Normalize(latest) <= Normalize(CurrentVersion))
                return new UpdateCheck { Status = UpdateStatus.UpToDate, Latest = latest, Notes = manifest.Notes };

            // An installer entry wins over a plain file when the manifest names both.
            var installer = !string.IsNullOrWhiteSpace(manifest.Installer);
            if (installer && string.IsNullOrWhiteSpace(manifest.InstallerSha256))
                return Failed("The update file has no SHA-256 for the installer, so it was not offered.");

            return new UpdateCheck
            {
                Status = UpdateStatus.Available,
                Latest = latest,
                FileName = (installer ? manifest.Installer : manifest.File).Trim(),
                Sha256 = (installer ? manifest.InstallerSha256 : manifest.Sha256).Trim(),
                Notes = manifest.Notes,
            };
        }
        catch (Exception e)
        {
            // Any exception, cancellation included, becomes a Failed result carrying its message.
            return Failed(e.Message);
        }
    }

    /// <summary>
    /// Copies the package out of the feed, checks its SHA-256 when the feed named one, and returns
    /// the local path. The copy is refused when it does not match, so a damaged or altered file is
    /// never offered to the shell.
    /// </summary>
    public static async Task<string> FetchAsync(string feed, UpdateCheck check, IProgress<string>? progress, CancellationToken ct)
    {
        // GetFileName drops any directory part the manifest gave, so ../pkg.zip becomes pkg.zip
        // and the copy stays inside the work folder.
        var name = Path.GetFileName(check.FileName);
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("The update package name is not usable.");

        var workDir = Path.Combine(Path.GetTempPath(), "lanrenor-update");
        // The temp folder is shared across runs; an older file of the same name is overwritten.
        Directory.CreateDirectory(workDir);
        var destination = Path.Combine(workDir, name);

        progress?.Report($"Downloading {name}…");
        if (IsUrl(feed))
        {
            // The package URL is resolved against the manifest URL, so a manifest at
            // .../feed/update.json and the name pkg.zip give .../feed/pkg.zip.
            var url = new Uri(new Uri(ManifestLocation(feed)), name).ToString();
            using var http = NewClient(TimeSpan.FromMinutes(10));
            // The whole package is held in memory before it is written, under a ten-minute client
            // timeout.
            await File.WriteAllBytesAsync(destination, await http.GetByteArrayAsync(url, ct), ct);
        }
        else
        {
            // For a folder feed, the package is looked up in the manifest's folder.
            var source = Path.Combine(Path.GetDirectoryName(ManifestLocation(feed)) ?? feed, name);
            if (!File.Exists(source))
                throw new FileNotFoundException($"The update package is not in the feed: {source}", source);
            File.Copy(source, destination, overwrite: true);
        }

        // An empty checksum skips verification; CheckAsync allows that only for plain packages,
        // not for installers.
        if (check.Sha256.Length > 0)
        {
            progress?.Report("Checking the download…");
            var sha = await HashAsync(destination, ct);
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case and
            // accepts either form from the manifest.
            if (!sha.Equals(check.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching copy is deleted before throwing, so it cannot be picked up
                // later.
                File.Delete(destination);
                throw new InvalidOperationException("The package did not match the checksum in the update file.");
            }
        }
        return destination;
    }

    /// <summary>True when the package is a Windows installer to run rather than a zip to unpack.</summary>
    public static bool IsInstaller(string packagePath) =>
        packagePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the downloaded installer over this build's folder. The installer replaces the files in
    /// place and brings the shortcuts, so the library and settings in DATA are not touched.
    /// </summary>
    public static string RunInstaller(string packagePath)
    {
        // InstallDir has no trailing separator, so the closing quote after it is not preceded by a
        // backslash. The installer is started through the shell and is not waited for.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(packagePath, $"/update /dir \"{InstallDir}\"")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(packagePath) ?? Path.GetTempPath(),
        });
        return packagePath;
    }

    private static UpdateCheck Failed(string message) => new() { Status = UpdateStatus.Failed, Message = message };

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static bool IsUrl(string feed) =>
        feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The manifest next to a feed root, or the feed itself when it already names the file.</summary>
    private static string ManifestLocation(string feed)
    {
        var trimmed = feed.Trim().TrimEnd('/', '\\');
        if (trimmed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return trimmed;
        return IsUrl(trimmed) ? trimmed + "/update.json" : Path.Combine(trimmed, "update.json");
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        // ToString(3) sends only major.minor.build.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuanoNix/" + CurrentVersion.ToString(3));
        return http;
    }

    private static async Task<string> ReadTextAsync(string location, CancellationToken ct)
    {
        if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            using var http = NewClient(TimeSpan.FromSeconds(30));
            return await http.GetStringAsync(location, ct);
        }
        // A missing local file throws, and CheckAsync turns that into its Failed message.
        if (!File.Exists(location)) throw new FileNotFoundException($"There is no update file at {location}.", location);
        return await File.ReadAllTextAsync(location, ct);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>
    /// Names match case-insensitively, so Sha256, sha256 or SHA256 in update.json all bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private sealed class Manifest
    {
        public string Version { get; set; } = "";
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Installer { get; set; } = "";
        public string InstallerSha256 { get; set; } = "";
        public string Notes { get; set; } = "";
    }
}
