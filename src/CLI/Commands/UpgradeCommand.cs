/*
 * Defines the configuration upgrade command, with a single --config/-c option naming the
 * configuration file or its folder.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class UpgradeCommand : ConsoleCommand
{
    public readonly PathOption ConfigFilePath = new PathOption(
                "--config",
                "The full path or the folder of the configuration file to process.", "CONFIG_FILE", "-c",
                defaultValueDescriptor: "'specsync.json' file in the current folder");

    public UpgradeCommand() : base("upgrade", "Upgrades SpecSync configuration")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(ConfigFilePath);
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Returns the value as given, without resolving it to a full path.
    /// </summary>
    public string? GetConfigFilePath(CliContext context) => ConfigFilePath.GetValueOrDefault(context);
}
