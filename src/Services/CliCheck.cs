/*
 * The console check behind --console-check: it measures the junk that the enabled cleaning rules
 * would remove, prints the total, and returns 0 when there is none, 1 when there is some, and 2
 * when the check itself failed.
 */
namespace QuanoNix.Services;

public static class CliCheck
{
    public const string Argument = "--console-check";

    public static int Run()
    {
        try
        {
            var settings = App.Settings.Current;
            var enabled = settings.EnabledRules(App.Rules.Rules);
            var scan = new Scanner().Scan(enabled, settings.Exclusions, null, CancellationToken.None);
            Console.WriteLine($"QuanoNix check: {scan.Items.Count} junk files, {PathUtil.FormatSize(scan.TotalBytes)}");
            return scan.Items.Count == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("QuanoNix check failed: " + ex.Message);
            return 2;
        }
    }
}
