using System.Net;
using System.Net.Sockets;
using System.Text;
using QuanoNix.Models;
using QuanoNix.Services;
using Xunit;

namespace QuanoNix.Tests;

public class TempTree : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("qnx").FullName;

    public void Dispose() => Directory.Delete(Root, true);

    protected string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine(Root, Path.Combine(parts))).FullName;

    protected string FileOf(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}

public class DiskToolTests : TempTree
{
    [Fact]
    public async Task Duplicates_MatchContentNotSize()
    {
        var a = FileOf("a/one.bin", "same content");
        var b = FileOf("b/two.bin", "same content");
        FileOf("c/other.bin", "diff content");
        File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddDays(-1));

        var files = await DuplicateFinderService.ScanAsync(new[] { Root }, 1, null, CancellationToken.None);

        Assert.Equal(new[] { a, b }.Order(), files.Select(f => f.FullPath).Order());
        Assert.Single(files.Select(f => f.Set).Distinct());
        Assert.Equal(a, Assert.Single(files, f => f.IsChecked).FullPath);
    }

    [Fact]
    public void Shred_DestroysFilesAndRefusesProtectedOnes()
    {
        var file = FileOf("secret.txt", "top secret");
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x.txt");

        var (ok, skipped) = FileShredderService.Shred(new[] { file, appData }, 2, null);

        Assert.Equal(1, ok);
        Assert.False(File.Exists(file));
        Assert.Empty(Directory.GetFiles(Root));
        Assert.Equal(appData, Assert.Single(skipped).file);
    }

    [Fact]
    public void BrokenItems_FlagsShortcutsWhoseTargetIsGoneAndEmptyFolders()
    {
        var target = FileOf("app/app.exe", "exe");
        Lnk("Menu/works.lnk", target);
        var broken = Lnk("Menu/Sub/broken.lnk", Path.Combine(Root, "gone", "app.exe"));
        File.WriteAllText(Path.Combine(Root, "Menu", "junk.lnk"), "not a shortcut");
        var empty = Folder("Menu", "Old app");

        var found = BrokenItemsService.Scan(new[] { (Path.Combine(Root, "Menu"), "Start menu") }, null, CancellationToken.None);

        Assert.Equal(2, found.Count);
        Assert.Equal((broken, Path.Combine(Root, "gone", "app.exe")), (found[0].FullPath, found[0].Target));
        Assert.Equal(("Empty folder", empty), (found[1].Kind, found[1].FullPath));
    }

    /// <summary>A minimal shell link: header, then a LinkInfo block holding a local base path.</summary>
    private string Lnk(string relative, string target)
    {
        var path = FileOf(relative, "");
        var body = Encoding.Latin1.GetBytes(target + "\0\0");
        var data = new byte[0x4C + 0x1C + body.Length];
        BitConverter.GetBytes(0x4C).CopyTo(data, 0);
        BitConverter.GetBytes(0x2).CopyTo(data, 0x14);
        int[] info = { 0x1C + body.Length, 0x1C, 1, 0, 0x1C, 0, 0x1C + body.Length - 1 };
        for (int i = 0; i < info.Length; i++) BitConverter.GetBytes(info[i]).CopyTo(data, 0x4C + 4 * i);
        body.CopyTo(data, 0x4C + 0x1C);
        File.WriteAllBytes(path, data);
        return path;
    }
}

