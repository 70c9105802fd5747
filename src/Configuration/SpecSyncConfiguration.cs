/*
 * The model of the specsync.json configuration file (camelCase JSON keys). The sections hold the
 * settings that the commands and the engine read; the properties marked JsonIgnore are filled by
 * the loader and the command line, not by the file.
 */
using Newtonsoft.Json;
using SpecSync.Tracing;

namespace SpecSync.Configuration
{
    /// <summary>
    /// Ado is a second name for AzureDevOps with the same underlying value, so both names are
    /// accepted where the enum is parsed by name and the two compare equal.
    /// </summary>
    public enum SpecSyncProduct
    {
        AzureDevOps,
        Jira,
        Ado = AzureDevOps
    }

    /// <summary>
    /// JiraConnection.TestCases builds a store for JiraTcmCustomization and ZephyrScale;
    /// SpecFlowPlusLink ends in a SpecSyncConfigurationException there.
    /// </summary>
    public enum JiraTcmSolution
    {
        JiraTcmCustomization,
        ZephyrScale,
        SpecFlowPlusLink
    }

    /// <summary>
    /// The values combine with '|' and the loader tests them with HasFlag, e.g.
    /// BaseFolderIsConfigFolder | NoConfigDiscovery is 3.
    /// </summary>
    [Flags]
    public enum SpecSyncConfigurationLoadingOptions
    {
        None = 0,
        /// <summary>
        /// With this flag the loader sets BaseFolder to the loaded file's folder; without it,
        /// BaseFolder is the current directory.
        /// </summary>
        BaseFolderIsConfigFolder = 1,
        /// <summary>
        /// With this flag the loader uses the given path as is, without looking for the file in
        /// parent folders.
        /// </summary>
        NoConfigDiscovery = 2,
        PushPullOptions = 4
    }

    /// <summary>
    /// Most sections start as new instances, so a file without them still gives default settings;
    /// Jira stays null when the file has no jira section, and JiraConnectorFactory then uses new
    /// JiraConfiguration defaults.
    /// </summary>
    public class SpecSyncConfiguration
    {
        public RemoteConfiguration Remote { get; set; } = new();
        public List<KnownRemoteConfiguration> KnownRemotes { get; set; } = new();
        public JiraConfiguration? Jira { get; set; }
        public SynchronizationConfiguration Synchronization { get; set; } = new();
        public ToolSettingsConfiguration ToolSettings { get; set; } = new();
        public PublishTestResultsConfiguration PublishTestResults { get; set; } = new();
        public ReLinkConfiguration ReLink { get; set; } = new();
        public List<SpecSync.Plugins.PluginConfiguration> Plugins { get; set; } = new();

        /// <summary>
        /// JsonIgnore keeps these out of the file and also makes ConfigUtils reject them as
        /// override paths, because ignored properties count as unknown settings.
        /// </summary>
        [JsonIgnore] public SpecSyncProduct Product { get; set; } = SpecSyncProduct.Jira;
        /// <summary>The folder the feature files are searched in.</summary>
        [JsonIgnore] public string? BaseFolder { get; set; }
        /// <summary>The folder of the loaded configuration file.</summary>
        [JsonIgnore] public string? ConfigurationBaseFolder { get; set; }
        /// <summary>The configuration file that was loaded, if any.</summary>
        [JsonIgnore] public string? ConfigFilePath { get; set; }
        [JsonIgnore] public SpecSyncConfigurationLoadingOptions LoadingOptions { get; set; }
        /// <summary>
        /// Getter-only: the loader adds a DeprecatedSetting warning here for each deprecated
        /// setting it reads.
        /// </summary>
        [JsonIgnore] public List<ConfigurationWarning> Warnings { get; } = new();

