/*
 * Checks for program updates through SoftwareUpdateService, lists them, and installs the checked
 * ones one at a time. Both operations share one cancellation source, which is created at the start
 * and cleared at the end. The Cancel button and unloading the view both cancel it. SetBusy
 * switches the buttons for the duration, and errors or cancellation end in a status message rather
 * than an exception.
 */
using QuanoNix.Services;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace QuanoNix.Views;

public partial class SoftwareUpdatesView : UserControl
{
    /// <summary>
    /// This is non-null only while a check or update runs, so Cancel and Unloaded do nothing at
    /// other times.
    /// </summary>
    CancellationTokenSource? _cts;
    List<SoftwareUpdate> _updates = new();

    public SoftwareUpdatesView()
    {
        InitializeComponent();

        Unloaded += (_, _) => _cts?.Cancel();
    }

    async void Check_Click(object sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        SetBusy(true);
        StatusLine.Text = "Checking. This can take up to a minute…";

        try
        {
            _updates = await SoftwareUpdateService.CheckAsync(_cts.Token);
            UpdateList.ItemsSource = _updates;

            StatusLine.Text = _updates.Count == 0
                ? "Everything winget knows about is up to date."
                : $"{_updates.Count:N0} update(s) available.";
        }
        catch (OperationCanceledException)
        {
            StatusLine.Text = "Stopped.";
        }
        catch (Win32Exception)
        {
            StatusLine.Text = "winget was not found. Install App " +
                              "Installer from the Microsoft Store.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "The check did not finish: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
            _cts = null;
        }
    }

    async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Reads the IsChecked state of each row from the last check, and does nothing if no row is
        // checked.
        var selected = _updates.Where(u => u.IsChecked).ToList();
        if (selected.Count == 0)
            return;

        if (Dialog.Show(
                $"Update {selected.Count:N0} program(s)? Close them first " +
                "if you can.", "Software Updater", MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true);

        int failed = 0;
        try
        {
            foreach (SoftwareUpdate update in selected)
            {
                update.Status = "Updating…";
                StatusLine.Text = "Updating " + update.Name + "…";

                // Installer output is discarded, so only each row's Status and StatusLine show
                // progress.
                var progress = new UiProgress<string>(Dispatcher, _ => { });

                bool ok = await SoftwareUpdateService.InstallAsync(
                    update, progress, _cts.Token);

                update.Status = ok ? "Updated" : "Failed";
                // A failed install is counted and the loop moves on to the next program. Only an
                // exception or cancellation stops the loop.
                failed += ok ? 0 : 1;
            }

            StatusLine.Text = failed == 0
                ? "All done."
                : $"{failed:N0} update(s) failed. A program may be " +
                  "open, or its installer may need you to run it.";
        }
        catch (OperationCanceledException)
        {
            StatusLine.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Updating stopped: " + ex.Message;
        }
        finally
        {
            // A program whose update was cancelled or threw no longer shows as updating.
            foreach (var update in selected.Where(u => u.Status == "Updating…")) update.Status = "Stopped";
            SetBusy(false);
            _cts = null;
        }
    }

    void SetBusy(bool busy)
    {
        CancelBtn.IsEnabled = busy;
        CheckBtn.IsEnabled = !busy;
        // Update stays disabled when the last check found nothing.
        UpdateBtn.IsEnabled = !busy && _updates.Count > 0;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
}
