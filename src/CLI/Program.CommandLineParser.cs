/*
 * Entry point that maps each command-line verb to a handler and builds that handler's
 * configuration. Push, pull, publish and re-link load the configuration file and layer
 * command-line options on it through a chain of builders that mirrors the options class hierarchy:
 * settings, connection, local test case processing, sync, then the verb itself. They apply
 * configuration overrides last, and only then create the synchronization engine and run the
 * command. An option left at its placeholder comes back as null and falls through to the file
 * value with ??.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BoDi;
using CommandLine;
using SpecSync.CLI.Options;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.Integration.AdoRest;
using SpecSync.Integration.Jira;
using SpecSync.Integration.TestResultExecution;
using SpecSync.Plugins;
using SpecSync.Synchronizer.ExecutionEngine;
using SpecSync.Tasks.InitializeConfig;
using SpecSync.Telemetry;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.CLI
{
    partial class Program
    {
        static async Task<int> Main(string[] args)
        {
            var exitCode = ConsoleUtils.ConsoleMain(args, new[] { "configOverride", "testRunSetting", "testResultSetting" }, 
                new ConsoleUtils.ConsoleCommand<InitOptions>(PerformInit),
                new ConsoleUtils.ConsoleCommand<PushOptions>(PerformPush),
                new ConsoleUtils.ConsoleCommand<PullOptions>(PerformPull),
                new ConsoleUtils.ConsoleCommand<PublishTestResultsOptions>(PerformPublish),
                new ConsoleUtils.ConsoleCommand<ReLinkOptions>(PerformReLink),
                new ConsoleUtils.ConsoleCommand<VersionOptions>(PerformVersion));

            // Waits for telemetry to finish before returning, so the exit code is handed back only
            // after pending telemetry work completes.
            await TelemetryService.Instance.WaitToFinish();
            return exitCode;
        }

        /// <summary>
        /// Passed to the engine as its container setup callback. Only the Jira product gets the
        /// Jira service registrations, and TestSync adds none. Every product gets the plugin
        /// resolver that checks signatures.
        /// </summary>
        internal static void ConfigureContainerForProduct(IObjectContainer container, SpecSyncProduct product)
        {
            switch (product)
            {
                case SpecSyncProduct.TestSync:
                    break;
                case SpecSyncProduct.SpecSync4Jira:
                    JiraServiceConfiguration.RegisterServices(container);
                    break;
            }

            container.RegisterTypeAs<NuGetPluginResolverWithSignatureCheck, INuGetPluginResolver>();
        }

        /// <summary>
        /// Every command creates its engine through here, so container setup is the same for all of
        /// them.
        /// </summary>
        private static SynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
        {
            return SynchronizationEngine.Initialize(config, null, ConfigureContainerForProduct);
        }

        /// <summary>
        /// Init starts from a new configuration rooted at the current directory instead of loading
        /// a file. It points the telemetry client id provider at that folder before anything else.
        /// </summary>
        private static CommandResult PerformInit(InitOptions initOpt)
        {
            var config = new SpecSyncConfiguration
            {
                BaseFolder = Directory.GetCurrentDirectory()
            };
            TelemetryService.ClientIdProvider.SetBaseFolder(config.BaseFolder);
            UpdateConfigWithConsoleOptions(config, initOpt);

            // Set directly rather than with ??, since the new configuration has no file value to
            // fall back to. The placeholder gives null.
            config.Remote.IgnoreCertificateErrorsForThumbprint = initOpt.GetIgnoreCertificateErrorsForThumbprint();

            var executionContext = new InitializeConfigContext
            {
                ProjectUrl = initOpt.GetProjectUrl(),
                ConfigFilePath = initOpt.GetConfigFilePath()
            };
            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformInitialize(executionContext);
        }

        private static CommandResult PerformPush(PushOptions pushOpt)
        {
            var config = GetPushConfig(pushOpt);
            HandleConfigOverrides(config, pushOpt);

            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformPush();
        }

        private static CommandResult PerformPull(PullOptions pullOpt)
        {
            var config = GetPullConfig(pullOpt);
            HandleConfigOverrides(config, pullOpt);

            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformPull();
        }

        private static CommandResult PerformPublish(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetPublishConfig(publishTestResultsOpt);
            HandleConfigOverrides(config, publishTestResultsOpt);

            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformPublishTestResults();
        }
        
        private static CommandResult PerformReLink(ReLinkOptions reLinkOpt)
        {
            var config = GetReLinkConfig(reLinkOpt);
            HandleConfigOverrides(config, reLinkOpt);

            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformReLink();
        }
        
        /// <summary>
        /// Applies the configuration override entries and asks for the configuration to be marked
        /// as overridden.
        /// </summary>
        private static void HandleConfigOverrides(SpecSyncConfiguration config, SpecSyncOptions specSyncOpt)
        {
            HandleConfigUpdates(config, specSyncOpt.ConfigOverrides, "Overriding configuration settings", true);
        }

        /// <summary>
        /// Hands the entries to the configuration, whose callback receives the applied settings
        /// text. That text is logged only at Verbose output level or above. The
        /// ConfigurationOverride loading flag is added only when trackConfigOverride is set, so the
        /// publish run and result settings do not mark the configuration as overridden.
        /// </summary>
        private static void HandleConfigUpdates(SpecSyncConfiguration config, IEnumerable<string> configOverrides, string logMessage, bool trackConfigOverride = false)
        {
            config.OverrideConfigSettings(configOverrides?.ToArray(), appliedSettings =>
            {
                if (config.ToolSettings.OutputLevel >= OutputLevel.Verbose)
                {
                    var logger = new SpecSyncLogger.SimpleSpecSyncLogger(config);
                    logger.LogVerbose(logMessage + " with:" + Environment.NewLine + appliedSettings);
                }

                if (trackConfigOverride)
                    config.LoadingOptions |= SpecSyncConfigurationLoadingOptions.ConfigurationOverride;
            });
        }

        /// <summary>
        /// Publish builds on the local test case configuration and replaces each test result value
        /// only when its option was given. It then applies the run and result settings as
        /// configuration updates. The run name goes into the run settings under 'name' through
        /// SetIfNotNull.
        /// </summary>
        private static SpecSyncConfiguration GetPublishConfig(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetLocalTestCaseProcessingConfig(publishTestResultsOpt);
            // Sources and Files both come from the same --testResultFile value. Sources keeps the
            // entries as written with the current directory as base, while Files holds them as
            // absolute paths.
            config.PublishTestResults.TestResult.Sources = publishTestResultsOpt.GetTestResultSources() ?? config.PublishTestResults.TestResult.Sources;
            config.PublishTestResults.TestResult.Files = publishTestResultsOpt.GetTestResultFiles() ?? config.PublishTestResults.TestResult.Files;
            config.PublishTestResults.TestResult.FileFormat = publishTestResultsOpt.GetTestResultFileFormat() ?? config.PublishTestResults.TestResult.FileFormat;
            config.PublishTestResults.TestResult.AttachedFiles = publishTestResultsOpt.GetAttachedFiles() ?? config.PublishTestResults.TestResult.AttachedFiles;
            config.PublishTestResults.TestRunSettings.SetIfNotNull("name", publishTestResultsOpt.GetRunName());
            HandleConfigUpdates(config, publishTestResultsOpt.GetCustomConfigSettings(), "Updating configuration settings", false);
            return config;
        }
        
        /// <summary>
        /// Re-link builds only on the connection settings, so the filter options do not apply to
        /// it.
        /// </summary>
        private static SpecSyncConfiguration GetReLinkConfig(ReLinkOptions reLinkOpt)
        {
            var config = GetConnectConfig(reLinkOpt);
            config.ReLink.CloneOpId = reLinkOpt.GetCloneOpId() ?? config.ReLink.CloneOpId;
            config.ReLink.WorkItemClonesFile = reLinkOpt.GetWorkItemClonesFile() ?? config.ReLink.WorkItemClonesFile;
            return config;
        }
        
        /// <summary>
        /// Create-only forces both pull switches, whatever the file set: creation is turned on and
        /// changing existing scenarios is turned off.
        /// </summary>
        private static SpecSyncConfiguration GetPullConfig(PullOptions syncOpt)
        {
            var config = GetSyncConfig(syncOpt);
            if (syncOpt.GetCreateOnlyMode())
            {
                config.Synchronization.Pull.EnableCreatingScenariosForNewTestCases = true;
                config.Synchronization.Pull.EnableChangingExistingScenarios = false;
            }

            return config;
        }
        
        private static SpecSyncConfiguration GetPushConfig(PushOptions syncOpt)
        {
            var config = GetSyncConfig(syncOpt);
            // Link-only mode turns off updating existing test cases. Without it, the configured
            // value stays.
            if (syncOpt.GetLinkOnlyMode())
            {
                config.Synchronization.EnableUpdatingExistingTestCases = false;
            }

            return config;
        }

        /// <summary>
        /// Shared by push and pull. The disable-local-changes and force switches can only turn
        /// their setting on; they never clear a value the file set.
        /// </summary>
        private static SpecSyncConfiguration GetSyncConfig(SyncOptions syncOpt)
        {
            var config = GetLocalTestCaseProcessingConfig(syncOpt);
            if (syncOpt.GetDisableLocalChanges())
                config.Synchronization.DisableLocalChanges = true;
            if (syncOpt.Force) config.ToolSettings.ForceUpdate = true;
            return config;
        }

        private static SpecSyncConfiguration GetLocalTestCaseProcessingConfig(LocalTestCaseProcessingOptions localTestCaseProcessingOpt)
        {
            var config = GetConnectConfig(localTestCaseProcessingOpt);
            config.ToolSettings.LocalTestCaseFilter = localTestCaseProcessingOpt.GetFilter() ?? config.ToolSettings.LocalTestCaseFilter;
            config.ToolSettings.SourceFileFilter = localTestCaseProcessingOpt.GetSourceFileFilter() ?? config.ToolSettings.SourceFileFilter;
            return config;
        }

        /// <summary>
        /// Applies user, password and thumbprint from the command line over the file values. Dry
        /// run can likewise only be switched on.
        /// </summary>
        private static SpecSyncConfiguration GetConnectConfig(ConnectOptions connectOpt)
        {
            var config = GetSpecSyncConfig(connectOpt);
            config.Remote.User = connectOpt.GetUser() ?? config.Remote.User;
            config.Remote.Password = connectOpt.GetPassword() ?? config.Remote.Password;
            config.Remote.IgnoreCertificateErrorsForThumbprint =
                connectOpt.GetIgnoreCertificateErrorsForThumbprint() ?? config.Remote.IgnoreCertificateErrorsForThumbprint;
            if (connectOpt.DryRun)
                config.ToolSettings.DryRun = true;
            return config;
        }

        /// <summary>
        /// The product is fixed here, and UpdateConfigWithConsoleOptions stamps it on every
        /// configuration built in this class.
        /// </summary>
        internal static SpecSyncProduct GetProduct()
        {
            return SpecSyncProduct.SpecSync4Jira;
        }

        /// <summary>
        /// Verbose only raises the output level. A configuration already at Verbose or above keeps
        /// its level, and one below it is lifted to Verbose.
        /// </summary>
        private static void UpdateConfigWithConsoleOptions(SpecSyncConfiguration config, ConsoleUtils.ConsoleOptions consoleOptions)
        {
            if (consoleOptions.GetVerbose() && config.ToolSettings.OutputLevel < OutputLevel.Verbose)
                config.ToolSettings.OutputLevel = OutputLevel.Verbose;
            config.ToolSettings.DiagCategories = consoleOptions.GetDiagCategories() ?? config.ToolSettings.DiagCategories;

            config.Product = GetProduct();
        }

        /// <summary>
        /// Without --config, the loader reads specsync.json in the current directory with the
        /// DefaultConfigFile flag and without ThrowIfNotFound. With --config, it loads that path
        /// with ThrowIfNotFound as the only flag. A null configLoader means the standard loader.
        /// </summary>
        private static SpecSyncConfiguration GetSpecSyncConfig(SpecSyncOptions specSyncOpt, SpecSyncConfigurationLoader configLoader = null)
        {
            configLoader ??= new SpecSyncConfigurationLoader();
            
            var configFilePath = specSyncOpt.GetConfigFilePath();
            var configFile = configFilePath ??
                Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");
            var config = configLoader.Load(configFile,
                (configFilePath == null ? SpecSyncConfigurationLoadingOptions.DefaultConfigFile : SpecSyncConfigurationLoadingOptions.None) |
                (configFilePath != null ? SpecSyncConfigurationLoadingOptions.ThrowIfNotFound : SpecSyncConfigurationLoadingOptions.None));

            if (specSyncOpt.DisableStats)
                config.ToolSettings.DisableStats = true;
            config.ToolSettings.LicensePath = specSyncOpt.GetLicensePath() ?? config.ToolSettings.LicensePath;

            // The base folder comes from the option, or else from the folder the configuration was
            // loaded from. The telemetry client id provider is pointed at it only after it is
            // settled.
            config.BaseFolder = specSyncOpt.GetBaseFolder() ?? config.ConfigurationBaseFolder;
            config.ToolSettings.LogFile = specSyncOpt.GetLogFile() ?? config.ToolSettings.LogFile;
            TelemetryService.ClientIdProvider.SetBaseFolder(config.BaseFolder);

            // Console options are applied after the file is loaded, so the verbose switch and
            // diagnostic categories take precedence over it.
            UpdateConfigWithConsoleOptions(config, specSyncOpt);

            return config;
        }

        /// <summary>
        /// Bare output returns success without loading any configuration or checking the license.
        /// Otherwise the license check runs with a loader that does not need the file to exist.
        /// </summary>
        private static CommandResult PerformVersion(VersionOptions versionOpt)
        {
            if (versionOpt.BareOutput)
                return CommandResult.Success;
            
            var config = GetSpecSyncConfig(versionOpt, new ConfigFileLoaderForLicenseCheck());
            var syncEngine = InitializeSynchronizationEngine(config);
            return syncEngine.PerformLicenseCheck();
        }

        /// <summary>
        /// Loader for the version command. An existing file loads normally. A missing one does not
        /// fail; instead it gets a project URL if none is set, the current directory as base
        /// folder, and a Jira configuration with a fixed TcmSolution.
        /// </summary>
        private class ConfigFileLoaderForLicenseCheck : SpecSyncConfigurationLoader
        {
            public override void LoadSingle(string configFilePath, SpecSyncConfiguration config)
            {
                if (File.Exists(configFilePath))
                {
                    base.LoadSingle(configFilePath, config);
                }
                else
                {
                    config.Remote.ProjectUrl ??= "https://sample.ado/project";
                    config.ConfigurationBaseFolder = Directory.GetCurrentDirectory();
                    config.Jira = new JiraConfiguration()
                    {
                        TcmSolution = JiraTcmSolution.Zephyr
                    };
                }
            }
        }
    }
}
