/*
 * Parses the arguments of the init verb. Its defaults are bracketed placeholder strings that also
 * show in help, and the getters turn a value still equal to its placeholder into null, so callers
 * can fall back to prompting or to the current folder.
 */
using CommandLine;
using ConsoleUtils;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("init", HelpText = "Initializes SpecSync configuration")]
    public class InitOptions : ConsoleOptions
    {
        private const string INTERACTIVE_PROMPT = "[interactive prompt]";
        private const string SPECSYNC_JSON = "['specsync.json' file in the current folder]";

        [Option(shortName: 'p', longName: "projectUrl", Required = false, Default = INTERACTIVE_PROMPT,
            HelpText = "The project URL of the Azure DevOps project.")]
        public string ProjectUrl { get; set; }

        [Option(shortName: 'c', longName: "config", Required = false, Default = SPECSYNC_JSON,
            HelpText = "The full path or the folder of the configuration file being created.")]
        public string ConfigFilePath { get; set; }

        /// <summary>
        /// Null means no config path was given. A value the user typed that equals the placeholder
        /// text is treated the same way, and any other value is returned untouched.
        /// </summary>
        public string GetConfigFilePath()
        {
            if (ConfigFilePath == SPECSYNC_JSON)
                return null;

            return ConfigFilePath;
        }

        public string GetProjectUrl()
        {
            if (ProjectUrl == INTERACTIVE_PROMPT)
                return null;

            return ProjectUrl;
        }
    }
}
