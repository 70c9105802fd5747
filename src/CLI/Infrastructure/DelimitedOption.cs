/*
 * Defines a string-array option whose values can be given by repeating the option or by joining
 * them with a delimiter in one token; the help text says both are allowed.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using SpecSync.Utils;

namespace SpecSync.CLI.Infrastructure
{
    public class DelimitedOption : ConsoleOption<string[]?>
    {
        public DelimitedOption(string name, char delimiter, string description, string? helpName = null, string? alias = null,
            string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, GetDescription(description, delimiter), helpName, alias, defaultValueDescriptor, seeAlsoLink, isHidden, deprecatedAliases)
        {
            this.Arity = ArgumentArity.ZeroOrMore;
            // Each occurrence takes one token, so more values need another occurrence of the
            // option or the delimiter.
            this.AllowMultipleArgumentsPerToken = false;
            this.CustomParser = (result) => ParseArguments(result, delimiter);
        }

        private static string GetDescription(string description, char delimiter) =>
            $"{description} This option can be used multiple times or as one option separated by '{delimiter}'.";

        /// <summary>
        /// Splits every token on the delimiter and drops blank pieces. For example, tokens 'a,b'
        /// and 'c' give ['a', 'b', 'c'], and an empty or whitespace-only piece is removed.
        /// </summary>
        private static string[] ParseArguments(ArgumentResult result, char delimiter)
        {
            return result.Tokens
                .SelectMany(t => Splitter.Split(t.Value, delimiter))
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToArray();
        }
    }
}
