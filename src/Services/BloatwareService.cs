/*
 * Finds installed Store app packages that match a fixed catalog of preinstalled and promoted apps,
 * and removes the ones the user picks. ListInstalled turns each catalog pattern into a regex and
 * matches it against the current user's non-framework packages. It builds one BloatApp row per
 * package name, checked by default as the catalog says. RemoveAsync uses the row's FullName to
 * remove the user's copy and its FamilyName to deprovision it. It then reports whether any package
 * of that family is still installed for the user.
 */
namespace QuanoNix.Services;

using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

/// <summary>
/// Row model for the removal list; IsChecked and Status raise PropertyChanged so bound controls
/// update when code changes them.
/// </summary>
public sealed class BloatApp : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; init; } = "";
    public string Category { get; init; } = "";       // "Promoted apps" | "Microsoft extras" | "May be in use" | "Gaming"
    public string Note { get; init; } = "";

    /// <summary>Package name, e.g. SpotifyAB.SpotifyMusic or Microsoft.BingWeather.</summary>
    public string PackageName { get; init; } = "";
    /// <summary>Full package ID used to remove one per-user package.</summary>
    public string FullName { get; init; } = "";
    /// <summary>Family name used to deprovision for all users (prevents reinstall on new sign-ins).</summary>
    public string FamilyName { get; init; } = "";

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        // Raises PropertyChanged on every set, even when the value is unchanged.
        set { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); }
    }
}

/// <summary>Lists and removes common preinstalled bloatware and promoted apps.</summary>
public static class BloatwareService
{
    /// <summary>
    /// These four strings are both the category labels shown on rows and the keys that decide row
    /// order in ListInstalled.
    /// </summary>
    private const string Promo = "Promoted apps";
    private const string Microsoft = "Microsoft extras";
    private const string Gaming = "Gaming";
    private const string Everyday = "May be in use";

