/*
 * Options shared by the synchronising verbs, adding local-change suppression, tag and source file
 * filters and a force switch on top of ConnectOptions. The filter getters map their placeholder
 * defaults to null, meaning no filtering, and return any other text unchanged.
 */
using CommandLine;

namespace SpecSync.AzureDevOps.CLI.Options
{
    public abstract class SyncOptions : ConnectOptions
    {
        private const string ALL_SCENARIOS = "[not filtered by tags]";
        private const string NOT_FILTERED_BY_SOURCE_FILE = "[not filtered by source file]";

        /// <summary>
        /// Hidden from help. Its value is merged with DisableLocalChanges by
        /// GetDisableLocalChanges.
        /// </summary>
        [Option(longName: "buildServerMode", Required = false, Default = false, HelpText = "Obsolete, please use --disableLocalChanges instead", Hidden = true)]
        public bool BuildServerMode { get; set; }

        [Option(longName: "disableLocalChanges", Required = false, Default = false,
            HelpText = "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.")]
        public bool DisableLocalChanges { get; set; }

        [Option(longName: "tagFilter", Required = false, Default = ALL_SCENARIOS,
            HelpText = "A tag expression (https://links.example/tagexpressions) of scenarios that should be included in the current synchronization (e.g. '@current_sprint and @done').")]
        public string TagFilter { get; set; }

        [Option(longName: "sourceFileFilter", Required = false, Default = NOT_FILTERED_BY_SOURCE_FILE,
            HelpText = "An expression of source file patterns that should be included in the current synchronization (e.g. 'Folder1/**/*.feature').")]
        public string SourceFileFilter { get; set; }

        [Option(longName: "force", Required = false, Default = false,
            HelpText = "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.")]
        public bool Force { get; set; }

        /// <summary>
        /// Either switch disables local changes. Using the hidden one also prints a notice each
        /// time this is called.
        /// </summary>
        public bool GetDisableLocalChanges()
        {
            if (BuildServerMode)
                System.Console.WriteLine("The --buildServerMode setting is obsolete and going to be removed in a future version, please use --disableLocalChanges instead.");

            return BuildServerMode || DisableLocalChanges;
        }

        /// <summary>
        /// The expression is passed on unparsed and untrimmed. Only the exact placeholder means no
        /// filter, so an empty string is returned as empty rather than null.
        /// </summary>
        public string GetTagFilter()
        {
            if (TagFilter == ALL_SCENARIOS)
                return null;

            return TagFilter;
        }

        public string GetSourceFileFilter()
        {
            if (SourceFileFilter == NOT_FILTERED_BY_SOURCE_FILE)
                return null;

            return SourceFileFilter;
        }
    }
}
