#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;
using SpecSync.AzureDevOps.Utils;

namespace SpecSync.AzureDevOps.CLI
{
    public static class ConsoleUtils
    {
        public static void PrintToolHeader(ConsoleOptions? consoleOptions, bool bare)
        {
            // GetEntryAssembly can return null, so the executing assembly is the fallback source
            // of the attributes.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

            DateTime? releaseDate = GetReleaseDate(ref copyright);
            var releaseDateStr = !releaseDate.HasValue ? "" : string.Format(" ({0:d})", releaseDate.Value);

            // RunAction calls this before the command's delegate, so ReleaseDate is already set
            // when the command copies it into its configuration.
            if (consoleOptions != null)
                consoleOptions.ReleaseDate = releaseDate;

            if (bare)
            {
                Console.WriteLine(version);
                return;
            }

            // The colorizer is disposed at the end of the method, which limits the white color to
            // the header lines.
            using var _ = new ConsoleColorizer(ConsoleColor.White);
            Console.WriteLine(product + " v" + version + releaseDateStr);
            Console.WriteLine(copyright);
            Console.WriteLine();
        }

        private static DateTime? GetReleaseDate(ref string copyright)
        {
            var match = Regex.Match(copyright, @"\((?<date>\d{4}\-\d{2}\-\d{2})\)");
            if (!match.Success)
                return null;

            var dateStr = match.Groups["date"].Value;
            if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None,
                                        out var date))
                return null;

