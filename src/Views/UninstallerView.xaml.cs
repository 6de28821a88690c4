/*
 * Shapes installed programs for the uninstaller list and finds each one's icon. ProgramRow wraps
 * an InstalledProgram, computes its display text once in the constructor, and adds Icon, Selected
 * and Status properties that raise change notifications so bound views update. ProgramIcon.Load
 * uses Parse to turn the entry's DisplayIcon into a file and icon number. It falls back to MainExe
 * when that file is missing and returns a frozen 32-pixel WPF image, or null whenever no icon can
 * be produced.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>One row in the list, carrying the program's own icon once it has been pulled out.</summary>
public sealed class ProgramRow : System.ComponentModel.INotifyPropertyChanged
{
    public ProgramRow(InstalledProgram program)
    {
        Program = program;

        var publisher = program.Publisher.Length > 0 ? program.Publisher : "Unknown publisher";
        // With no publisher and a version present, this gives "Unknown publisher" followed by the
        // separator and the version.
        SubText = program.Version.Length > 0 ? publisher + "  ·  " + program.Version : publisher;
        // Uses the first non-space character of the name, upper-cased, and shows "?" when the name
        // is empty.
        Initial = program.Name.Length > 0 ? char.ToUpperInvariant(program.Name.TrimStart()[0]).ToString() : "?";

        SearchText = program.Name + " " + program.Publisher;
    }

    public InstalledProgram Program { get; }

    public string Name => Program.Name;
    public string SubText { get; }
    public long SizeBytes => Program.EstimatedSizeBytes;
    public string SizeText => Program.FormattedSize;
    /// <summary>
    /// Only an install date of exactly ten characters is shown; any other length becomes empty,
    /// which also empties DateText.
    /// </summary>
    public string InstallDate => Program.InstallDate.Length == 10 ? Program.InstallDate : "";
    public string DateText => InstallDate.Length > 0 ? "Installed " + InstallDate : "";
    public string Initial { get; }
    public string SearchText { get; }

    public ImageSource? Icon
    {
        get => _icon;
        // HasIcon is derived from _icon, so it is notified along with Icon.
        set { _icon = value; Notify(nameof(Icon)); Notify(nameof(HasIcon)); }
    }
    private ImageSource? _icon;

    public bool HasIcon => _icon != null;

    public bool Selected
    {
        get => _selected;
        // Raises a notification only on a real change, so setting the same value twice stays
        // quiet.
        set { if (_selected != value) { _selected = value; Notify(nameof(Selected)); } }
    }
    private bool _selected;

    public string Status
    {
        get => _status;
        set { _status = value; Notify(nameof(Status)); Notify(nameof(HasStatus)); }
    }
    private string _status = "";

    public bool HasStatus => _status.Length > 0;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>
/// Pulls an installed program's own icon out of the file its uninstall entry points at.
///
/// The uninstall entry records that same file as its icon source, almost always as
/// "path,number"; fall back to the app's main executable when there is nothing usable,
/// because most programs do carry their icon inside that executable itself.
/// </summary>
public static class ProgramIcon
{
    public static ImageSource? Load(InstalledProgram program)
    {
        try
        {
            // For "C:\Apps\app.exe,2" this yields the file "C:\Apps\app.exe" and icon number 2.
            var (file, index) = Parse(program.DisplayIcon);

            if (file.Length == 0 || !File.Exists(file))
            {
                file = MainExe(program) ?? "";
                index = 0;
            }

            if (file.Length == 0 || !File.Exists(file)) return null;

            // A .ico file is opened directly at 32x32. Other files have icon number index
            // extracted, and ExtractAssociatedIcon is used when that returns null.
            using var icon = file.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                ? new System.Drawing.Icon(file, 32, 32)
                : System.Drawing.Icon.ExtractIcon(file, index, 32) ?? System.Drawing.Icon.ExtractAssociatedIcon(file);

            if (icon == null) return null;

            var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
            // A frozen BitmapSource cannot be changed and may be read from any thread.
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>DisplayIcon is usually "C:\path\app.exe,0" — a file and an icon number in that file.</summary>
    private static (string File, int Index) Parse(string? displayIcon)
    {
        var text = (displayIcon ?? "").Trim();
        if (text.Length == 0) return ("", 0);

        int index = 0;
        var comma = text.LastIndexOf(',');
        // A comma in the first three characters is not taken as the separator, and a non-numeric
        // tail keeps the whole text as the path with index 0. Example: "\"C:\x.exe\",-5" gives
        // index -5, and the quotes are stripped below.
        if (comma > 2 && int.TryParse(text[(comma + 1)..].Trim(), out var number))
        {
            index = number;
            text = text[..comma];
        }

        return (PathUtil.Expand(text.Trim().Trim('"')), index);
    }

    /// <summary>
    /// Many entries only record the uninstaller, so borrow the app's own icon from the
    /// largest executable that is not an uninstaller sitting next to it.
    /// </summary>
    private static string? MainExe(InstalledProgram program)
    {
        var folder = PathUtil.Expand(program.InstallLocation);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;

        try
        {
            string? best = null;
            // Starting below zero lets even a zero-byte executable be chosen. Because the
            // comparison is strict, the first file found wins a tie.
            long bestSize = -1;

            // Only the top folder is searched; executables in subfolders are never considered.
            foreach (var exe in Directory.EnumerateFiles(folder, "*.exe", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(exe);
                // Files whose names start with "unins" or contain "uninst" are skipped, so an
                // uninstaller is never picked.
                if (name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("uninst", StringComparison.OrdinalIgnoreCase)) continue;

                var size = new FileInfo(exe).Length;
                if (size > bestSize) { best = exe; bestSize = size; }
            }

            return best;
        }
        catch
        {
            return null;
        }
    }
}