public class UninstallerTests : TempTree
{
    [Fact]
    public void Leftovers_MatchNameAndPublisherButNotSharedFolders()
    {
        var install = Folder("Programs", "Widget Pro");
        FileOf("Programs/Widget Pro/widget.exe", "12345");
        var data = Folder("Data", "Acme Software", "WidgetPro");
        Folder("Data", "Acme Software", "Other App");
        Folder("Data", "Widgets");
        Folder("Data", "Common Files");
        var program = new InstalledProgram { Name = "Widget Pro 2.1 (x64)", Publisher = "Acme Software Inc.", InstallLocation = install };

        var report = new LeftoverScanner(new[] { (Path.Combine(Root, "Programs"), "Program files"), (Path.Combine(Root, "Data"), "App data") })
            .Scan(program, null, CancellationToken.None);

        Assert.Equal(new[] { ("Program folder", install), ("App data", data) }, report.Items.Select(i => (i.Category, i.Target)));
        Assert.Equal(5, report.TotalBytes);
        Assert.True(new LeftoverScanner(new[] { (Root, "App data") })
            .Scan(new InstalledProgram { Name = "Common Files" }, null, CancellationToken.None).IsEmpty);
        Assert.False(LeftoverScanner.IsSafeTarget(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.False(LeftoverScanner.IsSafeTarget(Path.GetPathRoot(Root)!));
    }

    [Fact]
    public void Remove_DeletesTickedLeftoversAndKeepsUntickedEmptyFolders()
    {
        var ticked = Path.GetDirectoryName(FileOf("Data/Widget/cache.bin", "12345"))!;
        var unticked = Folder("Data", "Widget Logs");
        var items = new[]
        {
            new LeftoverItem { Kind = LeftoverKind.File, Category = "App data", Target = ticked, SizeBytes = 5 },
            new LeftoverItem { Kind = LeftoverKind.File, Category = "App data", Target = unticked, IsSelected = false },
        };

        var result = new UninstallExecutor().RemoveAll(new InstalledProgram { Name = "Widget" }, items, false, Array.Empty<int>(), null, CancellationToken.None);
        Directory.Delete(result.TraceFolder, true);

        Assert.False(Directory.Exists(ticked));
        Assert.True(Directory.Exists(unticked));
    }
}

public class PcSetupTests
{
    [Theory]
    [InlineData("setup-catalog.json", "\"Mozilla.Firefox\"")]
    [InlineData("setup-rules.json", "\"Microsoft.WindowsStore*\"")]
    public void DataFiles_ShipInsideTheApp(string file, string entry)
    {
        // PcSetupService reads both by their ending, as the scan itself needs Windows.
        var assembly = typeof(PcSetupService).Assembly;
        var name = Assert.Single(assembly.GetManifestResourceNames(), n => n.EndsWith(file));
        using var json = System.Text.Json.JsonDocument.Parse(assembly.GetManifestResourceStream(name)!);
        Assert.Contains(entry, json.RootElement.GetRawText());
    }

    [Fact]
    public async Task Remove_GivesAnNsisUninstallerItsSilentSwitch()
    {
        var folder = Directory.CreateTempSubdirectory("app").FullName;
        try
        {
            var args = Path.Combine(folder, "args.txt");
            var exe = Path.Combine(folder, "uninst.exe");
            File.WriteAllText(exe, $"#!/bin/sh\necho \"$@\" > '{args}'\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var app = new SetupApp { Kind = SetupAppKind.Desktop, Name = "App", Program = new InstalledProgram { Name = "App", UninstallString = "\"" + exe + "\"" } };

            var outcome = await PcSetupService.RemoveAsync(app, null, CancellationToken.None);

            Assert.True(outcome.Ok, outcome.Message);
            Assert.Equal("/S", File.ReadAllText(args).Trim());
        }
        finally { Directory.Delete(folder, true); }
    }
}

[Collection("DataDir")]
public class SettingsPagesTests
{
    [Fact]
    public void RecommendedSetup_TriesEachRecommendedTweakAndReportsFailures()
    {
        var recommended = DebloatService.Catalog.Tweaks.Where(t => t.Recommended && t.Feature == null).ToList();
        Assert.NotEmpty(recommended);
        Assert.Equal((recommended.Count, PrivacyTweaksService.Tweaks.Count), RecommendedSetupService.PendingCounts());

        // There is no registry here, so every write fails and is reported by name.
        var result = RecommendedSetupService.Apply();
        Assert.Equal(0, result.Applied);
        Assert.Equal(recommended.Count + PrivacyTweaksService.Tweaks.Count, result.Failed);
        Assert.Contains(result.Errors, e => e.StartsWith(recommended[0].Title + ": "));
    }

    [Fact]
    public void PrivacyTweaks_PolicyValuesNeedAdminEvenUnderTheUser()
    {
        var needsAdmin = PrivacyTweaksService.Tweaks.ToDictionary(t => t.Title, t => t.NeedsAdmin);
        Assert.True(needsAdmin["Stop web results in Start search"]);
        Assert.True(needsAdmin["Turn off Copilot"]);
        Assert.False(needsAdmin["Turn off the advertising ID"]);
    }

