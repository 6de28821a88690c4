/*
 * Lets the user pick a folder, measure its entries on a background thread and drill into
 * subfolders. The Up, Browse and Analyze buttons and a double-click on a folder row all write the
 * root path into PathBox and then call AnalyzeAsync, so the text box is the one place the path
 * lives. One CancellationTokenSource field is shared by all runs, and each new run cancels the one
 * before it. DiskAnalyzerService.Analyze reports progress strings, which are shown in StatusText,
 * and the returned rows are bound to EntryList.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// WinDirStat-lite: choose a folder, see what is using the space, and drill in.
/// </summary>
public partial class DiskAnalyzerView : UserControl
{
    /// <summary>
    /// Token source for the run in progress, replaced at the start of each AnalyzeAsync call.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public DiskAnalyzerView()
    {
        InitializeComponent();
        PathBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        StatusText.Text = "Pick a folder and press Analyze.";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose a folder to analyze",
            InitialDirectory = Directory.Exists(PathBox.Text) ? PathBox.Text : null,
        };
        if (dlg.ShowDialog() == true)
        {
            PathBox.Text = dlg.FolderName;
            // The returned task is discarded; AnalyzeAsync catches its own exceptions and shows
            // them in StatusText.
            _ = AnalyzeAsync();
        }
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        var current = PathBox.Text?.Trim() ?? "";
        // Trailing separators are trimmed first so that "C:\Users\me\" yields "C:\Users" rather
        // than "C:\Users\me"; at a drive root there is no parent, so nothing changes.
        string? parent = current.Length > 0 ? Path.GetDirectoryName(current.TrimEnd('\\', '/')) : null;
        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
        {
            PathBox.Text = parent;
            _ = AnalyzeAsync();
        }
    }

    private void Analyze_Click(object sender, RoutedEventArgs e) => _ = AnalyzeAsync();

    private async System.Threading.Tasks.Task AnalyzeAsync()
    {
        var root = PathBox.Text?.Trim() ?? "";
        if (!Directory.Exists(root))
        {
            StatusText.Text = "That folder does not exist.";
            return;
        }

        AnalyzeBtn.IsEnabled = false;
        // Clears the previous rows so stale results are not shown while the new measurement runs.
        EntryList.ItemsSource = null;
        StatusText.Text = "Measuring…";

        var token = System.Threading.CancellationToken.None;
        try
        {
            // Cancels any earlier measurement before a new token is made for this one.
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            token = _cts.Token;
            // Progress created here captures the UI synchronization context, so the service's
            // reports update StatusText on the UI thread.
            var progress = new Progress<string>(t => StatusText.Text = t);

            // The token is passed to Task.Run as well, so a run cancelled before it starts never
            // begins and surfaces as OperationCanceledException.
            var rows = await System.Threading.Tasks.Task.Run(
                () => DiskAnalyzerService.Analyze(root, token, progress), token);

            EntryList.ItemsSource = rows;
            // The total is the sum of the listed rows' sizes, for example 1,024 + 2,048 bytes
            // gives 3,072.
            var total = rows.Sum(r => r.Size);
            StatusText.Text = rows.Count == 0
                ? "That folder is empty or cannot be read."
                : $"{rows.Count:N0} item(s), {PathUtil.FormatSize(total)} total. Double-click a folder to drill in.";
        }
        catch (OperationCanceledException)
        {
            // Only a newer analysis cancels this one, and that one owns the status line and the
            // button.
        }
        catch (Exception ex)
        {
            StatusText.Text = "Analysis failed: " + ex.Message;
        }
        finally
        {
            if (!token.IsCancellationRequested) AnalyzeBtn.IsEnabled = true;
        }
    }

    private void EntryList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on empty space or on a file are ignored; only folder rows start a new
        // analysis.
        if (EntryList.SelectedItem is not DirEntry entry) return;
        if (!entry.IsDirectory) return;
        PathBox.Text = entry.Path;
        _ = AnalyzeAsync();
    }
}