    // (pattern, title, category, checked by default, note). The first matching entry per package
    // wins. A * matches any text; every other character must match the package name exactly
    // (case-insensitive).
    private static readonly (string pattern, string title, string category, bool on, string note)[] Catalog = new[]
    {
        // Promoted apps
        ("king.com.*", "Candy Crush and other King games", Promo, true, ""),
        ("SpotifyAB.SpotifyMusic", "Spotify (preinstalled)", Promo, false, "Keep it if you use Spotify."),
        ("*Disney*", "Disney+", Promo, true, ""),
        ("*Netflix*", "Netflix", Promo, false, "Keep it if you use it."),
        ("*TikTok*", "TikTok", Promo, true, ""),
        ("*Facebook*", "Facebook", Promo, true, ""),
        ("*Instagram*", "Instagram", Promo, true, ""),
        ("*Twitter*", "X (Twitter)", Promo, true, ""),
        ("AmazonVideo.PrimeVideo", "Prime Video", Promo, false, "Keep it if you use it."),
        ("Clipchamp.Clipchamp", "Clipchamp", Promo, true, ""),

        // Microsoft extras, safe to remove for most people
        ("Microsoft.BingNews", "News", Microsoft, true, ""),
        ("Microsoft.BingWeather", "Weather", Microsoft, true, ""),
        ("Microsoft.BingFinance", "Money", Microsoft, true, ""),
        ("Microsoft.BingSports", "Sports", Microsoft, true, ""),
        ("Microsoft.BingSearch", "Bing Search", Microsoft, true, ""),
        ("Microsoft.GetHelp", "Get Help", Microsoft, true, ""),
        ("Microsoft.Getstarted", "Tips", Microsoft, true, ""),
        ("Microsoft.MicrosoftOfficeHub", "Microsoft 365 hub", Microsoft, true, "The Office apps themselves are not removed."),
        ("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", Microsoft, true, ""),
        ("Microsoft.MixedReality.Portal", "Mixed Reality Portal", Microsoft, true, ""),
        ("Microsoft.Microsoft3DViewer", "3D Viewer", Microsoft, true, ""),
        ("Microsoft.Print3D", "Print 3D", Microsoft, true, ""),
        ("Microsoft.MSPaint", "Paint 3D", Microsoft, true, "Classic Paint is not affected."),
        ("Microsoft.People", "People", Microsoft, true, ""),
        ("Microsoft.PowerAutomateDesktop", "Power Automate", Microsoft, true, ""),
        ("Microsoft.SkypeApp", "Skype", Microsoft, true, ""),
        ("Microsoft.Wallet", "Wallet", Microsoft, true, ""),
        ("Microsoft.OneConnect", "Mobile Plans", Microsoft, true, ""),
        ("Microsoft.WindowsFeedbackHub", "Feedback Hub", Microsoft, true, ""),
        ("Microsoft.WindowsMaps", "Maps", Microsoft, true, ""),
        ("Microsoft.Windows.DevHome", "Dev Home", Microsoft, true, ""),
        ("Microsoft.Copilot", "Copilot app", Microsoft, true, ""),
        ("Microsoft.Windows.Ai.Copilot.Provider", "Copilot provider", Microsoft, true, ""),
        ("Microsoft.549981C3F5F10", "Cortana", Microsoft, true, ""),
        ("Microsoft.BingTranslator", "Microsoft Translator", Microsoft, true, ""),
        ("Microsoft.BingTravel", "Bing Travel", Microsoft, true, ""),
        ("Microsoft.BingFoodAndDrink", "Bing Food and Drink", Microsoft, true, ""),
        ("Microsoft.BingHealthAndFitness", "Bing Health and Fitness", Microsoft, true, ""),
        ("Microsoft.3DBuilder", "3D Builder", Microsoft, true, ""),
        ("Microsoft.MicrosoftSway", "Sway", Microsoft, true, ""),
        ("Microsoft.MicrosoftJournal", "Journal", Microsoft, true, ""),
        ("Microsoft.Windows.Ai.Hub", "AI Hub", Microsoft, true, ""),
        ("MicrosoftCorporationII.MicrosoftFamily", "Microsoft Family", Microsoft, true, ""),
        ("Microsoft.NetworkSpeedTest", "Network Speed Test", Microsoft, true, ""),
        ("*PowerBI*", "Power BI", Microsoft, false, "Keep it if you build reports."),
        ("MicrosoftCorporationII.QuickAssist", "Quick Assist", Microsoft, true, "Support staff use this to help you remotely."),

        // May be in use: unchecked. Each entry says what to check before removing.
        ("Microsoft.MicrosoftStickyNotes", "Sticky Notes", Everyday, false, "Keep it if you keep notes on the desktop."),
        ("Microsoft.WindowsAlarms", "Alarms and Clock", Everyday, false, "Keep it if you use timers or alarms."),
        ("Microsoft.WindowsSoundRecorder", "Sound Recorder", Everyday, false, ""),
        ("Microsoft.Office.OneNote", "OneNote", Everyday, false, "Keep it if your notes are in OneNote."),
        ("*LinkedIn*", "LinkedIn", Promo, true, ""),
        ("MSTeams", "Teams (personal)", Everyday, false, "Keep it if you use Teams."),
        ("MicrosoftTeams", "Teams (personal, older)", Everyday, false, "Keep it if you use Teams."),
        ("Microsoft.Todos", "To Do", Everyday, false, "Keep it if your lists are in it."),
        ("Microsoft.YourPhone", "Phone Link", Everyday, false, "Keep it if you link your phone."),
        ("microsoft.windowscommunicationsapps", "Mail and Calendar (classic)", Everyday, false, "Keep it if you read mail in it."),
        ("Microsoft.OutlookForWindows", "Outlook (new)", Everyday, false, "Keep it if you read mail in it."),
        ("Microsoft.ZuneVideo", "Movies and TV", Everyday, false, ""),
        ("Microsoft.ZuneMusic", "Media Player", Everyday, false, "This is the default music player."),

        ("Microsoft.XboxApp", "Xbox Console Companion", Gaming, false, "Needed for Game Pass on some PCs."),
        ("Microsoft.GamingApp", "Xbox app", Gaming, false, "Needed for Game Pass."),
        ("Microsoft.XboxGamingOverlay", "Game Bar", Gaming, false, "Used for game capture."),
        ("Microsoft.XboxGameOverlay", "Game Overlay", Gaming, false, "Used by some games."),
        ("Microsoft.XboxSpeechToTextOverlay", "Xbox speech to text", Gaming, false, ""),
        ("Microsoft.Xbox.TCUI", "Xbox sign-in screens", Gaming, false, "Used by Xbox games."),
    };

