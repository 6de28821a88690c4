/*
 * Lists the startup entries that StartupService returns in a filterable, multi-select WPF list,
 * and turns user actions into service calls. Refresh is the central step: it reloads entries,
 * rebinds the list, reapplies the filter predicate, restores the selection, and updates the
 * counters, empty-state text and buttons. The checkbox, buttons, context menu and double-click
 * each call Enable, Disable or Delete on the service, then call Refresh with a status message.
 * That way the counts and controls always match the freshly loaded data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    public partial class StartupView : UserControl
    {
        /// <summary>
        /// A named delegate is needed because Func cannot declare an out parameter, which is also
        /// why the lambdas passed to Apply spell out their parameter types.
        /// </summary>
        private delegate bool StartupAction(StartupEntry entry, out string error);

        private readonly StartupService _service = new();
        /// <summary>
        /// This field is replaced on every Refresh, so the default view built over it is new each
        /// time and needs its filter set again.
        /// </summary>
        private List<StartupEntry> _entries = new();

        /// <summary>
        /// Builds a new snapshot on every access, so loops over it are unaffected by selection
        /// changes that Refresh makes.
        /// </summary>
        private List<StartupEntry> Selected =>
            EntryList.SelectedItems.Cast<StartupEntry>().ToList();

        public StartupView()
        {
            InitializeComponent();
            Refresh();
        }

        private void Refresh(string? status = null)
        {
            // Keys are captured before reloading because the service returns new entry objects.
            // Matching by key reselects the same items, and entries that no longer exist simply
            // drop out.
            var keep = new HashSet<string>(Selected.Select(EntryKey));
            _entries = _service.GetEntries();
            EntryList.ItemsSource = _entries;
            // The new list gets its own default view, so without this line the search and radio
            // filters would stop applying after any reload.
            CollectionViewSource.GetDefaultView(_entries).Filter = Matches;

            foreach (var entry in _entries.Where(e => keep.Contains(EntryKey(e))))
                EntryList.SelectedItems.Add(entry);

            var enabled = _entries.Count(e => e.IsEnabled);
            TotalCount.Text = _entries.Count.ToString("N0");
            EnabledCount.Text = enabled.ToString("N0");
            DisabledCount.Text = (_entries.Count - enabled).ToString("N0");

            UpdateEmpty();
            UpdateButtons();
            // A null status leaves the previous message in place.
            if (status != null) CountText.Text = status;
        }

        /// <summary>
        /// Combines the numeric Kind with Target, so the same target under two kinds stays
        /// distinct; Kind 1 with target "app.lnk" gives "1|app.lnk".
        /// </summary>
        private static string EntryKey(StartupEntry e) => $"{(int)e.Kind}|{e.Target}";

        private bool Matches(object item)
        {
            // An unchecked or missing radio button adds no state filter, so "All" works without
            // being tested.
            if (item is not StartupEntry e) return false;
            if (ShowEnabled?.IsChecked == true && !e.IsEnabled) return false;
            if (ShowDisabled?.IsChecked == true && e.IsEnabled) return false;

            // An empty search matches everything; otherwise the text must appear,
            // case-insensitively, in the name, command or location.
            var text = SearchBox?.Text.Trim() ?? "";
            return text.Length == 0
                || e.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || e.Command.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || e.Location.Contains(text, StringComparison.CurrentCultureIgnoreCase);
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // ShowAll is declared checked in XAML, so its Checked handler runs during
            // InitializeComponent, before EntryList is assigned.
            if (EntryList == null) return;
            CollectionViewSource.GetDefaultView(_entries)?.Refresh();
            UpdateEmpty();
        }

        private void UpdateEmpty()
        {
            // Counts what the filtered view shows, while the text chosen below tells an empty
            // source apart from a search that hides everything.
            bool hasVisible = CollectionViewSource.GetDefaultView(_entries)
                ?.Cast<object>().Any() == true;
            EmptyText.Text = _entries.Count == 0
                ? "No startup items found."
                : "Nothing matches the search.";
            EmptyText.Visibility = hasVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => UpdateButtons();

        private void UpdateButtons()
        {
            var sel = Selected;
            // A mixed selection enables both Turn on and Turn off, because each button acts only
            // on the items it would change.
            EnableBtn.IsEnabled = sel.Any(s => !s.IsEnabled);
            DisableBtn.IsEnabled = sel.Any(s => s.IsEnabled);
            DeleteBtn.IsEnabled = sel.Any(s => s.CanDelete);
            // Checks the disk on every selection change; the button is enabled only when exactly
            // one item resolves to an existing file.
            OpenBtn.IsEnabled = sel.Count == 1 && FindFile(sel[0]) != null;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh("List refreshed.");

        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox box || box.DataContext is not StartupEntry entry) return;
            // The binding is OneWay, so the click's new IsChecked value is the requested state.
            // Refresh rebinds afterwards, so a failed change shows the real state again.
            bool enable = box.IsChecked == true;
            bool ok = enable ? _service.Enable(entry, out var err)
                             : _service.Disable(entry, out err);
            Refresh(ok ? $"{entry.Name} will {(enable ? "now" : "no longer")} start with Windows."
                       : $"Could not change {entry.Name}: {err}");
        }

        private void Disable_Click(object sender, RoutedEventArgs e)
        {
            // Only items that would actually change are passed on, so the "x of y" message counts
            // just those.
            var items = Selected.Where(s => s.IsEnabled).ToList();
            Apply(items, "turned off", (StartupEntry s, out string err) => _service.Disable(s, out err));
        }

        private void Enable_Click(object sender, RoutedEventArgs e)
        {
            var items = Selected.Where(s => !s.IsEnabled).ToList();
            Apply(items, "turned on", (StartupEntry s, out string err) => _service.Enable(s, out err));
        }

        private void Apply(List<StartupEntry> items, string verb, StartupAction action)
        {
            if (items.Count == 0)
            {
                CountText.Text = "Select one or more startup items first.";
                return;
            }

            var errors = new List<string>();
            // Every item is attempted even after a failure, and errors are collected rather than
            // stopping the loop.
            foreach (var entry in items)
                if (!action(entry, out string err)) errors.Add($"{entry.Name}: {err}");

            int ok = items.Count - errors.Count;
            // With three items and one failure the message reads "2 of 3 item(s) turned off."; a
            // single success names the item instead.
            string message = items.Count == 1 && errors.Count == 0
                ? $"{items[0].Name} {verb}."
                : $"{ok:N0} of {items.Count:N0} item(s) {verb}.";
            Refresh(message);

            // The dialog appears after Refresh, so the list already shows the partial result; at
            // most ten errors are listed.
            if (errors.Count > 0)
                Dialog.Show("Some items could not be changed:\n\n"
                    + string.Join("\n", errors.Take(10)), "Startup Manager",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Items with CanDelete false are skipped, and the message separates an empty selection
            // from one holding only non-deletable items.
            var items = Selected.Where(s => s.CanDelete).ToList();
            if (items.Count == 0)
            {
                CountText.Text = Selected.Count > 0
                    ? "Store apps can only be turned off, not deleted."
                    : "Select one or more startup items first.";
                return;
            }

            string what = items.Count == 1 ? $"\"{items[0].Name}\"" : $"{items.Count:N0} startup items";
            // Only OK continues; Cancel or closing the dialog leaves everything unchanged.
            if (Dialog.Show($"Delete {what} from startup?\n\nThe program itself is not uninstalled. A copy of each entry is saved in %AppData%\\QuanoNix\\startup-deleted.\n\nTip: Turn off is usually the better choice. Some programs add themselves back after being deleted, but stay off when turned off.",
                "Delete startup item", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                != MessageBoxResult.OK) return;

            Apply(items, "deleted from startup", (StartupEntry s, out string err) => _service.Delete(s, out err));
        }

        private void EntryList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignore double-clicks on the on/off switch itself.
            if (e.OriginalSource is DependencyObject src && FindParent<CheckBox>(src) != null) return;

            // Requires the click to land inside a row, so double-clicking a header or blank area
            // does not toggle the last selected item.
            if (EntryList.SelectedItem is StartupEntry entry
                && FindParent<ListViewItem>((DependencyObject)e.OriginalSource) != null)
            {
                bool ok = entry.IsEnabled ? _service.Disable(entry, out var err)
                                          : _service.Enable(entry, out err);
                Refresh(ok ? $"{entry.Name} turned {(entry.IsEnabled ? "off" : "on")}."
                           : $"Could not change {entry.Name}: {err}");
            }
        }

        private void OpenLocation_Click(object sender, RoutedEventArgs e)
        {
            // Context menu items are never disabled, so this handler checks the selection itself
            // instead of relying on OpenBtn.
            if (Selected.Count != 1)
            {
                CountText.Text = "Select a single item to open its location.";
                return;
            }

            // Checked again because the file may have disappeared since the button state was
            // computed.
            string? file = FindFile(Selected[0]);
            if (file == null)
            {
                CountText.Text = "The program's file could not be found. The entry may be broken; the Registry Cleaner can remove it.";
                return;
            }

            try
            {
                // The /select switch opens the folder with the file highlighted; quoting keeps
                // paths with spaces intact.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CountText.Text = "Could not open Explorer: " + ex.Message;
            }
        }

        private void CopyCommand_Click(object sender, RoutedEventArgs e)
        {
            if (Selected.Count == 0) return;
            try
            {
                // Joins one command per line in selection order.
                Clipboard.SetText(string.Join(Environment.NewLine, Selected.Select(s => s.Command)));
                CountText.Text = "Command copied.";
            }
            catch
            {
                // Clipboard calls can throw while another process holds the clipboard, so any
                // failure becomes a retry hint.
                CountText.Text = "The clipboard is busy. Try again.";
            }
        }

        private static string? FindFile(StartupEntry entry)
        {
            // Startup-folder entries use Target directly. Other entries expand environment
            // variables in the command before extracting a file path from it.
            if (entry.Kind == StartupKind.StoreApp) return null;

            if (entry.Kind == StartupKind.UserStartupFolder
                || entry.Kind == StartupKind.MachineStartupFolder)
                return File.Exists(entry.Target) ? entry.Target : null;

            string? path = RegistryCleanerService
                .FileFromCommand(Environment.ExpandEnvironmentVariables(entry.Command));
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Walks up from the node itself and returns the first ancestor of type T, or null at the
        /// root. It uses the logical tree for non-visual sources such as text elements, which the
        /// visual tree helper cannot handle.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match) return match;
                child = child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(child)
                    : LogicalTreeHelper.GetParent(child);
            }
            return null;
        }
    }
}
