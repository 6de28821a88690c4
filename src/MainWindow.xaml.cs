/*
 * Runs the main window: it builds the grouped sidebar once, puts a new page into the host on each
 * navigation, filters the sidebar as the user types, and shows whether the process is elevated.
 * Sidebar clicks, search Enter, command-line arguments and both scan shortcuts all go through
 * NavigateTo, which keys everything on the string in each button's Tag. BuildNav fills _navLabels,
 * _navSections and _navGroups, and navigation and search read them. The update timer and the
 * update button share one flag, so only one check, offer or download runs at a time.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuanoNix.Services;
using QuanoNix.Views;

namespace QuanoNix;

public partial class MainWindow : Window
{
    /// <summary>The running main window, so the tray icon can reopen it.</summary>
    public static MainWindow? Instance { get; private set; }
    /// <summary>Checks for a new version every so often while QuanoNix is running.</summary>
    private readonly DispatcherTimer _updateTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1),
    };

    /// <summary>True while a check or download is underway; only one runs at a time.</summary>
    private bool _checkingUpdates;

    /// <summary>The sidebar buttons, in sidebar order.</summary>
    private readonly List<Button> _navButtons = new();

    /// <summary>Each page's title, shown above its page and in search.</summary>
    private readonly Dictionary<string, string> _navLabels = new(StringComparer.Ordinal);

    /// <summary>Each page's group, shown above its page.</summary>
    private readonly Dictionary<string, string> _navSections = new(StringComparer.Ordinal);

    /// <summary>The sidebar group the next item is added under.</summary>
    private string _section = "Overview";

    /// <summary>The highlighted page.</summary>
    private Button? _selected;

    /// <summary>
    /// NavigateTo gives the selected button this fill with a SelectedBar border and white text, and
    /// gives every other button Transparent for both and NavText for its text.
    /// </summary>
    private static readonly Brush SelectedBg = new SolidColorBrush(
        Color.FromArgb(38, 0x22, 0xD3, 0xEE));              // 15% of the cyan
    private static readonly Brush NavText = new SolidColorBrush(Color.FromRgb(0x8D, 0xA0, 0xB8));
    private static readonly Brush SelectedBar = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));
    private static readonly Brush Transparent = Brushes.Transparent;

    /// <summary>A group heading and its blocks, so search can hide empty groups.</summary>
    private readonly List<(TextBlock Header, List<Button> Items)> _navGroups = new();

    /// <summary>Extra words a page answers to, so "schedule" finds Automation.</summary>
    private static readonly Dictionary<string, string> NavKeywords = new(StringComparer.Ordinal)
    {
        ["oneclick"] = "one click 1-click scan all deep everything junk registry drivers defrag optimize health check",
        ["dashboard"] = "home overview summary",
        ["specs"] = "hardware cpu ram memory gpu system info",
        ["diskhealth"] = "smart ssd hdd drive failing temperature",
        ["clean"] = "junk temp cache cleanup free space scan",
        ["registry"] = "registry errors fix",
        ["duplicates"] = "duplicate copies same files",
        ["shortcuts"] = "broken shortcuts empty folders",
        ["uninstaller"] = "uninstall remove programs apps leftovers",
        ["bloatware"] = "bloat store apps preinstalled candy crush",
        ["setup"] = "new pc setup fresh factory reset baseline clean uninstall install winget apps deploy customer",
        ["disk"] = "space usage size folders large",
        ["shredder"] = "shred secure delete wipe",
        ["debloat"] = "tweaks copilot recall telemetry taskbar start menu",
        ["start"] = "start menu taskbar windows 10 style alignment widgets search clock buttons customize start11 personalize",
        ["startup"] = "startup boot autorun run login slow",
        ["services"] = "services disable",
        ["defrag"] = "defragment optimize trim",
        ["drivers"] = "driver update device",
        ["software"] = "winget update programs apps",
        ["repair"] = "sfc dism chkdsk windows update fix repair",
        ["privacy"] = "telemetry ads tracking privacy",
        ["network"] = "internet speed test wifi dns ip repair",
        ["automation"] = "schedule auto clean tray",
        ["settings"] = "options preferences",
        ["help"] = "help support about",
    };

    public MainWindow()
    {
        // This must run first, because it creates every named element used below, such as NavPanel
        // and StatusText.
        InitializeComponent();

        // Set before the tray icon starts, so the tray can reach this window from the moment it
        // exists.
        Instance = this;
        BuildNav();

        string version = typeof(MainWindow).Assembly
            .GetName().Version?.ToString(3) ?? "1.0.0";
        StatusTitle.Text = Elevation.IsElevated ? "Administrator" : "Standard user";
        StatusText.Text = "Version " + version + "\n" +
            (Elevation.IsElevated ? "All repairs available" : "Some repairs need admin") +
            $"\n{App.Rules.Rules.Count} cleaning areas";
        StatusDot.Fill = (Brush)FindResource(Elevation.IsElevated ? "GoodBrush" : "WarnBrush");
        AdminText.Text = Elevation.IsElevated ? "Administrator" : "Standard user";
        AdminDot.Fill = (Brush)FindResource(Elevation.IsElevated ? "GoodBrush" : "WarnBrush");

        // The dashboard is the default page. The arguments below can replace it, and because
        // --page is handled after --setup, --page wins when both are given.
        NavigateTo("dashboard");

        string[] args = Environment.GetCommandLineArgs();
        if (args.Any(arg => string.Equals(arg, "--setup", StringComparison.OrdinalIgnoreCase)))
        {
            NavigateTo("setup");
        }

        // The flag must match exactly, but its value is lowercased, so "--page Clean" opens the
        // clean page. A trailing --page with no value is ignored, and an unknown key ends on the
        // dashboard.
        int pageIndex = Array.IndexOf(args, "--page");
        if (pageIndex >= 0 && pageIndex + 1 < args.Length)
        {
            NavigateTo(args[pageIndex + 1].ToLowerInvariant());
        }

        TrayIcon.Start(this);
        Closing += HideToTray;

        // Starting minimized and out of the taskbar keeps the window from flashing before Loaded
        // hides it. The Loaded handler then restores the normal state and taskbar entry, so
        // ShowFromTray brings back a full window.
        if (App.StartInTray)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
            Loaded += (_, _) =>
            {
                Hide();
                ShowInTaskbar = true;
                WindowState = WindowState.Normal;
            };
        }

        // Ticks run on the UI thread. A tick that lands while a check, dialog or download is still
        // underway returns at once because _checkingUpdates is set.
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesQuietlyAsync();
        _updateTimer.Start();
        // One check runs right away instead of waiting a full interval. Its errors are caught
        // inside the method, so the task is discarded rather than awaited.
        _ = CheckForUpdatesQuietlyAsync();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Give the window a dark frame to match the app.
        NativeMethods.ApplyDarkFrame(new WindowInteropHelper(this).Handle);
    }

    /// <summary>Minimize to the tray instead of exiting, when the setting is on.</summary>
    private void HideToTray(object? sender, CancelEventArgs e)
    {
        // With KeepInTray off, the close goes ahead as normal.
        if (!App.Settings.Current.KeepInTray)
        {
            return;
        }
        // Cancelling the close keeps the window object and its update timer alive; the window is
        // only hidden.
        e.Cancel = true;
        Hide();
        // The flag is saved before the balloon shows, so the hint appears once across sessions,
        // not once per run.
        if (!App.Settings.Current.TrayHintShown)
        {
            App.Settings.Current.TrayHintShown = true;
            App.Settings.Save();
            TrayIcon.Balloon(
                "QuanoNix is still running",
                "It is in the system tray. Right-click the icon to clean, open or exit.");
        }
    }

    /// <summary>Bring the window back from the tray.</summary>
    public void ShowFromTray()
    {
        Show();
        // A window that was minimized when it was hidden would come back minimized, so it is
        // restored here before Activate brings it to the front.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>Checks the download feed in the background.</summary>
    private async Task CheckForUpdatesQuietlyAsync()
    {
        // The flag stays set while the offer dialog is open and while the download runs, because
        // OfferUpdateAsync is awaited inside the try block.
        if (_checkingUpdates)
        {
            return;
        }
        _checkingUpdates = true;
        try
        {
            // The feed is resolved once and passed on, so the check and the download use the same
            // feed.
            string feed = UpdateService.ResolveFeed(App.Settings.Current.UpdateFeed);
            var check = await UpdateService.CheckAsync(feed, CancellationToken.None);
            if (check.Status == UpdateStatus.Available)
            {
                // Only the three-part version text is compared, and any status other than
                // Available does nothing. For example, a latest version of 2.5.0 against a saved
                // 2.4.1 is offered.
                string version = check.Latest.ToString(3);
                if (!string.Equals(App.Settings.Current.LastOfferedUpdate, version, StringComparison.Ordinal))
                {
                    // Only ask once per version, so a closed dialog does not keep reopening.
                    App.Settings.Current.LastOfferedUpdate = version;
                    // The version is saved before asking, so pressing Cancel also marks it as
                    // offered. The update button runs this same method, so it will not offer that
                    // version again either.
                    App.Settings.Save();
                    await OfferUpdateAsync(check, feed);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures in the check, in the download and the no-installer case thrown by
            // OfferUpdateAsync all end up in this one message.
            Dialog.Show("The update did not finish: " + ex.Message, "QuanoNix",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The flag is reset in finally, so one failure does not block every later check.
            _checkingUpdates = false;
        }
    }

    /// <summary>Asks whether to install a new version, and runs it if yes.</summary>
    public async Task OfferUpdateAsync(UpdateCheck check, string feed)
    {
        // The prompt is built from the latest and running versions, the release notes when there
        // are any, and a description of what installing does.
        var message = $"Version {check.Latest.ToString(3)} is available; you are running " +
            $"{UpdateService.CurrentVersion.ToString(3)}.";
        if (!string.IsNullOrWhiteSpace(check.Notes))
        {
            message += "\n\n" + check.Notes;
        }
        message += "\n\nDownload it and install it now?" +
            "\n\nQuanoNix will close, the downloaded setup will ask for administrator rights " +
            "and install the new version, then QuanoNix starts again. " +
            "Everything in Settings and your cleaning rules is kept.";

        // Any answer except OK, including closing the dialog, leaves without downloading.
        if (Dialog.Show(message, "Update available", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        // No progress reporter and no cancellation are passed, so the download either completes or
        // throws to the caller.
        string downloaded = await UpdateService.FetchAsync(feed, check, null, CancellationToken.None);
        if (!UpdateService.IsInstaller(downloaded))
        {
            throw new InvalidOperationException(
                "This update has no installer. Download it from the Brightside Computer Care website.");
        }
        // Shutdown happens only after the installer has started; if starting it throws, the app
        // keeps running.
        UpdateService.RunInstaller(downloaded);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The order here is the sidebar order, which is also the order search Enter picks from. Each
    /// AddHeader starts the group that the following AddItem calls join. A key must also appear in
    /// NavigateTo's switch, or its page shows the dashboard.
    /// </summary>
    private void BuildNav()
    {
        // The sidebar items, in order, each under its group.
        AddHeader("Overview");
        AddItem("oneclick", "1-Click Scan", "\uE945");
        AddItem("dashboard", "Dashboard", "\uE80F");
        AddItem("specs", "PC Specs", "\uE7F4");
        AddItem("diskhealth", "Disk Health", "\uE9D9");

        AddHeader("Clean out clutter");
        AddItem("clean", "Junk Cleaner", "\uE894");
        AddItem("registry", "Registry Cleaner", "\uE943");
        AddItem("duplicates", "Duplicate Finder", "\uE8C8");
        AddItem("shortcuts", "Shortcuts & Folders", "\uE71B");
        AddItem("uninstaller", "Uninstaller", "\uE74D");
        AddItem("bloatware", "Bloatware Remover", "\uE74C");
        AddItem("setup", "New PC Setup", "\uE7B8");
        AddItem("disk", "Disk Analyzer", "\uEDA2");
        AddItem("shredder", "File Shredder", "\uE8D7");

        AddHeader("Customize Windows");
        AddItem("start", "Start & Taskbar", "\uE71D");
        AddItem("debloat", "Debloat Windows 10 & 11", "\uE8AB");

        AddHeader("Speed up my PC");
        AddItem("startup", "Startup Manager", "\uE7E8");
        AddItem("services", "Services Optimizer", "\uE912");
        AddItem("defrag", "Disk Defrag", "\uE9F5");
        AddItem("drivers", "Driver Updates", "\uE896");
        AddItem("software", "Software Updater", "\uE895");

        AddHeader("Repair and protect");
        AddItem("repair", "System Repair", "\uE90F");
        AddItem("privacy", "Telemetry & Ad Blocker", "\uE72E");
        AddItem("network", "Speed Test & Repair", "\uE774");

        AddHeader("Manage");
        AddItem("automation", "Automation", "\uE823");
        AddItem("settings", "Settings", "\uE713");
        AddItem("help", "Help", "\uE897");
    }

    /// <summary>Starts a new group in the sidebar.</summary>
    private void AddHeader(string text)
    {
        // Every later AddItem reads this as its section until the next header.
        _section = text;
        var header = new TextBlock { Text = text.ToUpperInvariant(), Style = (Style)FindResource("NavHeader") };
        NavPanel.Children.Add(header);
        // Starts a new, empty group; AddItem adds its button to the latest group.
        _navGroups.Add((header, new List<Button>()));
    }

    /// <summary>
    /// Builds one sidebar button with an icon-font glyph beside the label. The key is stored in
    /// Tag, which NavigateTo, search and Enter all read back as a string.
    /// </summary>
    private void AddItem(string key, string label, string glyph)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = (FontFamily)FindResource("IconFont"),
            FontSize = 15,
            Width = 26,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });

        var button = new Button
        {
            Content = panel,
            Tag = key,
            Style = (Style)FindResource("NavBtn"),
            ToolTip = label,
        };
        // The button's content is a panel, so the label is set as its automation name for screen
        // readers.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => NavigateTo(key);
        NavPanel.Children.Add(button);
        _navButtons.Add(button);

        // The button belongs to the latest group, so search can hide that group.
        if (_navGroups.Count > 0)
        {
            // When no header has been added yet, this is skipped, and that item would then stay
            // visible for every search.
            _navGroups[^1].Items.Add(button);
        }
        // A repeated key overwrites the earlier label and section.
        _navLabels[key] = label;
        _navSections[key] = _section;
    }

    /// <summary>Jump to a sidebar page by key.</summary>
    public void NavigateTo(string key)
    {
        // Highlights the button whose Tag equals key (ordinal, case-sensitive) and resets all the
        // others. An unknown key leaves no button highlighted and sets _selected to null.
        foreach (Button button in _navButtons)
        {
            bool on = (string)button.Tag == key;
            button.Background = on ? SelectedBg : Transparent;
            button.BorderBrush = on ? SelectedBar : Transparent;
            button.Foreground = on ? Brushes.White : NavText;
        }
        _selected = _navButtons.FirstOrDefault(b => (string)b.Tag == key);
        // The title and section change only for known keys, so an unknown key keeps the previous
        // heading while the dashboard shows below it.
        if (_navLabels.TryGetValue(key, out var label))
        {
            TopTitle.Text = label;
            Title = "QuanoNix — " + label;
        }
        if (_navSections.TryGetValue(key, out var section))
        {
            TopSection.Text = section.ToUpperInvariant();
        }

        // A new view is created on every call, even for the page already shown, so a page's state
        // does not survive navigating away and back.
        Host.Content = key switch
        {
            "oneclick" => new OneClickView(),
            "dashboard" => new DashboardView(),
            "specs" => new SpecsView(),
            "clean" => new CleanView(),
            "registry" => new RegistryView(),
            "uninstaller" => new UninstallerView(),
            "disk" => new DiskAnalyzerView(),
            "debloat" => new DebloatView(),
            "startup" => new StartupView(),
            "drivers" => new DriverUpdatesView(),
            "network" => new NetworkView(),
            "bloatware" => new BloatwareView(),
            "setup" => new SetupView(),
            "start" => new StartView(),
            "diskhealth" => new DiskHealthView(),
            "duplicates" => new DuplicatesView(),
            "shortcuts" => new BrokenItemsView(),
            "shredder" => new ShredderView(),
            "services" => new ServicesView(),
            "defrag" => new DefragView(),
            "software" => new SoftwareUpdatesView(),
            "repair" => new SystemRepairView(),
            "privacy" => new PrivacyTweaksView(),
            "automation" => new AutomationView(),
            "settings" => new SettingsView(),
            "help" => new HelpView(),
            _ => new DashboardView(),
        };
        AnimatePageIn();
    }

    /// <summary>Eases the page in as it is shown, instead of a hard cut.</summary>
    private void AnimatePageIn()
    {
        // When the system has client-area animations turned off, the page just appears.
        if (!SystemParameters.ClientAreaAnimation)
        {
            return; // the user has animations off
        }
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        // The page fades in over 180 ms while sliding up from 10 pixels lower over 220 ms.
        // Starting these animations replaces any still running from the last navigation.
        Host.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        HostShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
    }

    private void NavSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The text is trimmed, so a query of only spaces counts as empty and shows every item.
        var text = NavSearch.Text.Trim();
        var total = 0;
        foreach (var (header, items) in _navGroups)
        {
            var shown = 0;
            foreach (var button in items)
            {
                // Each group's count of visible items decides whether its header stays, and the
                // overall total decides whether the "No matching pages" line shows.
                var match = text.Length == 0 || Matches((string)button.Tag, text);
                button.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match)
                {
                    shown++;
                }
            }
            header.Visibility = shown > 0 ? Visibility.Visible : Visibility.Collapsed;
            total += shown;
        }
        NavEmpty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Every search word must appear in the page's label or its extra words.</summary>
    private bool Matches(string key, string query)
    {
        // Only the label and the extra words are searched, and the key itself is used only when a
        // page has no label. For example, "disk temp" matches Disk Health, because "disk" is in
        // its label and "temp" is inside "temperature", but it does not match Disk Analyzer, whose
        // words lack "temp".
        string label = _navLabels.TryGetValue(key, out var l) ? l : key;
        string words = NavKeywords.TryGetValue(key, out var k) ? k : "";
        // Empty entries are dropped, so extra spaces between words do no harm.
        foreach (string term in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!label.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                && !words.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Enter opens the first match; Escape clears the search.</summary>
    private void NavSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Takes the first visible button in sidebar order; for example, typing "clean" and
            // pressing Enter opens Junk Cleaner.
            var first = _navButtons.FirstOrDefault(b => b.Visibility == Visibility.Visible);
            if (first != null)
            {
                NavigateTo((string)first.Tag);
                // Clearing the text fires TextChanged, which shows every item again.
                NavSearch.Text = "";
            }
            // Enter is marked handled even when nothing matches.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            NavSearch.Text = "";
            // Focus moves to the page host, away from the search box.
            Host.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Ctrl+F puts the cursor in search from anywhere.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Control, so Ctrl+Shift+F does not trigger this. Handling
        // it in the window's preview event catches the key before the focused control does.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            NavSearch.Focus();
            NavSearch.SelectAll();
            e.Handled = true;
        }
    }

    private void TopScan_Click(object sender, RoutedEventArgs e) => OpenOneClickScan();

    /// <summary>
    /// The button is disabled during the check, and a check the timer already started makes this
    /// call return at once.
    /// </summary>
    private async void TopUpdate_Click(object sender, RoutedEventArgs e)
    {
        TopUpdateBtn.IsEnabled = false;
        try
        {
            await CheckForUpdatesQuietlyAsync();
        }
        finally
        {
            TopUpdateBtn.IsEnabled = true;
        }
    }

    /// <summary>Open the cleaner and start a scan — used by laptop auto-clean.</summary>
    public void OpenCleanAndScan()
    {
        NavigateTo("clean");
        // NavigateTo has just created a new CleanView for this key, so the scan starts on the page
        // now shown.
        if (Host.Content is CleanView clean)
        {
            clean.StartScan();
        }
    }

    /// <summary>Open 1-Click Scan and start the scan — used by laptop auto-clean.</summary>
    public void OpenOneClickScan()
    {
        NavigateTo("oneclick");
        if (Host.Content is OneClickView oneClick)
        {
            // Also runs from the top 1-Click Scan button.
            oneClick.StartScan();
        }
    }
}
