/*
 * Shapes installed programs for the uninstaller list and finds each one's icon. ProgramRow wraps
 * an InstalledProgram, computes its display text once in the constructor, and adds Icon, Selected
 * and Status properties that raise change notifications so bound views update. ProgramIcon.Load
 * uses Parse to turn the entry's DisplayIcon into a file and icon number. It falls back to MainExe
 * when that file is missing and returns a frozen 32-pixel WPF image, or null whenever no icon can
 * be produced.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuanoNix.Models;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>One row in the list, carrying the program's own icon once it has been pulled out.</summary>
public sealed class ProgramRow : System.ComponentModel.INotifyPropertyChanged
{
    public ProgramRow(InstalledProgram program)
    {
        Program = program;

        var publisher = program.Publisher.Length > 0 ? program.Publisher : "Unknown publisher";
        // With no publisher and a version present, this gives "Unknown publisher" followed by the
        // separator and the version.
        SubText = program.Version.Length > 0 ? publisher + "  ·  " + program.Version : publisher;
        // Uses the first non-space character of the name, upper-cased, and shows "?" when the name
        // is empty.
        Initial = program.Name.Length > 0 ? char.ToUpperInvariant(program.Name.TrimStart()[0]).ToString() : "?";

        SearchText = program.Name + " " + program.Publisher;
    }

    public InstalledProgram Program { get; }

    public string Name => Program.Name;
    public string SubText { get; }
    public long SizeBytes => Program.EstimatedSizeBytes;
    public string SizeText => Program.FormattedSize;
    /// <summary>
    /// Only an install date of exactly ten characters is shown; any other length becomes empty,
    /// which also empties DateText.
    /// </summary>
    public string InstallDate => Program.InstallDate.Length == 10 ? Program.InstallDate : "";
    public string DateText => InstallDate.Length > 0 ? "Installed " + InstallDate : "";
    public string Initial { get; }
    public string SearchText { get; }

    public ImageSource? Icon
    {
        get => _icon;
        // HasIcon is derived from _icon, so it is notified along with Icon.
        set { _icon = value; Notify(nameof(Icon)); Notify(nameof(HasIcon)); }
    }
    private ImageSource? _icon;

    public bool HasIcon => _icon != null;

    public bool Selected
    {
        get => _selected;
        // Raises a notification only on a real change, so setting the same value twice stays
        // quiet.
        set { if (_selected != value) { _selected = value; Notify(nameof(Selected)); } }
    }
    private bool _selected;

    public string Status
    {
        get => _status;
        set { _status = value; Notify(nameof(Status)); Notify(nameof(HasStatus)); }
    }
    private string _status = "";

    public bool HasStatus => _status.Length > 0;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>
/// Pulls an installed program's own icon out of the file its uninstall entry points at.
///
/// The uninstall entry records that same file as its icon source, almost always as
/// "path,number"; fall back to the app's main executable when there is nothing usable,
/// because most programs do carry their icon inside that executable itself.
/// </summary>
public static class ProgramIcon
{
    public static ImageSource? Load(InstalledProgram program)
    {
        try
        {
            // For "C:\Apps\app.exe,2" this yields the file "C:\Apps\app.exe" and icon number 2.
            var (file, index) = Parse(program.DisplayIcon);

            if (file.Length == 0 || !File.Exists(file))
            {
                file = MainExe(program) ?? "";
                index = 0;
            }

            if (file.Length == 0 || !File.Exists(file)) return null;

            // A .ico file is opened directly at 32x32. Other files have icon number index
            // extracted, and ExtractAssociatedIcon is used when that returns null.
            using var icon = file.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                ? new System.Drawing.Icon(file, 32, 32)
                : System.Drawing.Icon.ExtractIcon(file, index, 32) ?? System.Drawing.Icon.ExtractAssociatedIcon(file);

            if (icon == null) return null;

            var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // A frozen BitmapSource cannot be changed and may be read from any thread.
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>DisplayIcon is usually "C:\path\app.exe,0" — a file and an icon number in that file.</summary>
    private static (string File, int Index) Parse(string? displayIcon)
    {
        var text = (displayIcon ?? "").Trim();
        if (text.Length == 0) return ("", 0);

        int index = 0;
        var comma = text.LastIndexOf(',');
        // A comma in the first three characters is not taken as the separator, and a non-numeric
        // tail keeps the whole text as the path with index 0. Example: "\"C:\x.exe\",-5" gives
        // index -5, and the quotes are stripped below.
        if (comma > 2 && int.TryParse(text[(comma + 1)..].Trim(), out var number))
        {
            index = number;
            text = text[..comma];
        }

        return (PathUtil.Expand(text.Trim().Trim('"')), index);
    }

    /// <summary>
    /// Many entries only record the uninstaller, so borrow the app's own icon from the
    /// largest executable that is not an uninstaller sitting next to it.
    /// </summary>
    private static string? MainExe(InstalledProgram program)
    {
        var folder = PathUtil.Expand(program.InstallLocation);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;

        try
        {
            string? best = null;
            // Starting below zero lets even a zero-byte executable be chosen. Because the
            // comparison is strict, the first file found wins a tie.
            long bestSize = -1;

            // Only the top folder is searched; executables in subfolders are never considered.
            foreach (var exe in Directory.EnumerateFiles(folder, "*.exe", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(exe);
                // Files whose names start with "unins" or contain "uninst" are skipped, so an
                // uninstaller is never picked.
                if (name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("uninst", StringComparison.OrdinalIgnoreCase)) continue;

                var size = new FileInfo(exe).Length;
                if (size > bestSize) { best = exe; bestSize = size; }
            }

            return best;
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Shows the installed programs as a searchable, sortable list and drives their removal.
 * RefreshAsync reads the programs on a worker thread and wraps each one in a ProgramRow. It builds
 * a filtered and sorted view over those rows, then fills in icons in the background. UpdateCounts
 * recomputes the headline, counts, select-all state and button states whenever selection, search
 * or busy state changes. UninstallRows asks for confirmation, marks the view busy through IsIdle,
 * and runs UninstallOne for each program in turn. UninstallOne runs the uninstaller with a wait
 * the user can stop, scans for leftovers, lets the user pick them in LeftoverWindow, removes them
 * with UninstallExecutor and reports the result.
 */
