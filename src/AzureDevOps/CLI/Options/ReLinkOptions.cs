/*
 * Arguments of the re-link verb: an optional clone operation ID and an optional CSV file of extra
 * work item clones. Both default to placeholders that the getters map to null, meaning detect the
 * operation from Test Cases, or add no extra clones.
 */
using CommandLine;
using System.IO;
using SpecSync.AzureDevOps.Configuration;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("re-link", HelpText = "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")]
    public class ReLinkOptions : ConnectOptions
    {
        public const string DETECT_FROM_TEST_CASES = "[detect from Test Cases]";
        public const string NO_ADDITIONAL_CLONES = "[no additional Work Item clones provided]";

        [Option(longName: "cloneOpId", Required = false, Default = DETECT_FROM_TEST_CASES,
            HelpText = "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.")]
        public string CloneOpId { get; set; }

        [Option(longName: "workItemClonesFile", Required = false, Default = NO_ADDITIONAL_CLONES,
            HelpText = "A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.")]
        public string WorkItemClonesFile { get; set; }

        /// <summary>
        /// A placeholder or blank value gives null and '11' gives 11. Non-numeric text throws a
        /// configuration error instead of being ignored.
        /// </summary>
        public int? GetCloneOpId()
        {
            if (CloneOpId == DETECT_FROM_TEST_CASES || string.IsNullOrWhiteSpace(CloneOpId))
            {
                return null; // detect from Test Cases
            }

            if (!int.TryParse(CloneOpId, out var cloneOpId))
                throw new SpecSyncConfigurationException($"Invalid Clone Operation Id '{CloneOpId}'. Clone Operation Id must be a number.");

            return cloneOpId;
        }

        /// <summary>
        /// A given path is made absolute against the current directory; the file is neither opened
        /// nor checked here.
        /// </summary>
        public string GetWorkItemClonesFile()
        {
            if (WorkItemClonesFile == NO_ADDITIONAL_CLONES)
                return null;

            return Path.GetFullPath(WorkItemClonesFile);
        }
    }
}
