/*
 * Defines the push command, which adds a link-only flag to the shared sync options.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class PushCommand : SyncCommand
{
    public readonly FlagOption LinkOnlyMode = new("--linkOnly",
                "If specified, the command will link new scenarios to new Test Cases only and the existing Test Cases will not be updated.");

    public PushCommand() : base("push", "Push changes of the scenarios on the local repository to the Azure DevOps server. This by default includes linking of new scenarios to new test cases (link) and updating test cases of linked scenarios (update).")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(LinkOnlyMode);
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Nullable like the other flag getters, so the caller decides what an absent flag means.
    /// </summary>
    public bool? GetLinkOnlyMode(CliContext context) => LinkOnlyMode.GetValueOrNull(context);
}
