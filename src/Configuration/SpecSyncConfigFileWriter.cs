/*
 * Placeholder: writes configuration files, filled by the init issue.
 */
namespace SpecSync.Configuration
{
    public class SpecSyncConfigFileWriter
    {
        public string FileContent => throw new NotSupportedException();

        public static SpecSyncConfigFileWriter Create(string configFilePath, SpecSyncProduct product) => throw new NotSupportedException();

        public static SpecSyncConfigFileWriter LoadOrCreate(string configFilePath, SpecSyncProduct product) => throw new NotSupportedException();

        public void SetConfigValue(string path, string value) => throw new NotSupportedException();

        public void Save() => throw new NotSupportedException();
    }
}
