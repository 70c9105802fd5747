/*
 * The init command: runs the configuration wizard (SpecSync.CLI.ConfigInitializer) on the engine's
 * console, for the engine's product, with the product hook the command line handed to the engine
 * and the certificate thumbprint the command line trusts.
 */
using SpecSync.CLI;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    public class InitializeConfigTask
    {
        private readonly IConsole _console;
        private readonly SpecSyncConfiguration _configuration;
        private readonly ProductContainerConfigurator _productContainerConfigurator;

        public InitializeConfigTask(IConsole console, SpecSyncConfiguration configuration, ProductContainerConfigurator productContainerConfigurator)
        {
            _console = console;
            _configuration = configuration;
            _productContainerConfigurator = productContainerConfigurator;
        }

        /// <summary>
        /// A cancelled wizard has said so ("Cancelled.") and written nothing; the command still
        /// ends with Success.
        /// </summary>
        public CommandResult Execute(InitializeConfigContext context)
        {
            context.ConfigFilePath = SpecSyncConfigFileWriter.GetConfigFilePath(context.ConfigFilePath);
            new ConfigInitializer(_console, _configuration.Product, _productContainerConfigurator.Configure)
                { IgnoreCertificateErrorsForThumbprint = _configuration.Remote.IgnoreCertificateErrorsForThumbprint }.Init(context);
            return CommandResult.Success;
        }
    }
}
