/*
 * Base arguments for derived verbs: config file, license file, base folder, statistics switch, log
 * file and config overrides. String options default to bracketed placeholders, and each getter
 * returns null for its placeholder and otherwise an absolute path resolved against the current
 * directory, so the result does not depend on later directory changes.
 */
using System.Collections.Generic;
using ConsoleUtils;
using CommandLine;
using System.IO;
using CommandLine.Text;

namespace SpecSync.AzureDevOps.CLI.Options
{
    public abstract class SpecSyncOptions : ConsoleOptions
    {
        private const string FOLDER_OF_CONFIG_FILE = "[folder of the configuration file]";
        private const string DETECT_CURRENT_FOLDER = "[detect from current folder]";
        private const string SPECSYNC_LIC = "[use from config file or 'specsync.lic']";
        private const string NO_LOG_FILE = "[no log file written]";

        /// <summary>
        /// Positional argument 0, so the config path can be given without an option name.
        /// </summary>
        [Value(index: 0, Required = false, MetaName = "config-file-path", Default = DETECT_CURRENT_FOLDER,
             HelpText = "The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\specsync4tfs.json'.")]
        public string ConfigFilePath { get; set; }

        [Option(longName: "license", Required = false, Default = SPECSYNC_LIC,
             HelpText = "The path to the license file, can be relative to the project folder.")]
        public string LicenseFilePath { get; set; }

        [Option(longName: "baseFolder", Required = false, Default = FOLDER_OF_CONFIG_FILE, Hidden = true,
             HelpText = "The base folder where SpecSync searches for project, feature and license files by default.")]
        public string BaseFolder { get; set; }

        [Option(longName: "disableStats", Required = false, Default = false,
             HelpText = "If specified, SpecSync will not collect anonymous error diagnostics and statistics.")]
        public bool DisableStats { get; set; }

        [Option(longName: "log", Required = false, Default = NO_LOG_FILE,
             HelpText = "If specified, the output will also be saved to a log file.")]
        public string LogFile { get; set; }

        /// <summary>
        /// With ';' as the separator, a single value such as 'a=1;b=2' yields two entries. The
        /// strings are exposed exactly as parsed, with no getter converting them.
        /// </summary>
        [Option(longName: "configOverride", Separator = ';',
            HelpText = "Can be used to override configuration file settings. This option can be used multiple times. See https://links.example/specsync-configoverride for details.")]
        public IEnumerable<string> ConfigOverrides { get; set; }

        /// <summary>
        /// Null tells the caller to find the config from the current folder, and a relative path
        /// becomes absolute.
        /// </summary>
        public string GetConfigFilePath()
        {
            if (ConfigFilePath == DETECT_CURRENT_FOLDER)
                return null;

            return Path.GetFullPath(ConfigFilePath);
        }

        /// <summary>
        /// Null leaves the choice to the config file or the default license name.
        /// </summary>
        public string GetLicensePath()
        {
            if (LicenseFilePath == SPECSYNC_LIC)
                return null;

            return Path.GetFullPath(LicenseFilePath);
        }

        /// <summary>
        /// Prints an obsolescence notice every time it is called with a value, so calling it
        /// repeatedly repeats the message.
        /// </summary>
        public string GetBaseFolder()
        {
            if (BaseFolder == FOLDER_OF_CONFIG_FILE)
                return null;

            System.Console.WriteLine("The --baseFolder setting is obsolete and going to be removed in a future version, please set the working directory before running SpecSync instead.");

            return Path.GetFullPath(BaseFolder);
        }

        public string GetLogFile()
        {
            if (LogFile == NO_LOG_FILE)
                return null;

            return Path.GetFullPath(LogFile);
        }
    }
}
