/*
 * Runs the registry cleaner screen: a scan calls the service on a worker thread and fills the
 * list, the user ticks rows to fix or highlights rows to hide, and fix and undo also run off the
 * UI thread before the buttons refresh. The _busy flag, changed only through SetBusy, disables the
 * action buttons and stops a second scan or fix from starting. _cts exists only while a scan runs,
 * so Cancel is offered only then. The ignore list and the restore-point choice live in
 * App.Settings and are saved on each change, and a finished fix triggers a fresh scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class RegistryView : UserControl
{
    private readonly RegistryCleanerService _service = new();
    /// <summary>
    /// Non-null only inside ScanAsync; Cancel_Click and SetBusy test it to know whether there is a
    /// scan to cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Backs IssueList; each item's Selected flag is the tick that Fix uses, separate from the
    /// ListView's highlighted rows that Ignore uses.
    /// </summary>
    private List<RegistryIssue> _issues = new();
    /// <summary>
    /// Changed only through SetBusy, which also refreshes every button that depends on it.
    /// </summary>
    private bool _busy;

    public RegistryView()
    {
        InitializeComponent();
        // Setting IsChecked here saves nothing, because RestorePoint_Changed is wired to Click,
        // which only a user click raises.
        RestorePointCheck.IsChecked = App.Settings.Current.RestorePointBeforeRegistryFix;
        RefreshUndo();
        UpdateButtons();
    }

    public async Task ScanAsync()
    {
        // Stops a second scan while a scan, fix or undo is still running.
        if (_busy) return;
        _cts = new CancellationTokenSource();
        SetBusy(true);
        CountText.Text = "Scanning...";
        IssueList.ItemsSource = null;
        _issues = new List<RegistryIssue>();
        var progress = new UiProgress<string>(Dispatcher, message => CountText.Text = message);
        // A copy, so the worker thread reads a fixed snapshot even if the settings list is edited
        // during the scan.
        var ignore = App.Settings.Current.RegistryIgnore.ToList();
        try
        {
            var token = _cts.Token;
            // The token also goes to Task.Run, so a cancel before the work starts ends in the same
            // OperationCanceledException path.
            _issues = await Task.Run(() => _service.Scan(progress, token, ignore), token);
            IssueList.ItemsSource = _issues;
            CountText.Text = Summary(_issues);
        }
        catch (OperationCanceledException) { CountText.Text = "Scan cancelled."; }
        catch (Exception ex)
        {
            CountText.Text = "Scan failed.";
            Dialog.Show($"The registry scan did not finish: {ex.Message}",
                "Registry Cleaner", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared before SetBusy(false), so the Cancel button is hidden again.
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Groups issues by category, with empty names counted as Other, orders them largest first and
    /// names the top four; for example 10 issues in five categories of 5, 2, 1, 1 and 1 list four
    /// groups plus "(+1 more)". The hidden note gives the size of the whole ignore list, not how
    /// many entries this scan skipped.
    /// </summary>
    private string Summary(List<RegistryIssue> issues)
    {
        var ignored = App.Settings.Current.RegistryIgnore.Count;
        var hidden = ignored > 0 ? $" ({ignored:N0} ignored entr{(ignored == 1 ? "y" : "ies")} hidden)" : "";
        if (issues.Count == 0) return $"No broken entries found. Your registry looks clean.{hidden}";
        var review = issues.Count(i => !i.Safe);
        var byCategory = issues.GroupBy(i => string.IsNullOrEmpty(i.Category) ? "Other" : i.Category)
            .OrderByDescending(g => g.Count()).ToList();
        var groups = string.Join(", ",
            byCategory.Take(4).Select(g => $"{g.Key} {g.Count():N0}"));
        if (byCategory.Count > 4) groups += $" (+{byCategory.Count - 4} more)";
        var reviewNote = review > 0 ? $" {review:N0} marked Review are left unticked — check them before fixing." : "";
        return $"{issues.Count:N0} broken entr{(issues.Count == 1 ? "y" : "ies")} found: {groups}.{reviewNote}{hidden}";
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync();
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: if every row is ticked they are all unticked, otherwise all are
        // ticked. On an empty list all is false and the loop does nothing.
        var all = _issues.Count > 0 && _issues.All(i => i.Selected);
        foreach (var issue in _issues) issue.Selected = !all;
        IssueList.Items.Refresh();
        UpdateButtons();
    }

    private void Row_Checked(object sender, RoutedEventArgs e) => UpdateButtons();

    /// <summary>Hide the highlighted rows on this and every future scan.</summary>
    private void Ignore_Click(object sender, RoutedEventArgs e)
    {
        // Uses highlighted rows, not ticked ones.
        var chosen = IssueList.SelectedItems.Cast<RegistryIssue>().ToList();
        if (chosen.Count == 0)
        {
            Warn("Highlight one or more rows (click, Ctrl+click or Shift+click) to ignore them.");
            return;
        }
        var list = App.Settings.Current.RegistryIgnore;
        foreach (var issue in chosen)
        {
            // Keys are compared case-insensitively, so the same entry is stored only once however
            // its case differs.
            if (!list.Contains(issue.IgnoreKey, StringComparer.OrdinalIgnoreCase))
                list.Add(issue.IgnoreKey);
            _issues.Remove(issue);
        }
        App.Settings.Save();
        // Setting ItemsSource to null and back makes the ListView rebuild its rows from the
        // shortened list.
        IssueList.ItemsSource = null;
        IssueList.ItemsSource = _issues;
        CountText.Text = Summary(_issues);
        UpdateButtons();
    }

    private void ClearIgnore_Click(object sender, RoutedEventArgs e)
    {
        var n = App.Settings.Current.RegistryIgnore.Count;
        if (n == 0)
        {
            Warn("The ignore list is empty.");
            return;
        }
        if (Dialog.Show($"Show the {n:N0} ignored entr{(n == 1 ? "y" : "ies")} again on the next scan?",
            "Registry Cleaner", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            // The list on screen is left as it is; the entries come back on the next scan.
            App.Settings.Current.RegistryIgnore.Clear();
            App.Settings.Save();
        }
    }

    private void RestorePoint_Changed(object sender, RoutedEventArgs e)
    {
        App.Settings.Current.RestorePointBeforeRegistryFix = RestorePointCheck.IsChecked == true;
        App.Settings.Save();
    }

    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _issues.Where(i => i.Selected).ToList();
        if (chosen.Count == 0)
        {
            Warn("Tick one or more entries first.");
            return;
        }
        // Rows with Safe false are the ones the Review note counts and warns about.
        var risky = chosen.Count(i => !i.Safe);
        var reviewNote = risky > 0
            ? $"\n\n{risky:N0} of them are marked Review (services or firewall rules). " +
              "Make sure you recognise them."
            : "";
        var confirm = Dialog.Show(
            $"Fix {chosen.Count:N0} broken registry entr{(chosen.Count == 1 ? "y" : "ies")}?{reviewNote}\n\n" +
            "Every key is backed up first, and an entry whose backup cannot be written is left alone. " +
            "\"Undo last cleanup\" puts everything back in one click.",
            "Registry Cleaner", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        SetBusy(true);
        try
        {
            // The restore point is the extra safety net, so it can be
            // declined without blocking the cleanup. The backups below
            // are what actually make the fix reversible.
            if (RestorePointCheck.IsChecked == true)
            {
                CountText.Text = "Creating a System Restore point...";
                // Runs on a worker thread and returns a success flag with a message. If it fails
                // and the user declines the follow-up dialog, the method returns before any
                // change, and the finally block still clears the busy state.
                var (created, message) = await Task.Run(() =>
                    RestorePoint.Create("QuanoNix registry cleanup", 12));
                if (!created && Dialog.Show(message + "\n\nContinue with the .reg backups only?",
                    "Registry Cleaner", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    CountText.Text = "Cancelled. Nothing was changed.";
                    return;
                }
            }

            CountText.Text = "Backing up and fixing...";
            // SetBusy(true) ran with no token source here, so Cancel stays hidden and the fix
            // cannot be stopped from the screen.
            var (fixedCount, failed, folder) = await Task.Run(() => _service.Fix(chosen));
            var failedNote = failed > 0
                ? $"\n\n{failed:N0} could not be fixed. Most need administrator rights or are in use; " +
                  "details are in changes.log in the backup folder."
                : "";
            Dialog.Show($"Fixed {fixedCount:N0} entr{(fixedCount == 1 ? "y" : "ies")}.{failedNote}\n\nBackup: {folder}",
                "Registry Cleaner", MessageBoxButton.OK,
                failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false);
            RefreshUndo();
        }
        // Show what is still left, so a second pass is obvious.
        await ScanAsync();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // The first entry ListBackups returns is taken as the latest cleanup; null means there is
        // nothing to undo.
        var latest = RegistryCleanerService.ListBackups().FirstOrDefault();
        if (latest == null)
        {
            Warn("There is no cleanup to undo yet.");
            return;
        }
        var confirm = Dialog.Show(
            $"Put back every entry removed by the cleanup from {Describe(latest)}?",
            "Undo registry cleanup", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        SetBusy(true);
        try
        {
            var (ok, message) = await Task.Run(() => RegistryCleanerService.Restore(latest));
            if (ok)
            {
                // A restored backup must not be restorable a second time.
                try
                {
                    var marker = System.IO.Path.Combine(latest, RegistryCleanerService.UndoFileName);
                    // Passing true lets the rename replace an existing file with the UNDONE- name,
                    // and any error is swallowed because the restore itself has already succeeded.
                    System.IO.File.Move(marker,
                        System.IO.Path.Combine(latest, "UNDONE-" + System.IO.Path.GetFileName(marker)), true);
                }
                catch { /* non-fatal */ }
            }
            Dialog.Show(message, "Undo registry cleanup", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
            RefreshUndo();
        }
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Created first, so the folder can be opened even before any backup has been written.
            System.IO.Directory.CreateDirectory(RegistryCleanerService.BackupRoot);
            // UseShellExecute is needed for the shell to open a folder path instead of trying to
            // start it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RegistryCleanerService.BackupRoot)
            { UseShellExecute = true });
        }
        catch (Exception ex) { Warn("Could not open the backup folder: " + ex.Message); }
    }

    /// <summary>
    /// A folder name in yyyyMMdd-HHmmss form is shown as a short date and time in the current
    /// culture; any other name is shown unchanged.
    /// </summary>
    private static string Describe(string folder)
    {
        var name = System.IO.Path.GetFileName(folder);
        return DateTime.TryParseExact(name, "yyyyMMdd-HHmmss", null,
            System.Globalization.DateTimeStyles.None, out var t) ? t.ToString("g") : name;
    }

    private void RefreshUndo()
    {
        var latest = RegistryCleanerService.ListBackups().FirstOrDefault();
        // Disabled while busy so an undo cannot overlap a scan, fix or another undo.
        UndoBtn.IsEnabled = !_busy && latest != null;
        UndoBtn.ToolTip = latest == null ? "No cleanup to undo." : "Undo the cleanup from " + Describe(latest);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        // Cancel is shown only for a scan, the one case where _cts is set.
        CancelBtn.Visibility = busy && _cts != null ? Visibility.Visible : Visibility.Hidden;
        UpdateButtons();
        RefreshUndo();
    }

    private void UpdateButtons()
    {
        var selected = _issues.Count(i => i.Selected);
        ScanBtn.IsEnabled = !_busy;
        SelectAllBtn.IsEnabled = !_busy && _issues.Count > 0;
        IgnoreBtn.IsEnabled = !_busy && _issues.Count > 0;
        // Fix needs at least one ticked row, and its label shows how many are ticked.
        FixBtn.IsEnabled = !_busy && selected > 0;
        FixBtn.Content = selected > 0 ? $"Fix {selected:N0} selected" : "Fix selected";
    }

    private static void Warn(string message)
        => Dialog.Show(message, "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
}
