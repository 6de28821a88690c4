/*
 * A bindable row for the driver list, built either from an update item paired with its installed
 * driver or from an installed driver alone, which is then a problem device or an up-to-date one.
 * The constructors compute the section, category and display text once; afterwards only State,
 * ResultTip and Selected change, and each change raises PropertyChanged so bindings refresh.
 * Selected reads and writes the underlying DriverUpdateItem, so ticking a row marks the item
 * itself. Once an install has run, ShowInstallResult reads the item's InstallResult and moves the
 * row to installed, reboot or failed.
 */
using System;
using System.ComponentModel;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// One line in the driver list.  Pairs a device (with its current installed
/// version) with the update that should replace it.  Rows that no update
/// matched at all are kept too, so the list can be honest about hardware that
/// has no update available.
/// </summary>
public sealed class DriverRow : INotifyPropertyChanged
{
    public DriverUpdateItem? Item { get; }
    public InstalledDriver? Driver { get; }

    public string Section { get; }
    public int SectionOrder { get; }
    public string Category { get; }
    public int CategoryOrder { get; }
    public string Glyph { get; }
    public string Device { get; }
    public string CurrentText { get; }
    public string AvailableText { get; }
    public string Details { get; }
    public string SearchText { get; }

    /// <summary>
    /// Set by the constructors and changed afterwards only through State in ShowInstallResult.
    /// </summary>
    private string _state;

    /// <summary>
    /// update | optional | fix | installed | failed | reboot | problem | ok.
    /// </summary>
    public string State
    {
        get => _state;
        // StatusText, StatusGlyph and CanUpdate are all computed from State, so each is announced
        // with it.
        private set { _state = value; Notify(nameof(State)); Notify(nameof(StatusText)); Notify(nameof(StatusGlyph)); Notify(nameof(CanUpdate)); }
    }

    private string _resultTip = "";
    public string ResultTip { get => _resultTip; private set { _resultTip = value; Notify(nameof(ResultTip)); } }

    /// <summary>
    /// The update, optional and fix states map to empty text, as does any value not listed.
    /// </summary>
    public string StatusText => State switch
    {
        "ok"        => Driver?.IsInbox == true ? "Windows driver" : "Up-to-date",
        "problem"   => Driver?.Status ?? "Problem",
        "installed" => "Installed",
        "reboot"    => "Restart needed",
        "failed"    => "Failed",
        _           => "",
    };
    /// <summary>
    /// The ok and installed states share one glyph; update, optional and fix show none.
    /// </summary>
    public string StatusGlyph => State switch
    {
        "ok"        => "\uE73E",
        "installed" => "\uE73E",
        "reboot"    => "\uE72C",
        "failed"    => "\uE783",
        "problem"   => "\uE7BA",
        _           => "",
    };

    /// <summary>
    /// The or-pattern applies to State alone, so this is true only when an installable item exists
    /// and State is one of the four listed; rows in installed or reboot state cannot be updated
    /// again.
    /// </summary>
    public bool CanUpdate =>
        Item is not null && Item.CanInstall &&
        State is "update" or "fix" or "optional" or "failed";

    /// <summary>True when this row may be ticked at all (there is a package to fetch).</summary>
    public bool CanSelect => Item is not null && Item.CanInstall;

    public bool Selected
    {
        // Rows without an item always read false and ignore writes.
        get => Item?.Selected ?? false;
        set
        {
            // Compares before assigning so a repeated value raises no change event.
            if (Item is not null && Item.Selected != value)
            {
                Item.Selected = value;
                Notify(nameof(Selected));
            }
        }
    }

