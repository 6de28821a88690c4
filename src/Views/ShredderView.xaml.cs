/*
 * Collects files into a list and, after a warning dialog, hands a copy of the list to
 * FileShredderService on a background thread with the pass count chosen in PassBox. Progress text
 * reaches StatusLine through the dispatcher. Afterwards the list keeps only the files that failed.
 */
using Microsoft.Win32;
using QuanoNix.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace QuanoNix.Views;

public partial class ShredderView : UserControl
{
    readonly ObservableCollection<string> _files = new();

    public ShredderView()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
    }

    void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose files to shred",
            Multiselect = true,
        };

        if (dialog.ShowDialog() != true)
            return;

        // Paths already in the list are skipped, so choosing a file twice adds it only once.
        foreach (var f in dialog.FileNames.Where(f => !_files.Contains(f)))
            _files.Add(f);
    }

    void RemoveFromList_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing items changes SelectedItems while it is
        // being enumerated.
        foreach (string f in FileList.SelectedItems.Cast<string>().ToList())
            _files.Remove(f);
    }

    async void Shred_Click(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
            return;

        if (Dialog.Show(
                $"Permanently destroy {_files.Count:N0} file(s)?\n\n" +
                "They will not go to the Recycle Bin and cannot be " +
                "recovered.", "File Shredder", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // The Tag string of the selected item is parsed as the number of overwrite passes.
        int passes = int.Parse((string)((ComboBoxItem)PassBox.SelectedItem).Tag);
        ShredBtn.IsEnabled = false;

        // The worker thread gets a snapshot, so it never reads the collection the UI is bound to.
        var files = _files.ToArray();
        var progress = new UiProgress<string>(Dispatcher, text =>
        {
            StatusLine.Text = text;
        });

        try
        {
            (int shredded, var failures) = await Task.Run(() =>
                FileShredderService.Shred(files, passes, progress));

            _files.Clear();
            foreach ((string file, _) in failures)
                _files.Add(file);

            // With five failures, only the first three are named, each as its file name and
            // reason, followed by an ellipsis.
            StatusLine.Text = failures.Count == 0
                ? $"{shredded:N0} file(s) shredded."
                : $"{shredded:N0} shredded, {failures.Count:N0} could " +
                  "not be: " + string.Join("; ",
                      failures.Take(3).Select(f =>
                          Path.GetFileName(f.file) + " (" + f.reason + ")")) +
                  (failures.Count > 3 ? "…" : "");
        }
        catch (Exception ex)
        {
            StatusLine.Text = "Shredding stopped: " + ex.Message;
        }
        finally
        {
            ShredBtn.IsEnabled = true;
        }
    }
}
