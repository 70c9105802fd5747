/*
 * The upgrade command: rewrites the deprecated settings of a configuration file in their current
 * form (see SpecSyncConfigurationLoader.DeprecatedSettings), keeping every other setting and value.
 */
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    public class UpgradeConfigTask
    {
        private readonly ISpecSyncTracer _tracer;
        private readonly SpecSyncConfiguration _configuration;

        public UpgradeConfigTask(ISpecSyncTracer tracer, SpecSyncConfiguration configuration)
        {
            _tracer = tracer;
            _configuration = configuration;
        }

        /// <summary>
        /// A file that is already current is not written. A missing file or bad JSON is a
        /// SpecSyncConfigurationException naming the file.
        /// </summary>
        public CommandResult Execute(ConfigUpgradeContext context)
        {
            var configFilePath = SpecSyncConfigFileWriter.GetConfigFilePath(context.ConfigFilePath);
            if (!File.Exists(configFilePath))
                throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' was not found.");

            var configFileWriter = SpecSyncConfigFileWriter.LoadOrCreate(configFilePath, _configuration.Product);
            var changes = configFileWriter.UpgradeDeprecatedSettings();
            if (changes.Count == 0)
            {
                _tracer.Log($"The configuration file '{configFilePath}' is up to date, nothing to upgrade.", TraceHighlight.Valid);
                return CommandResult.Success;
            }

            _tracer.Log($"Upgrading the configuration file '{configFilePath}':");
            foreach (var (oldPath, newPath, dropped) in changes)
                _tracer.Log(dropped
                    ? $"  '{oldPath}' removed, '{newPath}' is already set"
                    : $"  '{oldPath}' changed to '{newPath}'");
            configFileWriter.Save();
            _tracer.Log("Configuration file upgraded.", TraceHighlight.Valid);
            return CommandResult.Success;
        }
    }
}
