/*
 * Extends the library option with a composed help description, an optional help name, a hidden
 * flag and a list of deprecated aliases. The deprecated aliases still parse, but callers can
 * detect them and warn.
 */
using System.CommandLine;

namespace SpecSync.CLI.Infrastructure
{
    public class ConsoleOption<T> : Option<T>
    {
        public string[] DeprecatedAliases { get; }

        public ConsoleOption(string name, string description, string? helpName = null, string? alias = null,
            string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, GetAliases(alias, deprecatedAliases))
        {
            this.DeprecatedAliases = deprecatedAliases ?? Array.Empty<string>();
            this.Description = ConsoleCommandExtensions.GetDescription(description, defaultValueDescriptor, seeAlsoLink);
            if (helpName != null)
                this.HelpName = helpName;
            if (isHidden)
                this.Hidden = true;
        }

        /// <summary>
        /// The main alias comes first, followed by the deprecated ones. For example, alias '-c'
        /// with deprecated ['--old'] gives ['-c', '--old'], and neither gives an empty array.
        /// </summary>
        private static string[] GetAliases(string? alias, string[]? deprecatedAliases)
        {
            return alias != null
                ? new[] { alias }.Concat(deprecatedAliases ?? Array.Empty<string>()).ToArray()
                : deprecatedAliases ?? Array.Empty<string>();
        }
    }
}
