/*
 * Dialog that shows one program's leftover report, lets the user untick items, and hands the
 * choice back instead of removing anything itself. The constructor fills the summary, the item
 * list and the running-process warning. Remove_Click confirms, then sets ToRecycleBin,
 * SelectedItems and CloseProcessIds before setting DialogResult to true, which closes the window.
 * The caller should read those properties only after ShowDialog returns true, since otherwise they
 * keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Models;
using QuanoNix.Services;
using Window = System.Windows.Window;

namespace QuanoNix.Views
{
    public partial class LeftoverWindow : Window
    {
        private readonly LeftoverReport _report;
        private readonly IReadOnlyList<RunningProcess> _running;

        /// <summary>
        /// Runs once the window has a native handle, which the dark frame call needs; in the
        /// constructor the handle does not exist yet.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            NativeMethods.ApplyDarkFrame(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        public LeftoverWindow(InstalledProgram program, LeftoverReport report, IReadOnlyList<RunningProcess> running)
        {
            InitializeComponent();
            _report = report;
            _running = running;

            Title = "Remove traces of " + program.Name;
            TitleText.Text = "Remove traces of " + program.Name;
            SubText.Text = "These items were left behind by the program or its own uninstaller. "
                         + "Untick anything you want to keep, then remove the rest.";

            SummaryText.Text = $"{report.FileCount} file location(s)  ·  {report.RegistryCount} registry item(s)  ·  "
                             + $"{report.ServiceCount} service(s)  ·  {report.TaskCount} task(s)  ·  {PathUtil.FormatSize(report.TotalBytes)} on disk";

            ItemList.ItemsSource = report.Items;
            // The recycle option starts from the saved setting; the value finally used is returned
            // through ToRecycleBin.
            RecycleCheck.IsChecked = App.Settings.Current.DeleteToRecycleBin;

            // The warning and the close-processes option appear only when something is running,
            // and Remove_Click uses that visibility to decide whether to fill CloseProcessIds.
            if (running.Count > 0)
            {
                // Several instances can share one name, so each name is shown once, ignoring case.
                string names = string.Join(", ", running.Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase));
                ProcessText.Text = "Still running: " + names + ". These can lock files and block removal.";
                ProcessText.Visibility = Visibility.Visible;
                CloseProcessesCheck.Visibility = Visibility.Visible;
            }
        }

        public bool ToRecycleBin { get; private set; }
        /// <summary>
        /// Empty by default, so a cancelled dialog hands back no items and no process ids.
        /// </summary>
        public IReadOnlyList<LeftoverItem> SelectedItems { get; private set; } = Array.Empty<LeftoverItem>();
        public IReadOnlyList<int> CloseProcessIds { get; private set; } = Array.Empty<int>();

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Ticks every item in the report, whatever its kind.
            foreach (var item in _report.Items)
            {
                item.IsSelected = true;
            }
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Unticks every item, so Remove_Click would then report that nothing is selected.
            foreach (var item in _report.Items)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Setting DialogResult closes the window and makes ShowDialog return false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var chosen = _report.Items.Where(i => i.IsSelected).ToList();
            if (chosen.Count == 0)
            {
                Dialog.Show("Nothing is selected.", "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only File items add disk space to the estimate; registry, service and task items add
            // nothing.
            long bytes = chosen.Where(i => i.Kind == LeftoverKind.File).Sum(i => i.SizeBytes);

            var confirm = Dialog.Show(
                $"Remove {chosen.Count} item(s) and reclaim about {PathUtil.FormatSize(bytes)}?\n\n"
                + (RecycleCheck.IsChecked == true ? "Files will be moved to the Recycle Bin." : "Files will be deleted permanently.")
                + "\nRegistry keys are backed up before they are deleted.",
                "Remove traces", MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            // The results are stored before DialogResult is set, because setting it closes the
            // window and the caller reads them right after.
            ToRecycleBin = RecycleCheck.IsChecked == true;
            SelectedItems = chosen;
            // Passes the id of every running instance, several per name included, but only when
            // the option was both shown and ticked.
            CloseProcessIds = CloseProcessesCheck.Visibility == Visibility.Visible && CloseProcessesCheck.IsChecked == true
                ? _running.Select(r => r.Id).ToList()
                : Array.Empty<int>();

            DialogResult = true;
        }
    }
}