public partial class UninstallerView : UserControl
{
    /// <summary>
    /// Filtered and sorted view over _rows. It stays null until the first successful refresh,
    /// so every user of it checks for null.
    /// </summary>
    private ListCollectionView? _view;
    /// <summary>
    /// The full, unfiltered row list. Totals and selection counts read from here, so rows
    /// hidden by the search still count as selected.
    /// </summary>
    private List<ProgramRow> _rows = new();
    /// <summary>
    /// Replaced for each program in UninstallOne; Stop_Click cancels whichever source is
    /// current.
    /// </summary>
    private CancellationTokenSource? _waitCts;
    /// <summary>
    /// Raised by each LoadIcons call so icon workers from an earlier refresh notice a newer one
    /// and stop.
    /// </summary>
    private int _loadGeneration;

    /// <summary>
    /// Defaults to true. The row template binds each row's Uninstall button to it through
    /// ElementName=Root, so those buttons disable while a run is in progress.
    /// </summary>
    public static readonly DependencyProperty IsIdleProperty =
        DependencyProperty.Register(nameof(IsIdle), typeof(bool), typeof(UninstallerView), new PropertyMetadata(true));

    /// <summary>True when no uninstall is running.</summary>
    public bool IsIdle
    {
        get => (bool)GetValue(IsIdleProperty);
        set => SetValue(IsIdleProperty, value);
    }

