/*
 * Placeholder: applies 'path/to/setting=value' overrides, filled by the configuration issue.
 */
using SpecSync.IO;

namespace SpecSync.Configuration
{
    public static class ConfigUtils
    {
        public static void OverrideConfigSettings(SpecSyncConfiguration config, string[]? overrides, IFileSystem fileSystem, Action<string> onApplied)
        {
        }
    }
}
