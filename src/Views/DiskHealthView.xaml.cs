/*
 * Lists the health of each drive from DiskHealthService, reading it when the view is loaded and
 * again whenever Refresh is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>Health of every drive.</summary>
public partial class DiskHealthView : UserControl
{
    public DiskHealthView()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-added to the visual tree, and each time it
        // re-reads the drives.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        StatusLine.Text = "Reading drives…";
        try
        {
            // Passes CancellationToken.None, so a read cannot be cancelled once started.
            var rows = await DiskHealthService.ReadAsync(System.Threading.CancellationToken.None);
            DiskList.ItemsSource = rows;
            StatusLine.Text = $"{rows.Count} drive(s) checked.";
        }
        catch (Exception ex)
        {
            // On failure the previously bound list is left as it was; only the status line
            // changes.
            StatusLine.Text = "Could not read drive health: " + ex.Message;
        }
    }
}
