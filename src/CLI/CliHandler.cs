/*
 * Maps each command-line verb to one synchronization engine operation. Each handler builds a
 * SpecSyncConfiguration, lets command options replace the values loaded from the config file,
 * applies free-form overrides, and then initializes an engine to run the operation. The config
 * builders form a chain: file loading, then connection options, then local filters, then sync
 * options. Each command therefore reads only the options its command type exposes, and a non-null
 * option value replaces the file value. The init and upgrade commands start from an empty
 * configuration instead of a file. A resolver subclass, registered into the engine's container,
 * adds NuGet signature verification to plugin loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoDi;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Signing;
using SpecSync.CLI.Commands;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.IO;
using SpecSync.Integration.Jira;
using SpecSync.Plugins;
using SpecSync.Projects;
using SpecSync.Synchronization;
using SpecSync.Tracing;

#nullable enable

namespace SpecSync.CLI
{
    /// <summary>
    /// Registers seven commands and builds a configuration for each of them before handing over to
    /// the synchronization engine.
    /// </summary>
    public class CliHandler : CliHandlerBase
    {
        /// <summary>
        /// Passes the tool description and the "specsync" command name to the base; all file access
        /// below goes through this FileSystem.
        /// </summary>
        public CliHandler(IFileSystem fileSystem) : base(fileSystem,
            "Synchronization tool for integrating BDD scenarios with Azure DevOps", "specsync")
        {
        }

        /// <summary>
        /// Yields one entry per verb, lazily; each entry pairs a command definition with the
        /// private method that performs it.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<ConsoleCommand> CreateCommands()
        {
            yield return ConfigureCommand(new InitCommand(), PerformInit);
            yield return ConfigureCommand(new UpgradeCommand(), PerformUpgrade);
            yield return ConfigureCommand(new PushCommand(), PerformPush);
            yield return ConfigureCommand(new PullCommand(), PerformPull);
            yield return ConfigureCommand(new PublishTestResultsCommand(), PerformPublishTestResults);
            yield return ConfigureCommand(new ReLinkCommand(), PerformReLink);
            yield return ConfigureCommand(new InfoCommand(), PerformInfo);
        }

        /// <summary>
        /// Rewrites legacy argument forms before parsing. Example: ["version","-b"] becomes
        /// ["--version"], ["version","--verbose"] becomes ["info","--verbose"], and ["help"]
        /// becomes ["--help"].
        /// </summary>
        protected override string[] GetCompatibilityArgs(string[] args)
        {
            // BAT: 'specsync version -b' ==> '--version'
            if (args.ElementAtOrDefault(0) == "version" &&
                (args.Contains("-b") || args.Contains("--bare")))
                return new[] { "--version" };

            if (args.ElementAtOrDefault(0) == "version")
            {
                // Changes the caller's array in place rather than copying it.
                args[0] = "info";
            }
            if (args.ElementAtOrDefault(0) == "help")
            {
                args[0] = "--help";
            }

            return args;
        }

        /// <summary>
        /// Container hook passed to the engine. It adds the product-specific services (nothing for
        /// Ado, the Jira service set for Jira) and then, for any product value, registers the
        /// signature-checking resolver as INuGetPluginResolver.
        /// </summary>
        internal void ConfigureContainerForProduct(IObjectContainer container, SpecSyncProduct product)
        {
            switch (product)
            {
                case SpecSyncProduct.Ado:
                    break;
                case SpecSyncProduct.Jira:
                    JiraServiceConfiguration.RegisterServices(container);
                    break;
            }
            container.RegisterTypeAs<NuGetPluginResolverWithSignatureCheck, INuGetPluginResolver>();
        }

        /// <summary>
        /// Every Perform method ends here. No extra container configuration is given;
        /// ConfigureContainerForProduct is the only setup hook.
        /// </summary>
        protected virtual ISynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
        {
            return SynchronizationEngine.Initialize(config, configureContainer: null, ConfigureContainerForProduct);
        }

        /// <summary>
        /// Does not load a config file. The project URL and target config path go into the
        /// initialize context, not into the configuration.
        /// </summary>
        private CommandResult PerformInit(InitCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetConsoleConfigForWizardCommands(command, cliContext);
            // Assigned directly, null included, because the fresh configuration has no file value
            // to keep.
            config.Remote.IgnoreCertificateErrorsForThumbprint = command.GetIgnoreCertificateErrorsForThumbprint(cliContext);
            var settings = new InitializeConfigContext
            {
                ProjectUrl = command.GetProjectUrl(cliContext),
                ConfigFilePath = command.GetConfigFilePath(cliContext)
            };

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformInitialize(settings);
        }

        /// <summary>
        /// Uses the same file-less configuration as init; only the path of the config to upgrade
        /// reaches the engine.
        /// </summary>
        private CommandResult PerformUpgrade(UpgradeCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetConsoleConfigForWizardCommands(command, cliContext);
            var settings = new ConfigUpgradeContext
            {
                ConfigFilePath = command.GetConfigFilePath(cliContext)
            };

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformUpgrade(settings);
        }

        /// <summary>
        /// Order of steps: dedicated options are applied while the config is built, and free-form
        /// overrides are applied after that, just before the engine starts.
        /// </summary>
        private CommandResult PerformPush(PushCommand pushCommand, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetPushConfig(pushCommand, cliContext);
            HandleConfigOverrides(config, pushCommand, cliContext);

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformPush();
        }

        private CommandResult PerformPull(PullCommand pullCommand, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetPullConfig(pullCommand, cliContext);
            HandleConfigOverrides(config, pullCommand, cliContext);

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformPull();
        }

        private CommandResult PerformPublishTestResults(PublishTestResultsCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetPublishTestResultsConfig(command, cliContext);
            HandleConfigOverrides(config, command, cliContext);
            
            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformPublishTestResults();
        }

        private CommandResult PerformReLink(ReLinkCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetReLinkConfig(command, cliContext);
            HandleConfigOverrides(config, command, cliContext);

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformReLink();
        }

        /// <summary>
        /// Always tracks the change, so PushPullOptions is added to LoadingOptions whenever the
        /// callback runs.
        /// </summary>
        private void HandleConfigOverrides(SpecSyncConfiguration config, SpecSyncCommand command, CliContext context)
        {
            HandleConfigUpdates(config, command.GetConfigOverrides(context), @"Overriding configuration settings", true);
        }

        /// <summary>
        /// Parsing and assignment are delegated to ConfigUtils, and a null override list is passed
        /// on as null. The callback only logs the applied settings, and only at Verbose output or
        /// above; when trackConfigOverride is set, it also ORs PushPullOptions into LoadingOptions.
        /// </summary>
        private void HandleConfigUpdates(SpecSyncConfiguration config, System.Collections.Generic.IEnumerable<string>? configOverrides, 
            string logMessage, bool trackConfigOverride = false)
        {
            ConfigUtils.OverrideConfigSettings(config, configOverrides?.ToArray(), FileSystem,
                appliedSettings =>
                {
                    if (config.ToolSettings.OutputLevel >= OutputLevel.Verbose)
                    {
                        // A one-off logger is built from the configuration, because in every
                        // caller this runs before any engine is initialized.
                        var logger = new SimpleSpecSyncLogger(FileSystem, config);
                        logger.LogVerbose(logMessage + @" with:" + Environment.NewLine + appliedSettings);
                    }
                    if (trackConfigOverride)
                        config.LoadingOptions |= SpecSyncConfigurationLoadingOptions.PushPullOptions;
                });            
        }

        /// <summary>
        /// Builds on the local filter layer and then adds the result sources, format, attached
        /// files and comments. The run name and the comments are written into the settings
        /// dictionaries only when given.
        /// </summary>
        private SpecSyncConfiguration GetPublishTestResultsConfig(PublishTestResultsCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetLocalTestCaseProcessingConfig(command, cliContext);

            config.PublishTestResults.TestResult.Sources = command.GetTestResultSources(cliContext) ?? config.PublishTestResults.TestResult.Sources;
            config.PublishTestResults.TestResult.ResultFormat = command.GetTestResultFormat(cliContext) ?? config.PublishTestResults.TestResult.ResultFormat;
            config.PublishTestResults.TestResult.AttachedFiles = command.GetAttachedFiles(cliContext) ?? config.PublishTestResults.TestResult.AttachedFiles;
            config.PublishTestResults.TestRunSettings.SetIfNotNull("name", command.GetRunName(cliContext));
            config.PublishTestResults.TestRunSettings.SetIfNotNull("comment", command.GetRunComment(cliContext));
            config.PublishTestResults.TestResultSettings.SetIfNotNull("comment", command.GetTestResultComment(cliContext));

            // Not tracked, so LoadingOptions stays unchanged. PerformPublishTestResults applies
            // its overrides after these custom settings.
            HandleConfigUpdates(config, command.GetCustomConfigSettings(cliContext), @"Updating configuration settings");

            return config;
        }

        /// <summary>
        /// Starts from the connection layer and skips the local filters; the clone operation id and
        /// the clones file fall back to the file values.
        /// </summary>
        private SpecSyncConfiguration GetReLinkConfig(ReLinkCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetConnectConfig(command, cliContext);

            config.ReLink.CloneOpId = command.GetCloneOpId(cliContext) ?? config.ReLink.CloneOpId;
            config.ReLink.WorkItemClonesFile = command.GetWorkItemClonesFile(cliContext) ?? config.ReLink.WorkItemClonesFile;

            return config;
        }

        private SpecSyncConfiguration GetPullConfig(PullCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetSyncConfig(command, cliContext);

            // Create-only mode allows new local test cases to be created but stops existing ones
            // from being changed. When the option is absent or false, both pull flags keep their
            // file values.
            if (command.GetCreateOnlyMode(cliContext) ?? false)
            {
                config.Synchronization.Pull.EnableCreatingNewLocalTestCases = true;
                config.Synchronization.Pull.EnableChangingExistingLocalTestCases = false;
            }

            return config;
        }

        private SpecSyncConfiguration GetPushConfig(PushCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetSyncConfig(command, cliContext);

            // Negation is lifted over bool?, so a missing option stays null and keeps the file
            // value. Example: link-only set to true gives EnableUpdatingExistingTestCases = false.
            config.Synchronization.EnableUpdatingExistingTestCases = !command.GetLinkOnlyMode(cliContext) ?? config.Synchronization.EnableUpdatingExistingTestCases;

            return config;
        }

        /// <summary>
        /// Layer shared by push and pull: blocking of local changes and forced updates.
        /// </summary>
        private SpecSyncConfiguration GetSyncConfig(SyncCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetLocalTestCaseProcessingConfig(command, cliContext);
            
            config.Synchronization.DisableLocalChanges = command.GetDisableLocalChanges(cliContext) ?? config.Synchronization.DisableLocalChanges;
            config.ToolSettings.ForceUpdate = command.GetForce(cliContext) ?? config.ToolSettings.ForceUpdate;
            
            return config;
        }

        /// <summary>
        /// Layer for commands that read local test cases: the test-case filter and the source-file
        /// filter.
        /// </summary>
        private SpecSyncConfiguration GetLocalTestCaseProcessingConfig(LocalTestCaseProcessingCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetConnectConfig(command, cliContext);
            config.ToolSettings.LocalTestCaseFilter = command.GetFilter(cliContext) ?? config.ToolSettings.LocalTestCaseFilter;
            config.ToolSettings.SourceFileFilter = command.GetSourceFileFilter(cliContext) ?? config.ToolSettings.SourceFileFilter;
            return config;
        }

        /// <summary>
        /// Connection layer over the file config: credentials, the certificate thumbprint exception
        /// and dry-run.
        /// </summary>
        private SpecSyncConfiguration GetConnectConfig(ConnectCommand command, CliContext cliContext)
        {
            SpecSyncConfiguration config = GetSpecSyncConfig(command, cliContext);
            config.Remote.User = command.GetUser(cliContext) ?? config.Remote.User;
            config.Remote.Password = command.GetPassword(cliContext) ?? config.Remote.Password;
            config.Remote.IgnoreCertificateErrorsForThumbprint = command.GetIgnoreCertificateErrorsForThumbprint(cliContext) ?? config.Remote.IgnoreCertificateErrorsForThumbprint;
            config.ToolSettings.DryRun = command.GetDryRun(cliContext) ?? config.ToolSettings.DryRun;
            return config;
        }

        /// <summary>
        /// Always returns Jira; UpdateConfigWithConsoleOptions copies this value into every
        /// configuration it builds.
        /// </summary>
        internal SpecSyncProduct GetProduct()
        {
            return SpecSyncProduct.Jira;
        }

        /// <summary>
        /// Applies the options every console command has, on both file-based and wizard
        /// configurations.
        /// </summary>
        private void UpdateConfigWithConsoleOptions(SpecSyncConfiguration config, ConsoleCommand command, CliContext context)
        {
            config.ToolSettings.DiagCategories = command.GetDiagCategories(context) ?? config.ToolSettings.DiagCategories;
            // Timing diagnostics alone do not turn on verbose output
            bool includesVerboseDiagCategories = config.ToolSettings.DiagCategories != null &&
                config.ToolSettings.DiagCategories
                    .Any(c => !c.Equals("Timing", StringComparison.InvariantCultureIgnoreCase));
            // The output level is only ever raised. Example: categories ["Timing"] leave it as it
            // is, while ["Timing","Plugin"] or the verbose flag lift it to Verbose if it is lower.
            if (includesVerboseDiagCategories ||
                command.GetVerbose(context))
            {
                if (config.ToolSettings.OutputLevel < OutputLevel.Verbose)
                    config.ToolSettings.OutputLevel = OutputLevel.Verbose;
            }
            config.ToolSettings.TreatWarningsAsErrors = command.GetTreatWarningsAsErrors(context) ?? config.ToolSettings.TreatWarningsAsErrors;
            config.ToolSettings.ForceExitCode = command.GetForceExitCode(context) ?? config.ToolSettings.ForceExitCode;
            // Hands the resolved value, taken from the file or the option, back to the command.
            command.SetGlobalForceExitCode(config.ToolSettings.ForceExitCode);
            config.Product = GetProduct();
        }

        /// <summary>
        /// The license check gets a loader that handles a missing config file itself; every other
        /// caller gets the standard loader.
        /// </summary>
        protected virtual ISpecSyncConfigurationLoader CreateConfigurationLoader(bool forLicenseCheck = false)
        {
            var fileSystemActions = new SpecSyncFileSystemActions(FileSystem);
            return forLicenseCheck
                ? new ConfigFileLoaderForLicenseCheck(fileSystemActions, FileSystem)
                : new SpecSyncConfigurationLoader(fileSystemActions);
        }

        /// <summary>
        /// Base layer for every file-based command. A caller may supply its own loader, as
        /// PerformInfo does.
        /// </summary>
        private SpecSyncConfiguration GetSpecSyncConfig(SpecSyncCommand command, CliContext cliContext, ISpecSyncConfigurationLoader? configLoader = null)
        {
            configLoader ??= CreateConfigurationLoader();

            string? explicitConfigFilePath = command.GetConfigFilePath(cliContext);
            // Default location is specsync.json in the current directory.
            string configFilePath = explicitConfigFilePath ?? Path.Combine(FileSystem.Directory.GetCurrentDirectory(), "specsync.json");

            // load config from base folder unless an explicit config path was provided
            var loadingOptions = explicitConfigFilePath == null
                ? SpecSyncConfigurationLoadingOptions.BaseFolderIsConfigFolder
                : SpecSyncConfigurationLoadingOptions.NoConfigDiscovery;
            SpecSyncConfiguration config = configLoader.Load(configFilePath, loadingOptions);

            // Options are checked after loading, so their warnings go into the Warnings list of
            // the loaded configuration.
            command.CheckOptions(config.Warnings, cliContext);

            config.ToolSettings.DisableStats = command.GetDisableStats(cliContext) ?? config.ToolSettings.DisableStats;
            config.ToolSettings.LicensePath = command.GetLicensePath(cliContext) ?? config.ToolSettings.LicensePath;
            config.ToolSettings.License = command.GetLicenseKey(cliContext) ?? config.ToolSettings.License;
            config.ToolSettings.LogFile = command.GetLogFile(cliContext) ?? config.ToolSettings.LogFile;

            // The telemetry base folder comes from the loaded configuration, which is known only
            // after Load.
            Telemetry.TelemetryService.ClientIdProvider.SetBaseFolder(config.ConfigurationBaseFolder);
            UpdateConfigWithConsoleOptions(config, command, cliContext);

            return config;
        }

        /// <summary>
        /// Configuration for init and upgrade: no file is read, the current directory becomes the
        /// base folder, and only the console-wide options are applied.
        /// </summary>
        private SpecSyncConfiguration GetConsoleConfigForWizardCommands(ConsoleCommand command, CliContext cliContext)
        {
            var baseFolder = FileSystem.Directory.GetCurrentDirectory();
            var config = new SpecSyncConfiguration { BaseFolder = baseFolder };
            Telemetry.TelemetryService.ClientIdProvider.SetBaseFolder(baseFolder);

            command.CheckOptions(config.Warnings, cliContext);

            UpdateConfigWithConsoleOptions(config, command, cliContext);

            return config;
        }

        /// <summary>
        /// Runs the license check with the license-check loader, so a config file is read if one
        /// exists and defaults are used if it does not.
        /// </summary>
        private CommandResult PerformInfo(InfoCommand command, CliContext cliContext)
        {
            var configLoader = CreateConfigurationLoader(true);
            SpecSyncConfiguration config = GetSpecSyncConfig(command, cliContext, configLoader);
            HandleConfigOverrides(config, command, cliContext);

            ISynchronizationEngine engine = InitializeSynchronizationEngine(config);
            return engine.PerformLicenseCheck();
        }

        /// <summary>
        /// When the config file is absent, fills in a placeholder project URL (only if none is
        /// set), the current directory as base folder, and a Jira configuration using
        /// JiraTcmSolution.SpecFlowPlusLink, instead of loading anything.
        /// </summary>
        private class ConfigFileLoaderForLicenseCheck : SpecSyncConfigurationLoader
        {
            private readonly IFileSystem _fileSystem;

            public ConfigFileLoaderForLicenseCheck(IFileSystemActions fileSystemActions, IFileSystem fileSystem) : base(fileSystemActions)
            {
                _fileSystem = fileSystem;
            }


            public override void LoadSingle(string configFilePath, SpecSyncConfiguration config)
            {
                // An existing file is loaded exactly as the standard loader would load it.
                if (FileSystemActions.FileExists(configFilePath))
                {
                    base.LoadSingle(configFilePath, config);
                }
                else
                {
                    // Keeps any project URL that is already set.
                    config.Remote.ProjectUrl ??= "https://sample.ado/project";
                    config.ConfigurationBaseFolder = _fileSystem.Directory.GetCurrentDirectory();

                    config.Jira = new JiraConfiguration { TcmSolution = JiraTcmSolution.SpecFlowPlusLink };
                }
            }
        }
    }

    /// <summary>
    /// Plugin resolver that verifies a package's NuGet signature before reporting any signer
    /// thumbprint.
    /// </summary>
    public class NuGetPluginResolverWithSignatureCheck : NuGetPluginResolver
    {
        public NuGetPluginResolverWithSignatureCheck(ISpecSyncTracer tracer, ISpecSyncSettings settings, IConsole console, IFileSystem fileSystem) : base(tracer, settings, console, fileSystem)
        {
        }

        /// <summary>
        /// Returns null for an unsigned package, a failed verification, a non-author signature or a
        /// missing certificate; otherwise it returns the author certificate's thumbprint.
        /// </summary>
        protected override async Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader)
        {
            var signature = await packageReader.GetPrimarySignatureAsync(CancellationToken.None);
            if (signature == null)
                return null;

            var verificationResult = await VerifySignature(packageReader);
            var issues = verificationResult.Results.SelectMany(p => p.Issues).ToArray();

            // Issues are printed when Plugin diagnostics are on or verification failed: as verbose
            // output on failure, and as Plugin diagnostics otherwise.
            if (_tracer.IsDiagCategoryEnabled("Plugin") || !verificationResult.IsValid)
            {
                foreach (SignatureLog issue in issues)
                {
                    string message = $"{issue.Level}: {issue.Message} ({issue.Code})";
                    if (!verificationResult.IsValid)
                        _tracer.LogVerbose(message);
                    else
                        _tracer.LogDiag("Plugin", message);
                }
            }

            if (!verificationResult.IsValid)
            {
                // Only Error-level issues go into the warning text; all issues were written to the
                // log above.
                _tracer.TraceWarning(WarningCode.SignatureCheckFailed,
                    $"The NuGet package signature cannot be validated. Errors: " +
                    string.Join(", ", issues.Where(i => i.Level == NuGet.Common.LogLevel.Error).Select(i => i.Message)));
                return null;
            }

            _tracer.LogVerbose($"The NuGet package has a valid {signature.Type} signature, " + 
                               $"issued by {signature.SignerInfo.Certificate?.Subject}.");

            // A valid signature of any other type is logged above but yields no thumbprint.
            if (signature.Type != SignatureType.Author)
                return null;

            return signature.SignerInfo.Certificate?.Thumbprint;
        }

        /// <summary>
        /// Checks package integrity, the client allow list and certificate trust, using NuGet
        /// settings loaded from the packages folder.
        /// </summary>
        private async Task<VerifySignaturesResult> VerifySignature(PackageReaderBase packageReader)
        {
            var settings = Settings.LoadDefaultSettings(_packagesFolder, configFileName: null,
                machineWideSettings: null);

            var clientPolicyContext = ClientPolicyContext.GetClientPolicy(settings, _packageLogger);
            // Allow-list entries that permit an untrusted root become fingerprint/algorithm pairs
            // for the trust provider; the result is null when there is no allow list.
            var trustedSignerAllowUntrustedRootList = clientPolicyContext.AllowList
                ?.Where(c => c.AllowUntrustedRoot)
                .Select(c => new KeyValuePair<string, HashAlgorithmName>(c.Fingerprint,
                    c.FingerprintAlgorithm));
            // The allow-list check is strict only when the client policy is Require.
            var verificationProviders = new List<ISignatureVerificationProvider>
            {
                new IntegrityVerificationProvider(),
                new AllowListVerificationProvider(
                    clientPolicyContext.AllowList,
                    clientPolicyContext.Policy == SignatureValidationMode.Require,
                    "The client allow list is empty",
                    "There is no matching client certificate"),
                new SignatureTrustAndValidityVerificationProvider(trustedSignerAllowUntrustedRootList),
            };

            var verifier = new PackageSignatureVerifier(verificationProviders);
            // Uses the same default policy as NuGet's verify command.
            var verifierSettings = SignedPackageVerifierSettings.GetVerifyCommandDefaultPolicy(null);

            return await verifier.VerifySignaturesAsync(packageReader, verifierSettings, CancellationToken.None, default);
        }
    }
}
