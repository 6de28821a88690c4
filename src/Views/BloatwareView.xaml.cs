/*
 * Lists preinstalled apps from BloatwareService and removes the ones the user ticks. _apps is both
 * the ListView source and the list that Remove_Click reads the ticks from, and each refresh
 * replaces it. Removal asks for elevation and confirmation, then removes the apps one at a time,
 * updating each row's Status and the status line as it goes, with both buttons disabled until the
 * loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    public partial class BloatwareView : UserControl
    {
        private List<BloatApp> _apps = new List<BloatApp>();

        public BloatwareView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await RefreshAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            StatusLine.Text = "Looking for preinstalled apps…";
            // The button stays disabled if the listing throws, because then there is nothing to
            // remove.
            RemoveBtn.IsEnabled = false;
            try
            {
                _apps = await BloatwareService.ListInstalledAsync(CancellationToken.None);
                AppList.ItemsSource = _apps;
                StatusLine.Text = _apps.Count == 0 ? "No bloatware found." : $"{_apps.Count:N0} app(s) found.";
                RemoveBtn.IsEnabled = _apps.Count > 0;
            }
            catch (Exception ex)
            {
                StatusLine.Text = "Could not list apps: " + ex.Message;
            }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            var selected = _apps.Where(app => app.IsChecked).ToList();
            // With nothing ticked, the method returns before any elevation prompt, because ||
            // short-circuits.
            if (selected.Count == 0 || !AdminPrompt.Ensure("Removing apps"))
            {
                return;
            }
            if (Dialog.Show($"Remove {selected.Count:N0} app(s)?\n\nYou can reinstall any of them from the Microsoft Store.",
                    "Bloatware Remover", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            RemoveBtn.IsEnabled = false;
            RefreshBtn.IsEnabled = false;
            int failed = 0;
            foreach (var app in selected)
            {
                app.Status = "Removing…";
                StatusLine.Text = "Removing " + app.Title + "…";
                // Each removal is awaited before the next starts, so only one runs at a time and
                // the rows update in order.
                bool removed = await BloatwareService.RemoveAsync(app, CancellationToken.None);
                app.Status = removed ? "Removed" : "Failed";
                // A removed app is unticked so that a second click skips it, while a failed app
                // keeps its tick for a retry.
                app.IsChecked = !removed && app.IsChecked;
                if (!removed)
                {
                    failed++;
                }
            }

            // For example, with 3 selected and 1 failing, this reads "1 app(s) could not be
            // removed."
            StatusLine.Text = failed == 0 ? "All done." : $"{failed:N0} app(s) could not be removed.";
            RemoveBtn.IsEnabled = true;
            RefreshBtn.IsEnabled = true;
        }
    }
}
