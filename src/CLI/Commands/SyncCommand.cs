/*
 * Shared base for the push and pull commands, adding flags that turn off local feature-file
 * changes and force updates, ahead of the local test case processing options.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public abstract class SyncCommand : LocalTestCaseProcessingCommand
{
    public readonly FlagOption DisableLocalChanges = new("--disableLocalChanges",
                "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.");

    public readonly FlagOption Force = new("--force",
                "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.");

    protected SyncCommand(string name, string description) : base(name, description)
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        // Both flags are registered before the base class adds its options, and their getters
        // return bool? so an unspecified flag stays distinguishable.
        Add(DisableLocalChanges);
        Add(Force);
        base.AddCommandOptions(fileSystem);
    }

    public bool? GetDisableLocalChanges(CliContext context) => DisableLocalChanges.GetValueOrNull(context);
    public bool? GetForce(CliContext context) => Force.GetValueOrNull(context);
}
