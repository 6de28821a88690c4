/*
 * Holds one uninstall record as settable text fields that default to empty, with the size stored
 * in bytes.
 */
namespace QuanoNix.Services
{
    /// <summary>
    /// One program installed on this PC, read from Windows' own Uninstall registry.
    /// </summary>
    public sealed class InstalledProgram
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string InstallDate { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public long EstimatedSizeBytes { get; set; }        // KB x 1024
        public string UninstallString { get; set; } = "";
        public string QuietUninstallString { get; set; } = "";
        public string DisplayIcon { get; set; } = "";
        /// <summary>Registry location of the uninstall record.</summary>
        public string RegistryKey { get; set; } = "";

        /// <summary>
        /// A zero or negative size shows as blank instead of being formatted.
        /// </summary>
        public string FormattedSize => EstimatedSizeBytes <= 0 ? "" : Services.PathUtil.FormatSize(EstimatedSizeBytes);

        /// <summary>
        /// Returning Name makes any list that displays the object show the program's name.
        /// </summary>
        public override string ToString() => Name;
    }
}