        /// <summary>
        /// Fills a missing user, or the missing password of the same user, from the last known
        /// remote whose projectUrl matches the remote's.
        /// </summary>
        public void ApplyKnownRemoteCredentials()
        {
            var known = KnownRemotes.LastOrDefault(r => r.ProjectUrl != null && Remote.ProjectUrl != null &&
                string.Equals(r.ProjectUrl.TrimEnd('/'), Remote.ProjectUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            // No match, or a match without a user, changes nothing, even if that entry has a
            // password.
            if (known?.User == null)
                return;
            // Example: Remote has no user and password 'p1', known has user 'u1' and password
            // 'k1', so the result is 'u1' with 'p1', because ??= only fills a null. If Remote
            // already has a user, the known password is taken only when the users match ignoring
            // case.
            if (Remote.User == null)
            {
                Remote.User = known.User;
                Remote.Password ??= known.Password;
            }
            else if (Remote.Password == null && string.Equals(Remote.User, known.User, StringComparison.OrdinalIgnoreCase))
                Remote.Password = known.Password;
        }
    }

    public class RemoteConfiguration
    {
        /// <summary>
        /// Null means the URL is composed from ServerUrl and Project.
        /// </summary>
        private string? _projectUrl;

        /// <summary>
        /// Set directly, or made of serverUrl and project, e.g. 'http://jira:8080/PRJ'.
        /// </summary>
        public string? ProjectUrl
        {
            get => _projectUrl ?? (ServerUrl != null && Project != null ? ServerUrl.TrimEnd('/') + "/" + Project : null);
            set => _projectUrl = value;
        }
        public string? ServerUrl { get; set; }
        public string? Project { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public string? IgnoreCertificateErrorsForThumbprint { get; set; }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize methods by name convention, so projectUrl is written
        /// only when it was set directly and a composed URL is never written back.
        /// </summary>
        public bool ShouldSerializeProjectUrl() => _projectUrl != null;
    }

    public class KnownRemoteConfiguration
    {
        public string? ProjectUrl { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
    }

    public class JiraConfiguration
    {
        public JiraTcmSolution TcmSolution { get; set; } = JiraTcmSolution.JiraTcmCustomization;
        public NamedConfiguration TestCaseIssueType { get; set; } = new() { Name = "Test Case" };
        /// <summary>
        /// The loader's ObjectCreationHandling.Replace builds a new object when the file gives this
        /// section, so a customStepsField without field gets an empty NamedConfiguration, not this
        /// default name.
        /// </summary>
        public CustomFieldConfiguration CustomStepsField { get; set; } = new() { Field = new NamedConfiguration { Name = "Test Case Steps" } };
    }

    public class NamedConfiguration
    {
        public string? Name { get; set; }
    }

    public class CustomFieldConfiguration
    {
        public NamedConfiguration Field { get; set; } = new();
    }

    public class SynchronizationConfiguration
    {
        public bool DisableLocalChanges { get; set; }
        /// <summary>
        /// Defaults to true, so only an explicit false in the file turns it off.
        /// </summary>
        public bool EnableUpdatingExistingTestCases { get; set; } = true;
        public PullConfiguration Pull { get; set; } = new();
    }

    public class PullConfiguration
    {
        public bool EnableCreatingNewLocalTestCases { get; set; }
        public bool EnableChangingExistingLocalTestCases { get; set; } = true;
    }

    public class ToolSettingsConfiguration
    {
        public OutputLevel OutputLevel { get; set; } = OutputLevel.Normal;
        public List<string>? DiagCategories { get; set; }
        public bool TreatWarningsAsErrors { get; set; }
        public bool ForceExitCode { get; set; }
        public bool DisableStats { get; set; }
        public string? LicensePath { get; set; }
        public string? License { get; set; }
        public string? LogFile { get; set; }
        public string? LocalTestCaseFilter { get; set; }
        public string? SourceFileFilter { get; set; }
        public bool DryRun { get; set; }
        public bool ForceUpdate { get; set; }
    }

    public class PublishTestResultsConfiguration
    {
        public TestResultConfiguration TestResult { get; set; } = new();
        /// <summary>
        /// These instances compare keys ignoring case, so 'Name' and 'name' set the same entry. The
        /// deprecated runName, runComment and testResultComment settings are moved into these
        /// dictionaries by the loader.
        /// </summary>
        public Dictionary<string, string> TestRunSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> TestResultSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public class TestResultConfiguration
    {
        /// <summary>
        /// In the file each source is a plain path string; the loader turns the deprecated single
        /// files value into a one-item list.
        /// </summary>
        public List<TestResultSource>? Sources { get; set; }
        public string? ResultFormat { get; set; }
        /// <summary>
        /// A ConfigUtils override fills this array from ';'-separated items.
        /// </summary>
        public string[]? AttachedFiles { get; set; }
    }

    /// <summary>
    /// A test result file path as given, with the folder it is relative to. In the configuration
    /// file a source is a plain path string.
    /// </summary>
    [JsonConverter(typeof(TestResultSourceConverter))]
    public class TestResultSource
    {
        /// <summary>
        /// Never null by default: an entry created by the converter always gets the string it read.
        /// </summary>
        public string Value { get; set; } = "";
        public string? BaseFolder { get; set; }

        /// <summary>
        /// A relative Value is resolved against BaseFolder, or the current directory when
        /// BaseFolder is null, e.g. 'results/a.trx' with '/build' gives '/build/results/a.trx'. An
        /// absolute Value is returned unchanged.
        /// </summary>
        public string GetFullPath() => System.IO.Path.GetFullPath(Value, BaseFolder ?? Directory.GetCurrentDirectory());

        /// <summary>
        /// Only Value goes to and from JSON; BaseFolder is neither written nor read here.
        /// </summary>
        private class TestResultSourceConverter : JsonConverter<TestResultSource>
        {
            public override void WriteJson(JsonWriter writer, TestResultSource? value, JsonSerializer serializer) =>
                writer.WriteValue(value?.Value);

            /// <summary>
            /// A token that is not a string, such as a number, gives a null entry rather than an
            /// error.
            /// </summary>
            public override TestResultSource? ReadJson(JsonReader reader, Type objectType, TestResultSource? existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                reader.Value is string value ? new TestResultSource { Value = value } : null;
        }
    }

    public static class SettingsDictionaryExtensions
    {
        /// <summary>
        /// A null value leaves any existing entry as it is; it does not remove the entry.
        /// </summary>
        public static void SetIfNotNull(this IDictionary<string, string> dictionary, string key, string? value)
        {
            if (value != null)
                dictionary[key] = value;
        }
    }

    public class ReLinkConfiguration
    {
        public int? CloneOpId { get; set; }
        public string? WorkItemClonesFile { get; set; }
    }

    public enum ConfigurationWarningCode
    {
        DeprecatedDiagnosticCategoriesAlias,
        DeprecatedTagFilterAlias,
        DeprecatedTestResultFileOption,
        DeprecatedTestResultFileFormatOption,
        DeprecatedAttachedFilesOption,
        DeprecatedSetting
    }

    public class ConfigurationWarning
    {
        public ConfigurationWarning(ConfigurationWarningCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public ConfigurationWarningCode Code { get; }
        public string Message { get; }
    }

    /// <summary>
    /// An invalid or unreadable configuration; the command ends with InvalidConfiguration.
    /// </summary>
    public class SpecSyncConfigurationException : SpecSyncException
    {
        /// <summary>
        /// innerException keeps the underlying JSON or IO error for callers that want it.
        /// </summary>
        public SpecSyncConfigurationException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }
}
