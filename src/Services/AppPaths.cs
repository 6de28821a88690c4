/*
 * Builds every per-user data path under one QuanoNix folder in the roaming AppData directory;
 * Ensure creates only that folder, not the subfolders named here.
 */
namespace QuanoNix.Services;

public static class AppPaths
{
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuanoNix");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string UserRulesFile => Path.Combine(DataDir, "rules.json");
    public static string DisabledStartupFile => Path.Combine(DataDir, "disabled-startup.json");
    public static string UninstallHistoryDir => Path.Combine(DataDir, "uninstall-history");
    public static string SetupStateFile => Path.Combine(DataDir, "setup-state.json");
    public static string StartSnapshotFile => Path.Combine(DataDir, "start-last-snapshot.json");
    public static string SetupReportsDir => Path.Combine(DataDir, "new-pc-reports");

    public static void Ensure() => Directory.CreateDirectory(DataDir);
}
