/*
 * Builds the Start and taskbar screen at run time from the tweak catalogue, and keeps every
 * switch, option, preset tick and swatch in step with what the machine reports. The constructor
 * indexes the catalogue by id, Build lays out grouped cards, RefreshAll pushes live values into
 * them under the _loading guard, and a snapshot of those values is captured and saved for Undo;
 * _ready turns true last, so events raised during this setup write nothing. Single changes,
 * presets and accent clicks all go through the DebloatService and StartLookService write calls,
 * then re-read the machine rather than trusting the controls. Transparency takes its own path:
 * slider moves are delayed by a timer, turned into an alpha value and merged into the helper
 * tool's JSON settings file, and then the helper is killed and started again. Install buttons run
 * the package manager with the package id held in each button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    /// <summary>
    /// The Start menu and taskbar settings screen.
    ///
    /// Three ways to get there, from least to most involved:
    ///  - a PRESET ("Windows 11", "Windows 10 feel", "Minimal", "Clean and centered") applies a
    ///    whole look to Start and the taskbar in one click,
    ///  - every individual setting is listed below the presets, so it can be changed one at a
    ///    time,
    ///  - the accent colour can be picked for the taskbar colour too.
    ///
    /// Every change shows its current value, so the screen stays an accurate record of the
    /// machine. A snapshot of the current values is taken when the screen opens, and
    /// "Undo" puts the exact previous values back.
    /// </summary>
    public partial class StartView : UserControl
    {
        /// <summary>
        /// Values captured when the screen opened and again after each Undo. It stays null if
        /// loading failed, which Undo_Click checks before restoring.
        /// </summary>
        private StartSnapshot _snapshot;
        /// <summary>
        /// Turns true only at the very end of the constructor, so search and slider events raised
        /// while the screen is still being filled do nothing. Unlike _loading, it is never reset.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// One entry per switch row, in build order. RefreshAll walks it to push each tweak's live
        /// state into its switch, and the snapshot is captured from these tweaks.
        /// </summary>
        private readonly List<(DebloatTweak Tweak, CheckBox Toggle)> _toggles = new();
        /// <summary>
        /// Each choice with its radio buttons, each radio paired with the option it stands for, so
        /// RefreshAll can check exactly the radio whose option id the service reports as selected.
        /// </summary>
        private readonly List<(DebloatChoice Choice, List<(DebloatChoiceOption Option, RadioButton Radio)> Radios)> _choiceRows = new();
        /// <summary>
        /// Catalogue lookups keyed by id and ignoring case, so a section or preset that names an id
        /// in different case still finds it; a later duplicate id in the catalogue overwrites an
        /// earlier one.
        /// </summary>
        private readonly Dictionary<string, DebloatTweak> _tweakById = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DebloatChoice> _choiceById = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The text each card is searched by: title and description, plus every option label for
        /// choice rows, so typing an option's name finds its row.
        /// </summary>
        private readonly Dictionary<Border, string> _rowText = new();
        /// <summary>
        /// Section headers with the cards built under them. ApplyFilter hides a header when none of
        /// its cards match.
        /// </summary>
        private readonly List<(FrameworkElement Header, List<Border> Rows)> _sections = new();
        /// <summary>
        /// Each accent swatch with its colour, so the current accent can be ringed by an exact RGB
        /// match.
        /// </summary>
        private readonly List<(Border Border, int R, int G, int B)> _swatches = new();
        /// <summary>
        /// Index into _sections that new cards join. It is -1 until the first section is added; a
        /// card built before that belongs to no section and is never filtered.
        /// </summary>
        private int _currentSection = -1;
        /// <summary>
        /// While true, switch and radio events are ignored, so setting controls from code does not
        /// write settings back. It starts true so the rows built in the constructor raise no
        /// writes.
        /// </summary>
        private bool _loading = true;

        public StartView()
        {
            InitializeComponent();
            // The tick stops the timer before applying, so each burst of slider moves leads to a
            // single apply. The timer is created by a field initialiser, so it already exists
            // here.
            _transparencyTimer.Tick += delegate { _transparencyTimer.Stop(); ApplyTransparency(); };
            try
            {
                DebloatCatalog catalog = DebloatService.Catalog;
                foreach (DebloatTweak tweak in catalog.Tweaks) _tweakById[tweak.Id] = tweak;
                foreach (DebloatChoice choice in catalog.Choices) _choiceById[choice.Id] = choice;
                // Build must run before RefreshAll and the capture, since both walk the rows it
                // creates.
                Build();
                // RefreshAll leaves _loading false when it ends, but _ready is still false here,
                // so the slider value set below only updates the percentage text and starts no
                // write.
                RefreshAll();
                StatusText.Text = "Pick a style or change a single setting. Changes apply immediately; taskbar changes appear after Explorer restarts.";
                // The snapshot holds the values read just after the refresh, before the user
                // changes anything. It is saved at once, and Undo stays disabled when nothing was
                // captured.
                _snapshot = StartLookService.Capture(_toggles.Select(t => t.Tweak), _choiceRows.Select(c => c.Choice));
                StartLookService.Save(_snapshot);
                UndoBtn.IsEnabled = _snapshot.Values.Count > 0;
                // A null settings path means no install of the helper was found, so the slider is
                // disabled and the hint below explains why.
                bool installed = TranslucentConfigPath() != null;
                TransparencySlider.IsEnabled = installed;
                // ReadTransparency returns 100 when nothing can be read, the same as the slider's
                // default in the XAML.
                int transparency = ReadTransparency();
                TransparencySlider.Value = transparency;
                TransparencyText.Text = transparency + "%";
                if (!installed) TransparencyHint.Text = "Install TranslucentTB below to use the slider; Windows alone has no opacity setting.";
            }
            catch (Exception error)
            {
                // Any failure while building, reading or capturing lands here. Rows built before
                // the failure stay on screen, and _snapshot may still be null.
                StatusText.Text = "The Start and taskbar settings could not be loaded: " + error.Message;
            }
            finally
            {
                // Runs after a failure too, so the screen always ends up accepting input.
                _loading = false;
                _ready = true;
            }
        }

        // ---- Build the list from the catalogue (grouped so it reads as a screen, not a dump) ----

        private void Build()
        {
            // Ids not present in the catalogue are dropped, and a section with none left is not
            // shown. Choice ids come first, so their option rows sit above the switch rows.
            AddSection("Start menu",
                new[] { "StartLayout", "StartAllAppsView" },
                new[]
                {
                    "DisableStartRecommended", "DisableStartPhoneLink",
                    "DisableStartAccountNotifications", "DisableStartRecentApps",
                    "DisableStartRecentDocs", "DisableSearchHighlights", "DisableBing"
                });
            AddSection("Taskbar",
                new[] { "TaskbarAlign", "TaskbarSize", "TaskbarSearch", "CombineTaskbar", "MMTaskbar" },
                new[]
                {
                    "DisableWidgets", "HideChat", "HideTaskview", "ShowClockSeconds",
                    "EnableTransparencyEffects", "EnableEndTask", "EnableLastActiveClick"
                });
            AddSection("Taskbar colour",
                new[] { "TaskbarAccent" },
                new string[0]);
            // The swatch card joins whichever section is current. If the TaskbarAccent choice is
            // missing, the "Taskbar colour" section is never added and the swatches land under
            // "Taskbar" instead.
            AddAccentSwatches();
            AddSection("Windows extras",
                new string[0],
                new[] { "RevertContextMenu", "EnableDarkMode" });
        }

        /// <summary>
        /// Resolves the ids against the catalogue dictionaries, keeping the given order, then adds
        /// a header with a row count and the rows beneath it. Example: the Start menu section asks
        /// for 2 choices and 7 tweaks; if two tweak ids are missing, the header shows 7.
        /// </summary>
        private void AddSection(string title, IReadOnlyList<string> choiceIds, IReadOnlyList<string> tweakIds)
        {
            List<DebloatChoice> choices = choiceIds
                .Select(id => { DebloatChoice c; return _choiceById.TryGetValue(id, out c) ? c : null; })
                .Where(c => c != null).ToList();
            List<DebloatTweak> tweaks = tweakIds
                .Select(id => { DebloatTweak t; return _tweakById.TryGetValue(id, out t) ? t : null; })
                .Where(t => t != null).ToList();
            // A section where no id resolves adds nothing, not even a header, and does not become
            // the current section.
            if (choices.Count + tweaks.Count == 0) return;

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 8) };
            header.Children.Add(new TextBlock
            {
                Text = title.ToUpperInvariant(),
                Style = (Style)FindResource("NavHeader"),
                Margin = new Thickness(0)
            });
            // The count covers only catalogue rows, so the accent swatch card added after the
            // "Taskbar colour" section is not included in its number.
            header.Children.Add(new TextBlock
            {
                Text = (choices.Count + tweaks.Count).ToString(),
                Style = (Style)FindResource("Muted"),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            });
            ControlsPanel.Children.Add(header);
            // Registering the section and making it current before the rows are built lets RowCard
            // file each new card under this header.
            _sections.Add((header, new List<Border>()));
            _currentSection = _sections.Count - 1;

            foreach (DebloatChoice choice in choices) AddChoiceRow(choice);
            foreach (DebloatTweak tweak in tweaks) AddTweakRow(tweak);
        }

        /// <summary>The text half of a row: the name on top, the explanation beneath.</summary>
        private static StackPanel BuildText(string title, string description)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            // MutedBrush is looked up in the application's resources, because this method is
            // static and has no element of its own to search from.
            text.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 11.5,
                LineHeight = 17,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return text;
        }

        /// <summary>Everything but the toggle or options, wrapped in the shared card.</summary>
        private void RowCard(FrameworkElement content, string searchText)
        {
            var card = new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = content
            };
            // Cards are appended to ControlsPanel in call order, so the screen order is exactly
            // the build order.
            ControlsPanel.Children.Add(card);
            _rowText[card] = searchText;
            // Only cards filed under a section are shown or hidden by ApplyFilter.
            if (_currentSection >= 0) _sections[_currentSection].Rows.Add(card);
        }

        private void AddTweakRow(DebloatTweak tweak)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(BuildText(tweak.Title, tweak.Description));

            // The tweak travels in the switch's Tag, so Toggle_Changed can work from the sender
            // alone without searching _toggles.
            var toggle = new CheckBox
            {
                Tag = tweak,
                Style = (Style)FindResource("Switch"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            System.Windows.Automation.AutomationProperties.SetName(toggle, tweak.Title);
            // Both Checked and Unchecked go to one handler, which reads IsChecked to learn the new
            // state.
            toggle.Checked += Toggle_Changed;
            toggle.Unchecked += Toggle_Changed;
            Grid.SetColumn(toggle, 1);
            grid.Children.Add(toggle);

            // The search text joins title and description with a space, so a filter can match
            // words from either.
            RowCard(grid, tweak.Title + " " + tweak.Description);
            _toggles.Add((tweak, toggle));
        }

        private void AddChoiceRow(DebloatChoice choice)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(BuildText(choice.Title, choice.Description));

            var options = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            var radios = new List<(DebloatChoiceOption Option, RadioButton Radio)>();
            foreach (DebloatChoiceOption option in choice.Options)
            {
                // The group name makes a choice's options exclude only one another. Only Checked
                // is handled, since checking one option unchecks the rest of its group.
                var radio = new RadioButton
                {
                    Content = option.Label,
                    GroupName = "start_" + choice.Id,
                    Style = (Style)FindResource("PillRadio"),
                    Tag = new ChoiceTag(choice, option),
                    Margin = new Thickness(0, 0, 6, 4)
                };
                System.Windows.Automation.AutomationProperties.SetName(radio, choice.Title + ": " + option.Label);
                radio.Checked += Choice_Changed;
                options.Children.Add(radio);
                radios.Add((option, radio));
            }
            Grid.SetColumn(options, 1);
            grid.Children.Add(options);

            // Option labels are added to the search text, so a search for a label finds its row.
            RowCard(grid, choice.Title + " " + choice.Description + " "
                + string.Join(" ", choice.Options.Select(o => o.Label)));
            _choiceRows.Add((choice, radios));
        }

        private void AddAccentSwatches()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(BuildText("Accent colour",
                "Pick a colour, or open the Windows colour settings for the full picker. The taskbar tint needs Explorer to restart."));

            var colors = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            // Each swatch takes 24 px plus a 6 px right margin, 30 px in all, so a 216 px row
            // holds seven; the twelve palette colours wrap into rows of seven and five.
            var swatchRow = new WrapPanel { MaxWidth = 216, HorizontalAlignment = HorizontalAlignment.Right };
            foreach ((string label, int r, int g, int b) in AccentPalette)
            {
                // A corner radius of 12 on a 24 px square draws a circle. The 2 px border is
                // always present and only its brush changes, so ringing a swatch does not shift
                // the row.
                var swatch = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b)),
                    BorderThickness = new Thickness(2),
                    BorderBrush = System.Windows.Media.Brushes.Transparent,
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = label
                };
                System.Windows.Automation.AutomationProperties.SetName(swatch, "Accent colour " + label);
                // Packs the colour into one int, so the click handler needs nothing else. For
                // 0,120,212 the value is 0<<16 | 120<<8 | 212 = 30932.
                swatch.Tag = r << 16 | g << 8 | b;
                swatch.MouseLeftButtonUp += Accent_Click;
                swatchRow.Children.Add(swatch);
                _swatches.Add((swatch, r, g, b));
            }
            colors.Children.Add(swatchRow);

            var picker = new Button
            {
                Content = "Windows colour settings",
                Style = (Style)FindResource("GhostBtn"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(12, 6, 12, 6)
            };
            picker.Click += (_, _) =>
            {
                // The settings URI needs shell execution to open; if it fails, the error shows in
                // the status line.
                try { Process.Start(new ProcessStartInfo("ms-settings:colors") { UseShellExecute = true }); }
                catch (Exception error) { StatusText.Text = "Could not open Windows colour settings: " + error.Message; }
            };
            colors.Children.Add(picker);

            Grid.SetColumn(colors, 1);
            grid.Children.Add(colors);
            // This fixed search text lets words like "palette" or "taskbar colour" find the swatch
            // card.
            RowCard(grid, "Accent colour taskbar colour picker palette windows colours");
        }

        private void Accent_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a Border whose Tag holds an int is handled. Unpacking reverses the packing:
            // 30932 >> 16 = 0, (30932 >> 8) & 0xFF = 120, 30932 & 0xFF = 212.
            if (!(sender is Border { Tag: int packed })) return;
            int r = (packed >> 16) & 0xFF, g = (packed >> 8) & 0xFF, b = packed & 0xFF;
            // On failure the handler returns before refreshing, so the screen keeps showing the
            // previous accent.
            try { StartLookService.SetAccent(r, g, b); }
            catch (Exception error) { StatusText.Text = "Could not set the accent colour: " + error.Message; return; }

            // Re-reads everything, so the ring moves to the clicked swatch and the state line's
            // colour part is recomputed.
            RefreshAll();
            // X2 formats each channel as two uppercase hex digits, so 0,120,212 prints as #0078D4.
            StatusText.Text = $"Accent colour set to #{r:X2}{g:X2}{b:X2} and turned on for the taskbar. Press Restart Explorer to see it.";
        }

        /// <summary>Ring the swatch matching the current colour so it marks the selection.</summary>
        private void RefreshAccentSwatches()
        {
            (int R, int G, int B)? current = StartLookService.CurrentAccent();
            foreach ((Border border, int r, int g, int b) in _swatches)
            {
                // A colour set from outside the palette matches no swatch, and no current accent
                // (null) matches none either, so in both cases no swatch is ringed.
                bool active = current.HasValue && current.Value.R == r && current.Value.G == g && current.Value.B == b;
                border.BorderBrush = active ? (System.Windows.Media.Brush)FindResource("TextBrush")
                    : System.Windows.Media.Brushes.Transparent;
            }
        }

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made from code, either during RefreshAll or during the revert below.
            if (_loading) return;
            if (sender is not CheckBox toggle || toggle.Tag is not DebloatTweak tweak) return;
            bool on = toggle.IsChecked == true;

            // On failure the switch is flipped back with _loading raised, so the revert does not
            // call Set a second time; the service's message is shown.
            if (!DebloatService.Set(tweak, on, out string message))
            {
                _loading = true;
                toggle.IsChecked = !on;
                _loading = false;
                StatusText.Text = "Could not change " + tweak.Title + ": " + message;
                return;
            }
            // The restart hint depends on the tweak's Restart value, so only tweaks that need
            // Explorer, a sign-out or a reboot add one.
            StatusText.Text = tweak.Title + (on ? " turned on." : " turned off.") + RestartHint(tweak.Restart);
            // After a successful write the preset ticks and the state line are recomputed from the
            // machine, since one switch can make a preset match or stop matching.
            RefreshStyles();
            UpdateStateText();
        }

        private void Choice_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // The pattern accepts only a radio whose Tag carries both a choice and an option.
            if (sender is not RadioButton { Tag: ChoiceTag { Choice: not null, Option: not null } choiceTag }) return;

            if (!DebloatService.SetOption(choiceTag.Choice, choiceTag.Option, out string message))
            {
                StatusText.Text = "Could not change " + choiceTag.Choice.Title + ": " + message;
                // On failure the radios are re-read from the machine, which moves the check back
                // to the option actually in effect.
                RefreshAll();
                return;
            }
            StatusText.Text = choiceTag.Choice.Title + " set to " + choiceTag.Option.Label + ". Press Restart Explorer if the change does not appear.";
            RefreshStyles();
            UpdateStateText();
        }

        /// <summary>
        /// Compares case-insensitively; a null or unknown value gives an empty hint. Example:
        /// "Explorer" matches the first test and appends the Restart Explorer prompt.
        /// </summary>
        private static string RestartHint(string restart)
        {
            if (string.Equals(restart, "explorer", StringComparison.OrdinalIgnoreCase)) return " Press Restart Explorer to see it.";
            if (string.Equals(restart, "signout", StringComparison.OrdinalIgnoreCase)) return " Sign out to finish.";
            if (string.Equals(restart, "reboot", StringComparison.OrdinalIgnoreCase)) return " Restart the PC to finish.";
            return "";
        }

        /// <summary>
        /// Carries both halves of a pick, so the radio's handler needs no lookup.
        /// </summary>
        private readonly record struct ChoiceTag(DebloatChoice Choice, DebloatChoiceOption Option);

        /// <summary>A named taskbar and Start look ready to apply.</summary>
        private sealed record StylePreset(string Key, string Title, PresetChoice[] Choices, PresetTweak[] Tweaks);
        /// <summary>
        /// Ids are matched against the catalogue when a preset is applied or checked; an id that is
        /// not there is skipped or makes the preset inactive.
        /// </summary>
        private sealed record PresetChoice(string ChoiceId, string OptionId);
        private sealed record PresetTweak(string TweakId, bool On);

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Restarting Explorer...";
            // The call runs on the UI thread, and the second message replaces the first once it
            // returns.
            DebloatService.RestartExplorer();
            StatusText.Text = "Explorer restarted. The taskbar and Start menu now show the new settings.";
        }

        // ---- Quick actions for the things Windows' own settings cannot say ----

        /// <summary>
        /// Remove the accent tint from the taskbar and turn Windows transparency on.
        /// Fully clear glass needs the separate TranslucentTB tool, which can do this better.
        /// </summary>
        private void ClearTaskbar_Click(object sender, RoutedEventArgs e)
        {
            // Uses the accent choice's option with id "off". If either the choice or that option
            // is missing, this step is skipped.
            string error = "";
            if (_choiceById.TryGetValue("TaskbarAccent", out DebloatChoice accent))
            {
                DebloatChoiceOption off = accent.Options.FirstOrDefault(o => o.Id == "off");
                if (off != null && !DebloatService.SetOption(accent, off, out string accentError)) error = accentError;
            }
            // A failed write is reported below. RefreshAll also re-reads the machine, so a write
            // that did not take shows as unchanged on screen.
            if (_tweakById.TryGetValue("EnableTransparencyEffects", out DebloatTweak transparency)
                && !DebloatService.Set(transparency, true, out string transparencyError))
                error = transparencyError;

            RefreshAll();
            StatusText.Text = error.Length > 0
                ? "Could not change the taskbar: " + error
                : "Tint removed and transparency on. Press Restart Explorer. Windows' own effect is subtle - TranslucentTB makes it fully clear.";
        }

        /// <summary>Start TranslucentTB if it is installed. It makes the taskbar genuinely transparent, which Windows cannot.</summary>
        private void OpenTranslucent_Click(object sender, RoutedEventArgs e)
        {
            // When no executable is found under the searched folders, the helper's Store search
            // page is opened instead.
            string exe = FindTranslucentTb();
            if (exe == null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("ms-windows-store://search?query=TranslucentTB") { UseShellExecute = true });
                    StatusText.Text = "TranslucentTB is not installed yet, so its Store page was opened.";
                }
                catch (Exception error) { StatusText.Text = "Could not open the Store: " + error.Message; }
                return;
            }
            try
            {
                // Shell execution starts the found executable directly; a failure is reported in
                // the status line.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                StatusText.Text = "TranslucentTB started. Right-click its tray icon and choose Clear (or Blur / Acrylic).";
            }
            catch (Exception error) { StatusText.Text = "Could not start TranslucentTB: " + error.Message; }
        }

        /// <summary>
        /// Start TranslucentTB after it has been installed and say what happened.
        /// </summary>
        private string LaunchTranslucent()
        {
            string exe = FindTranslucentTb();
            if (exe == null) return "Installed. Open TranslucentTB from the Start menu and choose Clear.";
            try
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                return "TranslucentTB started. Right-click its tray icon and choose Clear (or Blur / Acrylic).";
            }
            catch (Exception error) { return "Installed, but it could not start: " + error.Message; }
        }

        // ---- Taskbar transparency, by writing TranslucentTB's own settings file ----

        /// <summary>A short delay before applying, so restarting the app 101 times per drag does not happen.</summary>
        private readonly DispatcherTimer _transparencyTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

        private void Transparency_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Rounds the new value, which is already whole because the slider snaps to steps of 1.
            int value = (int)Math.Round(e.NewValue);
            // ValueChanged can fire while InitializeComponent is still applying the XAML value,
            // before the text block field is set, hence the null check.
            if (TransparencyText != null) TransparencyText.Text = value + "%";
            // The percentage text updates even while loading, but a write waits until the screen
            // is ready.
            if (_loading || !_ready) return;
            // Stop then Start resets the countdown, so dragging from 100 to 0 ends in a single
            // apply 600 ms after the slider stops.
            _transparencyTimer.Stop();
            _transparencyTimer.Start();
        }

        /// <summary>
        /// Write the slider's transparency into TranslucentTB's settings file.
        ///
        /// There is no registry setting for this. TranslucentTB is restarted afterwards so it
        /// picks up the change.
        /// </summary>
        private void ApplyTransparency()
        {
            // Reads the slider when the timer fires, not the value that started it, so the last
            // position wins.
            int percent = (int)Math.Round(TransparencySlider.Value);
            string path = TranslucentConfigPath();
            // If no install is found at apply time, the slider is disabled and nothing is written.
            if (path == null)
            {
                StatusText.Text = "TranslucentTB is not installed yet, so the transparency slider cannot apply.";
                TransparencySlider.IsEnabled = false;
                return;
            }

            // 0 is clear and 255 is the full tint colour, so 50% transparency is roughly 127.
            int alpha = (int)Math.Round((100 - percent) / 100.0 * 255);
            // With accent 0,120,212 and alpha 51, the string is #0078D433.
            string color = AccentHex(alpha);
            try
            {
                // A failed write returns before the restart, so the running helper keeps its old
                // look.
                MergeTranslucentSettings(path, color);
            }
            catch (Exception error)
            {
                StatusText.Text = "Could not write TranslucentTB settings: " + error.Message;
                return;
            }
            // The helper is restarted so it reads the file just written.
            string restarted = RestartTranslucent() ? " TranslucentTB restarted." : " Restart TranslucentTB to apply it.";
            StatusText.Text = percent >= 100
                ? "Taskbar set to fully clear." + restarted
                : "Taskbar transparency set to " + percent + "%." + restarted;
        }

        /// <summary>The accent colour, with the given alpha, as the #RRGGBBAA hex string TranslucentTB uses.</summary>
        private string AccentHex(int alpha)
        {
            (int R, int G, int B)? current = StartLookService.CurrentAccent();
            // With no current accent, each channel falls back to 0, giving black with the chosen
            // alpha, for example #00000033.
            int r = current?.R ?? 0, g = current?.G ?? 0, b = current?.B ?? 0;
            // Alpha comes last, so the eight digits read RRGGBBAA; ReadTransparency takes its last
            // two digits back.
            return $"#{r:X2}{g:X2}{b:X2}{alpha:X2}";
        }

        /// <summary>
        /// Where TranslucentTB keeps its settings file, if TranslucentTB is installed.
        ///
        /// The Store build keeps it in its package's RoamingState folder; any other install
        /// keeps it beside the program.
        /// </summary>
        private static string TranslucentConfigPath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The package folder under the user's local app data; its presence is the test for the
            // Store install.
            string packageDir = Path.Combine(local, "Packages", "28017CharlesMilette.TranslucentTB_v826wp6bftszj");
            if (Directory.Exists(packageDir))
            {
                string state = Path.Combine(packageDir, "RoamingState");
                // Creates RoamingState if it is missing so the later write has a folder. Any
                // failure is ignored and the path is still returned.
                try { Directory.CreateDirectory(state); } catch { }
                return Path.Combine(state, "settings.json");
            }

            string exe = FindTranslucentTb();
            // Otherwise the file sits beside the found executable. It returns null when no
            // executable is found, which callers treat as not installed.
            return exe != null ? Path.Combine(Path.GetDirectoryName(exe) ?? local, "settings.json") : null;
        }

        /// <summary>Where to find TranslucentTB: searched for under the usual install folders.</summary>
        private static string FindTranslucentTb()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The folders searched, in order; the first root that yields a match wins.
            string[] roots =
            {
                Path.Combine(local, "Microsoft", "WinGet", "Packages"),
                Path.Combine(local, "Programs"),
                Path.Combine(local, "TranslucentTB"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TranslucentTB")
            };
            foreach (string root in roots)
            {
                try
                {
                    // An error while walking a root, such as a folder that cannot be read,
                    // abandons that root and moves on to the next.
                    if (!Directory.Exists(root)) continue;
                    // Searches every subfolder. EnumerateFiles is lazy, so FirstOrDefault stops at
                    // the first hit instead of listing the whole tree.
                    string found = Directory.EnumerateFiles(root, "TranslucentTB.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (found != null) return found;
                }
                catch { }
            }
            return null;
        }

        /// <summary>The transparency the saved colour's alpha implies, for showing the slider where it was left.</summary>
        private static int ReadTransparency()
        {
            string path = TranslucentConfigPath();
            // With nothing to read, 100 is returned, which maps to alpha 0, fully clear.
            if (path == null || !File.Exists(path)) return 100;
            try
            {
                // Reads desktop_appearance.color; any missing level gives null through ?.. A color
                // value that is not a string throws, is caught, and yields 100.
                string hex = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))
                    ?["desktop_appearance"]?["color"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(hex))
                {
                    string digits = hex.TrimStart('#');
                    // Only an eight-digit hex carries an alpha; six digits or anything else falls
                    // through to 100. Example: "#0078D433" gives "33" = 51, and (1 − 51/255) × 100
                    // = 80.
                    if (digits.Length == 8 && int.TryParse(digits.Substring(6, 2),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out int alpha))
                    {
                        return (int)Math.Round((1 - alpha / 255.0) * 100);
                    }
                }
            }
            catch { }
            return 100;
        }

        /// <summary>
        /// Close TranslucentTB and start it again, so the new settings take effect. Returns false
        /// when it was not started again.
        /// </summary>
        private bool RestartTranslucent()
        {
            // When the search finds no executable, as for the Store build, the running helper is
            // left alone, since it could not be started again.
            string exe = FindTranslucentTb();
            if (exe == null) return false;

            // Every running process with that name is killed, each gets up to 3 seconds to exit
            // before the next, and failures are ignored.
            Process[] running = Process.GetProcessesByName("TranslucentTB");
            foreach (Process process in running)
            {
                try { process.Kill(); process.WaitForExit(3000); }
                catch { }
                finally { process.Dispose(); }
            }

            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Merge the transparency values into the file without dropping anything else the user
        /// set there.
        /// </summary>
        private static void MergeTranslucentSettings(string path, string color)
        {
            JsonObject settings;
            // An unreadable file, or JSON whose root is not an object, is replaced by an empty
            // object.
            if (File.Exists(path))
            {
                try { settings = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
                catch { settings = new JsonObject(); }
            }
            else settings = new JsonObject();

            settings["$schema"] = "https://TranslucentTB.github.io/settings.schema.json";
            // desktop_appearance is created if missing; when present, its other keys are kept.
            var appearance = settings["desktop_appearance"] as JsonObject ?? new JsonObject();
            // "clear" is the whole point: no gradient, no fill, just the colour passing through.
            appearance["accent"] = "clear";
            appearance["color"] = color;
            appearance["show_line"] = false;
            settings["desktop_appearance"] = appearance;

            // The two window sections are updated only when the file already has them as objects;
            // they are never created here.
            foreach (string section in new[] { "visible_window_appearance", "maximized_window_appearance" })
            {
                if (settings[section] is JsonObject o)
                {
                    o["accent"] = "clear";
                    o["color"] = color;
                    o["show_line"] = false;
                }
            }

            settings["disable_saving"] = false;
            // The whole file is rewritten as indented JSON, holding the merged object.
            File.WriteAllText(path, settings.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the package id passed to the package manager. A button
            // without a string Tag does nothing.
            if (sender is not Button button || button.Tag is not string id) return;
            // Display name for status lines; an id not listed shows as "the app".
            string name = id switch
            {
                "Stardock.Start11.v2" => "Start11",
                "Open-Shell.Open-Shell-Menu" => "Open-Shell",
                "StartIsBack.StartAllBack" => "StartAllBack",
                "valinet.ExplorerPatcher" => "ExplorerPatcher",
                "CharlesMilette.TranslucentTB" => "TranslucentTB",
                _ => "the app"
            };

            // Disabled for the run so this button cannot start the same install twice. The finally
            // block re-enables it.
            button.IsEnabled = false;
            StatusText.Text = "Installing " + name + " through winget...";
            try
            {
                // A Progress created on the UI thread posts each output line back to that thread,
                // so StatusText can be set from the callback. Blank lines are skipped so the last
                // real line stays.
                var progress = new Progress<string>(line =>
                {
                    if (!string.IsNullOrWhiteSpace(line)) StatusText.Text = line;
                });
                // Awaiting keeps the screen responsive during the install, and the exit code
                // decides the message.
                int exit = await ProcessRunner.RunAsync(SoftwareUpdateService.Winget(),
                    "install --id \"" + id + "\" --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
                    progress, System.Threading.CancellationToken.None, new System.Text.UTF8Encoding(false), null);

                // A successful install of the helper enables the slider and applies its current
                // position straight away, which writes the settings file and starts the helper.
                if (exit == 0 && id == "CharlesMilette.TranslucentTB")
                {
                    TransparencySlider.IsEnabled = true;
                    TransparencyHint.Text = "Drag to set how clear the taskbar is. TranslucentTB keeps it applied.";
                    ApplyTransparency();
                }
                else
                {
                    // A non-zero exit is shown as the 8 hex digits of its unsigned value; for
                    // example −1 becomes 0xFFFFFFFF.
                    StatusText.Text = exit == 0
                        ? name + " installed. Open it from the Start menu to finish its own setup."
                        : name + " was not installed (winget code 0x" + ((uint)exit).ToString("X8") + ").";
                }
            }
            catch (Exception error)
            {
                // Exceptions from the run, such as the package manager failing to start, land
                // here; the button is re-enabled either way.
                StatusText.Text = "Could not install " + name + ": " + error.Message;
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        // ---- Search and restore ----

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // Ignores text changes made before the screen is ready.
            if (!_ready) return;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // The filter is trimmed, so a box holding only spaces shows everything.
            string filter = SearchBox.Text.Trim();
            foreach ((FrameworkElement header, List<Border> rows) in _sections)
            {
                int visible = 0;
                foreach (Border row in rows)
                {
                    // Case-insensitive substring test against the card's stored search text.
                    // Example: "palette" matches only the accent swatch card, so only its
                    // section's header stays visible.
                    bool match = filter.Length == 0 || (_rowText.TryGetValue(row, out string m)
                        && m.Contains(filter, StringComparison.OrdinalIgnoreCase));
                    row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    if (match) visible++;
                }
                // A section with nothing left in it loses its heading too.
                header.Visibility = visible > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is null when loading failed and empty when nothing was captured.
            if (_snapshot == null || _snapshot.Values.Count == 0)
            {
                StatusText.Text = "Nothing has been changed yet.";
                return;
            }
            // Restore returns how many values were put back and the ones that could not be.
            var (restored, errors) = StartLookService.Restore(_snapshot);
            // The snapshot is retaken from the values now in place and saved, so a following Undo
            // returns to this point rather than to an earlier state.
            _snapshot = StartLookService.Capture(_toggles.Select(t => t.Tweak), _choiceRows.Select(c => c.Choice));
            StartLookService.Save(_snapshot);
            RefreshAll();
            // N0 adds group separators to the count of restored values.
            StatusText.Text = errors.Count == 0
                ? $"Undone: {restored:N0} value(s) put back exactly as they were. Press Restart Explorer to see it."
                : $"Put back {restored:N0} value(s); {errors.Count} could not be restored.";
        }

        // ---- Current state ----

        private void UpdateStateText()
        {
            // Counts switches whose tweak is on now, read from the machine rather than from the
            // checkboxes.
            int onToggles = _toggles.Count(t => DebloatService.IsOn(t.Tweak));
            string align = OptionLabel("TaskbarAlign").ToLowerInvariant();
            string size = OptionLabel("TaskbarSize").ToLowerInvariant();
            // Known labels get fixed wording and any other label is lowercased after "search"; a
            // missing choice gives "default", so "search default".
            string search = OptionLabel("TaskbarSearch") switch
            {
                "Hidden" => "search hidden",
                "Search box" => "search box",
                string other => "search " + other.ToLowerInvariant()
            };
            // A tweak missing from the catalogue counts as off.
            bool transparency = _tweakById.TryGetValue("EnableTransparencyEffects", out DebloatTweak t) && DebloatService.IsOn(t);
            bool colored = false;
            if (_choiceById.TryGetValue("TaskbarAccent", out DebloatChoice accent))
            {
                // The taskbar counts as coloured only when the accent choice has an option with id
                // "on" and that option is in effect.
                DebloatChoiceOption on = accent.Options.FirstOrDefault(o => o.Id == "on");
                colored = on != null && DebloatService.IsOn(accent, on);
            }

            // Example: with option labels Left and Medium, the line begins "Now: left taskbar -
            // medium icons".
            StateText.Text = $"Now: {align} taskbar - {size} icons - {search} - transparency {(transparency ? "on" : "off")} - colour {(colored ? "accent" : "default")} - {onToggles} tweak(s) on";
        }

        private string OptionLabel(string choiceId)
        {
            // Falls back to "default" when the choice is not in the catalogue or the selected id
            // matches none of its options.
            if (_choiceById.TryGetValue(choiceId, out DebloatChoice choice))
            {
                string selected = DebloatService.SelectedOption(choice);
                DebloatChoiceOption option = choice.Options.FirstOrDefault(o => o.Id == selected);
                if (option != null) return option.Label;
            }
            return "default";
        }

        // ---- Presets ----

        private static readonly (string Label, int R, int G, int B)[] AccentPalette =
        {
            ("#0078D4", 0, 120, 212),
            ("#00B7C3", 0, 183, 195),
            ("#107C10", 16, 124, 16),
            ("#498205", 73, 130, 5),
            ("#8764B8", 135, 100, 184),
            ("#C239B3", 194, 57, 179),
            ("#E3008C", 227, 0, 140),
            ("#D13438", 209, 52, 56),
            ("#CA5010", 202, 80, 16),
            ("#986F0B", 152, 111, 11),
            ("#4A5459", 74, 84, 89),
            ("#69797E", 105, 121, 126)
        };

        /// <summary>
        /// Each preset sets the same seven choices and thirteen tweaks, so every preset totals 20
        /// settings, and each Key must equal the Tag on its style card. DisableBing,
        /// EnableTransparencyEffects, EnableDarkMode and TaskbarAccent are in no preset and are
        /// left as they are.
        /// </summary>
        private static readonly StylePreset[] Presets =
        {
            new StylePreset("win11", "Windows 11",
                new[]
                {
                    new PresetChoice("TaskbarAlign", "center"),
                    new PresetChoice("TaskbarSize", "medium"),
                    new PresetChoice("TaskbarSearch", "box"),
                    new PresetChoice("CombineTaskbar", "always"),
                    new PresetChoice("MMTaskbar", "all"),
                    new PresetChoice("StartLayout", "default"),
                    new PresetChoice("StartAllAppsView", "grid")
                },
                new[]
                {
                    new PresetTweak("DisableStartRecommended", false),
                    new PresetTweak("DisableStartPhoneLink", false),
                    new PresetTweak("DisableStartAccountNotifications", false),
                    new PresetTweak("DisableStartRecentApps", false),
                    new PresetTweak("DisableStartRecentDocs", false),
                    new PresetTweak("DisableSearchHighlights", false),
                    new PresetTweak("DisableWidgets", false),
                    new PresetTweak("HideChat", false),
                    new PresetTweak("HideTaskview", false),
                    new PresetTweak("ShowClockSeconds", false),
                    new PresetTweak("EnableEndTask", false),
                    new PresetTweak("EnableLastActiveClick", false),
                    new PresetTweak("RevertContextMenu", false)
                }),
            new StylePreset("win10", "Windows 10 feel",
                new[]
                {
                    new PresetChoice("TaskbarAlign", "left"),
                    new PresetChoice("TaskbarSize", "medium"),
                    new PresetChoice("TaskbarSearch", "box"),
                    new PresetChoice("CombineTaskbar", "always"),
                    new PresetChoice("MMTaskbar", "all"),
                    new PresetChoice("StartLayout", "morepins"),
                    new PresetChoice("StartAllAppsView", "list")
                },
                new[]
                {
                    new PresetTweak("DisableStartRecommended", true),
                    new PresetTweak("DisableStartPhoneLink", true),
                    new PresetTweak("DisableStartAccountNotifications", true),
                    new PresetTweak("DisableStartRecentApps", false),
                    new PresetTweak("DisableStartRecentDocs", false),
                    new PresetTweak("DisableSearchHighlights", true),
                    new PresetTweak("DisableWidgets", true),
                    new PresetTweak("HideChat", true),
                    new PresetTweak("HideTaskview", false),
                    new PresetTweak("ShowClockSeconds", false),
                    new PresetTweak("EnableEndTask", true),
                    new PresetTweak("EnableLastActiveClick", true),
                    new PresetTweak("RevertContextMenu", true)
                }),
            new StylePreset("minimal", "Minimal",
                new[]
                {
                    new PresetChoice("TaskbarAlign", "left"),
                    new PresetChoice("TaskbarSize", "small"),
                    new PresetChoice("TaskbarSearch", "icon"),
                    new PresetChoice("CombineTaskbar", "always"),
                    new PresetChoice("MMTaskbar", "all"),
                    new PresetChoice("StartLayout", "morepins"),
                    new PresetChoice("StartAllAppsView", "list")
                },
                new[]
                {
                    new PresetTweak("DisableStartRecommended", true),
                    new PresetTweak("DisableStartPhoneLink", true),
                    new PresetTweak("DisableStartAccountNotifications", true),
                    new PresetTweak("DisableStartRecentApps", true),
                    new PresetTweak("DisableStartRecentDocs", true),
                    new PresetTweak("DisableSearchHighlights", true),
                    new PresetTweak("DisableWidgets", true),
                    new PresetTweak("HideChat", true),
                    new PresetTweak("HideTaskview", true),
                    new PresetTweak("ShowClockSeconds", false),
                    new PresetTweak("EnableEndTask", true),
                    new PresetTweak("EnableLastActiveClick", true),
                    new PresetTweak("RevertContextMenu", false)
                }),
            new StylePreset("tidy", "Clean and centered",
                new[]
                {
                    new PresetChoice("TaskbarAlign", "center"),
                    new PresetChoice("TaskbarSize", "medium"),
                    new PresetChoice("TaskbarSearch", "icon"),
                    new PresetChoice("CombineTaskbar", "always"),
                    new PresetChoice("MMTaskbar", "all"),
                    new PresetChoice("StartLayout", "morepins"),
                    new PresetChoice("StartAllAppsView", "grid")
                },
                new[]
                {
                    new PresetTweak("DisableStartRecommended", true),
                    new PresetTweak("DisableStartPhoneLink", true),
                    new PresetTweak("DisableStartAccountNotifications", true),
                    new PresetTweak("DisableStartRecentApps", true),
                    new PresetTweak("DisableStartRecentDocs", true),
                    new PresetTweak("DisableSearchHighlights", true),
                    new PresetTweak("DisableWidgets", true),
                    new PresetTweak("HideChat", true),
                    new PresetTweak("HideTaskview", false),
                    new PresetTweak("ShowClockSeconds", false),
                    new PresetTweak("EnableEndTask", true),
                    new PresetTweak("EnableLastActiveClick", false),
                    new PresetTweak("RevertContextMenu", false)
                })
        };

        /// <summary>
        /// One click applies a whole look. Choices and tweaks are applied through the same write
        /// path as the individual settings, and the number of settings that took is reported.
        /// </summary>
        private void Style_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked card's Tag picks the preset; an unknown key does nothing.
            if (sender is not FrameworkElement { Tag: string key }) return;
            StylePreset preset = Presets.FirstOrDefault(p => p.Key == key);
            if (preset == null) return;

            int failures = 0;
            string lastProblem = "";
            // Choices are written before tweaks. Ids or options missing from the catalogue are
            // skipped and not counted as failures, and only the last failure message is kept.
            foreach (PresetChoice pick in preset.Choices)
            {
                if (!_choiceById.TryGetValue(pick.ChoiceId, out DebloatChoice choice)) continue;
                DebloatChoiceOption option = choice.Options.FirstOrDefault(o => o.Id == pick.OptionId);
                if (option == null) continue;
                if (!DebloatService.SetOption(choice, option, out string message)) { failures++; lastProblem = message; }
            }
            foreach (PresetTweak pick in preset.Tweaks)
            {
                if (!_tweakById.TryGetValue(pick.TweakId, out DebloatTweak tweak)) continue;
                if (!DebloatService.Set(tweak, pick.On, out string message)) { failures++; lastProblem = message; }
            }

            // RefreshAll re-reads every control from the machine, and the preset ticks are
            // recomputed from the same live state.
            RefreshAll();
            RefreshStyles();
            // The total counts every entry in the preset, skipped ones included, so matching can
            // fall below total with no failures; one missing tweak gives 19 of 20.
            int total = preset.Choices.Length + preset.Tweaks.Length;
            int matching = CountMatching(preset);
            if (failures == 0)
                StatusText.Text = $"{preset.Title} style applied - {matching} of {total} settings verified. Press Restart Explorer to see the taskbar changes.";
            else
                StatusText.Text = $"{preset.Title} applied with {failures} problem(s) - {matching} of {total} verified" + (lastProblem.Length > 0 ? $" ({lastProblem})" : "") + ". Press Restart Explorer to see the rest.";
        }

        /// <summary>
        /// Counts how many of the preset's settings the machine shows now; ids or options missing
        /// from the catalogue add nothing.
        /// </summary>
        private int CountMatching(StylePreset preset)
        {
            int count = 0;
            foreach (PresetChoice pick in preset.Choices)
            {
                if (!_choiceById.TryGetValue(pick.ChoiceId, out DebloatChoice choice)) continue;
                DebloatChoiceOption option = choice.Options.FirstOrDefault(o => o.Id == pick.OptionId);
                if (option != null && DebloatService.IsOn(choice, option)) count++;
            }
            foreach (PresetTweak pick in preset.Tweaks)
            {
                if (!_tweakById.TryGetValue(pick.TweakId, out DebloatTweak tweak)) continue;
                if (DebloatService.IsOn(tweak) == pick.On) count++;
            }
            return count;
        }

        /// <summary>Tick the card whose look is currently live, so the screen shows what is applied.</summary>
        private void RefreshStyles()
        {
            SetCardActive(StyleWin11, CheckWin11, IsActive("win11"));
            SetCardActive(StyleWin10, CheckWin10, IsActive("win10"));
            SetCardActive(StyleMinimal, CheckMinimal, IsActive("minimal"));
            SetCardActive(StyleTidy, CheckTidy, IsActive("tidy"));
        }

        private void SetCardActive(Border card, TextBlock check, bool active)
        {
            check.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            // The border brush comes from the AccentBg or LineBrush resource, so an active card
            // stands out from the others.
            card.BorderBrush = (System.Windows.Media.Brush)FindResource(active ? "AccentBg" : "LineBrush");
        }

        /// <summary>A style is "active" only when every part of it appears, so a half-applied look is not ticked.</summary>
        private bool IsActive(string key)
        {
            // Any id or option missing from the catalogue makes the preset inactive, unlike
            // CountMatching, which only skips it. The first mismatch ends the check.
            StylePreset preset = Presets.FirstOrDefault(p => p.Key == key);
            if (preset == null) return false;
            foreach (PresetChoice pick in preset.Choices)
            {
                if (!_choiceById.TryGetValue(pick.ChoiceId, out DebloatChoice choice)) return false;
                DebloatChoiceOption option = choice.Options.FirstOrDefault(o => o.Id == pick.OptionId);
                if (option == null || !DebloatService.IsOn(choice, option)) return false;
            }
            foreach (PresetTweak pick in preset.Tweaks)
            {
                if (!_tweakById.TryGetValue(pick.TweakId, out DebloatTweak tweak)) return false;
                if (DebloatService.IsOn(tweak) != pick.On) return false;
            }
            return true;
        }

        private void RefreshAll()
        {
            // Raises _loading so setting IsChecked below fires no writes; the finally block lowers
            // it even if a read throws.
            _loading = true;
            try
            {
                foreach ((DebloatTweak tweak, CheckBox toggle) in _toggles)
                    toggle.IsChecked = DebloatService.IsOn(tweak);

                foreach ((DebloatChoice choice, var radios) in _choiceRows)
                {
                    // Checks exactly the radio whose option id equals the selected id. If none
                    // matches, every radio in the row ends up unchecked.
                    string selected = DebloatService.SelectedOption(choice);
                    foreach ((DebloatChoiceOption option, RadioButton radio) in radios)
                        radio.IsChecked = option.Id == selected;
                }
            }
            finally { _loading = false; }
            // The preset ticks, swatches and state line are refreshed after the guard is lowered;
            // they only read state and set visuals.
            RefreshStyles();
            RefreshAccentSwatches();
            UpdateStateText();
        }
    }
}
