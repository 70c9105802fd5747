/*
 * Declares the "re-link" verb's options and turns their raw text into the values the re-link run
 * needs. Both string options default to bracketed placeholder texts, so the help shows what
 * happens when they are omitted. The getters map a placeholder back to null, meaning "not given",
 * and otherwise parse the id or resolve the path.
 */
using CommandLine;
using SpecSync.Configuration;

namespace SpecSync.CLI.Options
{
    [Verb("re-link", HelpText = "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")]
    public class ReLinkOptions : ConnectOptions
    {
        /// <summary>
        /// Placeholder compared by value in GetCloneOpId, so it must stay identical to the option's
        /// Default.
        /// </summary>
        public const string DETECT_FROM_TEST_CASES = "[detect from Test Cases]";
        public const string NO_ADDITIONAL_CLONES = "[no additional Work Item clones provided]";

        [Option(
            "cloneOpId",
            Required = false,
            Default = DETECT_FROM_TEST_CASES,
            HelpText = "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.")]
        public string? CloneOpId
        { 
            get;
            set;
        }

        [Option(
            "workItemClonesFile",
            Required = false,
            Default = NO_ADDITIONAL_CLONES,
            HelpText = "A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.")]
        public string? WorkItemClonesFile
        {
            get;
            set;
        }

        /// <summary>
        /// Example: "11" returns 11. The placeholder, "" or whitespace return null, leaving the id
        /// to be detected. "abc" fails int.TryParse and throws a configuration exception with
        /// InvalidCloneOpId.
        /// </summary>
        public int? GetCloneOpId()
        {
            if (CloneOpId == DETECT_FROM_TEST_CASES || string.IsNullOrWhiteSpace(CloneOpId))
            {
                return null;
            }

            if (!int.TryParse(CloneOpId, out var cloneOpId))
            {
                throw new SpecSyncConfigurationException(ConfigErrorCode.InvalidCloneOpId, $"Invalid Clone Operation Id '{CloneOpId}'. Clone Operation Id must be a number.");
            }

            return cloneOpId;
        }

        public string? GetWorkItemClonesFile()
        {
            if (WorkItemClonesFile == NO_ADDITIONAL_CLONES)
                return null;

            // A relative path is resolved against the process's current working directory.
            return System.IO.Path.GetFullPath(WorkItemClonesFile!);
        }
    }
}
