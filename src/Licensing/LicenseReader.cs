/*
 * Tells licence keys from licence file paths and reads a licence from the configured place.
 */
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.Licensing
{
    public static class LicenseReader
    {
        public const string DefaultLicenseFileName = "specsync.lic";

        /// <summary>
        /// A key is a single token with no path or extension characters, e.g. 'AB12CD'; 'my.lic'
        /// and 'sub/specsync.lic' are file paths.
        /// </summary>
        public static bool IsLicenseKey(string? value) =>
            !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(new[] { '.', '/', '\\', ':' }) < 0;

        /// <summary>
        /// The licence key (toolSettings/license), else the file of toolSettings/licensePath
        /// (relative to the base folder), else 'specsync.lic' in the base folder. Returns where it
        /// looked and the licence text, which is null when the file is not there.
        /// </summary>
        public static (string Source, string? License) Read(SpecSyncConfiguration config, IFileSystem fileSystem)
        {
            var toolSettings = config.ToolSettings;
            if (!string.IsNullOrWhiteSpace(toolSettings.License))
                return ("license key", toolSettings.License);

            var baseFolder = config.BaseFolder ?? fileSystem.Directory.GetCurrentDirectory();
            var licensePath = fileSystem.Path.GetFullPath(toolSettings.LicensePath ?? DefaultLicenseFileName, baseFolder);
            return (licensePath, fileSystem.File.Exists(licensePath) ? fileSystem.File.ReadAllText(licensePath) : null);
        }
    }
}
