/*
 * Builds the privacy page from PrivacyTweaksService.Tweaks, with a header for each group followed
 * by one card per tweak. Each card holds a check box whose Tag is the tweak and whose starting
 * tick comes from IsOn. Ticking or unticking a box applies that tweak through Set, and the
 * block-all button ticks every unticked box. The _loading flag is raised whenever code itself
 * changes a box, so Changed ignores those changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;


namespace QuanoNix.Views
{
    public partial class PrivacyTweaksView : UserControl
    {
        /// <summary>
        /// While true, Changed returns at once, so a tick set by code is not applied a second time
        /// through Set.
        /// </summary>
        private bool _loading;

        public PrivacyTweaksView()
        {
            InitializeComponent();
            _loading = true;

            // GroupBy keeps groups in the order their first tweak appears, so headers follow the
            // service's list order.
            foreach (var group in PrivacyTweaksService.Tweaks.GroupBy(t => t.Group))
            {
                // FindResource throws if "NavHeader", "Muted" or "Card" cannot be found from this
                // control.
                TweaksPanel.Children.Add(new TextBlock { Text = group.Key.ToUpperInvariant(),
                    Style = (Style)FindResource("NavHeader"), Margin = new Thickness(2, 10, 0, 8) });

                foreach (var tweak in group)
                {
                    var row = new StackPanel();
                    row.Children.Add(new TextBlock { Text = tweak.Title, FontWeight = FontWeights.SemiBold, FontSize = 14 });

                    row.Children.Add(new TextBlock
                    {
                        Text = tweak.Description,
                        Style = (Style)FindResource("Muted"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0)
                    });

                    var check = new CheckBox
                    {
                        Content = row,
                        Tag = tweak,
                        IsChecked = PrivacyTweaksService.IsOn(tweak)
                    };

                    check.Checked += Changed;
                    check.Unchecked += Changed;

                    // BlockAll_Click finds boxes only as the Child of a Border placed directly in
                    // TweaksPanel, so cards must keep this shape. The header TextBlocks are
                    // skipped there.
                    TweaksPanel.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 8), Child = check });
                }
            }

            _loading = false;
        }

        private void BlockAll_Click(object sender, RoutedEventArgs e)
        {
            if (!AdminPrompt.Ensure("Blocking telemetry and ads")) return;
            if (Dialog.Show("Turn on every item on this page?\n\nThis also turns off Copilot, Recall and crash reporting. You can untick any of them afterwards.",
                "Telemetry & Ad Blocker", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            // Set runs directly here, so a refused admin prompt shows up as a failure instead of a
            // per-item prompt.
            int failed = 0;
            _loading = true;
            foreach (var check in TweaksPanel.Children.OfType<Border>().Select(b => b.Child).OfType<CheckBox>())
            {
                if (check.Tag is not PrivacyTweak tweak) continue;

                // Boxes already ticked are left alone; for example, with 3 of 10 ticked, only 7
                // calls to Set are made.
                if (check.IsChecked != true)
                {
                    if (PrivacyTweaksService.Set(tweak, true, out _)) check.IsChecked = true;
                    else failed++;
                }
            }
            _loading = false;

            StatusLine.Text = failed == 0
                ? "Telemetry and ads are blocked. Sign out or restart for every change to take effect."
                : $"{failed} item(s) could not be changed.";
        }

        private void Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not CheckBox check || check.Tag is not PrivacyTweak tweak) return;

            bool on = check.IsChecked == true;

            // If admin rights are refused, the box goes back to its previous state with the flag
            // raised, so undoing the tick does not call Changed again.
            if (tweak.NeedsAdmin && !AdminPrompt.Ensure(tweak.Title))
            {
                _loading = true;
                check.IsChecked = !on;
                _loading = false;
                return;
            }

            if (PrivacyTweaksService.Set(tweak, on, out var detail))
                StatusLine.Text = tweak.Title + (on ? ": applied." : ": handed back to Windows.");
            else
            {
                // A failed Set also rolls the tick back, so the box keeps matching the state IsOn
                // would report.
                StatusLine.Text = tweak.Title + ": could not be changed. " + detail;
                _loading = true;
                check.IsChecked = !on;
                _loading = false;
            }
        }
    }
}
