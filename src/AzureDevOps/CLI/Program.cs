/*
 * Registers each verb with its options type and handler, then builds a SpecSyncConfiguration for
 * the chosen verb and runs the matching operation on a SynchronizationEngine. The configuration is
 * built in layers. GetSpecSyncConfig loads the file; GetConnectConfig, GetSyncConfig and the
 * verb-specific methods each call the layer below and overlay their own options.
 * HandleConfigOverrides then applies the merged configOverride values last for push, pull, publish
 * and re-link. Command-line values replace file values only when given, and boolean flags can only
 * switch settings on.
 */
using System;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using BoDi;
using SpecSync.AzureDevOps.Configuration;
using SpecSync.AzureDevOps.Integration;
using SpecSync.AzureDevOps.CLI.Options;
using SpecSync.AzureDevOps.Synchronization;
using SpecSync.AzureDevOps.Tracing;
using SpecSync.Integration.Jira;
using SpecSync.Integration.Jira.RestApi;

namespace SpecSync.AzureDevOps.CLI
{
    class Program
    {
        static int Main(string[] args)
        {
            // configOverride is declared repeatable, so several occurrences reach the parser as
            // one semicolon-joined value.
            return ConsoleUtils.ConsoleMain(
                args,
                new[] { "configOverride" },
                new ConsoleUtils.ConsoleCommand<InitOptions>((opt) => PerformInit(opt)),
                new ConsoleUtils.ConsoleCommand<PushOptions>((opt) => PerformPush(opt)),
                new ConsoleUtils.ConsoleCommand<PullOptions>((opt) => PerformPull(opt)),
                new ConsoleUtils.ConsoleCommand<PublishTestResultsOptions>((opt) => PerformPublish(opt)),
                new ConsoleUtils.ConsoleCommand<ReLinkOptions>((opt) => PerformReLink(opt)),
                new ConsoleUtils.ConsoleCommand<VersionOptions>((opt) => PerformVersion(opt)));
        }

        /// <summary>
        /// For the Jira product this registers the remote connection factory and a field value
        /// loader keyed by the ADF format name. Any other product value registers nothing here.
        /// </summary>
        internal static void ConfigureContainerForProduct(IObjectContainer container, SpecSyncProduct product)
        {
            switch (product)
            {
                case SpecSyncProduct.Jira:
                    container.RegisterTypeAs<JiraConnectorFactory, IRemoteConnectionFactory>();
                    container.RegisterTypeAs<AdfFieldValueLoader, IFieldValueLoader>(nameof(JiraFieldValueContentFormat.ADF));
                    break;
            }
        }

        private static SynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
        {
            return SynchronizationEngine.Initialize(config, null, ConfigureContainerForProduct);
        }

        private static CommandResult PerformInit(InitOptions initOpt)
        {
            var initializer = new ConfigInitializer();
            initializer.Init(initOpt);

            return CommandResult.OK;
        }

        /// <summary>
        /// Overrides are applied after the command-line options are merged, so they win over both
        /// the file and the individual options.
        /// </summary>
        private static CommandResult PerformPush(PushOptions pushOpt)
        {
            var config = GetPushConfig(pushOpt);
            HandleConfigOverrides(config, pushOpt);

            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPush();
        }

        private static CommandResult PerformPull(PullOptions pullOpt)
        {
            var config = GetPullConfig(pullOpt);
            HandleConfigOverrides(config, pullOpt);

            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPull();
        }

        private static CommandResult PerformPublish(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetPublishConfig(publishTestResultsOpt);
            HandleConfigOverrides(config, publishTestResultsOpt);

            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPublishTestResults();
        }

        private static CommandResult PerformReLink(ReLinkOptions reLinkOpt)
        {
            var config = GetReLinkConfig(reLinkOpt);
            HandleConfigOverrides(config, reLinkOpt);

            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformReLink();
        }

