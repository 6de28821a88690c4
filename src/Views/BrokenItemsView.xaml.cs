/*
 * Scans for broken shortcuts and handlers on a worker thread and sends the ticked ones to the
 * Recycle Bin. Progress text from the scan goes through UiProgress on the Dispatcher into the
 * status line. After recycling, any item whose path still exists on disk stays in _items, and an
 * item that is still ticked counts as a removal that did not happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    public partial class BrokenItemsView : UserControl
    {
        private List<BrokenItem> _items = new List<BrokenItem>();

        public BrokenItemsView()
        {
            InitializeComponent();
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            ScanBtn.IsEnabled = false;
            var progress = new UiProgress<string>(Dispatcher, text => StatusLine.Text = text);
            try
            {
                // Task.Run keeps the UI thread free during the scan, and the result is assigned
                // after the await resumes on the UI thread.
                _items = await Task.Run(() => BrokenItemsService.Scan(progress, CancellationToken.None));
                ItemList.ItemsSource = _items;
                StatusLine.Text = _items.Count == 0 ? "Nothing to tidy." : $"{_items.Count:N0} item(s) found.";
                RemoveBtn.IsEnabled = _items.Count > 0;
            }
            catch (Exception ex)
            {
                StatusLine.Text = "The scan did not finish: " + ex.Message;
            }
            finally
            {
                // This is re-enabled in finally so that a failed scan can still be retried.
                ScanBtn.IsEnabled = true;
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var selected = _items.Where(item => item.IsChecked).ToList();
            if (selected.Count == 0 ||
                Dialog.Show($"Send {selected.Count:N0} item(s) to the Recycle Bin?", "QuanoNix",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            NativeMethods.SendToRecycleBin(selected.Select(item => item.FullPath));
            // Success is judged by whether the path is gone, not by a return value, so an item
            // still on disk stays listed.
            _items.RemoveAll(item => !File.Exists(item.FullPath) && !Directory.Exists(item.FullPath));
            // List<T> raises no change notifications, so clearing and then resetting ItemsSource
            // makes the ListView rebuild from the trimmed list.
            ItemList.ItemsSource = null;
            ItemList.ItemsSource = _items;
            // Ticked items that remain are the ones whose paths survived recycling.
            StatusLine.Text = _items.Any(item => item.IsChecked)
                ? "Some items could not be removed. All-users shortcuts need administrator rights."
                : "Done.";
        }
    }
}
