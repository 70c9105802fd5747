/*
 * Arguments of the push verb: the shared sync options plus a link-only switch, with help examples.
 * GetLinkOnlyMode returns the switch exactly as parsed.
 */
using System.Collections.Generic;
using System.IO;
using CommandLine;
using CommandLine.Text;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("push", HelpText = "Push changes of the scenarios on the local repository to the Azure DevOps server. This by default includes linking of new scenarios to new test cases (link) and updating test cases of linked scenarios (update).")]
    public class PushOptions : SyncOptions
    {
        [Option(longName: "linkOnly", Required = false, Default = false,
            HelpText = "If specified, the command will link new scenarios to new Test Cases only and the existing Test Cases will not be updated.")]
        public bool LinkOnlyMode { get; set; }

        /// <summary>
        /// Help usage examples. The first uses all defaults, and the second builds its config path
        /// with Path.Combine so the separator suits the running platform. The third sets an
        /// explicit config file and DisableLocalChanges for a build server.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Synchronize local changes to Azure DevOps ('specsync.json' config file is in the current folder)", new PushOptions());

                yield return new Example("Synchronize local changes to Azure DevOps with custom config file", new PushOptions
                {
                    ConfigFilePath = Path.Combine("MyProject.Specs", "specsync-group-a.json")
                });

                yield return new Example("Synchronize local changes to Azure DevOps on build server", new PushOptions
                {
                    ConfigFilePath = "specsync.json",
                    DisableLocalChanges = true
                });
            }
        }

        public bool GetLinkOnlyMode()
        {
            return LinkOnlyMode;
        }
    }
}
