/*
 * Arguments of the pull verb, adding only a create-only switch to the shared synchronisation
 * options.
 */
using CommandLine;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("pull", HelpText = "Pull changes from Azure DevOps server to the local repository. This by default includes creation of new scenarios from unlinked test cases (create) and changing scenarios of linked test cases (change).")]
    public class PullOptions : SyncOptions
    {
        /// <summary>
        /// GetCreateOnlyMode returns this flag unchanged, and this class applies no other effect of
        /// it.
        /// </summary>
        [Option(longName: "createOnly", Required = false, Default = false,
            HelpText = "If specified, the command will create new scenarios for the unlinked Test Cases only and the existing scenarios will not be modified. This setting automatically enables the 'enableCreatingScenariosForNewTestCases' pull setting.")]
        public bool CreateOnlyMode { get; set; }

        public bool GetCreateOnlyMode()
        {
            return CreateOnlyMode;
        }
    }
}
