/*
 * Writes configuration files (the project's specsync.json and the user config) as JSON, keeping
 * the settings and values already in a loaded file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpecSync.Configuration
{
    public class SpecSyncConfigFileWriter
    {
        private readonly string _configFilePath;
        private readonly JObject _content;

        private SpecSyncConfigFileWriter(string configFilePath, JObject content)
        {
            _configFilePath = configFilePath;
            _content = content;
        }

        /// <summary>
        /// The full path of a --config value, a file or its folder; by default 'specsync.json' in
        /// the current folder.
        /// </summary>
        public static string GetConfigFilePath(string? fileOrFolder)
        {
            var path = System.IO.Path.GetFullPath(fileOrFolder ?? SpecSyncConfigurationLoader.DefaultConfigFileName);
            return Directory.Exists(path) ? System.IO.Path.Combine(path, SpecSyncConfigurationLoader.DefaultConfigFileName) : path;
        }

        public string FileContent => _content.ToString(Formatting.Indented);

        public static SpecSyncConfigFileWriter Create(string configFilePath, SpecSyncProduct product) =>
            new(configFilePath, new JObject());

        /// <summary>
        /// Bad JSON in an existing file is a SpecSyncConfigurationException naming the file.
        /// </summary>
        public static SpecSyncConfigFileWriter LoadOrCreate(string configFilePath, SpecSyncProduct product)
        {
            if (!File.Exists(configFilePath))
                return Create(configFilePath, product);
            try
            {
                return new(configFilePath, SpecSyncConfigurationLoader.ParseJson(File.ReadAllText(configFilePath)));
            }
            catch (JsonException ex)
            {
                throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' cannot be loaded: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The path is made of property names separated by '/', e.g. 'jira/testCaseIssueType/name'.
        /// 'list[]' appends a new entry to the list and 'list[^1]' is its last entry, so
        /// 'knownRemotes[]/projectUrl' adds a remote and 'knownRemotes[^1]/user' sets its user.
        /// </summary>
        public void SetConfigValue(string path, string value)
        {
            var current = _content;
            var segments = path.Split('/');
            for (var i = 0; i < segments.Length; i++)
            {
                var isLast = i == segments.Length - 1;
                var segment = segments[i];
                var listIndex = segment.IndexOf('[');
                var name = listIndex < 0 ? segment : segment.Substring(0, listIndex);
                if (listIndex < 0)
                {
                    if (isLast)
                        current[name] = value;
                    else
                        current = current[name] as JObject ?? (JObject)(current[name] = new JObject());
                    continue;
                }

                var list = current[name] as JArray ?? (JArray)(current[name] = new JArray());
                if (segment.EndsWith("[]"))
                    list.Add(isLast ? new JValue(value) : new JObject());
                else if (!segment.EndsWith("[^1]") || list.Count == 0)
                    throw new ArgumentException($"Invalid setting path '{path}': no last entry of '{name}'.", nameof(path));

                if (isLast)
                    list[list.Count - 1] = value;
                else
                    current = (JObject)list[list.Count - 1];
            }
        }

        /// <summary>
        /// Moves the deprecated settings of the file to their current form and returns what was
        /// changed (see SpecSyncConfigurationLoader.UpgradeDeprecatedSettings).
        /// </summary>
        public IReadOnlyList<(string OldPath, string NewPath, bool Dropped)> UpgradeDeprecatedSettings() =>
            SpecSyncConfigurationLoader.UpgradeDeprecatedSettings(_content);

        public void Save()
        {
            var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_configFilePath));
            Directory.CreateDirectory(folder!);
            File.WriteAllText(_configFilePath, FileContent + Environment.NewLine);
        }
    }
}