    [Fact]
    public void StartSnapshot_SaveThenLoad_KeepsEveryKind()
    {
        StartLookService.Save(new StartSnapshot
        {
            SavedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            Values =
            {
                new StartRegValue { Hive = "HKCU", Key = @"Software\A", Name = "D", Kind = "DWord", Exists = true, Dword = 7 },
                new StartRegValue { Hive = "HKCU", Key = @"Software\A", Name = "Q", Kind = "QWord", Exists = true, Qword = 1L << 40 },
                new StartRegValue { Hive = "HKLM", Key = @"Software\B", Name = "S", Kind = "String", Exists = true, Text = "x" },
                new StartRegValue { Hive = "HKLM", Key = @"Software\B", Name = "M", Kind = "MultiString", Exists = true, Multi = new[] { "a", "b" } },
                new StartRegValue { Hive = "HKCU", Key = @"Software\C", Name = "Gone" },
            },
        });
        try
        {
            var back = StartLookService.Load()!;
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), back.SavedUtc);
            Assert.Equal(7, back.Values[0].Dword);
            Assert.Equal(1L << 40, back.Values[1].Qword);
            Assert.Equal("x", back.Values[2].Text);
            Assert.Equal(new[] { "a", "b" }, back.Values[3].Multi);
            Assert.False(back.Values[4].Exists);
        }
        finally { StartLookService.ClearSaved(); }
    }

    [Fact]
    public void RegistryFix_CountsAGoneKeyAsDoneWithNothingToUndo()
    {
        var issue = new RegistryIssue("Missing file", @"HKCU\Software\QuanoNixTest", "Path", @"C:\gone.exe");

        var (fixedCount, failed, folder) = new RegistryCleanerService().Fix(new[] { issue });
        try
        {
            // The key cannot be exported because it is not there, so the fix is counted as done.
            Assert.Equal((1, 0), (fixedCount, failed));
            Assert.Contains(@"Already gone: C:\gone.exe", File.ReadAllLines(Path.Combine(folder, "changes.log")));
            Assert.DoesNotContain(folder, RegistryCleanerService.ListBackups());
        }
        finally { Directory.Delete(folder, true); }
    }
}

public class OneClickTests : TempTree
{
    [Fact]
    public async Task Scan_FindsJunkInEverySwitchedOnAreaAndRecordsPartsThatFail()
    {
        FileOf("cache/a.tmp", "junk!");
        var rules = new[]
        {
            new CleanRule { Id = "on", Name = "Cache", Advanced = true, Targets = { new CleanTarget { Path = Path.Combine(Root, "cache") } } },
            new CleanRule { Id = "off", Name = "Off", Targets = { new CleanTarget { Path = Root, Recurse = true } } },
        };
        var settings = new AppSettings { RuleEnabled = { ["off"] = false } };

        var result = await new OneClickScanService(rules, settings).ScanAsync(null, CancellationToken.None);

        Assert.Equal((1, 1, 5L), (result.JunkRuleCount, result.JunkFiles, result.JunkBytes));
        Assert.Equal("", result.JunkError);
        Assert.NotEqual("", result.DriversError);
        Assert.False(result.DriveAnalyzed);

        settings.RuleEnabled["on"] = false;
        Assert.Null((await new OneClickScanService(rules, settings).ScanAsync(null, CancellationToken.None)).Junk);
    }
}

