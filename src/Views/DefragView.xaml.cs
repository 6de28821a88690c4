/*
 * Loads the drive list when the control is shown, then runs an analyze or optimize step over the
 * selected drive or every loaded drive through one shared RunAsync loop. RunAsync creates the
 * cancellation source that the Cancel button and the Unloaded handler use, turns off the action
 * buttons while it runs, adds each output line to the text box, and reports the result on the
 * status line.
 */
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class DefragView : UserControl
{
    /// <summary>
    /// Set only while a run is in progress, so Cancel and Unloaded do nothing otherwise.
    /// </summary>
    private CancellationTokenSource? _cts;
    private List<DriveRow> _drives = [];

    public DefragView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadDrivesAsync();
        Unloaded += (_, _) => _cts?.Cancel();
    }

    private async Task LoadDrivesAsync()
    {
        StatusLine.Text = "Reading drives…";
        try
        {
            // If this throws, _drives keeps its empty start value, so "Optimize all" then returns
            // at once.
            _drives = await DefragService.GetDrivesAsync(CancellationToken.None);
            DriveList.ItemsSource = _drives;
            if (_drives.Count > 0) DriveList.SelectedIndex = 0;
            StatusLine.Text = $"{_drives.Count} drive(s) found.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Could not read the drives: " + ex.Message;
        }
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        if (DriveList.SelectedItem is DriveRow d)
            await RunAsync(new[] { d }, "Analyzing", DefragService.AnalyzeAsync);
    }

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (DriveList.SelectedItem is DriveRow d)
            await RunAsync(new[] { d }, "Optimizing", DefragService.OptimizeAsync);
    }

    private async void All_Click(object sender, RoutedEventArgs e)
        => await RunAsync(_drives, "Optimizing", DefragService.OptimizeAsync);

    private async Task RunAsync(IReadOnlyList<DriveRow> drives, string verb,
        Func<DriveRow, IProgress<string>, CancellationToken, Task> work)
    {
        // Returns before any admin prompt when there is nothing to do, such as All_Click with no
        // drives loaded.
        if (drives.Count == 0) return;
        // When Ensure returns false, nothing starts and the buttons and output stay as they were.
        if (!AdminPrompt.Ensure("Disk Defrag")) return;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        OutputBox.Clear();
        var progress = new UiProgress<string>(Dispatcher, line =>
        {
            OutputBox.AppendText(line + Environment.NewLine);
            OutputBox.ScrollToEnd();
        });

        try
        {
            // Drives run one after another, so a cancel or error on one drive also skips every
            // drive after it.
            foreach (var d in drives)
            {
                StatusLine.Text = $"{verb} {d.Letter}: — you can keep using the PC. A hard drive can take a while.";
                await work(d, progress, _cts.Token);
            }
            StatusLine.Text = "Finished.";
        }
        catch (OperationCanceledException)
        {
            StatusLine.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "It did not finish: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
            // Cleared so a later Cancel click or unload no longer reaches the finished run.
            _cts = null;
        }
    }

    private void SetBusy(bool busy)
    {
        CancelBtn.IsEnabled = busy;
        AnalyzeBtn.IsEnabled = !busy;
        OptimizeBtn.IsEnabled = !busy;
        AllBtn.IsEnabled = !busy;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
}
