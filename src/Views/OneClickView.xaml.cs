/*
 * Runs one combined scan through OneClickScanService, shows its outcome on four cards (junk,
 * registry, drivers, drive), and lets the user act on each card or on all safe items at once. Each
 * long operation follows the same pattern: SetBusy(true), a fresh CancellationTokenSource in _cts
 * that the Cancel button and page unload can cancel, the awaited service call, then FinishWork and
 * SetBusy(false) in a finally block. The scan result in _result is the shared state. Fix steps
 * change it by clearing Junk, trimming Registry and resetting DriveAnalyzed, and
 * UpdateActionButtons works out every button's enabled state again from it and _busy.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Models;
using QuanoNix.Services;

namespace QuanoNix.Views
{
    /// <summary>
    /// One-click scan. One button runs a deep scan across every cleanup
    /// area, every registry area (32 and 64 bit), the drivers and the system
    /// drive, then reports what is worth doing.
    /// </summary>
    public partial class OneClickView : UserControl
    {
        /// <summary>
        /// One service instance serves the scan for the whole life of the view.
        /// </summary>
        private readonly OneClickScanService _service = new OneClickScanService();
        /// <summary>
        /// Belongs to whichever operation is running now: each operation creates a new source, and
        /// FinishWork disposes it and sets it to null, so Cancel does nothing when the page is
        /// idle.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Holds the latest scan result, or null before the first scan finishes; the fix steps
        /// change it, so it always describes what is still left to do.
        /// </summary>
        private OneClickScanResult? _result;
        /// <summary>
        /// Set only through SetBusy; the scan entry points and Fix all test it to refuse a second
        /// operation while one runs.
        /// </summary>
        private bool _busy;

        public OneClickView()
        {
            InitializeComponent();
            // Stop scanning when the user leaves the page.
            Unloaded += (_, _) => _cts?.Cancel();
        }

        /// <summary>
        /// Public entry point for other code. A call made while busy is ignored, and the returned
        /// task is not awaited; errors thrown during the scan are caught inside ScanAsync.
        /// </summary>
        public void StartScan()
        {
            if (!_busy) ScanAsync();
        }

        #region Scan

        private void Scan_Click(object sender, RoutedEventArgs e) => StartScan();

        private async System.Threading.Tasks.Task ScanAsync()
        {
            // Second guard for callers that reach ScanAsync without going through StartScan.
            if (_busy) return;

            // Drops the previous result and resets every card before scanning, so no stale value
            // or enabled button survives into the new run.
            _result = null;
            ResetCards();
            FixAllBtn.Visibility = Visibility.Collapsed;

            Headline.Text = "Deep scan running";
            SetBusy(true, "Starting the deep scan...");
            Progress.IsIndeterminate = true;

            try
            {
                _cts = new System.Threading.CancellationTokenSource();
                var token = _cts.Token;
                // OnProgress writes to controls directly, so it depends on UiProgress delivering
                // each report through the Dispatcher passed here.
                var progress = new UiProgress<OneClickProgress>(Dispatcher, OnProgress);

                var result = await _service.ScanAsync(progress, token);
                _result = result;

                ShowResult(result);
                Headline.Text = HeadlineFor(result);
                ProgressText.Text = "Deep scan finished. Review each card, or use Fix all safe items.";
                // The label and the enabled state come from the same three conditions (junk, safe
                // registry, analysed drive when elevated), so the button is enabled exactly when
                // its count is above zero.
                FixAllBtn.Content = FixAllLabel(result);
                FixAllBtn.Visibility = Visibility.Visible;
                FixAllBtn.IsEnabled = CanFixAll;
                ScanBtn.Content = "Scan again";
            }
            catch (OperationCanceledException)
            {
                // Only the text is set here; the finally block then passes a null status to
                // SetBusy so this message stays visible.
                Headline.Text = "Scan cancelled";
                ProgressText.Text = "Nothing was changed. Run the scan again when you are ready.";
                // Keep whatever finished before the cancel.
                if (_result != null) ShowResult(_result);
            }
            catch (Exception ex)
            {
                Headline.Text = "The scan did not finish";
                ProgressText.Text = ex.Message;
                Dialog.Show("The 1-click scan did not finish: " + ex.Message, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FinishWork();
                SetBusy(false, null);
                Progress.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Shows the step and message on the progress line and swaps the "—" placeholder on that
        /// step's card for "…", so each card shows that its part has started. The swap happens only
        /// while the placeholder is still there, so later reports never overwrite a real value. Any
        /// step other than the first three is labelled "Drive".
        /// </summary>
        private void OnProgress(OneClickProgress progress)
        {
            string label = progress.Step switch
            {
                OneClickStep.Junk => "Junk",
                OneClickStep.Registry => "Registry",
                OneClickStep.Drivers => "Drivers",
                _ => "Drive"
            };
            ProgressText.Text = label + " · " + progress.Message;

            if (progress.Step == OneClickStep.Junk && JunkValue.Text == "—") JunkValue.Text = "…";
            if (progress.Step == OneClickStep.Registry && RegistryValue.Text == "—") RegistryValue.Text = "…";
            if (progress.Step == OneClickStep.Drivers && DriversValue.Text == "—") DriversValue.Text = "…";
            if (progress.Step == OneClickStep.Drive && DriveValue.Text == "—") DriveValue.Text = "…";
        }

        /// <summary>
        /// Counts the areas that have something to do. This count differs from the Fix all label:
        /// driver updates count here and the drive counts without elevation. Example: junk found,
        /// driver updates found, drive analysed, not elevated gives "3 area(s)", while FixAllLabel
        /// shows "(1)".
        /// </summary>
        private static string HeadlineFor(OneClickScanResult result)
        {
            int findings = 0;
            if (result.AnyJunk) findings++;
            if (result.SafeRegistryCount > 0) findings++;
            if (result.AnyDriverUpdates) findings++;
            // A drive counts only when it exists and was analysed; a drive that needs admin adds
            // nothing here.
            if (result.Drive != null && result.DriveAnalyzed) findings++;

            return findings == 0
                ? "Nothing needs attention"
                : $"Scan finished: {findings} area(s) with something to do";
        }

        /// <summary>
        /// Counts only the work Fix all can actually do. Drivers are never counted, and the drive
        /// counts only when the process is already elevated.
        /// </summary>
        private static string FixAllLabel(OneClickScanResult result)
        {
            int actions = 0;
            if (result.AnyJunk) actions++;
            if (result.AnySafeRegistry) actions++;
            if (result.Drive != null && result.DriveAnalyzed && Elevation.IsElevated) actions++;

            return actions == 0 ? "Nothing safe to fix" : $"Fix all safe items ({actions})";
        }

        /// <summary>
        /// Uses the same conditions as FixAllLabel and FixAll_Click, so the label, the enabled
        /// state and the work done agree.
        /// </summary>
        private bool CanFixAll =>
            _result != null &&
            (_result.AnyJunk
             || _result.AnySafeRegistry
             || (_result.Drive != null && _result.DriveAnalyzed && Elevation.IsElevated));

        /// <summary>
        /// Puts every card back to its "—" state with the action buttons disabled. The texts match
        /// the XAML defaults, so a new scan looks like a fresh page.
        /// </summary>
        private void ResetCards()
        {
            JunkValue.Text = "—";
            JunkDetail.Text = "Not scanned yet. The deep scan includes the advanced cleanup areas.";
            JunkBtn.IsEnabled = false;

            RegistryValue.Text = "—";
            RegistryDetail.Text = "Not scanned yet. The deep scan covers 17 areas, including 32-bit and 64-bit keys.";
            RegistryBtn.IsEnabled = false;

            DriversValue.Text = "—";
            DriversDetail.Text = "Not scanned yet. Checks every device against Windows Update and the Microsoft Update Catalog.";
            DriversBtn.IsEnabled = false;

            DriveValue.Text = "—";
            DriveDetail.Text = "Not scanned yet. Hard drives are defragmented; SSDs are only ever trimmed, never defragmented.";
            DriveBtn.IsEnabled = false;
        }

        /// <summary>
        /// Fills each card from the result. In each card an error message wins over data, then the
        /// missing-data case is handled, and only after that is the result itself shown. It ends by
        /// recomputing the action buttons, because the cards and the buttons must reflect the same
        /// result.
        /// </summary>
        private void ShowResult(OneClickScanResult result)
        {
            // ----- Junk -----
            if (result.JunkError.Length > 0)
            {
                // A non-empty JunkError means the junk scan failed; it is checked before Junk so a
                // failure is never shown as "nothing ticked".
                JunkValue.Text = "—";
                JunkDetail.Text = "Could not scan: " + result.JunkError;
            }
            else if (result.Junk == null)
            {
                // A null Junk report with no error is shown as no cleanup areas being selected.
                JunkValue.Text = "—";
                JunkDetail.Text = "No cleanup areas are ticked. Open Junk Cleaner and tick the areas you want included.";
            }
            else if (result.AnyJunk)
            {
                // Size and counts come from the result's totals, not from recounting the report
                // items.
                JunkValue.Text = PathUtil.FormatSize(result.JunkBytes);
                JunkDetail.Text =
                    $"{result.JunkFiles:N0} file(s) in {result.JunkAreas:N0} area(s) from the deep scan. Press Clean all to remove them.";
            }
            else
            {
                JunkValue.Text = "Clean";
                JunkDetail.Text = $"No junk found across {result.JunkRuleCount:N0} cleanup areas.";
            }

            // ----- Registry -----
            if (result.RegistryError.Length > 0)
            {
                // The registry error is checked first, so an empty issue list after a failed scan
                // is not shown as Clean.
                RegistryValue.Text = "—";
                RegistryDetail.Text = "Could not scan: " + result.RegistryError;
            }
            else if (result.Registry.Count == 0)
            {
                RegistryValue.Text = "Clean";
                // Singular and plural text is built by hand. Example: RegistryNeedsAdmin = 1 gives
                // "1 machine-wide entry needs administrator rights, so it is not listed".
                RegistryDetail.Text = result.RegistryNeedsAdmin > 0
                    // Nothing for the user to fix, but something is broken and
                    // needs an account that can write it. Say so plainly rather
                    // than reporting a clean registry, which would not be true.
                    ? "Nothing to fix for your account. " + result.RegistryNeedsAdmin.ToString("N0") +
                      " machine-wide entr" + (result.RegistryNeedsAdmin == 1 ? "y needs" : "ies need") +
                      " administrator rights, so " + (result.RegistryNeedsAdmin == 1 ? "it is" : "they are") +
                      " not listed."
                    : "No broken entries found. The deep scan checked startup, uninstall, " +
                      "COM, services, fonts, firewall and more, in both the 32-bit and 64-bit views.";
            }
            else
            {
                // Review entries are those in the list that are not safe. Example: 12 issues with
                // 9 safe gives "9 safe to fix automatically, 3 marked Review".
                int review = result.Registry.Count - result.SafeRegistryCount;
                string reviewPart = review > 0
                    ? ", " + review.ToString("N0") + " marked Review (check those in Registry Cleaner)" : "";
                string adminPart = result.RegistryNeedsAdmin > 0
                    ? ". " + result.RegistryNeedsAdmin.ToString("N0") +
                      " machine-wide entr" + (result.RegistryNeedsAdmin == 1 ? "y needs" : "ies need") +
                      " administrator rights and " + (result.RegistryNeedsAdmin == 1 ? "is" : "are") + " not listed"
                    : "";
                RegistryValue.Text = result.Registry.Count.ToString("N0");
                RegistryDetail.Text =
                    $"{result.SafeRegistryCount:N0} safe to fix automatically{reviewPart}{adminPart}. " +
                    "Every fix is backed up and can be undone in one click.";
            }

            // ----- Drivers -----
            if (result.DriversError.Length > 0)
            {
                // A driver error is reported as "could not check" and shows no count.
                DriversValue.Text = "—";
                DriversDetail.Text = "Could not check: " + result.DriversError;
            }
            else if (result.Drivers == null)
            {
                DriversValue.Text = "—";
                DriversDetail.Text = "The driver check did not run.";
            }
            else
            {
                var drivers = result.Drivers;
                // The big number is the update count even when it is 0, so the card shows "0"
                // rather than "Clean".
                DriversValue.Text = result.DriverUpdates.ToString("N0");

                string sources =
                    $"{drivers.Installed.Count:N0} device(s) checked, " +
                    $"Windows Update {(drivers.WindowsUpdateOk ? "answered" : "did not answer")}";
                // The catalog part appears only when catalog data exists. It reads as candidates
                // over keys, for example "catalog listed 4/30".
                if (drivers.Catalog != null)
                    sources += $", catalog listed {drivers.Catalog.KeysWithCandidate:N0}/{drivers.Catalog.Keys:N0}";
                // The caveat is added whenever Complete is false, whether or not updates were
                // found.
                string caveat = drivers.Complete
                    ? "" : " Some sources could not be checked, so this is not a full result.";

                DriversDetail.Text = result.AnyDriverUpdates
                    ? $"{result.DriverUpdates:N0} update(s) available. {sources}.{caveat}"
                    : "No newer drivers found. " + sources + "." + caveat;
            }

            // ----- Drive -----
            if (result.Drive == null)
            {
                // With no drive data, DriveMessage is the only explanation shown.
                DriveValue.Text = "—";
                DriveDetail.Text = result.DriveMessage;
            }
            else
            {
                var drive = result.Drive;
                // The media label is SSD first, then "hard drive" when Media equals "HDD" in any
                // letter case, and otherwise the neutral "fixed drive".
                string media = drive.IsSsd ? "SSD" : drive.Media.Equals("HDD", StringComparison.OrdinalIgnoreCase)
                    ? "hard drive" : "fixed drive";
                string space = drive.Letter + ": · " + media + " · " +
                               drive.Free + " free of " + drive.Size + ".";

                // DriveNeedsAdmin is checked before DriveAnalyzed, so a drive that needs elevation
                // always shows "needs admin" on its card.
                if (result.DriveNeedsAdmin)
                {
                    DriveValue.Text = "needs admin";
                    DriveDetail.Text = space + " " + result.DriveMessage +
                                       " Windows refuses even to analyse a drive without elevation.";
                }
                else if (result.DriveAnalyzed)
                {
                    DriveValue.Text = drive.Result;
                    DriveDetail.Text = space + (drive.IsSsd
                        ? " SSDs are trimmed; they are never defragmented."
                        : " Defragmenting is worth it when the figure is above 10%.");
                }
                else
                {
                    DriveValue.Text = "—";
                    DriveDetail.Text = space + " " + result.DriveMessage;
                }
            }

            UpdateActionButtons();
        }

        /// <summary>
        /// Works out every button's enabled state from _busy and _result, so every button is
        /// disabled while an operation runs. SetBusy, ShowResult and each fix step call it after
        /// changing that state.
        /// </summary>
        private void UpdateActionButtons()
        {
            bool idle = !_busy;
            JunkBtn.IsEnabled = idle && _result != null && _result.AnyJunk;
            RegistryBtn.IsEnabled = idle && _result != null && _result.AnySafeRegistry;
            // The drivers button only navigates, so any driver result enables it, even one with no
            // updates.
            DriversBtn.IsEnabled = idle && _result?.Drivers != null;
            // The drive button is enabled for a drive that needs admin too, because in that case
            // its label becomes "Restart as admin" and Drive_Click shows the admin prompt instead
            // of optimising.
            DriveBtn.IsEnabled = idle && _result?.Drive != null
                && (_result.DriveNeedsAdmin || _result.DriveAnalyzed);
            DriveBtn.Content = Elevation.IsElevated ? "Optimise now" : "Restart as admin";
            // FixAllBtn is left alone before any scan exists, which keeps it in the collapsed or
            // disabled state set elsewhere.
            if (_result != null) FixAllBtn.IsEnabled = idle && CanFixAll;
        }

        #endregion

        #region Fix each item on its own

        private async void Junk_Click(object sender, RoutedEventArgs e)
        {
            // Checks the button state again, so a click that arrives after the state changed does
            // nothing; the confirmation dialog runs before anything is marked busy.
            if (!JunkBtn.IsEnabled || !ConfirmJunk()) return;

            Headline.Text = "Cleaning junk";
            SetBusy(true, "Cleaning junk...");
            try
            {
                var outcome = await CleanJunkAsync();
                // A null outcome means CleanJunkAsync found nothing to clean, so the status from
                // SetBusy is kept.
                if (outcome != null) ProgressText.Text = "Junk cleaned. " + Describe(outcome);
            }
            catch (OperationCanceledException) { ProgressText.Text = "Cleaning cancelled."; }
            catch (Exception ex)
            {
                Dialog.Show("The cleanup failed: " + ex.Message, "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FinishWork();
                SetBusy(false, null);
                Progress.IsIndeterminate = false;
            }
        }

        private bool ConfirmJunk()
        {
            // Returns false without a dialog when there is nothing to clean, which makes
            // Junk_Click return silently.
            if (_result?.Junk == null || !_result.AnyJunk) return false;

            bool recycle = App.Settings.Current.DeleteToRecycleBin;
            // Looks for a report item whose path is the literal "Recycle Bin", so the dialog can
            // warn that the bin itself will be emptied.
            bool emptiesRecycleBin = _result.Junk.Items.Any(i => i.FullPath == Scanner.RecycleBinPath);

            string msg = $"Delete about {PathUtil.FormatSize(_result.JunkBytes)} of junk?\n\n" +
                         $"{_result.JunkFiles:N0} file(s) will be {(recycle ? "moved to the Recycle Bin" : "deleted permanently")}.";
            if (emptiesRecycleBin)
                msg += "\n\nThe Recycle Bin will also be emptied permanently.";
            // The "cannot be undone" line is added only when deleting permanently, because
            // recycled files can still be restored.
            if (!recycle)
                msg += "\n\nThis cannot be undone.";

            return Dialog.Show(msg, "Clean all junk", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Cleans the junk report from the last scan on a worker thread with a determinate progress
        /// bar, then marks the card cleaned. Returns null when there is no report or no junk.
        /// Junk_Click and FixAll_Click both call it, and each call creates its own cancellation
        /// source.
        /// </summary>
        private async System.Threading.Tasks.Task<CleanResult?> CleanJunkAsync()
        {
            if (_result?.Junk == null || !_result.AnyJunk) return null;

            _cts = new System.Threading.CancellationTokenSource();
            var token = _cts.Token;
            // The report is taken into a local before Task.Run, because _result.Junk is set to
            // null once the clean finishes.
            var report = _result.Junk;
            // The bar's maximum is kept at least 1 so its range is never empty; for example, a
            // JunkFiles value of 0 still gives a range of 0 to 1.
            int total = Math.Max(1, _result.JunkFiles);

            Progress.IsIndeterminate = false;
            Progress.Minimum = 0;
            Progress.Maximum = total;
            Progress.Value = 0;

            var progress = new UiProgress<(int done, int total)>(Dispatcher, p =>
            {
                Progress.Value = p.done;
                ProgressText.Text = $"Cleaning {p.done:N0} of {p.total:N0}...";
            });

            // The token is passed both to Task.Run, which cancels a task that has not started, and
            // to CleanJunk itself, which can stop part way. Either case ends in
            // OperationCanceledException, and the card is not marked cleaned.
            var result = await System.Threading.Tasks.Task.Run(
                () => OneClickScanService.CleanJunk(report, progress, token), token);

            // The list on this page is now stale, so it cannot be cleaned twice.
            _result.Junk = null;
            // The card shows the actual outcome of the clean, not the scan estimate.
            JunkValue.Text = "Cleaned";
            JunkDetail.Text = Describe(result);
            UpdateActionButtons();
            return result;
        }

        /// <summary>
        /// Builds the summary from the clean result; each optional part is added only when its
        /// count is above zero, so a plain run reads just "Removed N file(s)."
        /// </summary>
        private static string Describe(CleanResult result)
        {
            string s = $"Removed {result.Deleted:N0} file(s).";
            if (result.Recycled > 0)
                s += $" {result.Recycled:N0} went to the Recycle Bin ({PathUtil.FormatSize(result.RecycledBytes)}).";
            if (result.FreedBytes > 0) s += " " + PathUtil.FormatSize(result.FreedBytes) + " freed.";
            if (result.InUse > 0)
                s += $" {result.InUse:N0} file(s) were open in a running program and were left alone.";
            if (result.Failed > 0)
                s += $" {result.Failed:N0} protected file(s) were skipped.";
            return s;
        }

        private async void Registry_Click(object sender, RoutedEventArgs e)
        {
            if (!RegistryBtn.IsEnabled || !ConfirmRegistry()) return;

            Headline.Text = "Fixing the registry";
            SetBusy(true, "Backing up and fixing registry entries...");
            // This operation has no step count, so the bar stays indeterminate for both the
            // restore point and the fix.
            Progress.IsIndeterminate = true;
            try
            {
                // showResult: true adds the dialog about the Review entries that were left alone;
                // Fix all passes false to skip it.
                await FixRegistryAsync(showResult: true);
            }
            catch (OperationCanceledException) { ProgressText.Text = "Registry fix cancelled."; }
            catch (Exception ex)
            {
                Dialog.Show("The registry fix did not finish: " + ex.Message, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FinishWork();
                SetBusy(false, null);
            }
        }

        private bool ConfirmRegistry()
        {
            // A null result becomes an empty list, so the method returns false without a dialog.
            // Because of this, _result cannot be null on the next lines.
            var safe = _result == null ? new System.Collections.Generic.List<RegistryIssue>()
                                       : OneClickScanService.SafeIssues(_result.Registry);
            if (safe.Count == 0) return false;

            int review = _result!.Registry.Count - safe.Count;
            string reviewNote = review > 0
                ? $"\n\n{review:N0} more are marked Review and are not touched here; check those in Registry Cleaner."
                : "";

            return Dialog.Show(
                $"Fix {safe.Count:N0} broken registry entr{(safe.Count == 1 ? "y" : "ies")}?{reviewNote}\n\n" +
                "Every key is backed up first, and \"Undo last cleanup\" puts everything back in one click.",
                "Registry", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Backup-first registry fix shared by the button and "Fix all".
        /// </summary>
        private async System.Threading.Tasks.Task FixRegistryAsync(bool showResult)
        {
            // Returns quietly when there is no result or no safe issue, so Fix all can call this
            // without checking first.
            if (_result == null) return;
            var safe = OneClickScanService.SafeIssues(_result.Registry);
            if (safe.Count == 0) return;

            _cts = new System.Threading.CancellationTokenSource();
            var token = _cts.Token;

            // Restore point first, when the setting asks for one.
            if (App.Settings.Current.RestorePointBeforeRegistryFix)
            {
                ProgressText.Text = "Creating a System Restore point...";
                var (ok, note) = await System.Threading.Tasks.Task.Run(
                    () => RestorePoint.Create("QuanoNix 1-click scan", minimumHours: 12), token);
                // If the restore point fails, the user chooses. Declining throws
                // OperationCanceledException, so the caller reports a cancel. Under Fix all this
                // also skips the drive step, and any junk already cleaned stays cleaned.
                if (!ok)
                {
                    var go = Dialog.Show(note + "\n\nContinue with the .reg backups only?", "Registry",
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (go != MessageBoxResult.OK) throw new OperationCanceledException();
                }
            }

            ProgressText.Text = "Backing up and fixing...";
            // The fix runs on a worker thread and returns the counts and the backup folder used
            // for the summaries below.
            var (fixedCount, failedCount, backupFolder) = await System.Threading.Tasks.Task.Run(
                () => OneClickScanService.FixRegistry(safe), token);

            // Every issue from the safe list is removed, whether its write worked or not. What
            // remains is the Review entries, which is why the count shown next can be 0 even when
            // some fixes failed.
            _result.Registry.RemoveAll(i => safe.Contains(i));
            int remaining = _result.Registry.Count;

            // Example: 9 safe and 3 Review with 2 failures gives "Fixed 7, 2 failed. 3 Review
            // entries are left alone".
            if (remaining == 0 && failedCount == 0)
            {
                RegistryValue.Text = "Clean";
                RegistryDetail.Text = $"Fixed {fixedCount:N0} entr{(fixedCount == 1 ? "y" : "ies")}, all backed up. Backup: {backupFolder}";
            }
            else if (remaining == 0)
            {
                // The Review rows are gone, so "Clean" would be wrong: the
                // Fix-safe entries that could not be written are still listed.
                RegistryValue.Text = "Retry";
                RegistryDetail.Text = $"Fixed {fixedCount:N0}, {failedCount:N0} could not be fixed " +
                                      "(most need administrator rights or are in use). Run the deep scan again to " +
                                      $"retry. Backup: {backupFolder}";
            }
            else
            {
                // With Review entries left, the card shows how many remain rather than a retry
                // hint.
                RegistryValue.Text = remaining.ToString("N0");
                RegistryDetail.Text =
                    $"Fixed {fixedCount:N0}, {failedCount:N0} failed. {remaining:N0} Review entr{(remaining == 1 ? "y is" : "ies are")} " +
                    $"left alone; check those in Registry Cleaner. Backup: {backupFolder}";
            }

            ProgressText.Text = failedCount > 0
                ? $"Registry fixed: {fixedCount:N0} removed, {failedCount:N0} failed (most need administrator rights or are in use)."
                : $"Registry fixed: {fixedCount:N0} entr{(fixedCount == 1 ? "y" : "ies")} removed, all backed up.";

            // The dialog is shown only when Review entries are left.
            if (showResult && _result.Registry.Count > 0)
            {
                Dialog.Show(
                    $"{_result.Registry.Count:N0} entr{(_result.Registry.Count == 1 ? "y" : "ies")} are marked Review and were left alone.\n\n" +
                    "Open Registry Cleaner to check and fix those.",
                    "Registry", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            UpdateActionButtons();
        }

        /// <summary>
        /// The drivers card never installs anything.
        /// </summary>
        private void Drivers_Click(object sender, RoutedEventArgs e)
        {
            // The scan only points at the existing Drivers page.
            MainWindow.Instance?.NavigateTo("drivers");
        }

        private async void Drive_Click(object sender, RoutedEventArgs e)
        {
            // When the process is not elevated, the click always goes to the admin prompt,
            // matching the "Restart as admin" label that UpdateActionButtons set.
            if (!DriveBtn.IsEnabled || !Elevation.IsElevated)
            {
                AdminPrompt.Ensure("Optimising a drive");
                return;
            }

            if (!ConfirmDrive()) return;

            Headline.Text = "Optimising the drive";
            SetBusy(true, "Preparing the drive...");
            Progress.IsIndeterminate = true;
            try
            {
                await OptimizeDriveAsync();
                // The service updates drive.Result, so the status line shows the result after
                // optimising.
                ProgressText.Text = "Drive optimisation finished. " + _result?.Drive?.Result;
            }
            catch (OperationCanceledException) { ProgressText.Text = "Drive optimisation cancelled."; }
            catch (Exception ex)
            {
                Dialog.Show("The drive optimisation failed: " + ex.Message, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FinishWork();
                SetBusy(false, null);
            }
        }

        private bool ConfirmDrive()
        {
            var drive = _result?.Drive;
            if (drive == null) return false;

            // The SSD or hard drive choice decides which command the user agrees to: TRIM for an
            // SSD, defragmenting otherwise.
            return Dialog.Show(drive.IsSsd
                    ? "Send the TRIM command to " + drive.Letter + ": so Windows knows which blocks are free?"
                    : "Defragment " + drive.Letter + ":? On a hard drive this can take a while, and the PC " +
                      "stays usable while it runs.",
                "Drive optimisation", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Runs the optimisation and shows its progress lines on the status line. It then clears
        /// DriveAnalyzed so the drive cannot be optimised again from this result. Drive_Click and
        /// FixAll_Click both use it.
        /// </summary>
        private async System.Threading.Tasks.Task OptimizeDriveAsync()
        {
            var drive = _result?.Drive;
            if (drive == null) return;

            _cts = new System.Threading.CancellationTokenSource();
            var token = _cts.Token;

            var progress = new UiProgress<string>(Dispatcher, line => ProgressText.Text = line);
            await OneClickScanService.OptimizeDriveAsync(drive, progress, token);

            // The card is rebuilt from the drive object after the call, using the result the
            // service wrote.
            DriveValue.Text = drive.Result;
            DriveDetail.Text = $"{drive.Letter}: · {(drive.IsSsd ? "SSD" : "hard drive")} · {drive.Result}. " +
                               $"{drive.Free} free of {drive.Size}.";
            // Clearing DriveAnalyzed takes the drive out of Fix all and CanFixAll, and disables
            // DriveBtn unless DriveNeedsAdmin is set.
            _result!.DriveAnalyzed = false;
            UpdateActionButtons();
        }

        #endregion

        #region Fix all safe items

        /// <summary>
        /// Confirms once, then runs the junk, registry and drive steps in that order, each only if
        /// its flag was true before the run. Drivers are never touched.
        /// </summary>
        private async void FixAll_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _result == null) return;

            // The flags are saved before any work starts, because each step changes _result: Junk
            // becomes null, the safe registry entries are removed and DriveAnalyzed is cleared.
            bool junk = _result.AnyJunk;
            bool registry = _result.AnySafeRegistry;
            bool drive = _result.Drive != null && _result.DriveAnalyzed && Elevation.IsElevated;

            if (!junk && !registry && !drive)
            {
                Dialog.Show("There is nothing safe to fix right now. Drivers are reviewed on their own page.",
                    "QuanoNix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string msg = "Fix everything that is safe from this scan?\n\n";
            if (junk) msg += $"•  Delete about {PathUtil.FormatSize(_result.JunkBytes)} of junk ({_result.JunkFiles:N0} files)\n";
            if (registry) msg += $"•  Fix {_result.SafeRegistryCount:N0} safe registry entries (backed up first)\n";
            // The drive flag is true only when Drive is not null, which is why the null-forgiving
            // operator is used here.
            if (drive) msg += $"•  {(_result.Drive!.IsSsd ? "Trim" : "Defragment")} {_result.Drive.Letter}:" +
                              (_result.Drive.IsSsd ? "" : " (can take a while)") + "\n";

            msg += "\nDrivers are never installed automatically. Entries marked Review stay untouched until you check them.";
            // The admin hint is added only when the drive was skipped just for lack of elevation.
            if (!drive && !Elevation.IsElevated && _result.Drive != null && _result.DriveAnalyzed)
                msg += "\n\nRestart QuanoNix as administrator to include the drive optimisation.";

            if (Dialog.Show(msg, "Fix all safe items", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                != MessageBoxResult.OK)
            {
                return;
            }

            Headline.Text = "Fixing everything safe";
            SetBusy(true, "Fixing...");
            try
            {
                // Each step creates its own cancellation source, so Cancel stops the current step.
                // The exception it raises also skips the later steps, and the work already done
                // stays done.
                if (junk) await CleanJunkAsync();
                if (registry) await FixRegistryAsync(showResult: false);
                if (drive) await OptimizeDriveAsync();

                Headline.Text = "Safe fixes finished";
                ProgressText.Text = "Junk, registry and drive work that could be done safely has finished. " +
                                    "Driver updates are waiting on the Driver Updates page.";
            }
            catch (OperationCanceledException) { ProgressText.Text = "Stopped. Anything already fixed stays fixed."; }
            catch (Exception ex)
            {
                Dialog.Show("The fixes did not all finish: " + ex.Message, "QuanoNix",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                FinishWork();
                SetBusy(false, null);
            }
        }

        #endregion

        /// <summary>
        /// Does nothing when no operation owns a source.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        /// <summary>
        /// Sets _busy before calling UpdateActionButtons, so the card buttons take the new state. A
        /// null status keeps the message already written, which is why the finally blocks pass null
        /// after their try or catch set the final text.
        /// </summary>
        private void SetBusy(bool busy, string? status)
        {
            _busy = busy;
            ScanBtn.IsEnabled = !busy;
            CancelBtn.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Only disables FixAllBtn; when the page is idle again, UpdateActionButtons enables it
            // again, and only if a result exists.
            if (busy) FixAllBtn.IsEnabled = false;
            UpdateActionButtons();
            if (status != null) ProgressText.Text = status;
        }

        /// <summary>
        /// Called in each finally before SetBusy(false), so once the page reports idle no
        /// cancellation source is left for Cancel or Unloaded to reach.
        /// </summary>
        private void FinishWork()
        {
            _cts?.Dispose();
            _cts = null;
        }
    }
}
