/*
 * Copies the current settings into the Settings tab's controls and saves each change straight back
 * through App.Settings.Save. Load fills every control with _loading set, then fills the
 * skipped-version list, the rules status and the About text. It runs again after an editable rules
 * copy is written, so the status then names the user file. Exclusions and skipped driver versions
 * live in App.Settings.Current; after each edit the ListBox source is cleared and set again so the
 * box re-reads the list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Models;
using QuanoNix.Services;
using Dialog = QuanoNix.Views.Dialog;

namespace QuanoNix.Views;

// SETTINGS tab.
public partial class SettingsView : UserControl
{
    /// <summary>
    /// True only while Load is copying settings into the controls.
    /// </summary>
    private bool _loading;

    public SettingsView()
    {
        InitializeComponent();
        Load();
    }

    private void Load()
    {
        // Setting IsChecked on the radios raises Checked and so calls DeleteMode_Changed; the flag
        // makes it return without saving. The check boxes use Click, which is not raised by
        // setting IsChecked in code.
        _loading = true;
        var s = App.Settings.Current;
        // The radios share a group, so exactly one ends up checked from the single bool.
        RecycleRadio.IsChecked = s.DeleteToRecycleBin;
        PermanentRadio.IsChecked = !s.DeleteToRecycleBin;
        ConfirmCheck.IsChecked = s.ConfirmBeforeClean;
        RunAdminCheck.IsChecked = s.RunAsAdministrator;

        // Clearing first makes the ListBox rebind even when the same list instance is set again.
        ExclusionList.ItemsSource = null;
        ExclusionList.ItemsSource = s.Exclusions;
        RefreshSkipped();

        RulesStatus.Text = RuleStore.HasUserOverride
            ? "Using your edited rules from:\n" + AppPaths.UserRulesFile
            : $"Using the built-in rules ({App.Rules.Rules.Count} areas).\nWrite an editable copy to customise them.";

        var v = typeof(SettingsView).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        AboutText.Text =
            $"QuanoNix {v}\n" +
            $"Installed in: {UpdateService.InstallDir}\n" +
            $"Settings and data: {AppPaths.DataDir}\n" +
            "Everything runs locally. No account, no subscription, no telemetry.";
        _loading = false;
    }

    private void DeleteMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Both radios read RecycleRadio, so checking either one stores the matching bool.
        App.Settings.Current.DeleteToRecycleBin = RecycleRadio.IsChecked == true;
        App.Settings.Save();
    }

    private void RunAdmin_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is nullable; comparing with true turns null into false.
        bool asAdmin = RunAdminCheck.IsChecked == true;
        App.Settings.Current.RunAsAdministrator = asAdmin;
        App.Settings.Save();
        // Takes effect next launch.
        AdminLaunch.SetFlag(asAdmin);
        Dialog.Show(asAdmin
            ? "QuanoNix will ask for administrator rights the next time it opens."
            : "QuanoNix will open without administrator rights the next time it opens. " +
              "Some features (uninstalling, registry cleaning, driver updates) will then be limited.",
            "Permissions", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Confirm_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        App.Settings.Current.ConfirmBeforeClean = ConfirmCheck.IsChecked == true;
        App.Settings.Save();
    }

    private void AddExclusion_Click(object sender, RoutedEventArgs e)
    {
        // Null or blank input is ignored.
        var path = NewExclusionBox.Text?.Trim() ?? "";
        if (path.Length == 0) return;
        // The expanded path is what gets checked, stored and listed.
        var full = PathUtil.Expand(path);
        // A path that does not exist is still added if the user confirms.
        if (!Directory.Exists(full) && !File.Exists(full))
        {
            var go = Dialog.Show("That path does not exist right now:\n\n" + full + "\n\nAdd it anyway?",
                "Add exclusion", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (go != MessageBoxResult.OK) return;
        }
        // Duplicates are matched case-insensitively, so "C:\Temp" and "c:\temp" are stored once;
        // Save still runs either way.
        if (!App.Settings.Current.Exclusions.Contains(full, StringComparer.OrdinalIgnoreCase))
            App.Settings.Current.Exclusions.Add(full);
        App.Settings.Save();
        ExclusionList.ItemsSource = null;
        ExclusionList.ItemsSource = App.Settings.Current.Exclusions;
        NewExclusionBox.Text = "";
    }

    private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        // Nothing selected means nothing changes.
        if (ExclusionList.SelectedItem is string path)
        {
            // Removes every stored entry equal to the selection, ignoring case.
            App.Settings.Current.Exclusions.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            App.Settings.Save();
            ExclusionList.ItemsSource = null;
            ExclusionList.ItemsSource = App.Settings.Current.Exclusions;
        }
    }

    private void RemoveSkipped_Click(object sender, RoutedEventArgs e)
    {
        // Removal matches on the row's Raw string, the value stored in settings.
        if (SkippedList.SelectedItem is SkippedRow row)
        {
            App.Settings.Current.SkippedDriverVersions.RemoveAll(
                x => string.Equals(x, row.Raw, StringComparison.OrdinalIgnoreCase));
            App.Settings.Save();
            RefreshSkipped();
        }
    }

    private void RefreshSkipped()
    {
        SkippedList.ItemsSource = null;
        // New SkippedRow objects are built on each refresh, so any selection is lost.
        SkippedList.ItemsSource = App.Settings.Current.SkippedDriverVersions
            .Select(x => new SkippedRow(x)).ToList();
    }

    private void OpenRules_Click(object sender, RoutedEventArgs e)
    {
        // Called before Explorer opens DataDir; the path is quoted so spaces survive.
        AppPaths.Ensure();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{AppPaths.DataDir}\"")
        { UseShellExecute = true });
    }

    private void WriteRules_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Load then re-reads RuleStore.HasUserOverride for the status text; on failure the
            // error dialog shows and Load is not run.
            RuleStore.WriteUserCopy(App.Rules);
            Load();
            Dialog.Show("An editable copy was written to:\n\n" + AppPaths.UserRulesFile +
                        "\n\nEdit it, then restart QuanoNix to use your version.",
                "Rules written", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Dialog.Show("Could not write the rules file: " + ex.Message, "QuanoNix",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetChoices_Click(object sender, RoutedEventArgs e)
    {
        // Clears every per-area choice at once.
        App.Settings.Current.RuleEnabled.Clear();
        App.Settings.Save();
        Dialog.Show("Your per-area on/off choices were reset to the defaults.", "QuanoNix",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
