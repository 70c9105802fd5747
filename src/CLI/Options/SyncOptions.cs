/*
 * Abstract options shared by verbs that synchronize local scenarios, PushOptions among them. It
 * adds the disable-local-changes switch, a hidden obsolete alias for it, and force. Callers should
 * read the effective local-changes setting through GetDisableLocalChanges.
 */
using CommandLine;
using System;

namespace SpecSync.CLI.Options
{
    public abstract class SyncOptions : LocalTestCaseProcessingOptions
    {
        /// <summary>
        /// Hidden alias that still parses. GetDisableLocalChanges folds it into the effective
        /// setting.
        /// </summary>
        [Option(
            "buildServerMode",
            Required = false,
            Default = false,
            HelpText = "Obsolete, please use --disableLocalChanges instead",
            Hidden = true)]
        public bool BuildServerMode { get; set; }

        [Option(
            "disableLocalChanges",
            Required = false,
            Default = false,
            HelpText = "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.")]
        public bool DisableLocalChanges { get; set; }

        [Option(
            "force",
            Required = false,
            Default = false,
            HelpText = "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.")]
        public bool Force { get; set; }

        /// <summary>
        /// Combines the two switches with OR. For example, passing only --buildServerMode returns
        /// true and prints a deprecation notice.
        /// </summary>
        public bool GetDisableLocalChanges()
        {
            if (BuildServerMode) Console.WriteLine("The --buildServerMode setting is obsolete and going to be removed in a future version, please use --disableLocalChanges instead.");
            return BuildServerMode || DisableLocalChanges;
        }
    }
}