        /// <summary>
        /// The callback logs the applied settings only when the configured output level is at least
        /// VerboseLog. A --verbose flag has already raised that level in GetSpecSyncConfig.
        /// </summary>
        private static void HandleConfigOverrides(SpecSyncConfiguration config, SpecSyncOptions specSyncOpt)
        {
            var configOverride = specSyncOpt.ConfigOverrides?.ToArray();
            ConfigUtils.OverrideConfigSettings(config, configOverride,
                appliedSettings =>
                {
                    if (config.ToolSettings.OutputLevel < OutputLevel.VerboseLog)
                        return;

                    var startLogger = new SpecSyncLogger.SimpleSpecSyncLogger(config);
                    startLogger.LogVerbose("Overriding configuration settings with:" + Environment.NewLine + appliedSettings);
                });
        }

        /// <summary>
        /// Each publish setting takes the command-line value when one is given and keeps the file
        /// value otherwise.
        /// </summary>
        private static SpecSyncConfiguration GetPublishConfig(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetConnectConfig(publishTestResultsOpt);
            config.PublishTestResults.TestConfiguration = publishTestResultsOpt.GetTestConfiguration() ?? config.PublishTestResults.TestConfiguration;

            config.PublishTestResults.TestResult.Files = publishTestResultsOpt.GetTestResultFiles() ?? config.PublishTestResults.TestResult.Files;
            config.PublishTestResults.TestResult.FileFormat = publishTestResultsOpt.GetTestResultFileFormat() ?? config.PublishTestResults.TestResult.FileFormat;
            config.PublishTestResults.TestResult.AttachedFiles = publishTestResultsOpt.GetAttachedFiles() ?? config.PublishTestResults.TestResult.AttachedFiles;
            config.PublishTestResults.RunName = publishTestResultsOpt.GetRunName() ?? config.PublishTestResults.RunName;
            config.PublishTestResults.RunComment = publishTestResultsOpt.GetRunComment() ?? config.PublishTestResults.RunComment;
            config.PublishTestResults.TestResultComment = publishTestResultsOpt.GetTestResultComment() ?? config.PublishTestResults.TestResultComment;
            
            var buildPipelineReference = publishTestResultsOpt.GetPipelineReference();
            // A pipeline reference replaces the configured one only when it is enabled. Otherwise
            // the file's reference is kept.
            if (buildPipelineReference.IsEnabled())
                config.PublishTestResults.BuildPipelineReference = buildPipelineReference;
            
            var releasePipelineReference = publishTestResultsOpt.GetReleasePipelineReference();
            if (releasePipelineReference.IsEnabled())
                config.PublishTestResults.ReleasePipelineReference = releasePipelineReference;

            config.PublishTestResults.TestSuite = publishTestResultsOpt.GetTestSuite() ?? config.PublishTestResults.TestSuite;

            return config;
        }

        private static SpecSyncConfiguration GetReLinkConfig(ReLinkOptions reLinkOpt)
        {
            var config = GetConnectConfig(reLinkOpt);
            config.ReLink.CloneOpId = reLinkOpt.GetCloneOpId() ?? config.ReLink.CloneOpId;
            config.ReLink.WorkItemClonesFile = reLinkOpt.GetWorkItemClonesFile() ?? config.ReLink.WorkItemClonesFile;

            return config;
        }

        /// <summary>
        /// Create-only mode allows new scenarios from new test cases but blocks changes to existing
        /// scenarios. Without it, both settings keep their file values.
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

        /// <summary>
        /// Link-only mode turns off updating existing test cases. Otherwise that setting stays as
        /// configured.
        /// </summary>
        private static SpecSyncConfiguration GetPushConfig(PushOptions syncOpt)
        {
            var config = GetSyncConfig(syncOpt);
            if (syncOpt.GetLinkOnlyMode())
            {
                config.Synchronization.EnableUpdatingExistingTestCases = false;
            }

            return config;
        }

