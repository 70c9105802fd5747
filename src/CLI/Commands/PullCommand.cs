/*
 * Defines the pull command, which adds a create-only flag on top of the shared sync options.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class PullCommand : SyncCommand
{
    /// <summary>
    /// Registered before the base options in AddCommandOptions and read back through
    /// GetCreateOnlyMode.
    /// </summary>
    public readonly FlagOption CreateOnlyMode = new("--createOnly",
                "If specified, the command will create new scenarios for the unlinked Test Cases only and the existing scenarios will not be modified. This setting automatically enables the 'enableCreatingNewLocalTestCases' pull setting.");

    public PullCommand() : base("pull", "Pull changes from Azure DevOps server to the local repository. This by default includes creation of new scenarios from unlinked test cases (create) and changing scenarios of linked test cases (change).")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(CreateOnlyMode);
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Returns bool? rather than bool; GetValueOrNull decides how an absent flag is reported.
    /// </summary>
    public bool? GetCreateOnlyMode(CliContext context) => CreateOnlyMode.GetValueOrNull(context);
}
