/*
 * Scans the PC's drivers, shows them as grouped rows and installs the updates the user picks.
 * Scan_Click runs the service scan, keeps the installed drivers and the update items, and
 * BuildRows merges them into DriverRow objects shown through a grouped, sorted and filtered
 * ListCollectionView. Row checkbox clicks and row property changes feed UpdateSelectionCounts,
 * which sets the dependency properties the group header binds to and enables or disables the
 * Update selected button. InstallItems confirms, creates a restore point, backs up drivers,
 * downloads Catalog drivers, installs through Windows Update and then the Catalog, and finally
 * re-reads the installed drivers to verify each result. RunBusy wraps every long run and sets
 * _busy, which stops a second run from starting, and Log sends each message both to the driver log
 * file and to the on-screen log box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class DriverUpdatesView : UserControl
{
    /// <summary>
    /// The XAML binds the IsEnabled of row checkboxes, row Update buttons and the header checkbox
    /// to this property through RelativeSource. It defaults to true, so those controls are enabled
    /// before the first scan.
    /// </summary>
    public static readonly DependencyProperty IsIdleProperty =
        DependencyProperty.Register(nameof(IsIdle), typeof(bool), typeof(DriverUpdatesView), new PropertyMetadata(true));

    public bool IsIdle
    {
        get => (bool)GetValue(IsIdleProperty);
        set => SetValue(IsIdleProperty, value);
    }

    /// <summary>
    /// Shown in the Outdated group header as "N selected"; UpdateSelectionCounts is the only code
    /// here that writes it.
    /// </summary>
    public static readonly DependencyProperty OutdatedSelectedCountProperty =
        DependencyProperty.Register(nameof(OutdatedSelectedCount), typeof(int), typeof(DriverUpdatesView), new PropertyMetadata(0));

    public int OutdatedSelectedCount
    {
        get => (int)GetValue(OutdatedSelectedCountProperty);
        set => SetValue(OutdatedSelectedCountProperty, value);
    }

    /// <summary>
    /// Nullable so the header checkbox can show three states: false when none are ticked, true when
    /// all are, and null when only some are. The binding is OneWay, so only SelectAll_Click and
    /// UpdateSelectionCounts change the selection, never the checkbox itself.
    /// </summary>
    public static readonly DependencyProperty AllOutdatedSelectedProperty =
        DependencyProperty.Register(nameof(AllOutdatedSelected), typeof(bool?), typeof(DriverUpdatesView), new PropertyMetadata(false));

    public bool? AllOutdatedSelected
    {
        get => (bool?)GetValue(AllOutdatedSelectedProperty);
        set => SetValue(AllOutdatedSelectedProperty, value);
    }

    /// <summary>
    /// _items holds the updates from the last scan, minus any the user skips. _installed is
    /// replaced again after an install. _rows is what the view shows, and each row in it is
    /// subscribed to Row_PropertyChanged. _view stays null until the first scan, which is why its
    /// uses are null-conditional. _scanned keeps the initial prompt in EmptyText until a scan has
    /// run.
    /// </summary>
    List<DriverUpdateItem> _items = new();
    List<InstalledDriver> _installed = new();
    List<DriverRow> _rows = new();
    ListCollectionView _view;
    bool _busy;
    bool _scanned;

    public DriverUpdatesView()
    {
        InitializeComponent();

        // Only a status hint here; installing is blocked later in InstallItems, and SelectedBtn
        // stays disabled without elevation.
        if (!Elevation.IsElevated)
            StatusText.Text = "Not running as administrator: you can scan, but installing needs admin rights.";
    }

    // ------------------------------------------------------------------
    // Scan
    // ------------------------------------------------------------------

    async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Returns early while any other run is in progress.
        if (_busy) return;

        Headline.Text = "Scanning...";
        EmptyText.Text = "Checking every device against Windows Update and the Microsoft Update Catalog...";

        var finished = await RunBusy(async () =>
        {
            DriverLog.Start("Driver scan");

            // The status callback writes progress straight into StatusText. The skip list passed
            // here is the one MenuSkip_Click stores and saves.
            var result = await DriverUpdateService.ScanAsync(Log, message => StatusText.Text = message,
                App.Settings.Current.SkippedDriverVersions);

            _installed = result.Installed;
            _items = result.Updates;
            _scanned = true;

            // Must run before ShowHeadline, which counts sections from _rows.
            BuildRows();

            var source = BuildSourceSummary(result.WindowsUpdateOk, result.CatalogOk, result.Catalog, result.QueryCount);
            Log(source);

            ShowHeadline(result.Complete);
            StatusText.Text = "Scan finished. " + source;
        });
        // RunBusy has shown the error; the headline must not keep saying a scan is running.
        if (!finished)
        {
            Headline.Text = "The scan stopped with an error";
            EmptyText.Text = "The scan did not finish. See details, then scan again.";
        }
    }

    /// <summary>
    /// One row per update found, plus one for every other installed driver. Healthy devices of a plumbing
    /// class are left out.
    /// </summary>
    void BuildRows()
    {
        // Unhooks the old rows so rows that are discarded no longer trigger selection recounts.
        foreach (var row in _rows) row.PropertyChanged -= Row_PropertyChanged;

        var rows = new List<DriverRow>();
        var coveredDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in _items)
        {
            // An update with an empty search key matches no installed driver, so its row gets no
            // driver and a device count of 0.
            var onDevice = item.SearchKey.Length == 0
                ? new List<InstalledDriver>()
                : _installed.Where(d => string.Equals(CatalogService.SearchKey(d.HardwareId), item.SearchKey,
                    StringComparison.OrdinalIgnoreCase)).ToList();

            // Prefer the row whose device this update is called, so the "what's installed" side lines up.
            var driver = onDevice.FirstOrDefault(d => string.Equals(d.Device, item.Device, StringComparison.OrdinalIgnoreCase))
                         ?? onDevice.FirstOrDefault();

            // Recording the key makes the second loop skip every installed driver on the same
            // device. For example, an update with key K removes both installed drivers whose
            // hardware ids map to K, leaving one row for that device.
            if (item.SearchKey.Length > 0) coveredDevices.Add(item.SearchKey);
            rows.Add(new DriverRow(item, driver, onDevice.Count));
        }

        // Installed drivers with no update get rows of their own. A driver whose key is null can
        // never be covered, so it always gets a row unless it is a healthy plumbing-class device.
        foreach (var driver in _installed)
        {
            var key = CatalogService.SearchKey(driver.HardwareId);
            if (key != null && coveredDevices.Contains(key)) continue;

            // Routine driver-store rows for devices that are healthy (root devices, generic bus controllers,
            // software components) are noise with nothing to update or fix.
            if (!driver.HasProblem && DeviceCategory.IsPlumbing(driver.DriverClass)) continue;

            rows.Add(new DriverRow(driver));
        }

        // Hooked so a change to Selected or State updates the counts.
        foreach (var row in rows) row.PropertyChanged += Row_PropertyChanged;

        _rows = rows;
        // A new view is built on each scan. Rows are grouped by Section and sorted by
        // SectionOrder, then CategoryOrder, Category and Device, and the search filter is attached
        // from the start.
        _view = new ListCollectionView(_rows);
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DriverRow.Section)));
        _view.SortDescriptions.Add(new SortDescription(nameof(DriverRow.SectionOrder), ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new SortDescription(nameof(DriverRow.CategoryOrder), ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new SortDescription(nameof(DriverRow.Category), ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new SortDescription(nameof(DriverRow.Device), ListSortDirection.Ascending));
        _view.Filter = MatchesSearch;

        DeviceList.ItemsSource = _view;

        UpdateEmpty();
        UpdateSelectionCounts();
    }

    /// <summary>One short sentence for the result of a scan, phrased as something to act on rather than as a log line.</summary>
    void ShowHeadline(bool complete)
    {
        // Sections are matched by their literal names. A row in another section whose State is
        // "fix" also counts as a problem, so the counts can overlap.
        var outdated = _rows.Count(r => r.Section == DriverRow.Outdated);
        var optional = _rows.Count(r => r.Section == DriverRow.Optional);
        var problems = _rows.Count(r => r.Section == DriverRow.Problems || r.State == "fix");
        var upToDate = _rows.Count(r => r.Section == DriverRow.UpToDate);

        if (outdated > 0)
            Headline.Text = outdated == 1 ? "1 outdated driver found" : $"{outdated:N0} outdated drivers found";
        else if (complete)
            Headline.Text = "No outdated drivers found";
        else
            Headline.Text = "No updates found, but the check was incomplete";

        var parts = new List<string> { Plural(outdated, "outdated driver") };
        if (problems > 0) parts.Add(Plural(problems, "device") + " with a driver problem");
        if (optional > 0) parts.Add(optional + " optional");
        parts.Add(Plural(upToDate, "up-to-date driver"));

        // Parts always holds at least the outdated and up-to-date entries, so the comma-joined
        // head is never empty. For example, 2 outdated, 0 problems, 1 optional and 40 up to date
        // gives "ATTENTION:  2 outdated drivers, 1 optional and 40 up-to-date drivers."
        var line = "ATTENTION:  " + string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts.Last() + ".";
        if (!complete)
            line += "  Some sources could not be checked, so treat this as \"not fully checked\" (see Show details).";

        AttentionText.Text = line;

        var attention = outdated > 0 || problems > 0 || !complete;
        // The warning glyph and WarnBrush are used if anything is outdated, any device has a
        // problem, or the scan was incomplete; optional updates alone do not trigger the warning.
        AttentionGlyph.Text = attention ? "\uE7BA" : "\uE73E";
        AttentionGlyph.Foreground = (System.Windows.Media.Brush)FindResource(attention ? "WarnBrush" : "GoodBrush");
    }

    /// <summary>
    /// Plural(1, "device") gives "1 device"; Plural(1500, "device") gives "1,500 devices" in an
    /// English culture, because N0 adds group separators.
    /// </summary>
    static string Plural(int n, string noun) => n == 1 ? "1 " + noun : $"{n:N0} {noun}s";

    /// <summary>
    /// keys is the scan's query count. When no Catalog result exists, "(failed)" is added only if
    /// catalogOk is false.
    /// </summary>
    string BuildSourceSummary(bool windowsUpdateOk, bool catalogOk, CatalogScanResult catalog, int keys)
    {
        var line = $"{_installed.Count:N0} driver(s) installed · {keys:N0} device(s) with a searchable hardware id · " +
                   $"Windows Update {(windowsUpdateOk ? "answered" : "did not answer")}";

        if (catalog != null)
        {
            line += $" · Microsoft Catalog {catalog.KeysWithCandidate:N0}/{catalog.Keys:N0} device(s) listed";
            if (catalog.KeysFailed > 0) line += $" ({catalog.KeysFailed:N0} lookup(s) failed)";
        }
        else
            line += " · Microsoft Catalog not checked" + (catalogOk ? "" : " (failed)");

        return line + ".";
    }

    // ------------------------------------------------------------------
    // Filtering and selection
    // ------------------------------------------------------------------

    bool MatchesSearch(object o)
    {
        // An empty or all-space query shows every row; otherwise a row shows if its SearchText
        // contains the query, ignoring case.
        var query = SearchBox.Text.Trim();
        if (query.Length == 0) return true;
        return o is DriverRow row && row.SearchText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Refresh re-runs the filter on every row; before the first scan there is no view to
        // refresh.
        _view?.Refresh();
        UpdateEmpty();
    }

    void UpdateEmpty()
    {
        // Having no view counts as empty, so before a scan the panel shows its initial prompt.
        var empty = _view?.IsEmpty ?? true;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

        if (_scanned && empty)
            EmptyText.Text = SearchBox.Text.Trim().Length > 0 ? "No device matches the search." : "No devices to show.";
    }

    void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Other row property changes do not affect the counts or the button, so they are ignored.
        if (e.PropertyName == nameof(DriverRow.Selected) || e.PropertyName == nameof(DriverRow.State))
            UpdateSelectionCounts();
    }

    void RowCheck_Click(object sender, RoutedEventArgs e) => UpdateSelectionCounts();

    void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // A half-ticked header means "some are selected", so the first click always selects them all.
        var select = AllOutdatedSelected != true;
        // Only updatable rows in Outdated are touched. Clicking while the header is false or null
        // selects all of them; clicking while it is true clears them.
        foreach (var row in _rows.Where(r => r.Section == DriverRow.Outdated && r.CanUpdate))
            row.Selected = select;
        UpdateSelectionCounts();
    }

    void UpdateSelectionCounts()
    {
        var outdated = _rows.Where(r => r.Section == DriverRow.Outdated && r.CanUpdate).ToList();
        var outdatedSelected = outdated.Count(r => r.Selected);
        OutdatedSelectedCount = outdatedSelected;
        // For example, 3 updatable outdated rows with 2 ticked gives null; no outdated rows gives
        // false, even though nothing is ticked.
        AllOutdatedSelected = outdated.Count == 0 || outdatedSelected == 0 ? false
                              : outdatedSelected == outdated.Count ? true : null;

        // Counts ticked updatable rows in every section, including Optional, so the button can
        // show more than the Outdated header's count. It is enabled only when idle, something is
        // ticked and the process is elevated.
        var selected = _rows.Count(r => r.CanUpdate && r.Selected);
        SelectedBtn.Content = selected > 0 ? $"Update selected ({selected:N0})" : "Update selected";
        SelectedBtn.IsEnabled = !_busy && selected > 0 && Elevation.IsElevated;
    }

    /// <summary>
    /// Hyperlinks are FrameworkContentElements while buttons and menu items are FrameworkElements,
    /// so both kinds are checked to reach the row in DataContext.
    /// </summary>
    static DriverRow RowOf(object sender) =>
        sender is FrameworkElement element ? element.DataContext as DriverRow :
        sender is FrameworkContentElement content ? content.DataContext as DriverRow : null;

    async void RowUpdate_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        // Rows without an update item, such as installed-only drivers, do nothing.
        if (row?.Item != null)
            await InstallItems(new List<DriverUpdateItem> { row.Item });
    }

    void RowMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            // Setting the placement target and opening the menu by hand makes a left click show
            // the menu just below the button.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    void AvailableLink_Click(object sender, RoutedEventArgs e) => OpenDriverPage(RowOf(sender));
    void MenuOpenPage_Click(object sender, RoutedEventArgs e) => OpenDriverPage(RowOf(sender));
    void DeviceLink_Click(object sender, RoutedEventArgs e) => OpenMakerSite(RowOf(sender));
    void MenuMakerSite_Click(object sender, RoutedEventArgs e) => OpenMakerSite(RowOf(sender));

    void MenuSkip_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        var item = row?.Item;
        if (row == null || item == null) return;

        // The key has the form "searchKey|version|device", for example "K|2.1.0|Audio Device", and
        // a key that is already stored is not added again, ignoring case.
        var skip = item.SearchKey + "|" + item.Version + "|" + item.Device;
        var skipped = App.Settings.Current.SkippedDriverVersions;
        if (!skipped.Contains(skip, StringComparer.OrdinalIgnoreCase)) skipped.Add(skip);
        App.Settings.Save();

        // Both lists drop the item. Because _rows is a plain List, the view only sees the removal
        // after Refresh.
        _items.Remove(item);
        row.PropertyChanged -= Row_PropertyChanged;
        _rows.Remove(row);
        _view?.Refresh();
        UpdateEmpty();
        UpdateSelectionCounts();

        Log($"Skipped {item.Device} version {item.Version}. Newer versions will still show.");
    }

    void OpenDriverPage(DriverRow row)
    {
        var item = row?.Item;
        if (item == null) return;

        // Devices with a search key open their Catalog page; otherwise the Catalog is searched by
        // the escaped update title.
        var url = item.SearchKey.Length > 0
            ? CatalogService.PageUrl(item.SearchKey)
            : "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(item.Title);

        Open(url, item.Device);
    }

    void OpenMakerSite(DriverRow row)
    {
        if (row == null) return;
        // Update rows can have no installed driver, so a minimal InstalledDriver is built from the
        // row's device name and the update's manufacturer and class, leaving its other fields
        // empty.
        var driver = row.Driver ?? new InstalledDriver(row.Device, "", "", row.Item?.Manufacturer ?? "", row.Item?.DriverClass ?? "", "");
        Open(DriverUpdateService.MakerSiteFor(driver), row.Device);
    }

    void Open(string url, string what)
    {
        try
        {
            Log("Opening " + url + " for " + what);
            // UseShellExecute must be true for a URL to open in the default browser, because .NET
            // defaults it to false.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Warn("Could not open the page: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Log
    // ------------------------------------------------------------------

    void Details_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the log box and keeps the button caption in step with it.
        var show = LogBox.Visibility != Visibility.Visible;
        LogBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DetailsBtn.Content = show ? "Hide details" : "Show details";
    }

    void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppPaths.Ensure();
            // The log file is only written after a scan or install has started the driver log.
            if (!File.Exists(DriverLog.FilePath))
            {
                Warn("No driver log has been written yet. Run a scan first.");
                return;
            }
            Process.Start(new ProcessStartInfo(DriverLog.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Warn("Could not open the log: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Install
    // ------------------------------------------------------------------

    async void UpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows that can update and carry an item are passed on.
        var chosen = _rows.Where(r => r.CanUpdate && r.Selected && r.Item != null).Select(r => r.Item).ToList();
        await InstallItems(chosen);
    }

    async Task InstallItems(List<DriverUpdateItem> chosen)
    {
        // Checks run in a fixed order: busy, then nothing chosen, then elevation, then the user's
        // confirmation.
        if (_busy) return;

        if (chosen.Count == 0)
        {
            Warn("Tick at least one driver to install.");
            return;
        }

        if (!Elevation.IsElevated)
        {
            Warn("Installing drivers needs administrator rights. Restart QuanoNix as administrator.");
            return;
        }

        var ask = $"Install {chosen.Count:N0} driver update(s)?\n\n" +
                  "Windows Update drivers come from Windows Update. Catalog drivers are downloaded from Microsoft and installed. " +
                  "Windows checks each driver's signature during the install.\n\n" +
                  "First a System Restore point is created and the drivers being replaced are backed up.";
        if (Dialog.Show(ask, "Driver Updates", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // Items Windows Update offered go through Windows Update; the rest that can be installed go through the Catalog.
        var windowsUpdate = chosen.Where(i => i.Update != null).ToList();
        // An item with no Update whose CanInstall is false lands in neither list, so it is never
        // installed and ends up with the generic failed result below.
        var catalog = chosen.Where(i => i.Update == null && i.CanInstall).ToList();

        // Clearing earlier results lets the "empty means failed" pass judge only this run.
        foreach (var item in chosen) item.InstallResult = "";

        // A return inside the lambda only leaves the lambda, so this flag carries the cancel out
        // and skips the verification pass.
        var proceed = true;
        await RunBusy(async () =>
        {
            DriverLog.Start("Driver install");

            // A System Restore point is what makes an installed driver reversible: driver rollback lives inside
            // the restore point, and without one there is nothing for a bad driver to be undone from.
            StatusText.Text = "Creating a restore point...";
            // Runs on the thread pool so the window stays responsive; a false result lets the user
            // stop before anything changes.
            var restorePoint = await Task.Run(() => DriverUpdateService.CreateRestorePoint(Log));

            if (!restorePoint)
            {
                var choice = Dialog.Show("Windows could not create a restore point, so a bad driver could only be undone from the driver backup.\n\n" +
                                         "Install anyway?", "Driver Updates", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (choice != MessageBoxResult.OK)
                {
                    proceed = false;
                    Log("Install cancelled: no restore point.");
                    StatusText.Text = "Cancelled. Nothing was installed.";
                    return;
                }
            }

            StatusText.Text = "Backing up current drivers...";
            // The backup covers every chosen item and always runs before any download or install.
            await Task.Run(() => DriverUpdateService.BackupDrivers(chosen, Log));

            // Downloaded before anything is installed, so a device that would fail to download is known up front.
            var restartNeeded = false;
            // ready stays null when there are no Catalog items or the download throws; then the
            // Catalog install is skipped and those items are marked failed below.
            CatalogInstaller.Batch ready = null;

            if (catalog.Count > 0)
            {
                StatusText.Text = "Downloading drivers from the Microsoft Catalog...";

                try { ready = await Task.Run(() => CatalogInstaller.Download(catalog, Log)); }
                catch (Exception ex) { Log("Catalog download failed: " + ex.Message); }
            }

            // The downloaded batch is released on every path.
            try
            {
                if (windowsUpdate.Count > 0)
                {
                    StatusText.Text = "Installing from Windows Update...";
                    try
                    {
                        // The first tuple element is not used; the restart flags from both
                        // installers are OR'd together.
                        var (_, restart, summary) = await Task.Run(() => DriverUpdateService.Install(windowsUpdate, Log));
                        Log(summary);
                        restartNeeded = restartNeeded || restart;
                    }
                    catch (Exception ex) { Log("Windows Update install failed: " + ex.Message); }
                }

                if (ready != null && ready.Count > 0)
                {
                    StatusText.Text = "Installing drivers from the Microsoft Catalog...";
                    try
                    {
                        var (_, restart, summary) = await Task.Run(() => CatalogInstaller.Install(ready, Log));
                        Log(summary);
                        restartNeeded = restartNeeded || restart;
                    }
                    catch (Exception ex) { Log("Catalog install failed: " + ex.Message); }
                }
            }
            finally
            {
                ready?.Dispose();
            }

            // Whatever an installer did not explicitly report as succeeding is a failure, so every row explains
            // itself on hover.
            foreach (var i in chosen.Where(i => i.InstallResult.Length == 0))
                i.InstallResult = "failed: the install step stopped with an error (see details)";

            // By this point the downloaded batch has been disposed and every chosen item has a
            // result.
            StatusText.Text = "Install finished. Checking each device...";

            // Did any driver ask for a restart?
            if (restartNeeded)
            {
                // Owned by this window so the prompt stays in front of it as a modal dialog.
                var restart = new RestartPrompt { Owner = Window.GetWindow(this) };
                if (restart.ShowDialog() == true)
                {
                    Log("Restarting Windows in 30 seconds (run 'shutdown /a' to cancel).");
                    // /r restarts after the 30 seconds set by /t and shows the /c message; the
                    // process runs with no console window.
                    Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 30 /c \"QuanoNix finished installing drivers.\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    });
                }
                else
                    Log("Restart later: restart Windows when you're ready to finish the driver install.");
            }
        });

        // A cancel at the restore-point prompt ends here; otherwise verification runs as a
        // separate busy pass after the restart prompt has closed.
        if (!proceed) return;

        await RunBusy(async () =>
        {
            // Re-read the drivers after installing: this is the only proof that an install stuck.
            _installed = await Task.Run(DriverUpdateService.GetInstalledDrivers);

            // Verify compares the chosen items with the freshly read driver list and returns one
            // line per result for the log.
            Log("Results:");
            foreach (var line in DriverUpdateService.Verify(chosen, _installed))
                Log("  " + line);

            // Tell every row what happened to it.
            foreach (var row in _rows.Where(r => r.Item != null && chosen.Contains(r.Item)))
                row.ShowInstallResult();

            // For example, 4 chosen with 3 succeeded gives "Done: 3 installed, 1 failed." and
            // opens the details log.
            var ok = chosen.Count(i => i.InstallSucceeded);
            var failed = chosen.Count - ok;

            StatusText.Text = failed == 0
                ? $"Done: {Plural(ok, "driver update")} installed. Hover a device for details."
                : $"Done: {ok:N0} installed, {failed:N0} failed. Hover a failed device for the reason, or Scan drivers again to retry.";

            // Make sure the detailed log is reachable when something went wrong.
            if (failed > 0 && LogBox.Visibility != Visibility.Visible) Details_Click(this, new RoutedEventArgs());
        });
    }

    /// <summary>
    /// Wraps an operation in a busy state: no button can start another run while it is going.
    /// Returns false when the operation stopped with an error.
    /// </summary>
    async Task<bool> RunBusy(Func<Task> work)
    {
        // IsIdle false also disables the row controls bound to it in the XAML.
        _busy = true;
        IsIdle = false;
        ScanBtn.IsEnabled = false;
        SelectedBtn.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;

        try
        {
            await work();
            return true;
        }
        catch (Exception ex)
        {
            // Errors are caught and shown instead of escaping, so they never reach the calling
            // async void handlers.
            Log("Error: " + ex.Message);
            StatusText.Text = "Stopped with an error. See details.";
            return false;
        }
        finally
        {
            Progress.IsIndeterminate = false;
            Progress.Visibility = Visibility.Collapsed;
            _busy = false;
            IsIdle = true;
            ScanBtn.IsEnabled = true;
            // Re-enables SelectedBtn only if its normal conditions hold now that _busy is false.
            UpdateSelectionCounts();
        }
    }

    /// <summary>
    /// Services call this from thread-pool threads, so DriverLog.Write runs on the caller's thread
    /// while the TextBox is only touched through the Dispatcher.
    /// </summary>
    void Log(string message)
    {
        DriverLog.Write(message);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
            LogBox.ScrollToEnd();
        }));
    }

    /// <summary>
    /// Shows a modal information dialog with a single OK button.
    /// </summary>
    static void Warn(string message) => Dialog.Show(message, "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
}
