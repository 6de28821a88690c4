/*
 * Wraps one installed program as a list row: most properties forward to the SetupApp, SubText,
 * Initial and SearchText are built once in the constructor, and Icon, IsSelected and Status raise
 * PropertyChanged so bound UI follows later changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using QuanoNix.Models;

namespace QuanoNix.Views;

// ---- row view model ----------------------------------------------------------
public sealed class SetupRow : INotifyPropertyChanged
{
    public SetupApp App { get; }
    public string Name => App.Name;
    public string SubText { get; }
    public string Initial { get; }
    public string TypeLabel => App.TypeLabel;
    public string SizeText => App.FormattedSize;
    public bool IsProtected => App.IsProtected;
    public bool CanRemove => !App.IsProtected;
    /// <summary>
    /// A protected program is never suggested, even when SuggestRemove is set.
    /// </summary>
    public bool IsSuggested => App.SuggestRemove && !App.IsProtected;
    public string ProtectTooltip => App.IsProtected ? "Protected: " + App.ProtectReason : "";
    /// <summary>
    /// Suggested rows sort first (0), other removable rows next (1), protected rows last (2).
    /// </summary>
    public int SortGroup => App.IsProtected ? 2 : (IsSuggested ? 0 : 1);
    public string SearchText { get; }

    private ImageSource? _icon;
    /// <summary>
    /// HasIcon is derived from the icon, so it is notified as well.
    /// </summary>
    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); Notify(nameof(HasIcon)); } }
    public bool HasIcon => _icon != null;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Notifies only on a real change; Icon and Status notify on every set.
        set { if (_isSelected != value) { _isSelected = value; Notify(); } }
    }

    private string _status = "";
    public string Status { get => _status; set { _status = value; Notify(); Notify(nameof(HasStatus)); } }
    public bool HasStatus => _status.Length > 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SetupRow(SetupApp app)
    {
        App = app;
        var pub = app.Publisher.Length > 0 ? app.Publisher : "Unknown publisher";
        // Publisher "" with version "1.2" and size "30 MB" gives "Unknown publisher - 1.2 - 30
        // MB".
        string subText = app.Version.Length > 0 ? $"{pub} - {app.Version}" : pub;
        if (app.FormattedSize.Length > 0) subText += " - " + app.FormattedSize;
        SubText = subText;
        var name = app.Name.Trim();
        // First character of the trimmed name in upper case; a blank name gives "?".
        Initial = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
        SearchText = app.Name + " " + app.Publisher;
    }

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name.
    /// </summary>
    private void Notify([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
