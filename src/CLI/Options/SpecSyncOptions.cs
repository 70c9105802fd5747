/*
 * Abstract base holding the settings shared by the derived verb options: config file, license,
 * base folder, statistics opt-out, log file and config overrides. Each optional path option uses a
 * private bracketed placeholder as its parser default, so the help text shows what happens when it
 * is omitted. The matching getter returns null for the placeholder and otherwise an absolute path
 * resolved against the current working directory. Callers should use these getters rather than the
 * raw properties, which may still hold the placeholder text.
 */
using ConsoleUtils;
using CommandLine;
using System;
using System.Collections.Generic;

namespace SpecSync.CLI.Options
{
    public abstract class SpecSyncOptions : ConsoleOptions
    {
        private const string FOLDER_OF_CONFIG_FILE = "[folder of the configuration file]";

        private const string DETECT_CURRENT_FOLDER = "[detect from current folder]";

        private const string SPECSYNC_LIC = "[use from config file or 'specsync.lic']";

        private const string NO_LOG_FILE = "[no log file written]";

        /// <summary>
        /// Positional value at index 0: the first argument that is not a named switch, so the
        /// config path can be given without an option name.
        /// </summary>
        [Value(
            0,
            HelpText = "The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\specsync4tfs.json'.",
            Default = DETECT_CURRENT_FOLDER,
            MetaName = "config-file-path",
            Required = false)]
        public string? ConfigFilePath { get; set; }

        [Option(
            "license",
            Required = false,
            Default = SPECSYNC_LIC,
            HelpText = "The path to the license file, can be relative to the project folder.")]
        public string? LicenseFilePath { get; set; }

        /// <summary>
        /// Hidden keeps the option parseable but leaves it out of the generated help.
        /// </summary>
        [Option(
            "baseFolder",
            Required = false,
            Hidden = true,
            Default = FOLDER_OF_CONFIG_FILE,
            HelpText = "The base folder where SpecSync searches for project, feature and license files by default.")]
        public string? BaseFolder { get; set; }

        [Option(
            "disableStats",
            Required = false,
            Default = false,
            HelpText = "If specified, SpecSync will not collect anonymous error diagnostics and statistics.")]
        public bool DisableStats { get; set; }

        [Option(
            "log",
            Required = false,
            Default = NO_LOG_FILE,
            HelpText = "If specified, the output will also be saved to a log file.")]
        public string? LogFile { get; set; }

        /// <summary>
        /// Config override option
        /// </summary>
        [Option(
            "configOverride",
            Required = false,
            HelpText = "Can be used to override configuration file settings. This option can be used multiple times. See https://links.example/specsync-configoverride for details.",
            Separator = ';')]
        public IEnumerable<string>? ConfigOverrides { get; set; }

        /// <summary>
        /// SpecSync start configuration file path (optional) (full path)
        /// </summary>
        public string? GetConfigFilePath()
        {
            // The placeholder means no path was given, and null signals the caller to locate the
            // config itself.
            if (ConfigFilePath == DETECT_CURRENT_FOLDER)
                return null;

            // A relative path is resolved against the current working directory, not against the
            // folder of any config file.
            return System.IO.Path.GetFullPath(ConfigFilePath!);
        }

        public string? GetLicensePath()
        {
            if (LicenseFilePath == SPECSYNC_LIC)
                return null;

            return System.IO.Path.GetFullPath(LicenseFilePath!);
        }

        /// <summary>
        /// Unlike the other getters, a non-placeholder value also prints a deprecation notice, and
        /// it does so on every call.
        /// </summary>
        public string? GetBaseFolder()
        {
            if (BaseFolder == FOLDER_OF_CONFIG_FILE) 
                return null;

            Console.WriteLine("The --baseFolder setting is obsolete and going to be removed in a future version, please set the working directory before running SpecSync instead.");
            // Resolved the same way as the other paths, so a relative base folder depends on the
            // working directory.
            return System.IO.Path.GetFullPath(BaseFolder!);
        }

        /// <summary>
        /// Returns null when no --log value was supplied, meaning output is not copied to a file.
        /// </summary>
        public string? GetLogFile()
        {
            if (LogFile == NO_LOG_FILE)
                return null;

            return System.IO.Path.GetFullPath(LogFile!);
        }
    }
}