    public DriverRow(DriverUpdateItem item, InstalledDriver? driver, int devicesCovered)
    {
        Item = item;
        Driver = driver;

        // An item that fixes no problem and was not pre-selected goes to the Optional section; the
        // item's initial Selected flag therefore decides Outdated or Optional.
        bool optional = !item.FixesProblem && !item.Selected;
        Section = optional ? Optional : Outdated;
        // Sections sort Outdated (0), Optional (1), then the driver-only sections, No driver found
        // (2) and Up to date (3). The category below prefers the installed driver's class when it
        // is non-empty and falls back to the item's class.
        SectionOrder = optional ? 1 : 0;

        (Category, Glyph, CategoryOrder) = DeviceCategory.Describe(
            driver?.DriverClass is { Length: > 0 } dc ? dc : item.DriverClass,
            item.Device);

        // Falls back to the update's title when the item carries no device name.
        Device = item.Device.Length > 0 ? item.Device : item.Title;
        // Problem-fixing items show the device status instead of a version. Otherwise the
        // installed driver's version and date are preferred over item.Installed; Join("1.2", "")
        // gives "1.2" and Join("", "") gives "unknown".
        CurrentText = item.FixesProblem
            ? "Current: " + (driver?.Status ?? "no working driver")
            : "Current: " + Join(driver?.Version ?? item.Installed, driver?.Date ?? "");
        AvailableText = "Available: " + Join(item.Version, item.Date);
        Details = item.Title + "\nSource: " + item.Source +
                  (item.Size.Length > 0 ? "  ·  " + item.Size : "") +
                  (item.Note.Length > 0 ? "\n" + item.Note : "") +
                  (devicesCovered > 1 ? $"\nCovers {devicesCovered} devices with this hardware id." : "");
        SearchText = Category + " " + Device + " " + item.Title + " " + item.Manufacturer;
        // The initial state follows the section: fix when the item fixes a problem, otherwise
        // optional or update.
        _state = item.FixesProblem ? "fix" : (optional ? "optional" : "update");
    }

    /// <summary>A device with a problem, or one that is already up to date.</summary>
    public DriverRow(InstalledDriver driver)
    {
        Driver = driver;
        Section = driver.HasProblem ? Problems : UpToDate;
        SectionOrder = driver.HasProblem ? 2 : 3;
        (Category, Glyph, CategoryOrder) = DeviceCategory.Describe(driver.DriverClass, driver.Device);
        Device = driver.Device;
        // Empty version or date gives empty text here, unlike Join, which would print "unknown".
        CurrentText = driver.Version.Length > 0 ? "Version: " + driver.Version : "";
        AvailableText = driver.Date.Length > 0 ? "Date: " + driver.Date : "";
        Details = (driver.Manufacturer.Length > 0 ? driver.Manufacturer + "\n" : "") +
                  (driver.HasProblem
                      ? "Device Manager reports: " + driver.Status +
                        ". No newer driver was found on Windows Update or the Microsoft Catalog; " +
                        "use \"Search online\" to look on the maker's site."
                      : "No newer driver on Windows Update or the Microsoft Catalog.");
        SearchText = Category + " " + Device + " " + driver.Manufacturer;
        _state = driver.HasProblem ? "problem" : "ok";
    }

    /// <summary>Show the install outcome once the install has run.</summary>
    public void ShowInstallResult()
    {
        // Does nothing for rows without an item, or before a result has been recorded.
        if (Item is null || Item.InstallResult.Length == 0) return;
        if (Item.InstallResult == "installed" || Item.InstallResult == "reboot")
        {
            // Both installed and reboot are copied into State unchanged, since they are valid
            // state names.
            State = Item.InstallResult;
            ResultTip = Item.InstallResult == "reboot"
                ? "Installed. Restart Windows to finish."
                : "Installed.";
            // Writes through to Item.Selected, so a finished item is no longer ticked.
            Selected = false;
        }
        else
        {
            State = "failed";
            // Strips the 8-character "failed: " prefix, so "failed: access denied" shows "access
            // denied"; any other result text is shown as it is.
            ResultTip = Item.InstallResult.StartsWith("failed: ", StringComparison.Ordinal) ? Item.InstallResult[8..] : Item.InstallResult;
        }
    }

    /// <summary>
    /// Formats a version and date pair, using "unknown" only when both are empty.
    /// </summary>
    private static string Join(string version, string date)
    {
        if (version.Length == 0) return date.Length > 0 ? date : "unknown";
        if (date.Length > 0) return version + "  ·  " + date;
        return version;
    }

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Section names; the two constructors assign these.
    /// </summary>
    public const string Outdated = "Outdated";
    public const string Optional = "Optional";
    public const string Problems = "No driver found";
    public const string UpToDate = "Up to date";
}
