/*
 * Declares the "push" verb's command-line options: the examples shown in its usage help and a flag
 * that limits the run to linking. It inherits the sync-related switches from SyncOptions. The
 * parser fills the properties, and callers read the flag through GetLinkOnlyMode.
 */
using CommandLine;
using CommandLine.Text;
using SpecSync.Synchronizer;
using System.Collections.Generic;
// ReSharper disable StringLiteralTypo

namespace SpecSync.CLI.Options
{
    [Verb("push", HelpText = "Push changes of the scenarios on the local repository to the Azure DevOps server. This by default includes linking of new scenarios to new test cases (link) and updating test cases of linked scenarios (update).")]
    public class PushOptions : SyncOptions
    {
        /// <summary>
        /// The help builder lists each Example yielded here under the given alias and renders the
        /// attached options instance as a sample command line.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example(
                    "Synchronize local changes to Azure DevOps ('specsync.json' config file is in the current folder)",
                    new PushOptions());

                // Path.Combine uses the platform's directory separator, so the sample path matches
                // the operating system the help is shown on.
                yield return new Example(
                    "Synchronize local changes to Azure DevOps with custom config file",
                    new PushOptions() { ConfigFilePath = System.IO.Path.Combine("MyProject.Specs", "specsync-group-a.json") });

                // An explicit config path plus DisableLocalChanges: runs without writing to
                // feature files.
                yield return new Example(
                    "Synchronize local changes to Azure DevOps on build server",
                    new PushOptions()
                    {
                        ConfigFilePath = "specsync.json",
                        DisableLocalChanges = true,
                    });
            }
        }

        [Option(
            "linkOnly",
            Required = false,
            Default = false,
            HelpText = "If specified, the command will link new scenarios to new Test Cases only and the existing Test Cases will not be updated.")]
        public bool LinkOnlyMode { get; set; }

        /// <summary>
        /// Returns the flag unchanged, because a bool option has no placeholder default to
        /// translate.
        /// </summary>
        public bool GetLinkOnlyMode()
        {
            return LinkOnlyMode;
        }
    }
}
