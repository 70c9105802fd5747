/*
 * Loads specsync.json into a SpecSyncConfiguration. Without NoConfigDiscovery a missing file is
 * looked for in the parent folders too. The per-user configuration file adds its known remotes;
 * the one whose projectUrl matches gives its credentials to a remote that has no user. A missing file or bad JSON is a
 * SpecSyncConfigurationException that names the file.
 * A setting of an earlier version of the file
 * is read in its current form and reported as a deprecation warning ('upgrade' rewrites the file).
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SpecSync.IO;

namespace SpecSync.Configuration
{
    public interface ISpecSyncConfigurationLoader
    {
        SpecSyncConfiguration Load(string configFilePath, SpecSyncConfigurationLoadingOptions options);
    }

    public class SpecSyncConfigurationLoader : ISpecSyncConfigurationLoader
    {
        public const string DefaultConfigFileName = "specsync.json";

        public static readonly JsonSerializerSettings JsonSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// The per-user configuration file in the user's home folder.
        /// </summary>
        public static string UserConfigFilePath =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".specsync", "specsync-user.json");

        public SpecSyncConfigurationLoader() : this(new SpecSyncFileSystemActions(FileSystem.Instance))
        {
        }

        public SpecSyncConfigurationLoader(IFileSystemActions fileSystemActions)
        {
            FileSystemActions = fileSystemActions;
        }

        protected IFileSystemActions FileSystemActions { get; }

        public SpecSyncConfiguration Load(string configFilePath, SpecSyncConfigurationLoadingOptions options)
        {
            var config = new SpecSyncConfiguration { LoadingOptions = options };
            if (!options.HasFlag(SpecSyncConfigurationLoadingOptions.NoConfigDiscovery))
                configFilePath = DiscoverConfigFile(configFilePath) ?? configFilePath;

            LoadSingle(configFilePath, config);

            if (FileSystemActions.FileExists(UserConfigFilePath))
            {
                var userConfig = new SpecSyncConfiguration();
                LoadFile(UserConfigFilePath, userConfig);
                config.KnownRemotes.AddRange(userConfig.KnownRemotes);
            }
            config.ApplyKnownRemoteCredentials();

            config.BaseFolder = options.HasFlag(SpecSyncConfigurationLoadingOptions.BaseFolderIsConfigFolder)
                ? config.ConfigurationBaseFolder
                : Directory.GetCurrentDirectory();
            return config;
        }

        /// <summary>
        /// The first file of the same name in the folder or its parents, or null.
        /// </summary>
        private string? DiscoverConfigFile(string configFilePath)
        {
            var fileName = System.IO.Path.GetFileName(configFilePath);
            for (var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(configFilePath));
                 folder != null;
                 folder = System.IO.Path.GetDirectoryName(folder))
            {
                var candidate = System.IO.Path.Combine(folder, fileName);
                if (FileSystemActions.FileExists(candidate))
                    return candidate;
            }
            return null;
        }

        public virtual void LoadSingle(string configFilePath, SpecSyncConfiguration config)
        {
            LoadFile(configFilePath, config);
            config.ConfigFilePath = System.IO.Path.GetFullPath(configFilePath);
            config.ConfigurationBaseFolder = System.IO.Path.GetDirectoryName(config.ConfigFilePath);
        }

        private void LoadFile(string configFilePath, SpecSyncConfiguration config)
        {
            if (!FileSystemActions.FileExists(configFilePath))
                throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' was not found.");
            try
            {
                var json = ParseJson(FileSystemActions.ReadAllText(configFilePath));
                foreach (var (oldPath, newPath, _) in UpgradeDeprecatedSettings(json))
                    config.Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedSetting,
                        $"The '{oldPath}' setting has been deprecated. Please use '{newPath}' instead or run 'specsync upgrade' to update '{configFilePath}'."));
                using var reader = json.CreateReader();
                JsonSerializer.Create(JsonSettings).Populate(reader, config);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' cannot be loaded: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The settings of earlier versions of the file and their current form in the model.
        /// </summary>
        public static readonly IReadOnlyList<(string OldPath, string NewPath)> DeprecatedSettings = new[]
        {
            ("toolSettings/tagFilter", "toolSettings/localTestCaseFilter"),
            ("synchronization/pull/enableCreatingScenariosForNewTestCases", "synchronization/pull/enableCreatingNewLocalTestCases"),
            ("synchronization/pull/enableChangingExistingScenarios", "synchronization/pull/enableChangingExistingLocalTestCases"),
            ("publishTestResults/testResult/files", "publishTestResults/testResult/sources"),
            ("publishTestResults/testResult/fileFormat", "publishTestResults/testResult/resultFormat"),
            ("publishTestResults/runName", "publishTestResults/testRunSettings/name"),
            ("publishTestResults/runComment", "publishTestResults/testRunSettings/comment"),
            ("publishTestResults/testResultComment", "publishTestResults/testResultSettings/comment")
        };

        /// <summary>
        /// Strings are kept as they are (no date parsing), so a rewritten file keeps its values.
        /// </summary>
        internal static JObject ParseJson(string json)
        {
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        /// <summary>
        /// Moves each deprecated setting of the JSON to its current path (a renamed setting keeps its
        /// place; a single file becomes a list of sources). When the current setting is also given,
        /// it wins and the deprecated one is dropped. Names match in any casing, as when loading.
        /// </summary>
        internal static IReadOnlyList<(string OldPath, string NewPath, bool Dropped)> UpgradeDeprecatedSettings(JObject root)
        {
            var changes = new List<(string, string, bool)>();
            foreach (var (oldPath, newPath) in DeprecatedSettings)
            {
                var oldProperty = FindProperty(root, oldPath, false);
                if (oldProperty == null)
                    continue;
                var newParentPath = newPath.Substring(0, newPath.LastIndexOf('/'));
                var newName = newPath.Substring(newParentPath.Length + 1);
                if (FindProperty(root, newParentPath, true)?.Value is not JObject newParent)
                    continue;
                var dropped = newParent.Property(newName, StringComparison.OrdinalIgnoreCase) != null;
                var value = oldProperty.Value is JValue && newName == "sources" ? new JArray(oldProperty.Value) : oldProperty.Value;
                if (!dropped && newParent == oldProperty.Parent)
                    oldProperty.Replace(new JProperty(newName, value));
                else
                {
                    oldProperty.Remove();
                    if (!dropped)
                        newParent.Add(new JProperty(newName, value));
                }
                changes.Add((oldPath, newPath, dropped));
            }
            return changes;
        }

        private static JProperty? FindProperty(JObject root, string path, bool create)
        {
            JToken current = root;
            JProperty? property = null;
            foreach (var name in path.Split('/'))
            {
                if (current is not JObject parent)
                    return null;
                property = parent.Property(name, StringComparison.OrdinalIgnoreCase);
                if (property == null && !create)
                    return null;
                if (property == null)
                    parent.Add(property = new JProperty(name, new JObject()));
                current = property.Value;
            }
            return property;
        }
    }
}
