/*
 * Defines a boolean option that takes no value, so its presence alone turns it on; its help shows
 * 'not specified' as the default.
 */
using System.CommandLine;

namespace SpecSync.CLI.Infrastructure
{
    public class FlagOption : ConsoleOption<bool>
    {
        public FlagOption(string name, string description, string? alias = null, string? seeAlsoLink = null, bool isHidden = false,
            string[]? deprecatedAliases = null)
            : base(name, description, null, alias, "not specified", seeAlsoLink, isHidden, deprecatedAliases)
        {
            this.Arity = ArgumentArity.Zero;
        }
    }
}
