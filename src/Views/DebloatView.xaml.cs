/*
 * Builds the debloat page in code from DebloatService.Catalog, adding under each group header one
 * card per tweak (a checkbox) or per choice (a row of radio buttons), and keeps every control in
 * lists so the handlers can find them later. A user change writes through DebloatService at once;
 * when elevation is refused or the write fails, the control is set back. Every change the code
 * itself makes to a control is wrapped in _loading, so the change handlers return without writing.
 * Tweaks tied to an optional Windows feature stay disabled until an asynchronous state query fills
 * them in, and each change ends by refreshing the summary and the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// The Windows debloat page.
/// </summary>
public partial class DebloatView : UserControl
{
    /// <summary>
    /// True while the code itself sets IsChecked; Toggle_Changed, Choice_Changed and Filter_Changed
    /// return early so such a change is not written back or prompted for.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// One entry per tweak in catalog order; the summary, recommended and reset actions all walk
    /// this list.
    /// </summary>
    private readonly List<(DebloatTweak tweak, CheckBox box)> _toggles = new();
    /// <summary>
    /// Each choice with its option and radio pairs; RestoreChoice finds an entry by reference to
    /// the choice.
    /// </summary>
    private readonly List<(DebloatChoice choice, IReadOnlyList<(DebloatChoiceOption option, RadioButton radio)> radios)> _choices = new();
    /// <summary>
    /// Maps a feature name to its checkbox without regard to case; a second tweak with the same
    /// feature name replaces the first box here, while both stay in _toggles.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _featureBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Groups in display order, with their rows, for ApplyFilter.
    /// </summary>
    private readonly List<GroupInfo> _groups = new();
    /// <summary>
    /// Cancelled when the page unloads; its token goes to every feature query and feature change.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public DebloatView()
    {
        InitializeComponent();
        // If a handler is raised while the page is being built, _loading makes it return without
        // writing anything.
        _loading = true;
        try
        {
            Build();
        }
        catch (Exception ex)
        {
            // Groups and rows added before the exception stay on the page.
            StatusText.Text = "The debloat list could not be loaded: " + ex.Message;
        }
        _loading = false;
        // Runs even after a failed build and counts whatever toggles were added.
        UpdateSummary();
        Unloaded += (_, _) => _cts.Cancel();

        // The feature query starts only when some tweak has a feature; it is not awaited, and it
        // replaces this status text when it finishes.
        if (_featureBoxes.Count > 0)
        {
            StatusText.Text = "Checking optional Windows features...";
            _ = LoadFeatureStatesAsync();
        }
    }

    // ---- building the page ----

    private void Build()
    {
        var catalog = DebloatService.Catalog;

        // Walk the groups in the order the tweaks and choices are defined so the
        // page reads the same way each time.
        var order = catalog.Tweaks.Select(t => t.Group)
            .Concat(catalog.Choices.Select(c => c.Group))
            .Distinct().ToList();

        // Groups appear in first-seen order, tweaks first; for tweaks in groups A and B and
        // choices in B and C, the order is A, B, C.
        foreach (var group in order)
        {
            var tweaks = catalog.Tweaks.Where(t => t.Group == group).ToList();
            var choices = catalog.Choices.Where(c => c.Group == group).ToList();
            if (tweaks.Count + choices.Count == 0) continue;

            var info = new GroupInfo();

            var groupPanel = new StackPanel { Orientation = Orientation.Horizontal,
                                              Margin = new Thickness(2, 14, 0, 8) };
            groupPanel.Children.Add(new TextBlock { Text = group.ToUpperInvariant(),
                Style = (Style)FindResource("NavHeader"), Margin = new Thickness(0) });
            // The header shows the row count, so a group with 3 tweaks and 1 choice shows 4.
            groupPanel.Children.Add(new TextBlock { Text = (tweaks.Count + choices.Count).ToString(),
                Style = (Style)FindResource("Muted"), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0) });
            info.Header = groupPanel;
            // The header goes into the flat GroupsPanel before its rows because Row appends each
            // card straight to the same panel, and child order is display order.
            GroupsPanel.Children.Add(groupPanel);

            foreach (var tweak in tweaks) AddTweak(info, tweak);
            foreach (var choice in choices) AddChoice(info, choice);

            _groups.Add(info);
        }

        if (_groups.Count == 0) StatusText.Text = "The debloat list is empty.";
    }

    /// <summary>
    /// Title over a wrapped, muted description; the brush comes from the application resources
    /// because this method is static.
    /// </summary>
    private static StackPanel BuildText(string title, string description)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13 });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 11.5,
            LineHeight = 17,
            Foreground = (Brush)Application.Current.FindResource("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });
        return panel;
    }

    /// <summary>
    /// Wraps the content in a card, appends it to GroupsPanel and records it with its search text
    /// and pending test; ApplyFilter later shows or collapses the card.
    /// </summary>
    private Border Row(GroupInfo info, string search, FrameworkElement content, Func<bool> pending)
    {
        var border = new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = content,
        };
        GroupsPanel.Children.Add(border);
        info.Rows.Add(new RowInfo { Element = border, Search = search, IsPending = pending });
        return border;
    }

    private void AddTweak(GroupInfo info, DebloatTweak tweak)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(BuildText(tweak.Title, tweak.Description));

        // IsChecked is set before the handlers are attached, so the starting value does not run
        // Toggle_Changed.
        var box = new CheckBox { Tag = tweak, IsChecked = DebloatService.IsOn(tweak),
                                 VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 2, 0) };
        AutomationProperties.SetName(box, tweak.Title);
        box.Checked += Toggle_Changed;
        box.Unchecked += Toggle_Changed;
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);

        // Search text is title plus description; the row counts as pending while the box is not
        // checked, and a null IsChecked counts as pending.
        Row(info, tweak.Title + " " + tweak.Description, grid, () => !box.IsChecked.GetValueOrDefault());

        if (tweak.Feature != null)
        {
            // Stays disabled until LoadFeatureStatesAsync gets a known state; until then the box
            // shows the IsOn value.
            box.IsEnabled = false;
            _featureBoxes[tweak.Feature] = box;
        }

        _toggles.Add((tweak, box));
    }

    private void AddChoice(GroupInfo info, DebloatChoice choice)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(BuildText(choice.Title, choice.Description));

        var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right,
                                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

        // Only the option whose id matches is checked; if none matches, no radio is checked and
        // the row counts as pending.
        var current = DebloatService.SelectedOption(choice);
        var radios = new List<(DebloatChoiceOption, RadioButton)>();
        foreach (var option in choice.Options)
        {
            // The group name is per choice, so checking an option only unchecks options of the
            // same choice; the tag carries choice and option so Choice_Changed needs no lookup.
            var radio = new RadioButton
            {
                Content = option.Label,
                GroupName = "debloat_" + choice.Id,
                Style = (Style)FindResource("PillRadio"),
                Tag = new ChoiceTag(choice, option),
                IsChecked = option.Id == current,
                Margin = new Thickness(0, 0, 6, 4),
            };
            AutomationProperties.SetName(radio, choice.Title + ": " + option.Label);
            // Only Checked is handled; the radio that gets unchecked is a side effect of checking
            // another in its group.
            radio.Checked += Choice_Changed;
            panel.Children.Add(radio);
            radios.Add((option, radio));
        }

        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);

        Row(info, choice.Title + " " + choice.Description, grid, () => DebloatService.SelectedOption(choice) == null);
        _choices.Add((choice, radios));
    }

    /// <summary>
    /// Queries all feature names at once, then sets each box whose state is present and not
    /// Unknown; a box with no usable state stays disabled.
    /// </summary>
    private async Task LoadFeatureStatesAsync()
    {
        var states = await DebloatService.FeatureStatesAsync(_featureBoxes.Keys, _cts.Token);
        var any = false;
        foreach (var (feature, box) in _featureBoxes)
        {
            try
            {
                if (states.TryGetValue(feature, out var state)
                    && !string.Equals(state, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    // Raised so that setting IsChecked here does not run Toggle_Changed and start
                    // a feature change.
                    _loading = true;
                    // Enabled and EnablePending count as on; any other known state, such as
                    // DisablePending, leaves the box unchecked but enabled.
                    box.IsChecked = string.Equals(state, "Enabled", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(state, "EnablePending", StringComparison.OrdinalIgnoreCase);
                    _loading = false;
                    box.IsEnabled = true;
                    any = true;
                }
            }
            catch { }
        }
        // Ready when at least one feature got a state.
        StatusText.Text = any ? "Ready." : "Optional Windows features could not be checked.";
        UpdateSummary();
        ApplyFilter();
    }

    // ---- switching things ----

    private async void Toggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not CheckBox box || box.Tag is not DebloatTweak tweak) return;
        // The box already shows the new state, so reverting means setting it to the opposite of
        // on.
        var on = box.IsChecked == true;

        if (!AdminPrompt.Ensure(tweak.Title)) { Revert(box, !on); return; }

        // Feature changes are asynchronous and refresh the summary and filter themselves.
        if (tweak.Feature != null)
        {
            await ApplyFeatureAsync(tweak, box, on);
            return;
        }

        // Registry tweaks are written synchronously, with any error text returned through error.
        if (DebloatService.Set(tweak, on, out var error))
        {
            Report(tweak, on);
        }
        else
        {
            Revert(box, !on);
            StatusText.Text = "Could not change " + tweak.Title + ": " + error;
        }
        UpdateSummary();
        ApplyFilter();
    }

    private async Task ApplyFeatureAsync(DebloatTweak tweak, CheckBox box, bool on)
    {
        // Disabled during the change so the box cannot start a second change on the same feature.
        box.IsEnabled = false;
        StatusText.Text = (on ? "Enabling " : "Removing ") + tweak.Title + " through DISM. This can take a minute.";
        var (ok, message) = await DebloatService.SetFeatureAsync(tweak.Feature!, on, _cts.Token);
        try
        {
            box.IsEnabled = true;
            if (!ok)
            {
                // On failure the box goes back and the service message is shown.
                Revert(box, !on);
                StatusText.Text = tweak.Title + ": " + message;
                return;
            }
            StatusText.Text = tweak.Title + ": " + message;
            UpdateSummary();
            ApplyFilter();
        }
        catch { }
    }

    /// <summary>
    /// Sets a box without running Toggle_Changed.
    /// </summary>
    private void Revert(CheckBox box, bool state)
    {
        _loading = true;
        box.IsChecked = state;
        _loading = false;
    }

    private void Report(DebloatTweak tweak, bool on)
    {
        // An unknown or missing Restart value adds no hint; for signout with on true the text
        // reads "<title> is applied. Sign out to finish."
        var tail = tweak.Restart switch
        {
            "explorer" => " Restart Explorer to see it.",
            "signout"  => " Sign out to finish.",
            "reboot"   => " Restart the PC to finish.",
            _          => "",
        };
        StatusText.Text = tweak.Title + (on ? " is applied." : " is back to the Windows default.") + tail;
    }

    private void Choice_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton radio || radio.Tag is not ChoiceTag tag) return;
        // Only the newly checked radio acts.
        if (radio.IsChecked != true) return;
        var (choice, option) = tag;

        // Refused elevation puts the radios back to whatever option the service reports.
        if (!AdminPrompt.Ensure(choice.Title)) { RestoreChoice(choice); return; }

        if (DebloatService.SetOption(choice, option, out var error))
        {
            StatusText.Text = choice.Title + " set to " + option.Label + ". Restart Explorer to see it.";
        }
        else
        {
            StatusText.Text = "Could not change " + choice.Title + ": " + error;
            RestoreChoice(choice);
        }
        UpdateSummary();
        ApplyFilter();
    }

    /// <summary>
    /// Re-checks the radios from the service's current selection under _loading; First expects the
    /// choice to be in _choices, which AddChoice adds for every choice it builds.
    /// </summary>
    private void RestoreChoice(DebloatChoice choice)
    {
        _loading = true;
        var current = DebloatService.SelectedOption(choice);
        foreach (var (opt, rb) in _choices.First(x => ReferenceEquals(x.choice, choice)).radios)
            rb.IsChecked = opt.Id == current;
        _loading = false;
    }

    // ---- summary and filtering ----

    private void UpdateSummary()
    {
        // Only registry tweaks are counted; with 10 registry tweaks of which 4 are checked, the
        // summary starts "4 of 10".
        var registry = _toggles.Count(x => x.tweak.Feature == null);
        var on = _toggles.Count(x => x.tweak.Feature == null && x.box.IsChecked == true);
        SummaryText.Text = $"{on} of {registry} Windows tweaks are applied, and {_choices.Count} layout choices " +
            "are available. Every change is the documented registry value, and turning a tweak off writes the " +
            "matching undo value from Win11Debloat.";
    }

    private void ApplyFilter()
    {
        // An empty or all-space filter matches every row; otherwise matching is a case-insensitive
        // substring test on the row's search text.
        var text = FilterBox.Text.Trim();
        var pendingOnly = OnlyPending.IsChecked == true;
        foreach (var group in _groups)
        {
            var visible = 0;
            foreach (var row in group.Rows)
            {
                var show = text.Length == 0 || row.Search.Contains(text, StringComparison.OrdinalIgnoreCase);
                // With Only not applied checked, a matching row must also be pending, so a checked
                // Copilot tweak is hidden when searching "copilot".
                if (show && pendingOnly) show = row.IsPending();
                row.Element.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show) visible++;
            }
            // A header is hidden when none of its rows is visible.
            group.Header.Visibility = visible > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shared by the filter box and the checkbox.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (!_loading) ApplyFilter(); }

    // ---- whole-page actions ----

    private async void Recommended_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminPrompt.Ensure("Applying the recommended tweaks")) return;
        if (Dialog.Show("Apply every tweak marked as recommended?\n\n" +
                "This covers telemetry, suggested content, Copilot, Recall, ads, the Start menu and the taskbar. " +
                "You can change any of them afterwards.", "Windows debloat",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        RecommendedBtn.IsEnabled = false;
        var changed = 0;
        var failed = 0;
        foreach (var (tweak, box) in _toggles)
        {
            // Only recommended registry tweaks are applied; feature tweaks are skipped.
            if (!tweak.Recommended || tweak.Feature != null) continue;
            // Tweaks already on are skipped, so changed counts only new changes.
            if (box.IsChecked == true) continue;
            if (DebloatService.Set(tweak, true, out _))
            {
                // Checks the box without running Toggle_Changed, since Set has already written the
                // value.
                _loading = true;
                box.IsChecked = true;
                _loading = false;
                changed++;
            }
            else failed++;
        }
        RecommendedBtn.IsEnabled = true;
        StatusText.Text = failed == 0
            ? $"{changed} recommended tweak(s) applied. Sign out or restart to finish."
            : $"{changed} applied, {failed} could not be changed. Run QuanoNix as administrator and try again.";
        UpdateSummary();
        ApplyFilter();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminPrompt.Ensure("Resetting the tweaks")) return;
        if (Dialog.Show("Turn every tweak on this page back to the Windows default?\n\n" +
                "Taskbar and Explorer layout choices are left as they are.", "Windows debloat",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        var changed = 0;
        var failed = 0;
        foreach (var (tweak, box) in _toggles)
        {
            // Only boxes now checked are reset; layout choices are not touched.
            if (box.IsChecked != true) continue;
            if (tweak.Feature != null)
            {
                // Feature tweaks are reset one at a time, each awaited in list order before the
                // next tweak.
                var (ok, _) = await DebloatService.SetFeatureAsync(tweak.Feature, false, _cts.Token);
                if (ok) { _loading = true; box.IsChecked = false; _loading = false; changed++; }
                else failed++;
                continue;
            }
            if (DebloatService.Set(tweak, false, out _))
            {
                _loading = true;
                box.IsChecked = false;
                _loading = false;
                changed++;
            }
            else failed++;
        }
        StatusText.Text = failed == 0
            ? $"{changed} tweak(s) handed back to Windows. Sign out or restart to finish."
            : $"{changed} reset, {failed} could not be changed.";
        UpdateSummary();
        ApplyFilter();
    }

    private async void RestorePoint_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminPrompt.Ensure("Creating a restore point")) return;
        if (Dialog.Show("Create a System Restore point before changing these settings?\n\n" +
                "This can take a minute. System Protection must be on for the system drive.", "Windows debloat",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        StatusText.Text = "Creating a restore point...";
        // Runs on the thread pool so the page stays responsive; the success flag is ignored and
        // only the message is shown.
        var (_, message) = await Task.Run(() => RestorePoint.Create("QuanoNix Windows debloat", 12));
        StatusText.Text = message;
    }

    private void RestartExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (Dialog.Show("Restart Explorer now?\n\n" +
                "The taskbar, Start menu and any open File Explorer windows will close and reopen.",
                "Windows debloat", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        StatusText.Text = "Restarting Explorer...";
        // Called synchronously on the UI thread.
        DebloatService.RestartExplorer();
        StatusText.Text = "Explorer restarted. Changes to the taskbar, context menu and File Explorer should be visible.";
    }

    /// <summary>
    /// Carried in each radio's Tag and deconstructed in Choice_Changed.
    /// </summary>
    private readonly record struct ChoiceTag(DebloatChoice Choice, DebloatChoiceOption Option);

    /// <summary>
    /// One card on the page: the element to show or collapse, its search text and its pending test;
    /// Row fills all three.
    /// </summary>
    private sealed class RowInfo
    {
        public FrameworkElement Element = null!;
        public string Search = "";
        public Func<bool> IsPending = () => false;
    }

    /// <summary>
    /// A header and its rows; ApplyFilter hides the header when every row is collapsed.
    /// </summary>
    private sealed class GroupInfo
    {
        public FrameworkElement Header = null!;
        public List<RowInfo> Rows = new();
    }
}
