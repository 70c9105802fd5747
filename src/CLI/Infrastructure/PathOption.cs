/*
 * Defines a nullable string option that the parser checks for characters not allowed in file
 * paths, reporting a parse error when any appear.
 */
using System.CommandLine;

namespace SpecSync.CLI.Infrastructure
{
    public class PathOption : ConsoleOption<string?>
    {
        public PathOption(string name, string description, string? helpName = null, string? alias = null,
            string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, description, helpName, alias, defaultValueDescriptor, seeAlsoLink, isHidden, deprecatedAliases)
        {
            this.AcceptLegalFilePathsOnly();
        }
    }
}