        private static SpecSyncConfiguration GetSyncConfig(SyncOptions syncOpt)
        {
            var config = GetConnectConfig(syncOpt);
            config.ToolSettings.TagFilter = syncOpt.GetTagFilter() ?? config.ToolSettings.TagFilter;
            config.ToolSettings.SourceFileFilter = syncOpt.GetSourceFileFilter() ?? config.ToolSettings.SourceFileFilter;

            // Both flags can only turn their settings on; an absent flag leaves the file value as
            // it is.
            if (syncOpt.GetDisableLocalChanges())
                config.Synchronization.DisableLocalChanges = true;
            if (syncOpt.Force)
                config.ToolSettings.ForceUpdate = true;

            return config;
        }

        /// <summary>
        /// Credentials and the thumbprint are overridden only when given on the command line, as
        /// the Get methods return null for the placeholder defaults.
        /// </summary>
        private static SpecSyncConfiguration GetConnectConfig(ConnectOptions connectOpt)
        {
            var config = GetSpecSyncConfig(connectOpt);

            config.Remote.User = connectOpt.GetUser() ?? config.Remote.User;
            config.Remote.Password = connectOpt.GetPassword() ?? config.Remote.Password;
            config.Remote.IgnoreCertificateErrorsForThumbprint = connectOpt.GetIgnoreCertificateErrorsForThumbprint() ??
                                                                 config.Remote.IgnoreCertificateErrorsForThumbprint;

            if (connectOpt.DryRun)
                config.ToolSettings.DryRun = true;
            return config;
        }

        /// <summary>
        /// With no explicit path, specsync.json in the current directory is loaded merged with
        /// defaults. An explicit path is loaded exactly.
        /// </summary>
        private static SpecSyncConfiguration GetSpecSyncConfig(SpecSyncOptions specSyncOpt, SpecSyncConfigurationLoader? configLoader = null)
        {
            configLoader ??= new SpecSyncConfigurationLoader();

            var configFilePath = specSyncOpt.GetConfigFilePath();
            var configFile = configFilePath ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");
            var config = configLoader.Load(
                configFile,
                configFilePath == null
                    ? SpecSyncConfigurationLoadingOptions.MergeWithDefaults
                    : SpecSyncConfigurationLoadingOptions.Exact);

            if (specSyncOpt.DisableStats)
                config.ToolSettings.DisableStats = true;
            config.ToolSettings.LicensePath = specSyncOpt.GetLicensePath() ?? config.ToolSettings.LicensePath;

            // Without a base folder option, the folder recorded by the loader for the
            // configuration file is used.
            config.BaseFolder = specSyncOpt.GetBaseFolder() ?? config.ConfigurationBaseFolder;

            // Verbose can raise the output level but never lowers a higher configured level.
            if (specSyncOpt.GetVerbose() && config.ToolSettings.OutputLevel < OutputLevel.VerboseLog)
                config.ToolSettings.OutputLevel = OutputLevel.VerboseLog;

            config.ToolSettings.DiagCategories = specSyncOpt.GetDiagCategories() ?? config.ToolSettings.DiagCategories;
            config.ToolSettings.LogFile = specSyncOpt.GetLogFile() ?? config.ToolSettings.LogFile;
            // Set earlier by PrintToolHeader, which RunAction calls before this command runs.
            config.ToolSettings.ReleaseDate = specSyncOpt.ReleaseDate;

            return config;
        }

        /// <summary>
        /// Loader for the version command that tolerates a missing configuration file.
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
                    // we need at least a dummy ADO project URL to initialize the Remote interface
                    config.Remote.ProjectUrl ??= "https://sample.ado/project";
                    // With no file, the current directory serves as the configuration folder.
                    config.ConfigurationBaseFolder = Directory.GetCurrentDirectory();
                }

            }
        }

        /// <summary>
        /// A bare request skips the license check, since RunAction has already printed the version
        /// number. Otherwise the configuration is loaded with the tolerant loader, so the check
        /// also runs where no configuration file exists.
        /// </summary>
        private static CommandResult PerformVersion(VersionOptions versionOpt)
        {
            if (versionOpt.BareOutput)
                return CommandResult.OK;

            var configLoader = new ConfigFileLoaderForLicenseCheck();
            var config = GetSpecSyncConfig(versionOpt, configLoader);

            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformLicenseCheck();
        }
    }
}
