/*
 * Drives the setup screen. A scan runs on a worker thread, and its apps, services and catalogue
 * groups become app rows, service rows and checkboxes built at run time. Remembered choices are
 * then ticked on top of the scan's own ticks. The search box, the filter combos and the tab
 * buttons refresh filtered views, and UpdateCounts recomputes the counts, the summary and the
 * Start button after every tick change. RunAsync removes apps, turns off services, installs apps
 * and optionally cleans junk, in that order. It shares one cancellation source with Stop and saves
 * a report and the remaining ticks when it ends, while _busy keeps a scan and a run from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuanoNix.Models;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// Tick the apps and services to remove and the catalogue apps to install, then run
/// the removals, service changes and installs in order.
/// </summary>
public partial class SetupView : UserControl
{
    /// <summary>
    /// App rows from the latest scan, each subscribed to Row_PropertyChanged; this list, not the
    /// filtered view, decides what gets removed.
    /// </summary>
    private readonly List<SetupRow> _rows = new();
    /// <summary>
    /// One entry per catalogue checkbox, used to read install ticks and to untick an app by Id
    /// after it installs.
    /// </summary>
    private readonly List<CatalogCheck> _catalog = new();
    private readonly List<ServiceRow> _serviceRows = new();
    /// <summary>
    /// Filtered, sorted view over _serviceRows; it stays null until the first scan finishes, so
    /// callers use null-conditional access.
    /// </summary>
    private ListCollectionView? _serviceView;
    /// <summary>
    /// Always "apps" or "services"; ShowTab maps any other tag to "apps".
    /// </summary>
    private string _tab = "apps";
    /// <summary>
    /// Per catalogue group, its header, its panel and its boxes, so catalogue search can hide a
    /// whole group with no match.
    /// </summary>
    private readonly List<(TextBlock Header, StackPanel Panel, List<CheckBox> Boxes)> _catalogGroups = new();
    private ListCollectionView? _view;
    /// <summary>
    /// Last successful scan; Loaded scans only while this is null, so showing the view again does
    /// not rescan.
    /// </summary>
    private SetupScan? _scan;
    /// <summary>
    /// Shared by ScanAsync and RunAsync, which each create and dispose their own; Stop_Click
    /// cancels whichever is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True during a scan or a run; it blocks re-entry and keeps Start disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after InitializeComponent, so handlers raised while the XAML loads (such as the
    /// combos' first SelectionChanged) return before touching controls that may not exist yet.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True only inside RunAsync; controls the Stop button, which a scan never shows.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Bumped by each LoadIcons call so icon workers from an older batch can notice they are stale
    /// and stop.
    /// </summary>
    private int _iconGeneration;

    public SetupView()
    {
        InitializeComponent();

        AdminText.Text = Elevation.IsElevated ? "Administrator" : "Standard user";
        // FindResource throws if either brush key is missing from the resources in scope.
        AdminDot.Fill = (System.Windows.Media.Brush)FindResource(Elevation.IsElevated ? "GoodBrush" : "WarnBrush");
        AdminChip.ToolTip = Elevation.IsElevated
            ? "Every removal and install is available."
            : "Apps can still be removed for this user, but some removals for every user and some installs need administrator rights.";

        // Loaded can fire again when the control re-enters the visual tree; the null check means
        // only a missing or failed scan triggers another one.
        Loaded += async (_, _) =>
        {
            if (_scan is null)
            {
                await ScanAsync();
            }
        };

        // Must stay the last statement; see _ready.
        _ready = true;
    }

    /// <summary>
    /// Reads the PC on a worker thread, then rebuilds every list on the UI thread once the await
    /// returns there. Returns at once if a scan or run is in progress. A failed or stopped scan
    /// leaves _scan unchanged, so rows from an earlier scan stay on screen.
    /// </summary>
    private async Task ScanAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "Reading every installed app...");
        Headline.Text = "Reading every app on this PC...";

        try
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The token is passed both to Scan and to Task.Run; a cancellation from either lands
            // in the OperationCanceledException branch.
            var scan = await Task.Run(() => PcSetupService.Scan(token), token);
            _scan = scan;

            BuildRows(scan);
            BuildCatalog(scan);
            BuildServices(scan);
            // Must run after all three builders, because it ticks app rows, service rows and
            // catalogue boxes. It only adds ticks and never clears a suggested one.
            ApplyRememberedState();

            Headline.Text = $"{scan.Apps.Count:N0} apps and {scan.Services.Count:N0} services on this PC";
            SubText.Text = $"{scan.StoreCount:N0} Store apps and {scan.DesktopCount:N0} desktop programs. {scan.SuggestedCount:N0} look like bloatware and are already ticked. The Services tab shows what the evidence says about every service. Protected apps are greyed out and can never be removed here.";
            // An empty Warning means the scan had nothing to report, so the default instructions
            // are shown instead.
            StatusText.Text = scan.Warning.Length == 0
                ? "Tick what should go, tick the apps to install, press Start. Nothing is changed until then."
                : scan.Warning;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "The scan was stopped.";
        }
        catch (Exception ex)
        {
            Headline.Text = "Could not read the app list";
            StatusText.Text = "The app list could not be read: " + ex.Message;
        }
        finally
        {
            // Clearing _cts leaves Stop nothing to cancel until the next run creates a new source.
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
            UpdateCounts();
        }
    }

    /// <summary>
    /// Replaces the app rows and their view. Each row starts ticked when the scan suggests removing
    /// it, unless it is protected.
    /// </summary>
    private void BuildRows(SetupScan scan)
    {
        // Detach rows from the previous scan so they no longer report selection changes to this
        // view.
        foreach (var old in _rows)
        {
            old.PropertyChanged -= Row_PropertyChanged;
        }

        _rows.Clear();

        foreach (var app in scan.Apps)
        {
            var row = new SetupRow(app) { IsSelected = app.SuggestRemove && !app.IsProtected };
            row.PropertyChanged += Row_PropertyChanged;
            _rows.Add(row);
        }

        // A new view per scan; its Filter calls MatchesFilter for each row, and it sorts by
        // SortGroup first, then Name.
        _view = new ListCollectionView(_rows);
        _view.Filter = MatchesFilter;
        _view.SortDescriptions.Add(new SortDescription(nameof(SetupRow.SortGroup), ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new SortDescription(nameof(SetupRow.Name), ListSortDirection.Ascending));
        SetupList.ItemsSource = _view;

        LoadIcons();
    }

    /// <summary>
    /// Loads program icons off the UI thread with at most four workers. Only rows that have a
    /// Program are loaded. For example, two scans in a row make the first batch hold generation 1
    /// while the field reads 2; its workers then call state.Stop, so no new items in that batch
    /// start.
    /// </summary>
    private void LoadIcons()
    {
        var generation = ++_iconGeneration;
        var targets = _rows.Where(r => r.App.Program is not null).ToList();
        _ = Task.Run(() =>
        {
            Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 4 }, (row, state) =>
            {
                if (generation != _iconGeneration)
                {
                    state.Stop();
                    return;
                }

                var icon = ProgramIcon.Load(row.App.Program!);
                if (icon is not null)
                {
                    // Icon is bound in the list template, so the assignment is posted back to the
                    // dispatcher instead of being made from the worker.
                    Dispatcher.BeginInvoke(() => row.Icon = icon);
                }
            });
        });
    }

    /// <summary>
    /// Uses the scan's own ServiceRow objects directly, not wrappers. No IsSelected is set here, so
    /// each row keeps whatever selection it came with from the scan.
    /// </summary>
    private void BuildServices(SetupScan scan)
    {
        foreach (var old in _serviceRows)
        {
            old.PropertyChanged -= ServiceRow_PropertyChanged;
        }

        _serviceRows.Clear();

        foreach (var service in scan.Services)
        {
            service.PropertyChanged += ServiceRow_PropertyChanged;
            _serviceRows.Add(service);
        }

        _serviceView = new ListCollectionView(_serviceRows);
        _serviceView.Filter = MatchesServiceFilter;
        _serviceView.SortDescriptions.Add(new SortDescription(nameof(ServiceRow.SortGroup), ListSortDirection.Ascending));
        _serviceView.SortDescriptions.Add(new SortDescription(nameof(ServiceRow.Title), ListSortDirection.Ascending));
        SetupServiceList.ItemsSource = _serviceView;

        // Tab captions show the full totals, whatever the current filter.
        AppsTab.Content = $"Apps ({_rows.Count:N0})";
        ServicesTab.Content = $"Services ({_serviceRows.Count:N0})";
    }

    /// <summary>
    /// Rebuilds the install column from the scan's groups: an upper-case header and a panel of
    /// checkboxes per group. Each box carries its catalogue app in Tag for the search, and both
    /// Checked and Unchecked recount the selection.
    /// </summary>
    private void BuildCatalog(SetupScan scan)
    {
        _catalog.Clear();
        _catalogGroups.Clear();
        CatalogPanel.Children.Clear();

        foreach (var group in scan.Catalog)
        {
            var groupHeader = new TextBlock
            {
                Text = group.Name.ToUpperInvariant(),
                Style = (Style)FindResource("NavHeader"),
                Margin = new Thickness(0, 10, 0, 3),
            };
            var groupPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 2) };
            var groupBoxes = new List<CheckBox>();

            CatalogPanel.Children.Add(groupHeader);
            CatalogPanel.Children.Add(groupPanel);

            foreach (var app in group.Apps)
            {
                var box = new CheckBox
                {
                    Content = app.Name,
                    Tag = app,
                    Margin = new Thickness(0, 0, 0, 4),
                    ToolTip = app.Id,
                };
                box.Checked += Install_Changed;
                box.Unchecked += Install_Changed;
                groupPanel.Children.Add(box);
                groupBoxes.Add(box);
                _catalog.Add(new CatalogCheck(app, box));
            }

            _catalogGroups.Add((groupHeader, groupPanel, groupBoxes));
        }

        // With no groups, _catalog stays empty, so CatalogCount stays blank and only this note is
        // shown.
        if (scan.Catalog.Count == 0)
        {
            CatalogPanel.Children.Add(new TextBlock
            {
                Text = "The install list could not be read from this build. Reinstall QuanoNix to get it back.",
                Style = (Style)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
    }

    /// <summary>
    /// Re-applies the ticks saved after an earlier run. A missing state keeps the scan's ticks as
    /// they are, a null list counts as empty, and every match ignores case. Store apps match by
    /// package name and other apps by the desktop key of their Program, so a non-Store row without
    /// a Program can never match. Protected apps and services that cannot be turned off are never
    /// ticked here.
    /// </summary>
    private void ApplyRememberedState()
    {
        var state = PcSetupService.LoadState();
        if (state is null)
        {
            return;
        }

        var removeStore = new HashSet<string>(state.RemoveStore ?? new(), StringComparer.OrdinalIgnoreCase);
        var removeDesktop = new HashSet<string>(state.RemoveDesktop ?? new(), StringComparer.OrdinalIgnoreCase);
        var install = new HashSet<string>(state.Install ?? new(), StringComparer.OrdinalIgnoreCase);
        var removeServices = new HashSet<string>(state.RemoveServices ?? new(), StringComparer.OrdinalIgnoreCase);

        foreach (var service in _serviceRows)
        {
            if (removeServices.Contains(service.Name) && service.CanTurnOff)
            {
                service.IsSelected = true;
            }
        }

        foreach (var row in _rows)
        {
            if (row.App.IsProtected)
            {
                continue;
            }

            if (row.App.Kind == SetupAppKind.Store)
            {
                if (removeStore.Contains(row.App.PackageName))
                {
                    row.IsSelected = true;
                }
            }
            else if (row.App.Program is not null &&
                removeDesktop.Contains(PcSetupService.DesktopKey(row.App.Program)))
            {
                row.IsSelected = true;
            }
        }

        foreach (var check in _catalog)
        {
            if (install.Contains(check.App.Id))
            {
                // Setting IsChecked raises Checked, so UpdateCounts runs once per restored box.
                check.Box.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Mirrors ApplyRememberedState with the same keys. It runs after a run, when items that
    /// succeeded have already been unticked, so the saved state holds only what was ticked but
    /// failed or was never reached.
    /// </summary>
    private SetupState CaptureState()
    {
        var state = new SetupState();

        foreach (var row in SelectedRows)
        {
            if (row.App.Kind == SetupAppKind.Store)
            {
                state.RemoveStore.Add(row.App.PackageName);
            }
            else if (row.App.Program is not null)
            {
                state.RemoveDesktop.Add(PcSetupService.DesktopKey(row.App.Program));
            }
        }

        foreach (var app in SelectedInstalls)
        {
            state.Install.Add(app.Id);
        }

        foreach (var service in SelectedServices)
        {
            state.RemoveServices.Add(service.Name);
        }

        return state;
    }

    /// <summary>
    /// One search box serves both tabs, so both views are refreshed and the hidden tab is already
    /// filtered when shown.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        _view?.Refresh();
        _serviceView?.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// Only the app view depends on this combo; the services tab has its own.
    /// </summary>
    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        _view?.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// Keeps a row when its SearchText contains the trimmed search, ignoring case, and it passes
    /// the chosen filter. The indices follow the combo's item order in the XAML (0 all, 1
    /// suggested, 2 Store, 3 desktop, 4 protected), so reordering those items changes the filter.
    /// For example, "  edge " is searched as "edge".
    /// </summary>
    private bool MatchesFilter(object item)
    {
        if (item is not SetupRow row)
        {
            return false;
        }

        var search = SearchBox.Text.Trim();
        if (search.Length > 0 && !row.SearchText.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return FilterBox.SelectedIndex switch
        {
            1 => row.IsSuggested,
            2 => row.App.Kind == SetupAppKind.Store,
            3 => row.App.Kind == SetupAppKind.Desktop,
            4 => row.App.IsProtected,
            _ => true,
        };
    }

    /// <summary>
    /// Shows catalogue boxes whose name, Id or group contains the trimmed text, ignoring case; an
    /// empty search shows every box. A group's header and panel collapse when none of its boxes
    /// match. Hidden boxes keep their ticks and still install.
    /// </summary>
    private void CatalogSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        var search = CatalogSearch.Text.Trim();
        foreach (var (header, panel, boxes) in _catalogGroups)
        {
            var visible = 0;
            foreach (var box in boxes)
            {
                var match = search.Length == 0 ||
                    box.Tag is SetupCatalogApp app &&
                    (app.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     app.Id.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     app.Group.Contains(search, StringComparison.OrdinalIgnoreCase));
                box.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match)
                {
                    visible++;
                }
            }

            header.Visibility = visible > 0 ? Visibility.Visible : Visibility.Collapsed;
            panel.Visibility = visible > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reads _rows rather than the view, so ticked rows hidden by search or filter are still
    /// removed; protected rows are left out even if ticked.
    /// </summary>
    private List<SetupRow> SelectedRows => _rows.Where(r => r.IsSelected && !r.App.IsProtected).ToList();

    /// <summary>
    /// Only a definite true counts, so an indeterminate box is not installed.
    /// </summary>
    private List<SetupCatalogApp> SelectedInstalls =>
        _catalog.Where(c => c.Box.IsChecked == true).Select(c => c.App).ToList();

    /// <summary>
    /// CanTurnOff is checked again here, so a ticked row that cannot be turned off is never acted
    /// on.
    /// </summary>
    private List<ServiceRow> SelectedServices => _serviceRows.Where(s => s.IsSelected && s.CanTurnOff).ToList();

    /// <summary>
    /// Only selection changes trigger a recount; other property changes are ignored.
    /// </summary>
    private void ServiceRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ServiceRow.IsSelected))
        {
            UpdateCounts();
        }
    }

    private void ServiceFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        _serviceView?.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// Same search rule as MatchesFilter over the service rows. Index 1 compares State text
    /// ignoring case, while 2 and 3 need the exact Suggestion strings that Fresh_Click and
    /// UpdateCounts also count on. Index 4 keeps services not from Microsoft.
    /// </summary>
    private bool MatchesServiceFilter(object item)
    {
        if (item is not ServiceRow row)
        {
            return false;
        }

        var search = SearchBox.Text.Trim();
        if (search.Length > 0 && !row.SearchText.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ServiceFilterBox.SelectedIndex switch
        {
            1 => row.State.Equals("Running", StringComparison.OrdinalIgnoreCase),
            2 => row.Suggestion == "Review",
            3 => row.Suggestion == "Safe to turn off",
            4 => !row.IsMicrosoft,
            _ => true,
        };
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The tab name comes from the radio button's Tag set in the XAML.
        if (!_ready || sender is not RadioButton button || button.Tag is not string tab)
        {
            return;
        }

        ShowTab(tab);
    }

    /// <summary>
    /// Swaps the visible list and filter combo while the search box stays shared. Empty-result
    /// texts are left for UpdateCounts to set.
    /// </summary>
    private void ShowTab(string tab)
    {
        _tab = tab == "services" ? "services" : "apps";

        var services = _tab == "services";
        SetupList.Visibility = services ? Visibility.Collapsed : Visibility.Visible;
        SetupServiceList.Visibility = services ? Visibility.Visible : Visibility.Collapsed;
        FilterBox.Visibility = services ? Visibility.Collapsed : Visibility.Visible;
        ServiceFilterBox.Visibility = services ? Visibility.Visible : Visibility.Collapsed;
        HintText.Text = services
            ? "Safe rows are ticked already. Review rows need your call."
            : "Suggested removals are ticked already.";

        UpdateCounts();
    }

    /// <summary>
    /// Status and Icon also raise PropertyChanged during a run or icon loading; only IsSelected
    /// changes the counts.
    /// </summary>
    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SetupRow.IsSelected))
        {
            UpdateCounts();
        }
    }

    private void Install_Changed(object sender, RoutedEventArgs e) => UpdateCounts();

    /// <summary>
    /// Ticks every app that is not protected, not only the suggested ones, plus only services
    /// marked "Safe to turn off" that can be turned off. It never unticks anything, and Review
    /// services are left for the user. With 140 unprotected apps, 30 safe services and 6 Review
    /// services, it reports "140 apps and 30 services ticked. 6 more services are marked
    /// Review...".
    /// </summary>
    private void Fresh_Click(object sender, RoutedEventArgs e)
    {
        var apps = 0;
        foreach (var row in _rows)
        {
            if (!row.App.IsProtected)
            {
                row.IsSelected = true;
                apps++;
            }
        }

        var services = 0;
        foreach (var service in _serviceRows)
        {
            if (service.CanTurnOff && service.Suggestion == "Safe to turn off")
            {
                service.IsSelected = true;
                services++;
            }
        }

        UpdateCounts();

        var review = _serviceRows.Count(s => s.Suggestion == "Review");
        StatusText.Text = $"{apps:N0} apps and {services:N0} services ticked." +
            (review > 0 ? $" {review:N0} more services are marked Review on the Services tab." : "") +
            " Untick anything this PC should keep, then press Start.";
    }

    /// <summary>
    /// Clears app and service ticks only; install ticks in the catalogue are left as they are.
    /// </summary>
    private void Untick_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows)
        {
            row.IsSelected = false;
        }

        foreach (var service in _serviceRows)
        {
            service.IsSelected = false;
        }

        UpdateCounts();
    }

    /// <summary>
    /// A null or blank status leaves the current StatusText in place. It also refreshes the footer
    /// and counts, which enable or disable Start and Scan.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusText.Text = status;
        }

        UpdateFooter();
        UpdateCounts();
    }

    private void UpdateFooter()
    {
        if (!_ready)
        {
            return;
        }

        // Stop follows _running rather than _busy, so it never appears during a scan.
        StopBtn.Visibility = _running ? Visibility.Visible : Visibility.Collapsed;
        StopBtn.IsEnabled = _running;
        ScanBtn.IsEnabled = !_busy;
    }

    /// <summary>
    /// Recomputes every count, hint and summary from the current ticks, and enables Start only when
    /// not busy and at least one removal, service or install is ticked. Counts include rows hidden
    /// by the filter, and "shown" uses the view's count. For example, 200 apps with 15 ticked and a
    /// search leaving 12 give "200 apps - 15 ticked (12 shown)".
    /// </summary>
    private void UpdateCounts()
    {
        if (!_ready)
        {
            return;
        }

        var remove = SelectedRows;
        var install = SelectedInstalls;
        var services = SelectedServices;
        var size = remove.Sum(r => r.App.SizeBytes);
        var shown = _view?.Count ?? _rows.Count;
        var shownServices = _serviceView?.Count ?? _serviceRows.Count;

        if (_tab == "services")
        {
            CountText.Text = _serviceRows.Count == 0
                ? ""
                : $"{_serviceRows.Count:N0} services - {services.Count:N0} ticked" +
                  (shownServices != _serviceRows.Count ? $" ({shownServices:N0} shown)" : "");
        }
        else
        {
            CountText.Text = _rows.Count == 0
                ? ""
                : $"{_rows.Count:N0} apps - {remove.Count:N0} ticked" +
                  (shown != _rows.Count ? $" ({shown:N0} shown)" : "");
        }
        // The empty message appears only when rows exist but the filter hides all of them, not
        // when the scan found nothing.
        EmptyText.Visibility = _tab == "apps" && _view is not null && _view.IsEmpty && _rows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        ServiceEmptyText.Visibility = _tab == "services" && _serviceView is not null && _serviceView.IsEmpty && _serviceRows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        var safeCount = _serviceRows.Count(s => s.Suggestion == "Safe to turn off");
        var reviewCount = _serviceRows.Count(s => s.Suggestion == "Review");
        TabHint.Text = _serviceRows.Count == 0
            ? ""
            : $"{safeCount:N0} safe to turn off - {reviewCount:N0} need review";
        CatalogCount.Text = _catalog.Count == 0 ? "" : $"{install.Count:N0} of {_catalog.Count:N0} ticked";

        // A sum over all three kinds of work; for example, 3 removals, 2 services and 4 installs
        // read "Start setup (9)".
        var total = remove.Count + install.Count + services.Count;
        if (total == 0)
        {
            SummaryText.Text = "Nothing ticked yet. Tick apps or services on the left, or press Take it back to fresh.";
        }
        else
        {
            var removeWords = $"Remove {remove.Count:N0} app(s)";
            if (size > 0)
            {
                removeWords += " (about " + PathUtil.FormatSize(size) + ")";
            }

            if (services.Count > 0)
            {
                removeWords += $", turn off {services.Count:N0} service(s)";
            }

            if (install.Count > 0)
            {
                removeWords += $" and install {install.Count:N0} app(s)";
            }

            SummaryText.Text = removeWords + ".";
        }

        StartBtn.Content = total > 0 ? $"Start setup ({total:N0})" : "Start setup";
        StartBtn.IsEnabled = !_busy && total > 0;
    }

    /// <summary>
    /// Fire-and-forget is fine here because ScanAsync reports its own errors on screen.
    /// </summary>
    private void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    /// <summary>
    /// Cancellation is checked before each item, and the token also goes to the remove, install and
    /// junk steps, so work already under way may finish first. The button is disabled at once so it
    /// cannot be pressed twice.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopBtn.IsEnabled = false;
        StatusText.Text = "Stopping after the current app...";
        _cts?.Cancel();
    }

    private async void Start_Click(object sender, RoutedEventArgs e) => await RunAsync();

    /// <summary>
    /// Snapshots the ticked lists first, so ticks changed during the run do not alter the work. The
    /// steps run in order: restore point, removals, services, installs, junk cleaning, and each
    /// later phase is skipped once cancellation is requested. Items that succeed are unticked, so
    /// pressing Start again retries only what failed or was not reached.
    /// </summary>
    private async Task RunAsync()
    {
        if (_busy)
        {
            return;
        }

        var remove = SelectedRows;
        var install = SelectedInstalls;
        var services = SelectedServices;
        if (remove.Count == 0 && install.Count == 0 && services.Count == 0)
        {
            StatusText.Text = "Nothing is ticked yet. Tick at least one app or service first.";
            return;
        }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _running = true;
        SetBusy(true, "Working - you can stop after the current app.");
        LogHost.Visibility = Visibility.Visible;
        LogBox.Clear();

        if (!Elevation.IsElevated)
        {
            AppendLog("Running as a standard user. Some removals for every user and some installs may need administrator rights.");
        }

        AppendLog($"New PC Setup started: {remove.Count:N0} app(s) to remove, {services.Count:N0} service(s) to turn off, {install.Count:N0} to install.");

        var report = new SetupReport { StartedUtc = DateTime.UtcNow };
        var finished = false;

        try
        {
            // The restore point gets no token, so Stop cannot interrupt it; a failed attempt is
            // only logged and recorded, and the run carries on.
            if (RestoreCheck.IsChecked == true)
            {
                AppendLog("Creating a restore point...");
                var (made, message) = await Task.Run(() => RestorePoint.Create("QuanoNix New PC Setup"));
                report.RestorePointCreated = made;
                report.RestorePointMessage = message;
                AppendLog(message);
            }

            var done = 0;
            foreach (var row in remove)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                done++;
                row.Status = "Removing...";
                StatusText.Text = $"Removing {row.Name} ({done} of {remove.Count})...";
                AppendLog($"[{done}/{remove.Count}] Removing {row.Name}");

                // Progress lines go through UiProgress with this view's Dispatcher and are logged
                // indented under the current step.
                var outcome = await PcSetupService.RemoveAsync(row.App, new UiProgress<string>(Dispatcher, line => AppendLog("    " + line)), ct);
                row.Status = outcome.Ok ? "Removed" : "Not removed";
                AppendLog("    " + outcome.Message);

                report.Results.Add(new SetupStepResult
                {
                    Action = "remove",
                    Name = row.Name,
                    Key = row.App.Key,
                    Ok = outcome.Ok,
                    Message = outcome.Message,
                });

                // Unticking raises Row_PropertyChanged, and UpdateCounts is called again below so
                // failed rows refresh the footer too.
                if (outcome.Ok)
                {
                    row.IsSelected = false;
                }

                UpdateCounts();
            }

            if (!ct.IsCancellationRequested && services.Count > 0)
            {
                done = 0;
                foreach (var service in services)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    done++;
                    StatusText.Text = $"Turning off {service.Title} ({done} of {services.Count})...";
                    AppendLog($"[{done}/{services.Count}] Turning off service {service.Title}");

                    // TurnOff reports through a bool and an out message; both branches pass that
                    // message along, and on success it is replaced with fixed text below.
                    var (ok, message) = await Task.Run(() =>
                        ServiceOptimizerService.TurnOff(service, out var failure) ? (true, failure) : (false, failure));

                    var text = ok ? "Disabled and stopped." : message;
                    AppendLog("    " + text);
                    report.Results.Add(new SetupStepResult
                    {
                        Action = "service",
                        Name = service.Title,
                        Key = service.Name,
                        Ok = ok,
                        Message = text,
                    });

                    if (ok)
                    {
                        service.IsSelected = false;
                    }

                    UpdateCounts();
                }
            }

            if (!ct.IsCancellationRequested)
            {
                done = 0;
                foreach (var app in install)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    done++;
                    StatusText.Text = $"Installing {app.Name} ({done} of {install.Count})...";
                    AppendLog($"[{done}/{install.Count}] Installing {app.Name} ({app.Id})");

                    var outcome = await PcSetupService.InstallAsync(app, new UiProgress<string>(Dispatcher, line => AppendLog("    " + line)), ct);
                    AppendLog("    " + outcome.Message);

                    report.Results.Add(new SetupStepResult
                    {
                        Action = "install",
                        Name = app.Name,
                        Key = app.Id,
                        Ok = outcome.Ok,
                        Message = outcome.Message,
                    });

                    if (outcome.Ok)
                    {
                        // The Id is matched ignoring case, the same rule ApplyRememberedState
                        // uses, to find the box to untick.
                        var check = _catalog.FirstOrDefault(c => string.Equals(c.App.Id, app.Id, StringComparison.OrdinalIgnoreCase));
                        if (check is not null)
                        {
                            check.Box.IsChecked = false;
                        }
                    }

                    UpdateCounts();
                }
            }

            if (!ct.IsCancellationRequested && CleanJunkCheck.IsChecked == true)
            {
                StatusText.Text = "Cleaning junk files...";
                AppendLog("Cleaning junk files...");
                // A null result means the step was skipped or found nothing, so the report's junk
                // fields keep their defaults.
                var (cleaned, outcome) = await Task.Run(() => CleanJunk(ct), ct);
                AppendLog("    " + outcome);
                if (cleaned is not null)
                {
                    report.JunkBytesFreed = cleaned.FreedBytes;
                    report.JunkFilesRemoved = cleaned.Deleted;
                }
            }

            // A Stop that ended a loop early is reported by the catch below, like one that
            // interrupted a step.
            ct.ThrowIfCancellationRequested();
            finished = true;
        }
        catch (OperationCanceledException)
        {
            AppendLog("Stopped. Everything finished so far is kept.");
            StatusText.Text = "Stopped. Everything finished so far is kept.";
        }
        catch (Exception ex)
        {
            AppendLog("The setup stopped: " + ex.Message);
            StatusText.Text = "The setup stopped: " + ex.Message;
        }
        finally
        {
            report.FinishedUtc = DateTime.UtcNow;
            // Failures while writing the report or state are ignored, so the summary is still
            // shown and the busy state is still cleared.
            try
            {
                PcSetupService.WriteReport(report);
                PcSetupService.SaveState(CaptureState());
            }
            catch
            {
            }

            ShowSummary(report, finished);
            _cts?.Dispose();
            _cts = null;
            _running = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cleans with the Junk Cleaner's own settings. Advanced rules count only when ShowAdvanced is
    /// on, and a per-rule entry in RuleEnabled overrides the rule's default. For example, an
    /// advanced rule stays out while ShowAdvanced is off, even if RuleEnabled marks it on.
    /// Exclusions and the recycle-bin choice come from the same settings, and no progress callback
    /// is passed.
    /// </summary>
    private static (CleanResult? Result, string Message) CleanJunk(CancellationToken ct)
    {
        var settings = App.Settings.Current;
        var rules = settings.EnabledRules(App.Rules.Rules);

        if (rules.Count == 0)
        {
            return (null, "No cleaning areas are enabled in Junk Cleaner, so this step was skipped.");
        }

        var scan = new Scanner().Scan(rules, settings.Exclusions, null, ct);
        if (scan.Items.Count == 0)
        {
            return (null, "No junk files were found.");
        }

        var result = new Cleaner().Clean(scan.Items, settings.DeleteToRecycleBin, null, ct, scan.Roots, settings.Exclusions);
        var words = $"{PathUtil.FormatSize(result.FreedBytes)} freed from {result.Deleted:N0} file(s)";
        // Files that were open and files that could not be deleted are added to the message only
        // when their counts are above zero.
        if (result.InUse > 0)
        {
            words += $"; {result.InUse:N0} file(s) were open and will go next time";
        }

        if (result.Failed > 0)
        {
            words += $"; {result.Failed:N0} protected file(s) skipped";
        }

        return (result, words + ".");
    }

    /// <summary>
    /// Counts results by the Action strings RunAsync writes ("remove", "service", "install"), so
    /// these must stay in step. Removals always lead, and other parts appear only when non-zero;
    /// for example, 10 removals with 2 failures read "Removed 8 app(s), 2 refused to go". A run
    /// that was stopped or failed keeps the status line that says so.
    /// </summary>
    private void ShowSummary(SetupReport report, bool finished)
    {
        var removed = report.Results.Count(r => r.Action == "remove" && r.Ok);
        var refused = report.Results.Count(r => r.Action == "remove" && !r.Ok);
        var installed = report.Results.Count(r => r.Action == "install" && r.Ok);
        var failedInstalls = report.Results.Count(r => r.Action == "install" && !r.Ok);
        var stoppedServices = report.Results.Count(r => r.Action == "service" && r.Ok);
        var failedServices = report.Results.Count(r => r.Action == "service" && !r.Ok);

        var words = $"Removed {removed:N0} app(s)";
        if (refused > 0)
        {
            words += $", {refused:N0} refused to go";
        }

        if (stoppedServices > 0)
        {
            words += $"; turned off {stoppedServices:N0} service(s)";
        }

        if (failedServices > 0)
        {
            words += $"; {failedServices:N0} service(s) could not be changed";
        }

        if (installed > 0)
        {
            words += $"; installed {installed:N0} app(s)";
        }

        if (failedInstalls > 0)
        {
            words += $"; {failedInstalls:N0} install(s) failed";
        }

        if (report.JunkBytesFreed > 0)
        {
            words += "; freed " + PathUtil.FormatSize(report.JunkBytesFreed) + " of junk";
        }

        SummaryText.Text = words + ".";
        if (!finished)
        {
            return;
        }

        StatusText.Text = "Finished. Restart the PC so anything that was open during removal is fully cleared.";
        Headline.Text = "This PC is back to a clean baseline";
    }

    /// <summary>
    /// Touches the TextBox directly, so it must run on the UI thread; that is why progress
    /// callbacks are given the Dispatcher. ScrollToEnd keeps the newest line in view.
    /// </summary>
    private void AppendLog(string line)
    {
        LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Pairs a catalogue app with its checkbox; the checkbox's IsChecked is the only record of
    /// whether the app is ticked.
    /// </summary>
    private sealed record CatalogCheck(SetupCatalogApp App, CheckBox Box);
}
