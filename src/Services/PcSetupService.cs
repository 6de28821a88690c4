/*
 * Builds the New PC Setup view of this machine and acts on it. Scan lists the current user's
 * Windows packages and the registered desktop programs, and runs each through CompiledRules to
 * mark it protected or suggested for removal. It then adds the winget catalog and the service
 * rows, and sorts suggested removals to the top. RemoveAsync and InstallAsync each act on one row
 * taken from that scan, and the setup state and reports are written as JSON. The rules and the
 * catalog are each read once from shipped resources under one shared lock and cached for the life
 * of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuanoNix.Models;
using Windows.Management.Deployment;
using WinAppPackage = Windows.ApplicationModel.Package;
using WinAppPackageSignatureKind = Windows.ApplicationModel.PackageSignatureKind;
using System.Diagnostics;

namespace QuanoNix.Services
{
    /// <summary>
    /// Backs the New PC Setup tab: reads the Windows apps and desktop programs that are installed,
    /// removes the ones that are not wanted, and adds a catalog of useful apps with winget.
    /// </summary>
    /// <remarks>
    /// The safety rules come from the setup-rules.json data file. When it cannot be read, a small
    /// built-in list still protects Windows' own apps.
    /// </remarks>
    public static class PcSetupService
    {
        /// <summary>
        /// Used for the shipped rules, the catalog and the saved state. Property names match
        /// regardless of case, JSON comments are skipped and a trailing comma is accepted, so
        /// hand-edited data files still load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Used for everything written to disk: indented camelCase JSON. It reads back through
        /// JsonOptions because those match names regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>Windows components that must never be removed, even when no rules file is found.</summary>
        private static readonly string[] FallbackProtectStore = new[]
        {
            "Microsoft.WindowsStore", "Microsoft.DesktopAppInstaller", "Microsoft.MicrosoftEdge",
            "Microsoft.Edge", "Microsoft.VCLibs", "Microsoft.UI.Xaml", "Microsoft.WindowsAppRuntime",
            "Microsoft.Services.Store", "Microsoft.NET.Native", "Microsoft.SecHealthUI",
            "Microsoft.Windows.ShellExperienceHost", "Microsoft.Windows.StartMenuExperienceHost",
            "Microsoft.Windows.Search", "Microsoft.AAD.BrokerPlugin"
        };

        /// <summary>
        /// One lock shared by Rules and Catalog, so two threads that scan at once still load each
        /// resource only once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Cached after the first Rules call, including the fallback form built when the rules file
        /// was missing or damaged. It is not reloaded until the process restarts.
        /// </summary>
        private static CompiledRules? _rules;
        /// <summary>
        /// Cached after the first Catalog call. An empty list is cached too, so an unreadable
        /// catalog stays empty for the rest of the process.
        /// </summary>
        private static List<SetupCatalogGroup>? _catalog;

        // ---------------------------------------------------------------------------
        // Scan
        // ---------------------------------------------------------------------------

        /// <summary>Reads everything that is installed on this user's account.</summary>
        public static SetupScan Scan(CancellationToken ct)
        {
            var scan = new SetupScan();
            // Rules are loaded before any app is judged, so Loaded can decide the warning and
            // every row is classified against the same compiled set.
            var rules = Rules();

            if (!rules.Loaded)
            {
                scan.Warning = "The built-in setup rules could not be read, so only Windows' own apps " +
                               "are protected. Reinstall QuanoNix before removing anything.";
            }

            // FindPackages returns an empty list on failure, so a machine where the package query
            // fails still gets a scan of its desktop programs.
            var packages = FindPackages();
            foreach (var package in packages)
            {
                // Cancellation is checked for each package and each program, so a cancelled scan
                // throws OperationCanceledException instead of returning a half-filled result.
                ct.ThrowIfCancellationRequested();
                // StoreApp returns null for framework packages and for any package whose
                // properties throw, so those are left out of the list instead of ending the scan.
                var app = StoreApp(package, rules);
                if (app != null) scan.Apps.Add(app);
            }
            scan.StoreCount = scan.Apps.Count(a => a.Kind == SetupAppKind.Store);

            foreach (var program in UninstallerService.GetInstalledPrograms())
            {
                ct.ThrowIfCancellationRequested();
                scan.Apps.Add(DesktopApp(program, rules));
            }
            scan.DesktopCount = scan.Apps.Count(a => a.Kind == SetupAppKind.Desktop);

            foreach (var group in Catalog()) scan.Catalog.Add(group);

            // The filter matches the sort key below, so the totals describe exactly the rows that
            // appear first in the list.
            scan.SuggestedCount = scan.Apps.Count(a => a.SuggestRemove && !a.IsProtected);
            scan.SuggestedBytes = scan.Apps.Where(a => a.SuggestRemove && !a.IsProtected).Sum(a => a.SizeBytes);

            // Services piggyback on the same scan so the New PC Setup page can ship with a tidy default.
            foreach (var row in ServiceOptimizerService.Scan(null, ct))
            {
                // Only rows whose suggestion text is exactly "Safe to turn off" start ticked.
                // Every other service row is listed but left unselected.
                row.IsSelected = row.Suggestion == "Safe to turn off";
                scan.Services.Add(row);
            }

            // Suggested, unprotected rows get rank 0 and all others rank 1; ties then sort by
            // name, ignoring case. For example, a suggested "Solitaire" comes before a kept
            // "Acrobat", and two kept rows "calc" and "Paint" order as calc, Paint.
            scan.Apps.Sort((a, b) =>
            {
                var ra = a.SuggestRemove && !a.IsProtected ? 0 : 1;
                var rb = b.SuggestRemove && !b.IsProtected ? 0 : 1;
                var order = ra.CompareTo(rb);
                return order != 0
                    ? order
                    : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            return scan;
        }

        private static List<WinAppPackage> FindPackages()
        {
            try
            {
                // An empty user id asks PackageManager for the packages of the current user. A
                // null result or any exception becomes an empty list.
                var packages = new PackageManager().FindPackagesForUser("");
                return packages is not null ? packages.ToList() : new List<WinAppPackage>();
            }
            catch
            {
                return new List<WinAppPackage>();
            }
        }

        private static SetupApp? StoreApp(WinAppPackage package, CompiledRules rules)
        {
            try
            {
                // Framework packages are runtime libraries that other packages depend on, so they
                // are never offered for removal or even listed.
                if (package.IsFramework) return null;

                var packageName = package.Id.Name;

                // Protection is decided first, by the rules and then by the suite's own name
                // prefix. A protected package is never also suggested for removal.
                string? protectReason = rules.ProtectStore(packageName);
                if (protectReason == null && packageName.StartsWith("Lanrenor", StringComparison.OrdinalIgnoreCase))
                    protectReason = "Lanrenor PC Repair app";

                var suggestRemove = false;
                if (protectReason == null)
                {
                    suggestRemove = rules.SuggestRemoveStore(packageName);
                    // A system-signed package is protected only when no rule suggests removing it,
                    // so the rules can still offer a built-in app for removal.
                    if (!suggestRemove && IsSystemPackage(package)) protectReason = "Windows system app";
                }
                var protect = protectReason != null;

                var name = SafeText(() => package.DisplayName);
                // A display name that is blank, or an unresolved "ms-resource:" reference, is
                // replaced with a readable form of the package name.
                if (name.Length == 0 || name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
                    name = Prettify(packageName);
                // If Prettify leaves only whitespace, the raw package name is shown instead, so a
                // row never has a blank name.
                if (name.Trim().Length == 0) name = packageName;

                var publisher = SafeText(() => package.PublisherDisplayName);
                var familyName = package.Id.FamilyName;
                var version = "";

                try
                {
                    var v = package.Id.Version;
                    // Formats all four parts, for example 1.2.3.0. A getter that throws leaves the
                    // version blank instead of dropping the app.
                    version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
                }
                catch
                {
                    // Version is shown as blank and that is fine.
                }

                return new SetupApp
                {
                    Kind = SetupAppKind.Store,
                    Key = "store|" + familyName,
                    Name = name.Trim(),
                    Publisher = publisher.Trim(),
                    Version = version,
                    TypeLabel = SignatureLabel(package),
                    PackageName = packageName,
                    FullName = package.Id.FullName,
                    FamilyName = familyName,
                    IsProtected = protect,
                    ProtectReason = protectReason ?? "",
                    SuggestRemove = suggestRemove
                };
            }
            catch
            {
                return null;
            }
        }

        private static SetupApp DesktopApp(InstalledProgram program, CompiledRules rules)
        {
            // Checks run in a fixed order: rules on the name, rules on the publisher, the Windows
            // folder, then the suite's own programs. The first hit supplies the reason shown.
            var protect = rules.ProtectDesktop(program.Name);
            if (protect == null && program.Publisher.Length > 0) protect = rules.ProtectDesktop(program.Publisher);
            if (protect == null && IsInWindowsFolder(program.InstallLocation)) protect = "Installed in the Windows folder";
            if (protect == null && IsOwnSuite(program)) protect = "Lanrenor PC Repair app";

            var isProtected = protect != null;
            // Removal is suggested only for unprotected programs whose name or publisher matches a
            // remove pattern and no keep pattern.
            var suggest = !isProtected && (rules.SuggestRemoveDesktop(program.Name)
                                           || rules.SuggestRemoveDesktop(program.Publisher));

            return new SetupApp
            {
                Kind = SetupAppKind.Desktop,
                Key = "desktop|" + DesktopKey(program),
                Name = program.Name,
                Publisher = program.Publisher,
                Version = program.Version,
                SizeBytes = program.EstimatedSizeBytes,
                TypeLabel = "Desktop app",
                IsProtected = isProtected,
                ProtectReason = protect ?? "",
                SuggestRemove = suggest,
                Program = program
            };
        }

        private static bool IsInWindowsFolder(string? installLocation)
        {
            // A blank location cannot be placed, so it does not protect the program here.
            if (string.IsNullOrWhiteSpace(installLocation)) return false;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Environment variables in the registered location are expanded before the path test.
            // An empty Windows folder path never matches.
            return windows.Length > 0 && PathUtil.IsUnder(PathUtil.Expand(installLocation), windows);
        }

        private static bool IsOwnSuite(InstalledProgram program)
        {
            // A program counts as the suite's own if its name starts with the suite prefix, its
            // publisher contains it, or its install location lies under this app's folder or an
            // app-named folder in local app data or Program Files.
            if (program.Name.StartsWith("Lanrenor", StringComparison.OrdinalIgnoreCase)) return true;
            if (program.Publisher.IndexOf("Lanrenor", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            var location = PathUtil.Expand(program.InstallLocation);
            // Without a location only the name and publisher tests above can match.
            if (string.IsNullOrWhiteSpace(location)) return false;

            if (PathUtil.IsUnder(location, AppContext.BaseDirectory)) return true;

            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuanoNix");
            if (PathUtil.IsUnder(location, local)) return true;

            var programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuanoNix");
            return PathUtil.IsUnder(location, programFiles);
        }

        private static bool IsSystemPackage(WinAppPackage package)
        {
            try
            {
                // A package that reports its SignatureKind as System counts as a Windows system
                // package.
                return package.SignatureKind == WinAppPackageSignatureKind.System;
            }
            catch
            {
                return true; // If we can't tell, keep it.
            }
        }

        private static string SignatureLabel(WinAppPackage package)
        {
            try
            {
                // Unknown signature kinds, and failures to read the kind, are labelled "Store
                // app".
                return package.SignatureKind switch
                {
                    WinAppPackageSignatureKind.Store => "Store app",
                    WinAppPackageSignatureKind.System => "Windows app",
                    WinAppPackageSignatureKind.Developer => "Developer app",
                    WinAppPackageSignatureKind.Enterprise => "Work app",
                    _ => "Store app"
                };
            }
            catch
            {
                return "Store app";
            }
        }

        /// <summary>Identifies a desktop program independently of which drive it is installed on.</summary>
        public static string DesktopKey(InstalledProgram program)
            => program.Name + "|" + program.Publisher;

        // ---------------------------------------------------------------------------
        // Removing
        // ---------------------------------------------------------------------------

        /// <summary>Removes one installed app, refusing anything that is protected and never throwing.</summary>
        public static async Task<SetupActionOutcome> RemoveAsync(SetupApp app, IProgress<string>? progress, CancellationToken ct)
        {
            var outcome = new SetupActionOutcome();

            // Protected rows are refused before anything runs. Ok is never set on this path, and
            // only the message explains why.
            if (app.IsProtected)
            {
                // Both own-suite reasons get the own-suite wording. Any other reason is quoted
                // back inside the Windows wording.
                outcome.Message = app.ProtectReason == "Lanrenor PC Repair app" || app.ProtectReason == "This tool"
                    ? "Skipped: this is a Lanrenor PC Repair app and is never removed."
                    : "Skipped: Windows needs this one (" + app.ProtectReason + ").";
                return outcome;
            }

            try
            {
                if (app.Kind == SetupAppKind.Store)
                {
                    // Store apps are handed to BloatwareService by package name, full name and
                    // family name. Its true or false result becomes Ok.
                    var ok = await BloatwareService.RemoveAsync(new BloatApp
                    {
                        Title = app.Name,
                        Category = "Store app",
                        PackageName = app.PackageName,
                        FullName = app.FullName,
                        FamilyName = app.FamilyName
                    },
                    ct);
                    outcome.Ok = ok;
                    outcome.Message = ok
                        ? "Removed. New user accounts will not get it either."
                        : "Windows would not remove it. It may be open, or part of Windows on this build.";
                    return outcome;
                }

                // Desktop removal needs the registry entry captured at scan time. A row without
                // one reports that no uninstaller was found.
                if (app.Program == null)
                {
                    outcome.Message = "No uninstaller was found for this program.";
                    return outcome;
                }

                // Processes started from the program's folder are ended first, so their files are
                // not held open while the uninstaller runs.
                CloseRunningFrom(app.Program, progress);

                // The original entry is passed on unchanged unless QuietProgram recognised the
                // uninstaller and built a quiet command for it.
                var quiet = QuietProgram(app.Program);
                var uninstall = await UninstallerService.RunUninstallAsync(quiet, true, progress, ct);
                // A cancelled uninstall returns its own message without setting Ok.
                if (uninstall.Cancelled)
                {
                    outcome.Message = uninstall.Message;
                    return outcome;
                }

                // Success needs both a success exit code and the program no longer being listed.
                // An exit code of success with the entry still present is reported as a failure
                // with its own message.
                outcome.Ok = UninstallerService.IsSuccessCode(uninstall.ExitCode) && !uninstall.StillInstalled;
                outcome.Message = outcome.Ok
                    ? uninstall.Message
                    : uninstall.StillInstalled
                        ? "The uninstaller finished but the program is still listed."
                        : uninstall.Message;
                return outcome;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller as an exception. Every other exception becomes a
                // failure message on the outcome.
                throw;
            }
            catch (Exception ex)
            {
                outcome.Message = "Could not remove it: " + ex.Message;
                return outcome;
            }
        }

        private static void CloseRunningFrom(InstalledProgram program, IProgress<string>? progress)
        {
            try
            {
                // Each running process is handled on its own, so one that has already gone or
                // cannot be opened does not stop the rest.
                foreach (var running in UninstallerService.FindRunningFrom(program, null))
                {
                    try
                    {
                        using var process = Process.GetProcessById(running.Id);
                        progress?.Report("Closing " + process.ProcessName + "...");
                        // Kill(true) ends the process together with its child processes.
                        // WaitForExit then waits at most 4000 ms before the next one.
                        process.Kill(true);
                        process.WaitForExit(4000);
                    }
                    catch
                    {
                        // It may have closed itself.
                    }
                }
            }
            catch
            {
                // Closing it is a courtesy; the uninstaller may still be able to proceed.
            }
        }

        /// <summary>
        /// Turns an interactive uninstall command quiet when it is one we recognise. Returns the
        /// original otherwise, so an installer that needs someone to answer still gets asked.
        /// </summary>
        private static InstalledProgram QuietProgram(InstalledProgram program)
        {
            // A registered quiet command is already what the uninstall step uses, so nothing needs
            // changing.
            if (!string.IsNullOrWhiteSpace(program.QuietUninstallString)) return program;

            var command = program.UninstallString;
            // A blank command has nothing to change, and a command that already carries a quiet
            // switch would get duplicate or conflicting switches.
            if (string.IsNullOrWhiteSpace(command) || LooksQuiet(command)) return program;

            // Only make this change for uninstallers we recognise, and only when they show a window.
            // Inventing switches for an unknown installer can do far more harm than a dialog would.
            var file = ExecutableName(command);
            string extra;
            // NSIS names ("uninst.exe", "uninstall.exe") are checked before Inno's shorter "unins".
            if (file.Contains("uninst", StringComparison.OrdinalIgnoreCase)) extra = " /S";
            else if (file.Contains("unins", StringComparison.OrdinalIgnoreCase)) extra = " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
            else return program;

            // A copy is returned so the scanned entry keeps its original commands. Only
            // QuietUninstallString differs from the source.
            return new InstalledProgram
            {
                Name = program.Name,
                Version = program.Version,
                Publisher = program.Publisher,
                InstallDate = program.InstallDate,
                InstallLocation = program.InstallLocation,
                UninstallString = program.UninstallString,
                QuietUninstallString = command.Trim() + extra,
                DisplayIcon = program.DisplayIcon,
                EstimatedSizeBytes = program.EstimatedSizeBytes,
                RegistryKey = program.RegistryKey
            };
        }

        /// <summary>
        /// Any of these switches means the command is treated as already unattended. "/S" and "-s"
        /// match case-sensitively, and the others ignore case.
        /// </summary>
        private static bool LooksQuiet(string command)
            => command.Contains("/S", StringComparison.Ordinal)
               || command.Contains("/VERYSILENT", StringComparison.OrdinalIgnoreCase)
               || command.Contains("/SILENT", StringComparison.OrdinalIgnoreCase)
               || command.Contains("/QN", StringComparison.OrdinalIgnoreCase)
               || command.Contains("--uninstall", StringComparison.OrdinalIgnoreCase)
               || command.Contains("-s", StringComparison.Ordinal);

        private static string ExecutableName(string command)
        {
            var trimmed = command.Trim();
            if (trimmed.StartsWith('"'))
            {
                var end = trimmed.IndexOf('"', 1);
                // end > 1 rejects an empty pair of quotes, which then falls through to the ".exe"
                // search.
                if (end > 1) return Path.GetFileName(trimmed.Substring(1, end - 1));
            }
            // An unquoted command is cut just after the first ".exe", so "C:\App\remove.exe /u"
            // gives "remove.exe". With no ".exe" the empty name matches no known uninstaller.
            var space = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (space > 0) return Path.GetFileName(trimmed.Substring(0, space + 4).Trim('"'));
            return "";
        }

        // ---------------------------------------------------------------------------
        // Winget install
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Installs one catalog app with winget, trying once more without silent mode when the
        /// first attempt fails.
        /// </summary>
        public static async Task<SetupActionOutcome> InstallAsync(SetupCatalogApp app, IProgress<string>? progress,
                                                                  CancellationToken ct)
        {
            var outcome = new SetupActionOutcome();
            // One TeeLog collects the output of both attempts while still forwarding each line to
            // the caller's progress.
            var log = new TeeLog(progress);

            var winget = SoftwareUpdateService.Winget();
            // --exact with the quoted id makes winget match only that package id. The agreement
            // and interactivity flags keep winget itself from prompting; only the installer it
            // launches may still show a window.
            var common = "--id \"" + app.Id + "\" --exact --accept-package-agreements --accept-source-agreements --disable-interactivity";

            try
            {
                // The first attempt adds --silent. The UTF-8 encoding without a byte order mark is
                // passed for the output.
                var code = await ProcessRunner.RunAsync(winget, "install " + common + " --silent", log, ct, new UTF8Encoding(false), null);

                // Many installers will not work unattended. Try once with everything visible so
                // the installer can show its own window and finish.
                if (code != 0 && !LooksInstalled(log.Text.ToString()))
                {
                    log.Report("Retrying without silent mode...");
                    code = await ProcessRunner.RunAsync(winget, "install " + common, log, ct, new UTF8Encoding(false), null);
                }

                // Because the log holds both attempts, an "already installed" phrase from either
                // run counts as success, whatever the final exit code.
                outcome.Ok = code == 0 || code == -1978335189 /* already installed */ || LooksInstalled(log.Text.ToString());
                outcome.Message = outcome.Ok ? "Installed." : DescribeWingetFailure(code, log.Text.ToString());
                return outcome;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                outcome.Message = "winget could not install it: " + ex.Message;
                return outcome;
            }
        }

        /// <summary>
        /// These phrases cover winget reporting that the package is already present or has no newer
        /// version. Matching ignores case.
        /// </summary>
        private static bool LooksInstalled(string text)
        {
            if (text.Contains("already installed", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Contains("found an existing package", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Contains("No available upgrade found", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Contains("No newer package versions are available", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string DescribeWingetFailure(int code, string text)
        {
            // Winget's own last line, with the spinner noise removed, is usually the clearest reason.
            var line = text.Replace("\r", "").Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.All(c => c == '-' || c == '\\' || c == '|' || c == '/'))
                .LastOrDefault();
            // The exit code is shown as unsigned hex, so -1 becomes 0xFFFFFFFF. It is used only
            // when no output line survived the filter.
            var hex = "0x" + ((uint)code).ToString("X8");
            // A line longer than 160 characters is cut to its first 160 characters plus "...".
            if (line != null && line.Length > 160) line = line.Substring(0, 160) + "...";
            return line != null ? line : "winget exited with " + hex + ".";
        }

        // ---------------------------------------------------------------------------
        // Remembering the last run
        // ---------------------------------------------------------------------------

        public static SetupState? LoadState()
        {
            try
            {
                // A missing file, an unreadable file or invalid JSON all give null. A JSON null
                // literal also gives null.
                if (!File.Exists(AppPaths.SetupStateFile)) return null;
                return JsonSerializer.Deserialize<SetupState>(File.ReadAllText(AppPaths.SetupStateFile), JsonOptions);
            }
            catch
            {
                return null;
            }
        }

        public static void SaveState(SetupState state)
        {
            AppPaths.Ensure();
            // There is no catch here, so a write failure reaches the caller.
            File.WriteAllText(AppPaths.SetupStateFile, JsonSerializer.Serialize(state, WriteOptions));
        }

        /// <summary>Saves a permanent record of a tuning run.</summary>
        public static string WriteReport(SetupReport report)
        {
            AppPaths.Ensure();
            Directory.CreateDirectory(AppPaths.SetupReportsDir);
            // The name starts with the local time to the second, so file names sort in run order.
            var path = Path.Combine(AppPaths.SetupReportsDir,
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-new-pc-setup.json");
            File.WriteAllText(path, JsonSerializer.Serialize(report, WriteOptions));
            return path;
        }

        // ---------------------------------------------------------------------------
        // Rules and catalog
        // ---------------------------------------------------------------------------

        private static CompiledRules Rules()
        {
            lock (Gate)
            {
                // Later calls return the cached rules, whether they came from the file or from the
                // fallback list.
                if (_rules != null) return _rules;

                RuleFile? file = null;
                try
                {
                    // A missing resource becomes an empty string, which the deserializer rejects,
                    // so a missing file and a damaged file both reach the catch with file still
                    // null.
                    file = JsonSerializer.Deserialize<RuleFile>(ReadResource("setup/setup-rules.json") ?? "", JsonOptions);
                }
                catch
                {
                    // A damaged rules file falls through to the small built-in protection list.
                }

                // A null file still builds usable rules, because CompiledRules falls back to the
                // built-in protection list.
                _rules = new CompiledRules(file);
                return _rules;
            }
        }

        private static List<SetupCatalogGroup> Catalog()
        {
            lock (Gate)
            {
                // The check is made under the same lock as Rules, so the catalog is parsed at most
                // once.
                if (_catalog != null) return _catalog;

                var groups = new List<SetupCatalogGroup>();
                try
                {
                    // A missing resource becomes an empty string, which throws on deserialising
                    // and leaves the list empty.
                    var file = JsonSerializer.Deserialize<CatalogFile>(ReadResource("setup/setup-catalog.json") ?? "", JsonOptions);
                    if (file?.Groups != null)
                    {
                        foreach (var dto in file.Groups)
                        {
                            // Groups with no apps are skipped, and so are entries without an id,
                            // because winget installs by id.
                            if (dto.Apps == null || dto.Apps.Count == 0) continue;

                            var group = new SetupCatalogGroup { Name = dto.Name ?? "" };
                            foreach (var a in dto.Apps)
                            {
                                if (string.IsNullOrWhiteSpace(a.Id)) continue;
                                group.Apps.Add(new SetupCatalogApp
                                {
                                    Id = a.Id.Trim(),
                                    Name = string.IsNullOrWhiteSpace(a.Name) ? a.Id.Trim() : a.Name.Trim(),
                                    Group = group.Name
                                });
                            }
                            // A group whose entries were all skipped is left out, so the UI never
                            // shows an empty heading.
                            if (group.Apps.Count > 0) groups.Add(group);
                        }
                    }
                }
                catch
                {
                    // An unreadable catalog leaves the groups read so far.
                }

                _catalog = groups;
                return _catalog;
            }
        }

        /// <summary>
        /// Reads a data file that shipped inside the app. It is looked for among the application's
        /// resources first and among the assembly's embedded resources second.
        /// </summary>
        private static string? ReadResource(string relative)
        {
            try
            {
                // The relative path is first looked up among the WPF application's resources. Any
                // failure there moves on to the assembly's manifest resources.
                var resource = System.Windows.Application.GetResourceStream(new Uri(relative, UriKind.Relative));
                if (resource?.Stream != null)
                {
                    using var reader = new StreamReader(resource.Stream);
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // Fall through to the embedded resources.
            }

            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Manifest names are matched only by their ending with the file name, ignoring
                // case, and the first match wins. For example, "setup/setup-rules.json" matches
                // any resource name ending in "setup-rules.json".
                var name = asm.GetManifestResourceNames()
                              .FirstOrDefault(n => n.EndsWith(Path.GetFileName(relative), StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream);
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                // Not found; null is returned.
            }

            return null;
        }

        private static string SafeText(Func<string?> read)
        {
            try
            {
                // Package property getters can throw for damaged or partly registered packages.
                // Both a throw and a null become an empty string.
                return read() ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string Prettify(string packageName)
        {
            var trimmed = packageName;
            var dot = trimmed.IndexOf('.');
            // The leading "Microsoft." segment is removed only when something follows the dot.
            // Other vendor prefixes stay and become separate words.
            if (dot >= 0 && dot < trimmed.Length - 1 && trimmed.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(dot + 1);

            // The first pattern splits a lower-case letter or digit from a following capital, so
            // "ZuneMusic" becomes "Zune Music".
            trimmed = Regex.Replace(trimmed, "([a-z0-9])([A-Z])", "$1 $2");
            // The second splits a run of capitals before a capitalised word, so "MSPaint" becomes
            // "MS Paint". Underscores and dots then become spaces, and runs of spaces are
            // collapsed.
            trimmed = Regex.Replace(trimmed, "([A-Z])([A-Z][a-z])", "$1 $2");
            trimmed = trimmed.Replace('_', ' ').Replace('.', ' ');
            return Regex.Replace(trimmed, "\\s+", " ").Trim();
        }

        // ---------------------------------------------------------------------------
        // Data shapes
        // ---------------------------------------------------------------------------

        private sealed class TeeLog : IProgress<string>
        {
            /// <summary>
            /// The caller's progress, which may be null. Lines are stored here even when nobody is
            /// listening.
            /// </summary>
            private readonly IProgress<string>? _inner;
            public StringBuilder Text { get; } = new StringBuilder();

            public TeeLog(IProgress<string>? inner)
            {
                _inner = inner;
            }

            public void Report(string value)
            {
                // Blank lines are neither kept nor forwarded, so they do not affect the last-line
                // message in DescribeWingetFailure.
                if (string.IsNullOrWhiteSpace(value)) return;
                // The lock serialises appends when Report is called from more than one thread at
                // once.
                lock (Text) { Text.AppendLine(value); }
                _inner?.Report(value);
            }
        }

        /// <summary>
        /// The shape of setup-rules.json. Lists that are absent from the JSON stay as empty lists,
        /// and lists that are explicitly null are handled by the ?? fallbacks in CompiledRules.
        /// </summary>
        private sealed class RuleFile
        {
            public int Version { get; set; } = 1;
            public List<ProtectRuleDto> ProtectStore { get; set; } = new List<ProtectRuleDto>();
            public List<ProtectRuleDto> ProtectDesktop { get; set; } = new List<ProtectRuleDto>();
            public List<string> SuggestRemoveStore { get; set; } = new List<string>();
            public List<string> SuggestKeepStore { get; set; } = new List<string>();
            public List<string> SuggestRemoveDesktop { get; set; } = new List<string>();
            public List<string> SuggestKeepDesktop { get; set; } = new List<string>();
        }

        /// <summary>
        /// Pattern uses the * wildcard syntax handled by Wildcard. An empty Reason is shown as
        /// "Windows component".
        /// </summary>
        private sealed class ProtectRuleDto
        {
            public string Pattern { get; set; } = "";
            public string Reason { get; set; } = "";
        }

        /// <summary>
        /// The shape of setup-catalog.json. Null names and null app lists from the JSON are handled
        /// in Catalog.
        /// </summary>
        private sealed class CatalogFile
        {
            public int Version { get; set; } = 1;
            public List<CatalogGroupDto> Groups { get; set; } = new List<CatalogGroupDto>();
        }

        private sealed class CatalogGroupDto
        {
            public string Name { get; set; } = "";
            public List<CatalogAppDto> Apps { get; set; } = new List<CatalogAppDto>();
        }

        private sealed class CatalogAppDto
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
        }

        private sealed class CompiledRules
        {
            /// <summary>
            /// Loaded is true only when the file gave at least one store protection rule. Desktop
            /// and suggestion rules alone do not count.
            /// </summary>
            public bool Loaded { get; }
            private readonly List<(Regex pattern, string reason)> _protectStore = new List<(Regex, string)>();
            private readonly List<(Regex pattern, string reason)> _protectDesktop = new List<(Regex, string)>();
            private readonly List<Regex> _suggestRemoveStore = new List<Regex>();
            private readonly List<Regex> _suggestKeepStore = new List<Regex>();
            private readonly List<Regex> _suggestRemoveDesktop = new List<Regex>();
            private readonly List<Regex> _suggestKeepDesktop = new List<Regex>();

            public CompiledRules(RuleFile? file)
            {
                // Every pattern is compiled once here, so the matching done for each app during a
                // scan reuses the compiled regexes.
                foreach (var rule in file?.ProtectStore ?? new List<ProtectRuleDto>())
                    _protectStore.Add((Wildcard(rule.Pattern), rule.Reason));
                foreach (var rule in file?.ProtectDesktop ?? new List<ProtectRuleDto>())
                    _protectDesktop.Add((Wildcard(rule.Pattern), rule.Reason));

                AddAll(_suggestRemoveStore, file?.SuggestRemoveStore);
                AddAll(_suggestKeepStore, file?.SuggestKeepStore);
                AddAll(_suggestRemoveDesktop, file?.SuggestRemoveDesktop);
                AddAll(_suggestKeepDesktop, file?.SuggestKeepDesktop);

                Loaded = _protectStore.Count > 0;
                if (!Loaded)
                {
                    // "*" is appended so each fallback name also covers longer package names. For
                    // example, "Microsoft.VCLibs*" matches "Microsoft.VCLibs.140.00".
                    foreach (var pattern in FallbackProtectStore)
                        _protectStore.Add((Wildcard(pattern + "*"), "Windows component"));
                }
            }

            public string? ProtectStore(string name)
            {
                // Rules are tried in file order, and the first match decides the reason.
                foreach (var rule in _protectStore)
                    if (rule.pattern.IsMatch(name)) return rule.reason.Length > 0 ? rule.reason : "Windows component";
                return null;
            }

            public string? ProtectDesktop(string value)
            {
                // A blank name or publisher never matches, so an empty publisher cannot be caught
                // by a catch-all pattern.
                if (string.IsNullOrWhiteSpace(value)) return null;
                foreach (var rule in _protectDesktop)
                    if (rule.pattern.IsMatch(value)) return rule.reason.Length > 0 ? rule.reason : "Windows component";
                return null;
            }

            public bool SuggestRemoveStore(string name)
                => _suggestRemoveStore.Any(rx => rx.IsMatch(name)) && !_suggestKeepStore.Any(rx => rx.IsMatch(name));

            public bool SuggestRemoveDesktop(string name)
                => _suggestRemoveDesktop.Any(rx => rx.IsMatch(name)) && !_suggestKeepDesktop.Any(rx => rx.IsMatch(name));

            private static void AddAll(List<Regex> target, List<string>? patterns)
            {
                foreach (var raw in patterns ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(raw)) target.Add(Wildcard(raw.Trim()));
            }

            // Patterns use * as a wildcard; everything else is matched literally and case-insensitively.
            private static Regex Wildcard(string pattern)
            {
                // The pattern is anchored at both ends, so a pattern without * must equal the
                // whole name. For example, "Microsoft.Edge*" becomes ^Microsoft\.Edge.*$ and
                // matches "Microsoft.EdgeWebView" but not "X.Microsoft.Edge".
                var escaped = Regex.Escape(pattern).Replace("\\*", ".*", StringComparison.Ordinal);
                return new Regex("^" + escaped + "$",
                                 RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            }
        }
    }
}
