/*
 * Backs the Automation screen, which has the tray and sign-in toggles and a scheduled clean.
 * Changes that need elevation pass AdminPrompt.Ensure first, and a refusal leaves things as they
 * were. After a schedule is saved or removed, RefreshAsync reads the schedule state, the last
 * result and the sign-in setting back from AutoCleanService, so the screen shows what Windows
 * reports rather than what was clicked.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    public partial class AutomationView : UserControl
    {
        public AutomationView()
        {
            InitializeComponent();
            for (int hour = 0; hour < 24; hour++)
            {
                // Entries are strings such as "07:00", and Save_Click passes the selected string
                // unchanged to ScheduleAsync.
                TimeBox.Items.Add($"{hour:00}:00");
            }
            // Index 3 is "03:00", the default time until the user picks another.
            TimeBox.SelectedIndex = 3;
            TrayCheck.IsChecked = App.Settings.Current.KeepInTray;
            // The status is read on Loaded rather than in the constructor, because the service
            // calls are awaited.
            Loaded += async (_, _) => await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            bool scheduled = await AutoCleanService.IsScheduledAsync();
            ScheduleStatus.Text = scheduled ? "Scheduled clean is on." : "Scheduled clean is off.";
            string lastResult = AutoCleanService.ReadLastResult();
            // An empty result blanks the line instead of showing a bare "Last run:" label.
            LastRun.Text = lastResult.Length > 0 ? "Last run: " + lastResult : "";
            LogonCheck.IsChecked = await AutoCleanService.IsTrayAtLogonAsync();
        }

        private void Tray_Click(object sender, RoutedEventArgs e)
        {
            App.Settings.Current.KeepInTray = TrayCheck.IsChecked == true;
            App.Settings.Save();
        }

        private async void Logon_Click(object sender, RoutedEventArgs e)
        {
            bool on = LogonCheck.IsChecked == true;
            if (!AdminPrompt.Ensure("Starting with Windows"))
            {
                // The click has already flipped the box, so setting it to !on restores the earlier
                // state.
                LogonCheck.IsChecked = !on;
                return;
            }

            var (ok, error) = await AutoCleanService.SetTrayAtLogonAsync(on);
            if (!ok)
            {
                LogonCheck.IsChecked = !on;
                Dialog.Show("Windows did not accept the change: " + error, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!AdminPrompt.Ensure("Scheduled clean"))
            {
                return;
            }

            // The service receives the Tag ("daily", "weekdays" or "weekly"), not the displayed
            // text.
            string frequency = (string)((ComboBoxItem)FrequencyBox.SelectedItem).Tag;
            string time = (string)TimeBox.SelectedItem;
            var (ok, error) = await AutoCleanService.ScheduleAsync(frequency, time);
            if (!ok)
            {
                Dialog.Show("Windows did not accept the schedule: " + error, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // This runs even after a failure, so the status line matches what Windows actually
            // holds.
            await RefreshAsync();
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!AdminPrompt.Ensure("Scheduled clean"))
            {
                return;
            }
            await AutoCleanService.RemoveAsync();
            await RefreshAsync();
        }
    }
}