public class NetworkAndUpdateTests
{
    [Fact]
    public async Task SpeedTest_MeasuresAgainstTheGivenServer()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        long uploaded = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (context.Request.Url!.AbsolutePath == "/__up")
                        {
                            context.Request.InputStream.CopyTo(Stream.Null);
                            Interlocked.Add(ref uploaded, context.Request.ContentLength64);
                        }
                        else
                        {
                            var bytes = long.Parse(context.Request.QueryString["bytes"]!);
                            if (bytes >= 100_000_000) { context.Response.StatusCode = 403; bytes = 0; } // as the default server does
                            var chunk = new byte[1 << 20];
                            context.Response.ContentLength64 = bytes;
                            for (long sent = 0; sent < bytes; sent += chunk.Length)
                                context.Response.OutputStream.Write(chunk, 0, (int)Math.Min(chunk.Length, bytes - sent));
                        }
                        context.Response.Close();
                    }
                    catch (Exception) { /* the client stopped reading */ }
                });
            }
        });

        var service = new SpeedTestService($"http://localhost:{port}/");
        Assert.True(await service.MeasureLatencyAsync(null, CancellationToken.None) >= 0);
        Assert.True(await service.MeasureDownloadAsync(null, CancellationToken.None) > 0);
        Assert.Equal("localhost", service.DownloadSource);
        Assert.True(await service.MeasureUploadAsync(null, CancellationToken.None) > 0);
        Assert.True(Interlocked.Read(ref uploaded) > 0);
    }

    [Theory]
    [InlineData(4.9, "Slow")]
    [InlineData(5, "Fine for browsing")]
    [InlineData(99.9, "Good")]
    [InlineData(100, "Fast")]
    [InlineData(500, "Very fast")]
    public void SpeedRating_Bands(double mbps, string rating) => Assert.Equal(rating, SpeedTestService.Rating(mbps));

    [Fact]
    public void SoftwareUpdates_ParseWingetTable()
    {
        const string output = "   - \r   \\ \rName                 Id                  Version   Available Source\n" +
                              "---------------------------------------------------------------------\n" +
                              "Mozilla Firefox (x64) Mozilla.Firefox     120.0     121.0     winget\n" +
                              "7-Zip 23.01           7zip.7zip           23.01     24.08     winget\n" +
                              "2 upgrades available.\n";

        var updates = SoftwareUpdateService.Parse(output);

        Assert.Equal(new[] { "Mozilla.Firefox", "7zip.7zip" }, updates.Select(u => u.Id));
        Assert.Equal(("7-Zip 23.01", "23.01", "24.08", "winget"), (updates[1].Name, updates[1].Version, updates[1].Available, updates[1].Source));
        Assert.Empty(SoftwareUpdateService.Parse("No installed package found matching input criteria."));
    }

    [Theory]
    [InlineData(@"PCI\VEN_8086&DEV_A0F0&SUBSYS_12345678&REV_20", @"PCI\VEN_8086&DEV_A0F0")]
    [InlineData("usb\\vid_046d&pid_c52b&rev_1203\0USB\\VID_046D", @"USB\VID_046D&PID_C52B")]
    [InlineData(@"{5d624f94-8850-40c3-a3fa-a4fd2080baf3}\vwifimp;ACPI\INT33A0", @"ACPI\INT33A0")]
    [InlineData(@"ACPI\PNP0C0A", null)]
    public void DriverCatalog_SearchKey(string hardwareId, string? key) => Assert.Equal(key, CatalogService.SearchKey(hardwareId));

    [Fact]
    public void Drivers_WindowsUpdateOfferTakesItsVersionFromItsTitle()
    {
        const string title = "Intel Corporation - Display - 31.0.101.5000";
        var installed = new[] { new InstalledDriver("Intel UHD", "30.0.100.9000", "2023-01-01", "Intel", "Display", @"PCI\VEN_8086&DEV_A0F0&SUBSYS_1") };
        // The Windows Update scan fills Version this way, as its driver object names no version.
        var offer = new DriverUpdateItem { Title = title, Version = CatalogService.ParseVersionFromTitle(title)?.ToString() ?? "", Date = "2024-05-01", SearchKey = @"PCI\VEN_8086&DEV_A0F0" };

        var kept = Assert.Single(DriverUpdateService.Combine(installed, new[] { offer }, new Dictionary<string, CatalogCandidate>()));

        Assert.Equal(("Windows Update", "31.0.101.5000", "Intel UHD"), (kept.Source, kept.Version, kept.Device));
    }
}

public class SelfUpdateTests : TempTree
{
    [Fact]
    public async Task FolderFeed_OffersNewerPackageAndRefusesAChangedOne()
    {
        var package = FileOf("feed/QuanoNix-99.zip", "package");
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(package)));
        FileOf("feed/update.json", $"{{\"version\":\"99.0\",\"file\":\"QuanoNix-99.zip\",\"sha256\":\"{sha.ToLowerInvariant()}\"}}");
        var feed = Path.Combine(Root, "feed");

        var check = await UpdateService.CheckAsync(feed, CancellationToken.None);
        Assert.Equal(UpdateStatus.Available, check.Status);
        Assert.True(File.Exists(await UpdateService.FetchAsync(feed, check, null, CancellationToken.None)));

        File.WriteAllText(package, "altered");
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.FetchAsync(feed, check, null, CancellationToken.None));
        Assert.Equal(UpdateStatus.Failed, (await UpdateService.CheckAsync("http://localhost:1/", CancellationToken.None)).Status);
    }
}
