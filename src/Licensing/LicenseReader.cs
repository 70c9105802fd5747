/*
 * Tells licence keys from licence file paths and reads a licence from the configured place.
 */
namespace SpecSync.Licensing
{
    public static class LicenseReader
    {
        /// <summary>
        /// A key is a single token with no path or extension characters, e.g. 'AB12CD'; 'my.lic'
        /// and 'sub/specsync.lic' are file paths.
        /// </summary>
        public static bool IsLicenseKey(string? value) =>
            !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(new[] { '.', '/', '\\', ':' }) < 0;
    }
}
