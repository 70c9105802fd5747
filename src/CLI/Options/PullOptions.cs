/*
 * Options for the pull verb. Its create-only switch is turned by the configuration builder into
 * enabling creation of new scenarios and disabling changes to existing ones.
 */
using CommandLine;

namespace SpecSync.CLI.Options
{
    [Verb("pull", HelpText = "Pull changes from Azure DevOps server to the local repository. This by default includes creation of new scenarios from unlinked test cases (create) and changing scenarios of linked test cases (change).")]
    public class PullOptions : SyncOptions
    {
        [Option("createOnly", Required = false, Default = false, HelpText = "If specified, the command will create new scenarios for the unlinked Test Cases only and the existing scenarios will not be modified. This setting automatically enables the 'enableCreatingScenariosForNewTestCases' pull setting.")]
        public bool CreateOnlyMode { get; set; }

        public bool GetCreateOnlyMode()
        {
            return CreateOnlyMode;
        }
    }
}
