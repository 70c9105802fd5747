/*
 * Arguments of the version verb: the common SpecSync options plus a bare switch, also exposed
 * through IVersionOptions.
 */
using ConsoleUtils;
using CommandLine;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("version", HelpText = "Display version and license information.")]
    public class VersionOptions : SpecSyncOptions, IVersionOptions
    {
        [Option(shortName: 'b', longName: "bare", Required = false, Default = false,
            HelpText = "If specified, only the bare version number is displayed and no configuration and license check is performed.")]
        public bool BareOutput { get; set; }
    }
}
