using QuanoNix.Models;
using QuanoNix.Services;
using Xunit;

namespace QuanoNix.Tests;

public class PathUtilTests
{
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1 KB")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024 * 1024, "5.00 GB")]
    public void FormatSize_PicksTheUnit(long bytes, string expected) =>
        Assert.Equal(expected, PathUtil.FormatSize(bytes).Replace(',', '.'));

    [Theory]
    [InlineData(@"C:\Temp\a.txt", @"C:\Temp", true)]
    [InlineData(@"c:/temp/sub/a.txt", @"C:\Temp\", true)]
    [InlineData(@"C:\Temp", @"C:\Temp", true)]
    [InlineData(@"C:\Temp2\a.txt", @"C:\Temp", false)]
    [InlineData(@"C:\Te", @"C:\Temp", false)]
    public void IsUnder_MatchesWholeFolders(string path, string folder, bool expected) =>
        Assert.Equal(expected, PathUtil.IsUnder(path, folder));
}

public class CleaningTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qnx").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Make(string relative, int ageDays = 30)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "junk!");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    [Fact]
    public void ScanThenClean_RemovesOldJunkOutsideExclusions()
    {
        var old = Make(Path.Combine("cache", "sub", "old.tmp"));
        var fresh = Make(Path.Combine("cache", "fresh.tmp"), 0);
        var kept = Make(Path.Combine("cache", "keep", "x.tmp"));
        var excludedEmpty = Directory.CreateDirectory(Path.Combine(_root, "cache", "mine", "empty")).FullName;
        var exclusions = new List<string> { Path.Combine(_root, "cache", "keep"), Path.Combine(_root, "cache", "mine") };
        var rule = new CleanRule
        {
            Id = "t", Name = "Test", MinAgeDays = 2,
            Targets = { new CleanTarget { Path = Path.Combine(_root, "cache"), Recurse = true } },
        };

        var scan = new Scanner().Scan(new[] { rule }, exclusions, null, CancellationToken.None);
        Assert.Equal(new[] { old }, scan.Items.Select(i => i.FullPath));
        Assert.Equal(5, scan.TotalBytes);

        var result = new Cleaner().Clean(scan.Items, false, null, CancellationToken.None, scan.Roots, exclusions);
        Assert.Equal(1, result.Deleted);
        Assert.Equal(5, result.FreedBytes);
        Assert.False(File.Exists(old));
        Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
        Assert.True(File.Exists(fresh) && File.Exists(kept) && Directory.Exists(excludedEmpty));
        Assert.True(Directory.Exists(Path.Combine(_root, "cache")));
    }
}

public class DiskAnalyzerTests
{
    [Fact]
    public void Analyze_SizesChildrenLargestFirstWithShares()
    {
        var root = Directory.CreateTempSubdirectory("qnx").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "big"));
            File.WriteAllBytes(Path.Combine(root, "big", "a.bin"), new byte[300]);
            File.WriteAllBytes(Path.Combine(root, "small.bin"), new byte[100]);
            var outside = Directory.CreateTempSubdirectory("qnx").FullName;
            File.WriteAllBytes(Path.Combine(outside, "elsewhere.bin"), new byte[1000]);
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);

            var rows = DiskAnalyzerService.Analyze(root, CancellationToken.None, null);
            Assert.Equal(new[] { "big", "small.bin" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { 75.0, 25.0 }, rows.Select(r => r.Percent));
            Assert.True(rows[0].IsDirectory);
            Directory.Delete(outside, true);
        }
        finally { Directory.Delete(root, true); }
    }
}
