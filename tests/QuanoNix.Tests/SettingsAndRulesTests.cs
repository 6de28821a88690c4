/*
 * Checks that settings survive a save and a fresh load, that rule loading prefers a written user
 * copy over the built-in rules, and that registry path resolution refuses the listed paths.
 */
using QuanoNix.Models;
using QuanoNix.Services;
using Xunit;

namespace QuanoNix.Tests;

// Both tests use the real data folder (AppPaths.DataDir), so they run one at a time.
[Collection("DataDir")]
public class SettingsAndRulesTests
{
    [Fact]
    public void Settings_SaveThenLoad_KeepsValues()
    {
        var service = new SettingsService();
        service.Current.KeepInTray = false;
        service.Current.Exclusions.Add(@"C:\Keep");
        service.Current.RuleEnabled["user-temp"] = false;
        service.Save();

        // A fresh instance is used so the values can only come from the saved file.
        var again = new SettingsService();
        again.Load();
        Assert.False(again.Current.KeepInTray);
        Assert.Contains(@"C:\Keep", again.Current.Exclusions);
        Assert.False(again.Current.RuleEnabled["user-temp"]);
        File.Delete(AppPaths.SettingsFile);
    }

    [Fact]
    public void Rules_LoadBuiltInThenUserCopy()
    {
        AppPaths.Ensure();
        // Removing any leftover user copy makes Load return the built-in rules.
        File.Delete(AppPaths.UserRulesFile);
        var builtIn = RuleStore.Load();
        Assert.False(RuleStore.HasUserOverride);
        Assert.Contains(builtIn.Rules, r => r.IsRecycleBin);
        Assert.All(builtIn.Rules, r => Assert.True(r.IsRecycleBin || r.Targets.Count > 0));

        // Keeping only "user-temp" makes the reloaded user copy distinguishable from the built-in
        // set.
        builtIn.Rules.RemoveAll(r => r.Id != "user-temp");
        RuleStore.WriteUserCopy(builtIn);
        try
        {
            Assert.True(RuleStore.HasUserOverride);
            Assert.Equal(new[] { "user-temp" }, RuleStore.Load().Rules.Select(r => r.Id));
        }
        finally { File.Delete(AppPaths.UserRulesFile); }
    }
}

public class RegPathTests
{
    /// <summary>
    /// Covers a path with no hive prefix, an unrecognised prefix and an empty string.
    /// </summary>
    [Theory]
    [InlineData(@"Software\Foo")]
    [InlineData(@"HKXX\Software\Foo")]
    [InlineData("")]
    public void TryResolve_RefusesUnknownHives(string path) =>
        Assert.False(RegPath.TryResolve(path, out _, out _));
}
