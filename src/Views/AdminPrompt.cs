/*
 * Gates actions that need administrator rights: callers get true only when the process is already
 * elevated; otherwise the user can choose to relaunch the program elevated.
 */
using System.Diagnostics;
using System.Windows;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>Asks the user to restart as administrator instead of failing mysteriously.</summary>
internal static class AdminPrompt
{
    /// <summary>Returns false and prompts if not admin; restarts the app as admin when asked.</summary>
    public static bool Ensure(string what)
    {
        if (Elevation.IsElevated)
        {
            return true;
        }

        var result = Dialog.Show(
            $"{what} needs administrator rights.\n\nRestart QuanoNix as administrator now?",
            "QuanoNix",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        if (result != MessageBoxResult.OK)
        {
            return false;
        }

        TryRestartAsAdmin();
        // Returns false even when a restart has begun, so the caller stops its action.
        return false;
    }

    private static void TryRestartAsAdmin()
    {
        try
        {
            // The instance lock is released before the elevated copy starts.
            App.ReleaseInstanceLock();
            // The runas verb with shell execute asks Windows for elevation. If the user declines,
            // this throws, the warning below shows, and this instance keeps running.
            Process.Start(new ProcessStartInfo(AdminLaunch.ExePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                // Tells the elevated copy that it was relaunched.
                Arguments = "--relaunched",
            });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Dialog.Show("Could not restart as administrator: " + ex.Message, "QuanoNix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
