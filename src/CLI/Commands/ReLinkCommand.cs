/*
 * Defines the re-link command, which adds an optional clone operation id and an optional CSV file
 * of extra work item clones to the connection options.
 */
using SpecSync.CLI.Commands;
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class ReLinkCommand : ConnectCommand
{
    public readonly ConsoleOption<int> CloneOpId = new("--cloneOpId",
                "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.", "CLONE_OP_ID",
                defaultValueDescriptor: "detect from Test Cases");

    public readonly PathOption WorkItemClonesFile = new("--workItemClonesFile",
                "A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.", "CSV_FILE",
                defaultValueDescriptor: "no additional Work Item clones provided");

    public ReLinkCommand()
        : base("re-link", "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(CloneOpId);
        Add(WorkItemClonesFile);

        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// The lambda lifts the int to int?, so the result type is nullable and its default is null
    /// rather than 0.
    /// </summary>
    public int? GetCloneOpId(CliContext context) => CloneOpId.GetValueOrDefault(context, i => (int?)i);

    /// <summary>
    /// Returns the CSV path as a full path, or the default when the option is omitted.
    /// </summary>
    public string? GetWorkItemClonesFile(CliContext context) => WorkItemClonesFile.GetValueFullPathOrDefault(context);
}