            // Only a successfully parsed date is removed. Trim drops the space that preceded the
            // removed parentheses.
            copyright = copyright.Replace(match.Value, "").Trim();
            return date;
        }

        /// <summary>
        /// Builds one indented line per exception, following InnerException until it is null. A
        /// wrapper holding two nested exceptions yields three lines, outermost first.
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            var errorMessages = new StringBuilder();
            for (; ex != null; ex = ex.InnerException!)
            {
                errorMessages.Append("    ");
                errorMessages.AppendLine(ex.Message);
            }

            return errorMessages.ToString();
        }

        public interface IConsoleCommand
        {
            Type OptionsType { get; }
            Func<ConsoleOptions, CommandResult> Action { get; }
        }

        /// <summary>
        /// Adapts a handler typed for one options class to the untyped IConsoleCommand shape, so
        /// that commands with different options types can sit in one array.
        /// </summary>
        public class ConsoleCommand<TOptions> : IConsoleCommand
            where TOptions : ConsoleOptions
        {
            private readonly Func<TOptions, CommandResult> _action;

            public Type OptionsType => typeof(TOptions);

            /// <summary>
            /// The cast succeeds because ConsoleMain invokes a command only for options whose
            /// runtime type equals OptionsType.
            /// </summary>
            public Func<ConsoleOptions, CommandResult> Action
                => options => _action((TOptions)options);

            public ConsoleCommand(Func<TOptions, CommandResult> action)
            {
                _action = action;
            }
        }

        public interface IVersionOptions
        {
            bool BareOutput { get; }
        }

        /// <summary>
        /// Overload used when no option may be repeated on the command line.
        /// </summary>
        public static int ConsoleMain(string[] consoleArgs, params IConsoleCommand[] commands)
        {
            return ConsoleMain(consoleArgs, Array.Empty<string>(), commands);
        }

        /// <summary>
        /// Returns the process exit code. The result stays OK unless parsing fails for a reason
        /// other than a version request, or a command runs and returns something else.
        /// </summary>
        public static int ConsoleMain(string[] consoleArgs, string[] multipleOptionNames, params IConsoleCommand[] commands)
        {
#pragma warning disable IDE0058 // Expression value is never used

            // Set before any output so that text written by the header, the help and the commands
            // is encoded as UTF-8.
            Console.OutputEncoding = Encoding.UTF8;

            // add version command if not defined in commands
            if (!commands.Any(c => typeof(IVersionOptions).IsAssignableFrom(c.OptionsType)))
                commands = commands.Concat(new[]
                {
                    new ConsoleCommand<VersionOptions>(VersionAction),
                }).ToArray();

            // AutoVersion is turned off because version is a verb here. Help goes through
            // HelpTextWriter to standard error so the built-in version verb's line can be removed
            // from it.
            var parser = new CommandLine.Parser(settings =>
            {
                settings.AutoVersion = false;
                settings.HelpWriter = new HelpTextWriter(Console.Error);
            });

            HandleMultipleOptions(ref consoleArgs, multipleOptionNames);
            // Merging must happen before parsing, because the parser sees only the rewritten
            // argument array.
            var parserResult = parser.ParseArguments(consoleArgs, commands.Select(c => c.OptionsType).ToArray());

            var commandResult = CommandResult.OK;
            parserResult
            .WithNotParsed(errors =>
            {
                // A version request alone keeps the result OK. Any other parse error gives the
                // invalid-configuration result.
                if (errors.Any(e => e.Tag != ErrorType.VersionRequestedError))
                    commandResult = CommandResult.InvalidSpecSyncConfiguration;
            });

            // Null when parsing failed, so then no command runs, no debugger is launched and
            // nothing verbose is printed.
            var parsedOptions = (parserResult as Parsed<object>)?.Value as ConsoleOptions;
            if (parsedOptions?.LaunchDebugger ?? false)
            {
                System.Diagnostics.Debugger.Launch();
            }

            if (parsedOptions != null)
            {
                // Matched on the exact runtime type, so a subclass of a registered options type
                // would find no command.
                var command = commands.FirstOrDefault(c => c.OptionsType == parsedOptions.GetType());
                if (command != null)
                {
                    commandResult = RunAction(command.Action, parsedOptions);
                }
            }

            // ZeroExitCodeForWarnings is read from the parsed options. When parsing failed it
            // counts as false.
            var exitCode = GetExitCode(commandResult, parsedOptions?.ZeroExitCodeForWarnings ?? false);
            if (parsedOptions?.GetVerbose() ?? false)
            {
                using var _ = new ConsoleColorizer(ConsoleColor.DarkGray);
                Console.WriteLine($"# Exit code: {exitCode} ({commandResult})");
            }

            return exitCode;
#pragma warning restore IDE0058 // Expression value is never used
        }

        #region Merging repeated options
        /// <summary>
        /// Joins the values of an option given several times into one semicolon-separated value.
        /// For example, "push --configOverride a=1 --configOverride b=2" becomes "push
        /// --configOverride a=1;b=2".
        /// </summary>
        private static void HandleMultipleOptions(ref string[] consoleArgs, params string[] multiParamNames)
        {
            var consoleArgsList = consoleArgs.ToList();

            foreach (string optionName in multiParamNames)
            {
                var multiParam = "--" + optionName;
                // An occurrence counts only if a value follows it that does not start with "-". A
                // trailing "--configOverride" or one followed by another option is left in place.
                var occurrences = consoleArgsList.Select((p, i) => new { Param = p, Index = i })
                                                      .Where(p => p.Param.Equals(multiParam) &&
                                                                  p.Index + 1 < consoleArgsList.Count &&
                                                                  !consoleArgsList[p.Index + 1].StartsWith("-"))
                                                      .ToArray();

                // With a single occurrence there is nothing to merge.
                if (occurrences.Length < 2)
                    continue;

                // replace the first instance with the combined value
                consoleArgsList[occurrences[0].Index + 1] = string.Join(";", occurrences.Select(u => consoleArgsList[u.Index + 1]));

                // Later pairs are removed from the end backwards, so the indexes of pairs still to
                // be removed stay valid. In the example, the pair at index 3 goes and the merged
                // value stays at index 2.
                foreach (var occurrence in occurrences.Skip(1).Reverse())
                {
                    consoleArgsList.RemoveRange(occurrence.Index, 2);
                }
            }

            // Any merge removes at least one pair, so a changed length is the sign that the array
            // must be replaced.
            if (consoleArgsList.Count != consoleArgs.Length)
            {
                consoleArgs = consoleArgsList.ToArray();
            }
        }
        #endregion

        [Verb("version", HelpText = "Display version information.")]
        public class VersionOptions : ConsoleOptions, IVersionOptions
        {
            [Option('b', "bare", Required = false, Default = false, HelpText = "If specified, only the bare version number is displayed.")]
            public bool BareOutput { get; set; }
        }

        /// <summary>
        /// Does nothing, because RunAction has already printed the header (or the bare version)
        /// before the delegate runs.
        /// </summary>
        private static CommandResult VersionAction(VersionOptions options)
        {
            return CommandResult.OK;
        }

        /// <summary>
        /// The exit code is the numeric value of the result, except that warnings can be reported
        /// as 0 when the option asks for it.
        /// </summary>
        private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings)
        {
            if (zeroExitCodeForWarnings && commandResult == CommandResult.SynchronizationCompletedWithWarnings)
                return 0;

            return (int)commandResult;
        }

        /// <summary>
        /// Any exception from the command is caught here, so ConsoleMain always receives a result
        /// rather than an exception.
        /// </summary>
        private static CommandResult RunAction(Func<ConsoleOptions, CommandResult> action, ConsoleOptions opt)
        {
            using var _ = new ConsoleColorizer(ConsoleColor.Gray);
            // A bare version request prints only the version number as its header.
            PrintToolHeader(opt, opt is IVersionOptions versionOptions && versionOptions.BareOutput);

            CommandResult commandResult;
            try
            {
                commandResult = action(opt);
            }
            catch (Exception ex)
            {
                // A single exception wrapped in AggregateException is reported directly, so the
                // message shown is the real one rather than the aggregate's.
                var friendlyEx = FlattenAggregateException(ex);
                Console.Error.WriteLine("ERROR: " + friendlyEx.Message);
                if (friendlyEx.InnerException != null)
                {
                    Console.Error.WriteLine("  Underlying errors:");
                    Console.Error.Write(GetErrorMessageChain(friendlyEx.InnerException));
                }

                if (opt.GetVerbose())
                {
                    Console.Error.WriteLine("Exception stack trace:");
                    // The stack trace is printed from the original exception, aggregate wrapper
                    // included.
                    Console.Error.WriteLine(ex);
                    Console.Error.WriteLine("Check https://links.example/troubleshooting for hints on typical errors.");
                }
                else
                {
                    Console.Error.WriteLine("Check https://links.example/troubleshooting for hints on typical errors or use --verbose option for detailed diagnostic information.");
                }

                // Only a configuration exception, after flattening, gets the invalid-configuration
                // result. Every other exception is a runtime error.
                commandResult = friendlyEx is SpecSyncConfigurationException
                    ? CommandResult.InvalidSpecSyncConfiguration
                    : CommandResult.RuntimeError;
            }

            return commandResult;
        }

        /// <summary>
        /// Flattens nested aggregates. If exactly one inner exception remains, that one is
        /// returned; with zero or several, the original exception is returned unchanged.
        /// </summary>
        public static Exception FlattenAggregateException(Exception ex)
        {
            if (ex is AggregateException aggEx)
            {
                var inner = aggEx.Flatten().InnerExceptions;
                if (inner.Count == 1)
                    return inner[0];
            }

            return ex;
        }

        /// <summary>
        /// Base of every options type the parser can produce. ConsoleMain relies on this base to
        /// read the verbose, debugger and exit-code settings regardless of the verb.
        /// </summary>
        public abstract class ConsoleOptions
        {
            private const string DEFAULT_DIAG_CATEGORIES = "[default diag categories]";

            [Option('v', "verbose", Required = false, Default = false, HelpText = "If specified, diagnostic information will be added to the output.")]
            public bool Verbose { get; set; }

            [Option("diag", Hidden = true, Required = false, Default = false, HelpText = "If specified, diagnostic information will be added to the output.")]
            public bool ObsoleteDiagOutput { get; set; }

            /// <summary>
            /// The placeholder default lets GetDiagCategories tell "not given" (null) apart from an
            /// explicitly given value.
            /// </summary>
            [Option("diagCategories", Hidden = true, Required = false, Default = DEFAULT_DIAG_CATEGORIES, HelpText = "Enable special diagnostic categories to be logged.")]
            public string? DiagCategories { get; set; }

            [Option("debug", Hidden = true, Required = false, Default = false, HelpText = "If specified, the command line tool will start with the debugger attached.")]
            public bool LaunchDebugger { get; set; }

            [Option("zeroExitCodeForWarnings", Required = false, Default = false, HelpText = "If specified, the command line tool will terminate with 0 exit code even in case of warnings.")]
            public bool ZeroExitCodeForWarnings { get; set; }

            /// <summary>
            /// Not a command-line option; PrintToolHeader fills it in before the command runs.
            /// </summary>
            public DateTime? ReleaseDate { get; set; }

            public bool GetVerbose() => Verbose || ObsoleteDiagOutput;

            /// <summary>
            /// For example, "a, 'b' ,\"c\",," gives ["a","b","c"]. Spaces and quotes are trimmed
            /// from each item, and empty items are dropped.
            /// </summary>
            public List<string>? GetDiagCategories()
                => DiagCategories == DEFAULT_DIAG_CATEGORIES
                    ? null
                    : DiagCategories?.Split(',').Select(f => f.Trim(' ', '\'', '"')).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        }

        /// <summary>
        /// Wraps standard error so that help text written through Write(string) has the version
        /// verb's line removed before it is forwarded.
        /// </summary>
        private class HelpTextWriter : TextWriter
        {
            private readonly TextWriter _baseWriter;

            public HelpTextWriter(TextWriter baseWriter)
            {
                _baseWriter = baseWriter;
            }

            public override Encoding Encoding => _baseWriter.Encoding;

            /// <summary>
            /// The pattern takes the preceding line break too, so removing the line leaves no blank
            /// line in the verb list.
            /// </summary>
            public override void Write(string? value)
            {
                // remove 'version' verb line
                value = Regex.Replace(value!,
                                      @"\r?\n\s+version\s+Display version information\.", "");

                _baseWriter.Write(value);
            }
        }
    }
}
#nullable restore
