/*
 * Shows the scanned Windows services in a filtered, sorted list and lets the user turn the
 * selected one off or restore it. RefreshAsync runs ServiceOptimizerService.Scan on a worker
 * thread, wraps the returned rows in a ListCollectionView that filters with Matches and sorts by
 * SortGroup then Title, and binds it to ServiceList. The search box and filter combo only re-run
 * that filter and the count line. Turn off and Restore call the service on a worker thread for the
 * selected row, then refresh the view and counts. _busy stops scans from overlapping, and _ready
 * keeps handlers that fire while the XAML is still loading away from the controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuanoNix.Services;

namespace QuanoNix.Views;

// SERVICES tab.
public partial class ServicesView : UserControl
{
    /// <summary>
    /// Null until the first scan succeeds; the ?. calls elsewhere do nothing before then.
    /// </summary>
    private ListCollectionView? _view;
    /// <summary>
    /// Replaced as a whole by each scan; an empty list tells the Loaded handler that a scan is
    /// still needed.
    /// </summary>
    private List<ServiceRow> _rows = new();
    /// <summary>
    /// Created for each scan, then disposed and cleared in the finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;
    private bool _ready;

    public ServicesView()
    {
        InitializeComponent();
        // Loaded can fire each time the control enters the visual tree; the count check scans only
        // while no rows are held, so an empty or failed scan is retried on the next load.
        Loaded += async (_, _) => { if (_rows.Count == 0) await RefreshAsync(); };
        _ready = true;
    }

    private async Task RefreshAsync()
    {
        // A second refresh while a scan runs returns at once.
        if (_busy) return;
        _busy = true;
        SetBusy(true, "Reading services and their start history...");
        try
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Progress text from the scan is handed to the Dispatcher and written to StatusLine.
            var progress = new UiProgress<string>(Dispatcher, text => StatusLine.Text = text);

            // Passing the token to Task.Run as well means a cancel before the work starts also
            // ends in OperationCanceledException.
            _rows = await Task.Run(() => ServiceOptimizerService.Scan(progress, token), token);
            // A new view is built for each scan, so the two sort descriptions never pile up across
            // refreshes.
            _view = new ListCollectionView(_rows) { Filter = Matches };
            _view.SortDescriptions.Add(new System.ComponentModel.SortDescription(
                "SortGroup", System.ComponentModel.ListSortDirection.Ascending));
            _view.SortDescriptions.Add(new System.ComponentModel.SortDescription(
                "Title", System.ComponentModel.ListSortDirection.Ascending));
            ServiceList.ItemsSource = _view;
            StatusLine.Text = "Pick a row to see the full reason in its tooltip. Nothing is changed until you press Turn off.";
        }
        catch (OperationCanceledException) { StatusLine.Text = "The scan was stopped."; }
        catch (Exception ex) { StatusLine.Text = "Could not read the services: " + ex.Message; }
        finally
        {
            // Runs after success, cancel and error alike, so the buttons come back and the counts
            // update in every case.
            _cts?.Dispose(); _cts = null;
            _busy = false;
            SetBusy(false, null);
            UpdateCounts();
        }
    }

    private void SetBusy(bool busy, string? status)
    {
        if (!_ready) return;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshBtn.IsEnabled = !busy;
        TurnOffBtn.IsEnabled = !busy;
        RestoreBtn.IsEnabled = !busy;
        // A null or blank status leaves the text alone, so the final SetBusy(false, null) keeps
        // the result message set above.
        if (!string.IsNullOrWhiteSpace(status)) StatusLine.Text = status;
    }

    private void UpdateCounts()
    {
        if (!_ready) return;
        // These totals count every row, whatever the filter shows.
        var running = _rows.Count(r => r.State.Equals("Running", StringComparison.OrdinalIgnoreCase));
        var safe = _rows.Count(r => r.Suggestion == "Safe to turn off");
        var review = _rows.Count(r => r.Suggestion == "Review");
        var shown = _view?.Count ?? _rows.Count;
        // With 250 rows and 40 passing the filter, the line ends in "(40 shown)"; with no rows it
        // is blank.
        CountText.Text = _rows.Count == 0 ? ""
            : $"{_rows.Count:N0} services - {running:N0} running - {safe:N0} safe to turn off - {review:N0} to review"
              + (shown != _rows.Count ? $" ({shown:N0} shown)" : "");
    }

    /// <summary>
    /// Refresh re-runs Matches on every row before the counts read the new shown total.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { _view?.Refresh(); UpdateCounts(); }
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) { _view?.Refresh(); UpdateCounts(); }

    private bool Matches(object item)
    {
        if (item is not ServiceRow r) return false;
        // The query is trimmed, so spaces alone match every row.
        var query = SearchBox.Text.Trim();
        if (query.Length > 0 && !r.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase)) return false;
        // Index follows the combo's item order; 0 and any other value show all rows that passed
        // the search.
        return FilterBox.SelectedIndex switch
        {
            1 => r.State.Equals("Running", StringComparison.OrdinalIgnoreCase),
            2 => r.Suggestion == "Review",
            3 => r.Suggestion == "Safe to turn off",
            4 => !r.IsMicrosoft,
            5 => r.IsCurated,
            _ => true
        };
    }

    /// <summary>
    /// RefreshAsync catches its own exceptions, so the task is discarded.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    private async void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceList.SelectedItem is not ServiceRow row) { StatusLine.Text = "Select a service first."; return; }
        if (!row.CanTurnOff) { StatusLine.Text = "Not offered: " + row.Reason; return; }
        if (!AdminPrompt.Ensure("Changing a service")) return;

        var answer = Dialog.Show(
            $"Turn off {row.Title}?\n\n{row.Reason}\n\n" +
            $"Windows start type: {row.StartMode}, now {row.State}.\n" +
            "The original start type is saved so Restore can put it back.",
            "Services", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.OK) return;

        StatusLine.Text = "Turning off " + row.Title + "...";
        TurnOffBtn.IsEnabled = false;
        try
        {
            // The worker returns the result and the out message together as a tuple.
            var (ok, message) = await Task.Run(() =>
                (ok: ServiceOptimizerService.TurnOff(row, out var m), message: m));
            StatusLine.Text = ok ? row.Title + " is off." : "Could not change it: " + message;
        }
        finally { TurnOffBtn.IsEnabled = true; }

        // Re-filters and recounts so any change TurnOff made to the row shows up.
        _view?.Refresh();
        UpdateCounts();
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceList.SelectedItem is not ServiceRow row) { StatusLine.Text = "Select a service first."; return; }
        // Unlike Turn off, restore asks for no confirmation and has no CanTurnOff check.
        if (!AdminPrompt.Ensure("Changing a service")) return;

        StatusLine.Text = "Restoring " + row.Title + "...";
        RestoreBtn.IsEnabled = false;
        try
        {
            var (ok, message) = await Task.Run(() =>
                (ok: ServiceOptimizerService.Restore(row, out var m), message: m));
            // A failure shows the service's message as it is, without a prefix.
            StatusLine.Text = ok ? row.Title + " is back as it was." : message;
        }
        finally { RestoreBtn.IsEnabled = true; }

        _view?.Refresh();
        UpdateCounts();
    }
}
