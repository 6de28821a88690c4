/*
 * The junk cleaner page. The rules of App.Rules are listed by group as checkboxes whose state is
 * kept in AppSettings.RuleEnabled; advanced ones only while ShowAdvanced is ticked. Scan runs the
 * Scanner over the ticked rules on a worker thread and shows what it found per rule; Clean hands
 * the scan's items to the Cleaner, after asking when ConfirmBeforeClean is set, and records the
 * totals in the settings.
 */
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Models;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class CleanView : UserControl
{
    private readonly List<(CleanRule Rule, CheckBox Box)> _boxes = new();
    private ScanReport? _report;
    /// <summary>Set only while a scan or clean runs.</summary>
    private CancellationTokenSource? _cts;

    public CleanView()
    {
        InitializeComponent();
        AdvancedCheck.IsChecked = App.Settings.Current.ShowAdvanced;
        ListRules();
        Unloaded += (_, _) => _cts?.Cancel();
    }

    /// <summary>Saves the advanced-areas choice and lists the areas again.</summary>
    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.Current.ShowAdvanced = AdvancedCheck.IsChecked == true;
        App.Settings.Save();
        ListRules();
    }

    private void ListRules()
    {
        RulePanel.Children.Clear();
        _boxes.Clear();
        var settings = App.Settings.Current;
        foreach (var group in App.Rules.Rules.Where(r => !r.Advanced || settings.ShowAdvanced).GroupBy(r => r.Group))
        {
            RulePanel.Children.Add(new TextBlock { Text = group.Key, Style = (Style)FindResource("H"), Margin = new Thickness(0, 8, 0, 4) });
            foreach (var rule in group)
            {
                var box = new CheckBox
                {
                    Content = rule.Name,
                    ToolTip = rule.Description,
                    Margin = new Thickness(0, 2, 0, 2),
                    IsChecked = settings.RuleOn(rule),
                };
                box.Click += (_, _) => { settings.RuleEnabled[rule.Id] = box.IsChecked == true; App.Settings.Save(); };
                _boxes.Add((rule, box));
                RulePanel.Children.Add(box);
            }
        }
    }

    /// <summary>Starts a scan as if Scan had been pressed.</summary>
    public void StartScan() => Scan_Click(this, new RoutedEventArgs());

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_cts != null) return;
        var rules = _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Rule).ToList();
        if (rules.Count == 0)
        {
            StatusLine.Text = "Tick at least one area to scan.";
            return;
        }

        var exclusions = App.Settings.Current.Exclusions.ToList();
        var progress = new UiProgress<string>(Dispatcher, text => StatusLine.Text = "Scanning " + text);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        SetBusy(true);
        try
        {
            _report = await Task.Run(() => new Scanner().Scan(rules, exclusions, progress, token), token);
            ResultList.ItemsSource = _report.Items.GroupBy(i => i.RuleName)
                .Select(g => new { Name = g.Key, g.First().Group, Files = g.Count(), Bytes = g.Sum(i => i.Size) })
                .OrderByDescending(r => r.Bytes)
                .Select(r => new { r.Name, r.Group, r.Files, Size = PathUtil.FormatSize(r.Bytes) })
                .ToList();
            StatusLine.Text = _report.TotalFiles == 0
                ? "No junk was found."
                : $"Found {_report.TotalFiles:N0} item(s), {_report.FormattedTotal}, in {_report.Duration.TotalSeconds:0.0} s.";
        }
        catch (OperationCanceledException) { StatusLine.Text = "Stopped."; }
        catch (Exception ex) { StatusLine.Text = "The scan did not finish: " + ex.Message; }
        finally
        {
            _cts = null;
            SetBusy(false);
        }
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_report is not { TotalFiles: > 0 } report || _cts != null) return;
        var settings = App.Settings.Current;
        if (settings.ConfirmBeforeClean && Dialog.Show(
                $"Clean {report.TotalFiles:N0} item(s), {report.FormattedTotal}?\n\n" +
                (settings.DeleteToRecycleBin ? "Files go to the Recycle Bin." : "Files are deleted permanently."),
                "Junk Cleaner", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        var progress = new UiProgress<string>(Dispatcher, text => StatusLine.Text = "Cleaning " + text);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        SetBusy(true);
        try
        {
            var result = await Task.Run(() => new Cleaner().Clean(report.Items, settings.DeleteToRecycleBin, progress, token,
                new Dictionary<string, int>(report.Roots, StringComparer.OrdinalIgnoreCase), settings.Exclusions), token);
            settings.LastFreedBytes = result.FreedBytes + result.RecycledBytes;
            settings.LastDeletedCount = result.Deleted + result.Recycled;
            settings.LastCleanUtc = DateTime.UtcNow;
            App.Settings.Save();

            _report = null;
            ResultList.ItemsSource = null;
            StatusLine.Text = $"Cleaned {settings.LastDeletedCount:N0} item(s) and freed {PathUtil.FormatSize(settings.LastFreedBytes)}."
                + (result.InUse > 0 ? $" {result.InUse:N0} file(s) were open and were left." : "")
                + (result.Failed > 0 ? $" {result.Failed:N0} could not be removed." : "");
        }
        catch (OperationCanceledException) { StatusLine.Text = "Stopped."; }
        catch (Exception ex) { StatusLine.Text = "Cleaning stopped: " + ex.Message; }
        finally
        {
            _cts = null;
            SetBusy(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool busy)
    {
        ScanBtn.IsEnabled = !busy;
        CancelBtn.IsEnabled = busy;
        CleanBtn.IsEnabled = !busy && _report is { TotalFiles: > 0 };
        RulePanel.IsEnabled = !busy;
    }
}