    /// <summary>
    /// Runs the package query on a thread-pool thread; the token can only stop the work from
    /// starting, since ListInstalled never checks it.
    /// </summary>
    public static Task<List<BloatApp>> ListInstalledAsync(CancellationToken ct) =>
        Task.Run(ListInstalled, ct);

    private static List<BloatApp> ListInstalled()
    {
        // An empty user SID asks for the current user's packages; framework packages are dropped
        // because they are dependencies of other apps, not apps themselves.
        var installed = new PackageManager().FindPackagesForUser("")
            .Where(p => !p.IsFramework)
            .ToList();

        var found = new List<BloatApp>();
        // Entries are visited in catalog order, so an earlier entry claims a package before any
        // later pattern that also matches it.
        foreach (var entry in Catalog)
        {
            // Escaping turns each * into \*, which is then replaced by .*, and the ^ and $ anchors
            // force a whole-name match. For example, "king.com.*" becomes ^king\.com\..*$ and
            // matches any name starting with king.com., while "Microsoft.BingNews" matches only
            // that exact name, ignoring case.
            var regex = new Regex("^" + Regex.Escape(entry.pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            // A pattern containing * can match several installed packages, and each gets its own
            // row with the entry's title.
            foreach (var package in installed.Where(p => regex.IsMatch(p.Id.Name)))
            {
                // One row per app: several patterns can match the same package. Keep the first
                // row, from the entry listed first in the catalog.
                if (found.Any(a => a.PackageName.Equals(package.Id.Name, StringComparison.OrdinalIgnoreCase))) continue;

                // IsChecked takes the catalog default, so a row starts ticked only for entries
                // marked true.
                found.Add(new BloatApp
                {
                    Title = entry.title,
                    Category = entry.category,
                    Note = entry.note,
                    PackageName = package.Id.Name,
                    FullName = package.Id.FullName,
                    FamilyName = package.Id.FamilyName,
                    IsChecked = entry.on,
                });
            }
        }

        // Rows are grouped as Promoted apps, Microsoft extras, May be in use, then everything else
        // (Gaming). OrderBy is stable, so rows keep catalog order within each group.
        return found.OrderBy(a => a.Category == Promo ? 0 : a.Category == Microsoft ? 1 : a.Category == Everyday ? 2 : 3).ToList();
    }

    /// <summary>
    /// Removes the app for the current user, then deprovisions the package so the app does not
    /// come back for new user profiles. Returns false when the removal fails.
    /// </summary>
    public static async Task<bool> RemoveAsync(BloatApp app, CancellationToken ct)
    {
        var pm = new PackageManager();
        try
        {
            // A failure here returns false before deprovisioning is tried, so a package that could
            // not be removed for the user stays provisioned.
            await pm.RemovePackageAsync(app.FullName);
        }
        catch (Exception)
        {
            return false;
        }

        // Deprovisioning by family name stops the package from being installed into new user
        // profiles. Its failure is ignored because the per-user removal has already succeeded.
        try { await pm.DeprovisionPackageForAllUsersAsync(app.FamilyName); }
        catch { /* not all apps are provisioned */ }

        // Success is judged by what remains: the result is true only if no package of this family
        // is left for the current user, even when RemovePackageAsync did not throw.
        return !pm.FindPackagesForUser("", app.FamilyName).Any();
    }
}
