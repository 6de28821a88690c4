/*
 * Lets the user pick folders, runs a duplicate-content scan on a background task, shows the
 * results and sends ticked copies to the Recycle Bin. _roots holds the folders and starts as the
 * user profile. Scan_Click copies it and hands it to DuplicateFinderService.ScanAsync, whose
 * result list becomes both _files and the list's source. Remove_Click works only on _files, so it
 * has nothing to do before a scan. _cts exists only while a scan runs, which lets Cancel_Click and
 * unloading stop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuanoNix.Services;
using UserControl = System.Windows.Controls.UserControl;

namespace QuanoNix.Views
{
    /// <summary>
    /// Finds files that have exactly the same content,
    /// so the extra copies can be sent to the Recycle Bin.
    /// </summary>
    public partial class DuplicatesView : UserControl
    {
        /// <summary>
        /// Folders to search. Choose_Click replaces the whole list, and Scan_Click copies it before
        /// each scan.
        /// </summary>
        private readonly List<string> _roots = new();
        /// <summary>
        /// Non-null only while a scan runs, because Scan_Click's finally block clears it.
        /// Cancel_Click and Unloaded therefore do nothing when idle.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Results of the last scan; each entry carries a Set value shared by files with the same
        /// content.
        /// </summary>
        private List<DuplicateFile> _files = new();

        public DuplicatesView()
        {
            InitializeComponent();
            _roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            ShowRoots();
            // Stops a running scan when the view is unloaded, so the background work does not
            // carry on.
            Unloaded += (_, _) => _cts?.Cancel();
        }


        private void ShowRoots()
        {
            FolderText.Text = "Scanning: " + string.Join(";  ", _roots);
        }


        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose folders to search",
                Multiselect = true
            };

            // ShowDialog returns false or null on cancel, and the current folders are then left as
            // they were.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The new choice replaces the previous folders rather than adding to them.
            _roots.Clear();
            _roots.AddRange(dialog.FolderNames);
            ShowRoots();
        }


        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // The size filter comes from the selected item's Tag, which must be a whole number of
            // bytes as a string, or long.Parse throws.
            var minBytes = long.Parse((string)((ComboBoxItem)MinSizeBox.SelectedItem).Tag);
            _cts = new CancellationTokenSource();
            ScanBtn.IsEnabled = false;
            RemoveBtn.IsEnabled = false;
            CancelBtn.IsEnabled = true;
            FileList.ItemsSource = null;
            StatusLine.Text = "Listing files…";

            // Given the view's Dispatcher so status text reported by the background scan can reach
            // StatusLine.
            var progress = new UiProgress<string>(Dispatcher, text => StatusLine.Text = text);

            try
            {
                // A copy, so a folder change made during the scan cannot alter the list the scan
                // is reading.
                var roots = _roots.ToList();
                var token = _cts.Token;

                // Passing the token to Task.Run too means a cancel before the task starts also
                // ends in OperationCanceledException, shown as Stopped.
                _files = await Task.Run(() => DuplicateFinderService.ScanAsync(roots, minBytes, progress, token), token);

                FileList.ItemsSource = _files;

                // Only ticked files count toward freed space. For example, a set of three 10 MB
                // copies with two ticked gives 20 MB.
                var wasted = _files.Where(f => f.IsChecked).Sum(f => f.Size);
                // Zero when the scan returned no files, which picks the no-duplicates text and
                // keeps Remove disabled.
                var sets = _files.Select(f => f.Set).Distinct().Count();

                StatusLine.Text = sets == 0
                    ? "No duplicates found."
                    : $"{sets:N0} set(s) of duplicates. {PathUtil.FormatSize(wasted)} can be freed. The newest copy in each set is kept.";

                RemoveBtn.IsEnabled = sets > 0;
            }
            catch (OperationCanceledException)
            {
                StatusLine.Text = "Stopped.";
            }
            catch (Exception ex)
            {
                StatusLine.Text = "The scan did not finish: " + ex.Message;
            }
            finally
            {
                ScanBtn.IsEnabled = true;
                CancelBtn.IsEnabled = false;
                _cts = null;
            }
        }


        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The whole removal is refused if any set has every copy ticked. For example, set 4
            // with both files ticked stops everything, so each content keeps one copy.
            foreach (var group in _files.GroupBy(f => f.Set))
            {
                if (group.All(f => f.IsChecked))
                {
                    Dialog.Show(
                        $"Every copy in set {group.Key} is ticked. Untick at least one so a copy is kept.",
                        "Duplicate Finder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var chosen = _files.Where(f => f.IsChecked).ToList();
            if (chosen.Count == 0)
            {
                return;
            }

            var bytes = chosen.Sum(f => f.Size);
            if (Dialog.Show(
                    $"Send {chosen.Count:N0} file(s), {PathUtil.FormatSize(bytes)}, to the Recycle Bin?",
                    "Duplicate Finder", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            NativeMethods.SendToRecycleBin(chosen.Select(f => f.FullPath));

            // Remove only the ones that really went.
            var moved = chosen.Count(f => !File.Exists(f.FullPath));
            // Drops every path that no longer exists, unticked ones included, so the list matches
            // the disk.
            _files.RemoveAll(f => !File.Exists(f.FullPath));

            // Setting null first forces the list to rebuild, because _files is the same List
            // instance and does not announce removals.
            FileList.ItemsSource = null;
            FileList.ItemsSource = _files;

            StatusLine.Text = $"{moved:N0} of {chosen.Count:N0} file(s) moved to the Recycle Bin.";
        }


        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
        }
    }
}
