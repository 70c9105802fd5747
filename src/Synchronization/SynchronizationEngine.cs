/*
 * The engine behind the commands: Initialize builds the BoDi container for one run (configuration,
 * settings, tracer, file system, console and the product's services), and each Perform method
 * resolves the task of its command, runs it and turns the warnings and errors it traced into the
 * command result.
 */
using BoDi;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Plugins;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tasks;
using SpecSync.Telemetry;
using SpecSync.Tracing;

namespace SpecSync.Synchronization
{
    public interface ISynchronizationEngine
    {
        CommandResult PerformInitialize(InitializeConfigContext context);
        CommandResult PerformUpgrade(ConfigUpgradeContext context);
        CommandResult PerformPush();
        CommandResult PerformPull();
        CommandResult PerformPublishTestResults();
        CommandResult PerformReLink();
        CommandResult PerformLicenseCheck();
    }

    /// <summary>
    /// The product hook that the command line hands to the engine, kept in the container so that
    /// the init wizard can build a container of its own for the connection check.
    /// </summary>
    public class ProductContainerConfigurator
    {
        public ProductContainerConfigurator(Action<IObjectContainer, SpecSyncProduct> configure)
        {
            Configure = configure;
        }

        public Action<IObjectContainer, SpecSyncProduct> Configure { get; }
    }

    public class SynchronizationEngine : ISynchronizationEngine
    {
        public SynchronizationEngine(IObjectContainer container)
        {
            Container = container;
        }

        public IObjectContainer Container { get; }

        /// <summary>
        /// The product hook runs after the common services are registered; configureContainer runs
        /// last, so it can replace any of them.
        /// </summary>
        public static SynchronizationEngine Initialize(SpecSyncConfiguration config, Action<IObjectContainer>? configureContainer,
            Action<IObjectContainer, SpecSyncProduct> configureContainerForProduct)
        {
            var container = new SpecSyncObjectContainer("synchronization");
            var syncSettings = new SyncSettings { Product = config.Product, Configuration = config };
            var listener = new ConsoleTraceListener(null);
            container.RegisterInstanceAs(config);
            container.RegisterInstanceAs(syncSettings);
            container.RegisterInstanceAs<ISyncSettings>(syncSettings);
            container.RegisterInstanceAs<ISpecSyncSettings>(syncSettings);
            container.RegisterInstanceAs<ITraceListener>(listener);
            container.RegisterInstanceAs(new TaskTimer());
            container.RegisterInstanceAs<IFileSystem>(FileSystem.Instance);
            container.RegisterTypeAs<SpecSyncFileSystemActions, IFileSystemActions>();
            container.RegisterTypeAs<SpecSyncTracer, ISpecSyncTracer>();
            container.RegisterTypeAs<InteractiveConsole, IConsole>();
            container.RegisterTypeAs<ConsolePasswordHelper, IPasswordHelper>();
            container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();
            container.RegisterInstanceAs(new ProductContainerConfigurator(configureContainerForProduct));
            configureContainerForProduct(container, config.Product);
            configureContainer?.Invoke(container);
            return new SynchronizationEngine(container);
        }

        public CommandResult PerformInitialize(InitializeConfigContext context) =>
            Run("init", () => Container.Resolve<InitializeConfigTask>().Execute(context));

        public CommandResult PerformUpgrade(ConfigUpgradeContext context) =>
            Run("upgrade", () => Container.Resolve<UpgradeConfigTask>().Execute(context));

        public CommandResult PerformPush() => Run("push", () => Container.Resolve<PushTask>().Execute());

        public CommandResult PerformPull() => Run("pull", () => Container.Resolve<PullTask>().Execute());

        public CommandResult PerformPublishTestResults() =>
            Run("publish-test-results", () => Container.Resolve<PublishTestResultsTask>().Execute());

        public CommandResult PerformReLink() => Run("re-link", () => Container.Resolve<ReLinkTask>().Execute());

        public CommandResult PerformLicenseCheck() => Run("info", () => Container.Resolve<LicenseCheckTask>().Execute());

        /// <summary>
        /// Prints the configuration warnings and loads the plugins first (a plugin that cannot be
        /// loaded ends the command with Error, before its task runs). A traced error makes the result Error; a
        /// warning makes it Warning, or Error with treatWarningsAsErrors.
        /// </summary>
        private CommandResult Run(string commandName, Func<CommandResult> operation)
        {
            var config = Container.Resolve<SpecSyncConfiguration>();
            var tracer = Container.Resolve<ISpecSyncTracer>();
            foreach (var warning in config.Warnings)
                tracer.TraceWarning(WarningCode.ConfigurationWarning, warning.Message);

            var result = CommandResult.Error;
            if (Container.Resolve<PluginLoader>().LoadPlugins())
            {
                tracer.LogDiag("Timing", $"{commandName}: task started");
                result = operation();
                tracer.LogDiag("Timing", $"{commandName}: task finished");
            }
            if (result == CommandResult.Success && tracer.ErrorCount > 0)
                result = CommandResult.Error;
            if (result == CommandResult.Success && tracer.WarningCount > 0)
                result = CommandResult.Warning;
            if (result == CommandResult.Warning && config.ToolSettings.TreatWarningsAsErrors)
                result = CommandResult.Error;

            TelemetryService.Instance.TrackCommand(commandName, result, config.ToolSettings.DisableStats);
            return result;
        }
    }
}
