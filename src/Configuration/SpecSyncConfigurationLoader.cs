/*
 * Loads specsync.json into a SpecSyncConfiguration. Without NoConfigDiscovery a missing file is
 * looked for in the parent folders too. The per-user configuration file adds its known remotes;
 * the one whose projectUrl matches gives its credentials to a remote that has no user. A missing file or bad JSON is a
 * SpecSyncConfigurationException that names the file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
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
            var knownRemote = config.KnownRemotes.FirstOrDefault(r => r.ProjectUrl != null && config.Remote.ProjectUrl != null &&
                string.Equals(r.ProjectUrl.TrimEnd('/'), config.Remote.ProjectUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (knownRemote != null && config.Remote.User == null)
            {
                config.Remote.User = knownRemote.User;
                config.Remote.Password ??= knownRemote.Password;
            }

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
                JsonConvert.PopulateObject(FileSystemActions.ReadAllText(configFilePath), config, JsonSettings);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' cannot be loaded: {ex.Message}", ex);
            }
        }
    }
}