    public UninstallerView()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-added to the visual tree; the row count
        // check limits reading to the first load, or to any load after an empty result.
        Loaded += async (_, __) =>
        {
            if (_rows.Count == 0)
                await RefreshAsync();
        };
    }

    // ---------------------------------------------------------------
    // Loading
    // ---------------------------------------------------------------

    private async Task RefreshAsync()
    {
        RefreshBtn.IsEnabled = false;
        try
        {
            // GetInstalledPrograms runs on a thread-pool thread so the UI keeps repainting
            // while the list is read.
            var programs = await Task.Run(UninstallerService.GetInstalledPrograms);

            // Old rows are unhooked before they are replaced, so a discarded row changing
            // later no longer triggers UpdateCounts.
            foreach (var old in _rows)
                old.PropertyChanged -= Row_PropertyChanged;

            _rows = programs.Select(p => new ProgramRow(p)).ToList();
            foreach (var row in _rows)
                row.PropertyChanged += Row_PropertyChanged;

            // A new view is built on each refresh; its filter reads SearchBox each time it
            // runs, so the current search text carries over.
            _view = new ListCollectionView(_rows) { Filter = MatchesSearch };
            ApplySort();

            // The view is sorted before it is assigned, so the list first appears already in
            // order.
            ProgramList.ItemsSource = _view;
            UpdateCounts();
            // Not awaited: icons keep arriving after this method has returned.
            LoadIcons(_rows);
        }
        catch (Exception ex)
        {
            // If reading the program list throws, _rows and the view are still the previous
            // ones, and the error text goes to the status bar.
            Headline.Text = "Could not read the program list";
            StatusText.Text = ex.Message;
        }
        finally
        {
            // The Refresh button is re-enabled only when idle; UninstallRows calls this after
            // SetBusy(false), so it is enabled there.
            RefreshBtn.IsEnabled = IsIdle;
        }
    }

    /// <summary>Loads the icons off the UI thread and fills them in as they arrive.</summary>
    private void LoadIcons(List<ProgramRow> rows)
    {
        // The generation is captured here; a later call increments the field, so workers of
        // this call stop at their next row.
        int generation = ++_loadGeneration;

        Task.Run(() =>
        {
            // At most four icons load at once.
            Parallel.ForEach(rows, new ParallelOptions { MaxDegreeOfParallelism = 4 }, (row, state) =>
            {
                if (generation != _loadGeneration)
                {
                    state.Stop();
                    return;
                }

                // The icon is read on a worker thread but assigned on the UI thread, because
                // Icon is bound by the row template.
                var icon = ProgramIcon.Load(row.Program);
                if (icon != null)
                    Dispatcher.BeginInvoke(() => row.Icon = icon);
            });
        });
    }

    private void UpdateCounts()
    {
        // The size part of the headline is dropped when the sum is 0.
        long total = _rows.Sum(r => r.SizeBytes);
        Headline.Text = $"{_rows.Count:N0} programs" +
                        (total > 0 ? $"  ·  {PathUtil.FormatSize(total)}" : "");

        // Example: 120 rows, 15 matching the search, 3 selected (one of them hidden) gives "15
        // of 120 shown · 3 selected".
        int shown = _view?.Count ?? 0;
        int selected = _rows.Count(r => r.Selected);
        CountText.Text = (shown != _rows.Count ? $"{shown:N0} of {_rows.Count:N0} shown" : $"{shown:N0} shown")
                         + (selected > 0 ? $"  ·  {selected:N0} selected" : "");
        // Shown only when there are programs but the search hides them all; an empty program
        // list shows no message.
        EmptyText.Visibility = _view != null && _view.IsEmpty && _rows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        UninstallSelectedBtn.Content = selected > 0 ? $"Uninstall selected ({selected:N0})" : "Uninstall selected";
        UninstallSelectedBtn.IsEnabled = IsIdle && selected > 0;

        var visible = _view?.Cast<ProgramRow>().ToList() ?? new List<ProgramRow>();
        int visibleSelected = visible.Count(r => r.Selected);
        // Reflects visible rows only: all selected gives true, none gives false, and a mix
        // gives null. No visible rows gives false, because visibleSelected is 0.
        SelectAllCheck.IsChecked = visible.Count > 0 && visibleSelected == visible.Count ? true
            : visibleSelected == 0 ? false : null;
    }

    private void ApplySort()
    {
        if (_view == null) return;

        // Name is always added last: it is the sole key for the Name sort and the tie-breaker
        // for the others, so two programs of equal size appear alphabetically.
        _view.SortDescriptions.Clear();
        if (SortSize.IsChecked == true)
            _view.SortDescriptions.Add(new SortDescription(nameof(ProgramRow.SizeBytes), ListSortDirection.Descending));
        else if (SortDate.IsChecked == true)
            _view.SortDescriptions.Add(new SortDescription(nameof(ProgramRow.InstallDate), ListSortDirection.Descending));

        _view.SortDescriptions.Add(new SortDescription(nameof(ProgramRow.Name), ListSortDirection.Ascending));
    }

    /// <summary>
    /// Filter predicate. Trimmed empty text matches every row; otherwise it does a
    /// case-insensitive substring match on the row's SearchText.
    /// </summary>
    private bool MatchesSearch(object o)
    {
        var text = SearchBox.Text.Trim();
        return text.Length == 0 || (o is ProgramRow row &&
                                    row.SearchText.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // The filter reads the box text itself, so a Refresh re-evaluates every row against
        // the new text.
        _view?.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// Fires only on Checked, so a button becoming unchecked does not re-sort twice.
    /// ApplySort's null check covers calls made before the first load.
    /// </summary>
    private void Sort_Changed(object sender, RoutedEventArgs e) => ApplySort();

    /// <summary>
    /// Fire and forget; RefreshAsync catches its own exceptions.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    // ---------------------------------------------------------------
    // Selection
    // ---------------------------------------------------------------

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change to Selected refreshes the counts, whether it comes from the checkbox
        // binding or from SelectAll_Click.
        if (e.PropertyName == nameof(ProgramRow.Selected))
            UpdateCounts();
    }

    private void RowCheck_Click(object sender, RoutedEventArgs e) => UpdateCounts();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var visible = _view?.Cast<ProgramRow>().ToList() ?? new List<ProgramRow>();
        // If every visible row is already selected, the click clears them; otherwise it
        // selects them all. Rows hidden by the search keep their state.
        bool check = !visible.All(r => r.Selected);
        foreach (var row in visible)
            row.Selected = check;
        UpdateCounts();
    }

    // ---------------------------------------------------------------
    // Row buttons
    // ---------------------------------------------------------------

    /// <summary>The program behind the row a control was clicked on.</summary>
    private static ProgramRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ProgramRow;

    private void RowMenu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the row's menu on a left click, placed below the ⋯ button.
        if (sender is Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private async void RowUninstall_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        // UninstallRows does nothing while another run is in progress, so a click during a run
        // is ignored there.
        if (row != null)
            await UninstallRows(new List<ProgramRow> { row });
    }

    private async void ProgramList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsIdle) return;

        // Don't treat a checkbox double-click as an uninstall.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ProgramRow row && e.OriginalSource is not CheckBox)
            await UninstallRows(new List<ProgramRow> { row });
    }

    private async void UninstallSelected_Click(object sender, RoutedEventArgs e)
    {
        // Includes selected rows that the search currently hides.
        await UninstallRows(_rows.Where(r => r.Selected).ToList());
    }

    /// <summary>
    /// Starts the uninstaller and returns at once: there is no busy state, no wait, no leftover
    /// scan and no list refresh.
    /// </summary>
    private void MenuUninstallOnly_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;

        var program = row.Program;
        var choice = Dialog.Show(
            $"Run the uninstaller for {program.Name}?\n\n" +
            "This only runs the program's own uninstaller. It does not look for leftovers afterwards.",
            "Uninstall only", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (choice != MessageBoxResult.OK) return;

        try
        {
            // A false result means no usable command; exceptions from starting the process go
            // to the catch below.
            if (!UninstallerService.LaunchUninstall(program, quiet: false))
            {
                Dialog.Show($"No usable uninstall command was found for {program.Name}.",
                    "Uninstall only", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            StatusText.Text = $"Started the uninstaller for {program.Name}. Press Refresh when it finishes.";
        }
        catch (Exception ex)
        {
            Dialog.Show($"Could not start the uninstaller.\n\n{ex.Message}", "Uninstall only",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;

        var folder = PathUtil.Expand(row.Program.InstallLocation);
        // A folder that is missing, blank after expansion, or no longer on disk all get the
        // same message.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Dialog.Show($"{row.Name} has not recorded an install folder.", "Open install folder",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The folder is quoted so a path with spaces reaches Explorer as one argument.
        Start("explorer.exe", $"\"{folder}\"");
    }

    private void MenuSearch_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row != null)
            Start("https://www.bing.com/search?q=" + Uri.EscapeDataString(row.Name + " " + row.Program.Publisher), "");
    }

    private static void Start(string file, string args)
    {
        try
        {
            // UseShellExecute lets the shell resolve both URLs and explorer.exe; any failure
            // to start is ignored.
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
        }
        catch { /* ignore a missing browser etc. */ }
    }

    /// <summary>
    /// Cancels only the wait on the current uninstaller; the null check covers clicks before
    /// the first run.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _waitCts?.Cancel();

    // ---------------------------------------------------------------
    // Uninstalling
    // ---------------------------------------------------------------

    /// <summary>Uninstalls the given programs one after another, then scans each for leftovers.</summary>
    private async Task UninstallRows(List<ProgramRow> rows)
    {
        // Guards against re-entry while busy and against an empty selection.
        if (!IsIdle || rows.Count == 0) return;

        // A batch lists at most eight names; for example, 11 programs show 8 names, then "and
        // 3 more".
        var question = rows.Count == 1
            ? $"Uninstall {rows[0].Name}?\n\n" +
              "Its own uninstaller runs first (it may ask you questions). Then QuanoNix finds the files, " +
              "registry entries, services and tasks it leaves behind, and you choose what to remove.\n\n" +
              "Files go to the Recycle Bin and registry keys are backed up first."
            : $"Uninstall {rows.Count} programs?\n\n" +
              string.Join("\n", rows.Take(8).Select(r => "•  " + r.Name)) +
              (rows.Count > 8 ? $"\n•  and {rows.Count - 8} more" : "") +
              "\n\nEach program's own uninstaller runs in turn. After each one you review its leftovers before anything is removed.";

        var choice = Dialog.Show(question, rows.Count == 1 ? "Uninstall" : "Uninstall programs",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (choice != MessageBoxResult.OK) return;

        // The finally block clears the busy state even if an uninstall throws; in that case
        // the refresh below is skipped and the exception propagates.
        SetBusy(true);
        var results = new List<string>();

        try
        {
            // In a batch every row shows "Waiting" up front; a single uninstall clears any
            // earlier status.
            foreach (var row in rows)
                row.Status = rows.Count > 1 ? "Waiting" : "";

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // For example, the second of five programs gets the prefix "(2 of 5) ".
                var prefix = rows.Count > 1 ? $"({i + 1} of {rows.Count}) " : "";
                row.Status = "Uninstalling…";
                ProgramList.ScrollIntoView(row);

                var result = await UninstallOne(row.Program, prefix);
                row.Status = result;
                results.Add($"{row.Name}: {result}");
            }
        }
        finally
        {
            SetBusy(false);
        }

        // The refresh replaces all row objects, so for a batch the joined results in the
        // status bar are the lasting summary.
        await RefreshAsync();
        if (rows.Count > 1)
            StatusText.Text = $"Done. {string.Join("  ·  ", results)}";
    }

    /// <returns>A short result for the program's row.</returns>
    private async Task<string> UninstallOne(InstalledProgram program, string prefix)
    {
        // With neither command present nothing is run, and the row reads "Skipped".
        if (string.IsNullOrWhiteSpace(program.UninstallString) && string.IsNullOrWhiteSpace(program.QuietUninstallString))
        {
            Dialog.Show($"{program.Name} does not provide an uninstall command.", "Uninstall",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return "Skipped";
        }

        // Created on the UI thread, so reports from the service, scanner and executor update
        // StatusText on that thread.
        var progress = new Progress<string>(text => StatusText.Text = prefix + text);
        StatusText.Text = prefix + $"Running the uninstaller for {program.Name}…";

        // A fresh token for each program; the Stop button is visible only while the
        // uninstaller is awaited.
        _waitCts = new CancellationTokenSource();
        StopBtn.Visibility = Visibility.Visible;

        UninstallOutcome outcome;
        try
        {
            outcome = await UninstallerService.RunUninstallAsync(program, quiet: false, progress, _waitCts.Token);
        }
        finally
        {
            // Hidden in a finally so the Stop button disappears even if the run throws.
            StopBtn.Visibility = Visibility.Collapsed;
        }

        // An uninstaller that never started gets a warning and no leftover scan.
        if (!outcome.Started)
        {
            Dialog.Show(outcome.Message, $"Uninstall {program.Name}", MessageBoxButton.OK, MessageBoxImage.Warning);
            return "Failed";
        }

        // A user stop and exit code 1602 are both reported as "Cancelled", and no scan
        // follows.
        if (outcome.Cancelled || outcome.ExitCode == 1602)
        {
            StatusText.Text = prefix + outcome.Message;
            return "Cancelled";
        }

        // Some uninstallers return straight away and tidy up in the background without
        // giving us a process to wait on. In that case we cannot tell whether it worked,
        // so we carry on and let the leftover scan show whatever is still there.
        // The user is asked only when the uninstaller finished yet the program is still
        // listed. If it returned early, the scan runs without asking, but StillInstalled still
        // unticks the program's own items below.
        if (outcome.StillInstalled && outcome.Completed)
        {
            var choice = Dialog.Show(
                $"{program.Name} still appears to be installed.\n\n" +
                "Its uninstaller may have been cancelled, or it may need a restart to finish.\n\n" +
                "Look for leftovers anyway? The program's own folder will be left unticked.",
                $"Uninstall {program.Name}", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (choice != MessageBoxResult.Yes)
            {
                StatusText.Text = prefix + $"{program.Name} was not removed.";
                return "Not removed";
            }
        }
        else if (outcome.Completed && !UninstallerService.IsSuccessCode(outcome.ExitCode))
        {
            if (Dialog.Show(outcome.Message + $"\n\n{program.Name} may not be fully uninstalled. Look for leftovers anyway?",
                    $"Uninstall {program.Name}", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return "Not removed";
        }

        // Run as a task so the UI keeps repainting while we read the file system,
        // the registry and the task store.
        StatusText.Text = prefix + "Looking for leftover files, registry entries, services and tasks…";
        // The result is handed to LeftoverWindow as its running list.
        var running = await Task.Run(() => UninstallerService.FindRunningFrom(program, null));
        // The scan cannot be stopped; its progress messages go to the status bar.
        var report = await Task.Run(() => new LeftoverScanner().Scan(program, progress, CancellationToken.None));

        // If the program is still on the machine, do not tick its own folder for removal.
        if (outcome.StillInstalled)
        {
            // These category strings must match the scanner's exactly; items in other
            // categories keep their default selection.
            foreach (var item in report.Items.Where(i => i.Category is "Program folder" or "Program files" or "Registry - uninstall entry"))
                item.IsSelected = false;
        }

        // When nothing is found, no window is shown.
        if (report.IsEmpty)
        {
            StatusText.Text = prefix + $"{program.Name} was uninstalled. No leftovers were found.";
            return "Removed";
        }

        // Owning the window keeps the modal dialog over the hosting window; the code assumes
        // the control is inside a window.
        var window = new LeftoverWindow(program, report, running)
        {
            Owner = Window.GetWindow(this)!
        };

        // Any result other than true, including closing the window, keeps every leftover.
        if (window.ShowDialog() != true)
        {
            StatusText.Text = prefix + $"Kept the leftovers of {program.Name}.";
            return "Uninstalled, leftovers kept";
        }

        // The choices are read on the UI thread before Task.Run, because the window is a UI
        // object.
        var selectedItems = window.SelectedItems;
        var toRecycleBin = window.ToRecycleBin;
        var closeProcessIds = window.CloseProcessIds;

        StatusText.Text = prefix + "Removing the selected leftovers…";
        var result = await Task.Run(() =>
        {
            var executor = new UninstallExecutor();
            // Removal runs off the UI thread, reporting through the same progress as the scan.
            return executor.RemoveAll(program, selectedItems, toRecycleBin, closeProcessIds, progress, CancellationToken.None);
        });

        ShowResult(program, result);
        // Deferred files do not count as failures; only file or registry failures change the
        // row text.
        return result.FilesFailed + result.RegistryFailed > 0 ? "Removed (some items kept)" : "Removed";
    }

    private void ShowResult(InstalledProgram program, TraceRemovalResult result)
    {
        // The deferred and failed lines are added only when their counts are nonzero; all
        // parts are joined with blank lines, and Yes opens the trace folder.
        var lines = new List<string>
        {
            $"Cleaned up after {program.Name}.",
            $"Files and folders: {result.FilesRemoved:N0}  ({PathUtil.FormatSize(result.BytesRemoved)})\n" +
            $"Registry items: {result.RegistryRemoved:N0}\n" +
            $"Services: {result.ServicesRemoved:N0}\n" +
            $"Scheduled tasks: {result.TasksRemoved:N0}"
        };

        if (result.FilesDeferred > 0)
            lines.Add($"{result.FilesDeferred:N0} item(s) are in use and will be deleted at the next restart.");

        int failed = result.FilesFailed + result.RegistryFailed;
        if (failed > 0)
            lines.Add($"{failed:N0} item(s) could not be removed; the trace file lists them.");

        lines.Add("Trace and registry backups:\n" + result.TraceFolder);
        lines.Add("Open the trace folder?");

        var answer = Dialog.Show(string.Join("\n\n", lines), "Leftovers removed",
            MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
            Start("explorer.exe", $"\"{result.TraceFolder}\"");
    }

    private void SetBusy(bool busy)
    {
        // IsIdle is set first, because UpdateCounts at the end reads it to enable Uninstall
        // selected.
        IsIdle = !busy;
        RefreshBtn.IsEnabled = !busy;
        SearchBox.IsEnabled = !busy;
        SelectAllCheck.IsEnabled = !busy;
        // The named ProgressBar runs indeterminate only while busy.
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        UpdateCounts();
    }
}
