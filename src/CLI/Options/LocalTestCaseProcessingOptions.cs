/*
 * Adds the local scenario filter and source-file filter options on top of the connection options.
 * --tagFilter is kept as a second name for --filter.
 */
using CommandLine;
using SpecSync.Configuration;

namespace SpecSync.CLI.Options
{
    public abstract class LocalTestCaseProcessingOptions : ConnectOptions
    {
        private const string NOT_FILTERED = "[not filtered]";
        private const string NOT_FILTERED_BY_SOURCE_FILE = "[not filtered by source file]";

        [Option("filter", Required = false, Default = NOT_FILTERED, HelpText = "A local test case condition (https://links.example/specsync-conditions) of scenarios that should be included in the current operation (e.g. '@current_sprint and @done' or '$name = \"My scenario\"').")]
        public string Filter { get; set; }

        [Option("tagFilter", Required = false, Default = NOT_FILTERED, HelpText = "An alias for --filter for backwards compatibility.")]
        public string TagFilter { get; set; }

        [Option("sourceFileFilter", Required = false, Default = NOT_FILTERED_BY_SOURCE_FILE, HelpText = "An expression of source file patterns that should be included in the current operation (e.g. 'Folder1/**/*.feature').")]
        public string SourceFileFilter { get; set; }

        public string GetFilter()
        {
            if (TagFilter != NOT_FILTERED && Filter != NOT_FILTERED)
                throw new SpecSyncConfigurationException(ConfigErrorCode.FilterOptionObsolete, "The options --tagFilter and --filter cannot be used together. Please use only one of them.");
            if (Filter != NOT_FILTERED) 
                return Filter;
            if (TagFilter != NOT_FILTERED) 
                return TagFilter;

            return null;
        }

        public string GetSourceFileFilter()
        {
            // Null here means the configuration's own source file filter is kept.
            return SourceFileFilter == NOT_FILTERED_BY_SOURCE_FILE ? null : SourceFileFilter;
        }
    }
}
