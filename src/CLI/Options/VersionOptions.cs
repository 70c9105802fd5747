/*
 * Options for the "version" verb. It adds only the bare-output flag to the shared options and also
 * implements IVersionOptions.
 */
using ConsoleUtils;
using CommandLine;

namespace SpecSync.CLI.Options
{
    [Verb("version", HelpText = "Display version and license information.")]
    public class VersionOptions : SpecSyncOptions, IVersionOptions
    {
        /// <summary>
        /// The short name 'b' lets -b work as well as --bare.
        /// </summary>
        [Option(
            'b',
            "bare",
            Required = false,
            Default = false,
            HelpText = "If specified, only the bare version number is displayed and no configuration and license check is performed.")]
        public bool BareOutput { get; set; }
    }
}
