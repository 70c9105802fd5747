/*
 * Helpers that read parsed option and argument values through a CliContext, tell specified options
 * from omitted ones, detect deprecated aliases and parse errors, and compose help descriptions.
 * Most readers check IsSpecified first and return a caller-supplied default when the option did
 * not appear on the command line.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Reflection;
using SpecSync.IO;
using SpecSync.Utils;

namespace SpecSync.CLI.Infrastructure
{
    public static class ConsoleCommandExtensions
    {
        public static T GetValue<T>(this Argument<T> symbol, CliContext context)
        {
            return context.ParseResult.GetValue(symbol)!;
        }

        public static T GetValue<T>(this Option<T> symbol, CliContext context)
        {
            return context.ParseResult.GetValue(symbol)!;
        }

        /// <summary>
        /// Converts to a full path only when the option was given. For example, '--config
        /// sub/a.json' run from /work yields /work/sub/a.json, while an omitted option returns
        /// defaultValue unconverted.
        /// </summary>
        public static string? GetValueFullPathOrDefault(this Option<string?> symbol, CliContext context, string? defaultValue = null)
        {
            return GetValueOrDefault(symbol, context, defaultValue, context.FileSystem.Path.GetFullPath);
        }

        public static T GetValueOrDefault<T>(this Option<T> option, CliContext context, T defaultValue = default!)
        {
            return option.IsSpecified(context) ? option.GetValue(context) : defaultValue;
        }

        public static TOutput GetValueOrDefault<TOption, TOutput>(this Option<TOption> option, CliContext context, TOutput defaultValue, Func<TOption, TOutput> converter)
        {
            return option.IsSpecified(context) ? converter(option.GetValue(context)) : defaultValue;
        }

        public static TOutput GetValueOrDefault<TOption, TOutput>(this Option<TOption> option, CliContext context, Func<TOption, TOutput> converter)
        {
            return option.GetValueOrDefault(context, default(TOutput)!, converter);
        }

        public static List<string>? GetValueOrDefaultList(this Option<string[]?> option, CliContext context, List<string>? defaultValue = null)
        {
            // A null array from the parser stays null instead of becoming an empty list.
            return option.GetValueOrDefault(context, defaultValue, v => v?.ToList()!);
        }

        /// <summary>
        /// Three states: null when omitted, otherwise the parsed flag value.
        /// </summary>
        public static bool? GetValueOrNull(this Option<bool> option, CliContext context)
        {
            return option.IsSpecified(context) ? option.GetValue(context) : null;
        }

        public static bool IsSpecified(this Option option, CliContext context)
        {
            return option.IsSpecified(context, out _);
        }

        /// <summary>
        /// optionText receives the token the user actually typed, such as an alias, or null when
        /// the option is absent. An implicit result (one the parser adds for an omitted option,
        /// e.g. a flag's false) does not count as specified.
        /// </summary>
        public static bool IsSpecified(this Option option, CliContext context, out string? optionText)
        {
            var result = context.ParseResult.GetResult(option);
            optionText = result?.IdentifierToken?.Value;
            return (result != null && !result.Implicit);
        }

        /// <summary>
        /// True only when the option was given under a deprecated alias. For example, '--tagFilter
        /// x' matches, but '--filter x' does not.
        /// </summary>
        public static bool IsDeprecatedAliasSpecified<T>(this ConsoleOption<T> option, CliContext context, out string? optionText)
        {
            if (!option.IsSpecified(context, out optionText))
                return false;
            return option.DeprecatedAliases.Contains(optionText);
        }

        /// <summary>
        /// Makes the argument optional, so that it may be left out.
        /// </summary>
        public static Argument<T> IsOptional<T>(this Argument<T> argument)
        {
            argument.Arity = ArgumentArity.ZeroOrOne;
            return argument;
        }

        public static bool IsOmitted(this Option option, CliContext context) => !option.IsSpecified(context);

        /// <summary>
        /// A parse error is recognised by the library having chosen its ParseErrorAction for the
        /// result.
        /// </summary>
        public static bool IsParseError(this ParseResult result) => result.Action is ParseErrorAction;

        /// <summary>
        /// Appends a see-also sentence, then a default marker, then replaces each 'Azure DevOps'
        /// with 'Jira'. For example, ('Sets X.', 'none', L) gives 'Sets X. See L for details.
        /// [default: none]'.
        /// </summary>
        public static string GetDescription(this string? description, string? defaultValueDescriptor = null,
            string? seeAlsoLink = null)
        {
            if (seeAlsoLink != null)
                description += $" See {seeAlsoLink} for details.";
            description = defaultValueDescriptor == null ? description : description + $" [default: {defaultValueDescriptor}]";
            description = description?.Replace("Azure DevOps", "Jira");
            return description;
        }

        /// <summary>
        /// Writes the name into the root command's private static '_executableName' field through
        /// reflection; if no such field is found, nothing changes.
        /// </summary>
        public static void SetExecutableNameForRootCommand(string name)
        {
            FieldInfo? executableNameField = typeof(RootCommand).GetField("_executableName", BindingFlags.Static | BindingFlags.NonPublic);
            executableNameField?.SetValue(null, name);
        }
    }
}
