/*
 * Runs a command-line tool built from verb commands. ConsoleMain sets up the environment and UTF-8
 * output, and adds a built-in version verb unless some command's options already implement
 * IVersionOptions. It then merges repeated list options into one semicolon-joined value and parses
 * the arguments with CommandLineParser. The type of the parsed options object selects the command,
 * and RunAction prints the tool header, runs the command's action and turns any exception into
 * error output and a failure result. GetExitCode maps that CommandResult to the process exit code,
 * while help text goes to standard error through a writer that hides the version verb.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine;
using SpecSync.Configuration;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.CLI
{
    public static class ConsoleUtils
    {
        /// <summary>
        /// With bare set only the version number is printed, which is how "version --bare" gets its
        /// output through RunAction.
        /// </summary>
        public static void PrintToolHeader(bool bare)
        {
            if (bare)
            {
                Console.WriteLine(AppEnvironment.ProductVersion);
            }
            else
            {
                using (new ConsoleColorizer(ConsoleColor.White))
                {
                    Console.WriteLine(AppEnvironment.GetProductSummary());
                    Console.WriteLine(AppEnvironment.ProductCopyright);
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Walks the InnerException chain starting with ex itself and writes one indented line per
        /// message, so a null ex gives an empty string; for example outer "A" with inner "B" gives
        /// the lines "    A" and "    B".
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            var result = new StringBuilder();
            while (ex != null)
            {
                result.Append("    ");
                result.AppendLine(ex.Message);
                ex = ex.InnerException;
            }
            return result.ToString();
        }

        public static int ConsoleMain(string[] consoleArgs, params IConsoleCommand[] commands)
        {
            return ConsoleMain(consoleArgs, Array.Empty<string>(), commands);
        }

        /// <summary>
        /// Returns the process exit code; multipleOptionNames holds long option names, without the
        /// leading dashes, that may be given more than once on the command line.
        /// </summary>
        public static int ConsoleMain(string[] consoleArgs, string[] multipleOptionNames, params IConsoleCommand[] commands)
        {
            InitializeAppEnvironment();

            Console.OutputEncoding = Encoding.UTF8;

            // A supplied command whose options implement IVersionOptions replaces the built-in
            // version verb instead of being joined by it.
            var allCommands = commands.Any(c => typeof(IVersionOptions).IsAssignableFrom(c.OptionsType)) ? commands : commands.Concat(new IConsoleCommand[] {new ConsoleCommand<VersionOptions>(VersionAction)}).ToArray();

            var parser = new Parser(s =>
            {
                // The parser's own version handling is off so that "version" is served by the verb
                // and its VersionAction.
                s.AutoVersion = false;
                s.HelpWriter = new HelpTextWriter(Console.Error);
            });

            // Must run before parsing, otherwise each repeated option would reach the parser on
            // its own.
            HandleMultipleOptions(ref consoleArgs, multipleOptionNames);

            var parseResult = parser.ParseArguments(consoleArgs, allCommands.Select(c => c.OptionsType).ToArray());

            var commandResult = CommandResult.Success;
            // A version request alone does not count as an invalid command line, but any other
            // parse error does, and because no options object is parsed then, no action runs.
            parseResult.WithNotParsed(errors =>
            {
                if (errors.Any(e => e.Tag != ErrorType.VersionRequestedError))
                    commandResult = CommandResult.InvalidCommandLine;
            });

            // Null when parsing failed; the cast also means every options type has to derive from
            // ConsoleOptions to be run.
            var parsedOptions = (parseResult as Parsed<object>)?.Value as ConsoleOptions;
            if (parsedOptions?.LaunchDebugger ?? false)
            {
                System.Diagnostics.Debugger.Launch();
            }

            if (parsedOptions != null)
            {
                // Commands are matched on the exact options type, so when two commands share a
                // type only the first registered one runs.
                var command = allCommands.FirstOrDefault(c => c.OptionsType == parsedOptions.GetType());
                if (command != null)
                {
                    commandResult = RunAction(command.Action, parsedOptions);
                }
            }

            // When parsing failed parsedOptions is null, so warnings are never turned into a zero
            // exit code in that case.
            var exitCode = GetExitCode(commandResult, parsedOptions?.ZeroExitCodeForWarnings ?? false);
            
            if (parsedOptions?.GetVerbose() ?? false)
            {
                using (new ConsoleColorizer(ConsoleColor.DarkGray))
                {
                    Console.WriteLine($"# Exit code: {exitCode} ({commandResult})");
                }
            }
            
            return exitCode;
        }

        public static void InitializeAppEnvironment()
        {
            AppEnvironment.DotNetRuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        }

        public interface IVersionOptions
        {
            bool BareOutput { get; }
        }


        public interface IConsoleCommand
        {
            Type OptionsType { get; }
            Func<ConsoleOptions, CommandResult> Action { get; }
        }

        public abstract class ConsoleOptions
        {
            /// <summary>
            /// Sentinel default that tells "option not given" apart from any list the user typed.
            /// </summary>
            private const string DEFAULT_DIAG_CATEGORIES = "[default diag categories]";

            [Option('v', "verbose", Default = false, HelpText = "If specified, diagnostic information will be added to the output.")]
            public bool Verbose { get; set; }
            
            [Option("diag", Default = false, HelpText = "If specified, diagnostic information will be added to the output.", Hidden = true)]
            public bool ObsoleteDiagOutput { get; set; }
            
            [Option("diagCategories", Default = DEFAULT_DIAG_CATEGORIES, HelpText = "Enable special diagnostic categories to be logged.", Hidden = true)]
            public string DiagCategories { get; set; }
            
            [Option("debug", Default = false, HelpText = "If specified, the command line tool will start with the debugger attached.", Hidden = true)]
            public bool LaunchDebugger { get; set; }

            [Option("zeroExitCodeForWarnings", Default = false, HelpText = "If specified, the command line tool will terminate with 0 exit code even in case of warnings.", Hidden = false)]
            public bool ZeroExitCodeForWarnings { get; set; }

            public bool GetVerbose()
            {
                // The hidden --diag option acts as an alias of --verbose.
                return Verbose || ObsoleteDiagOutput;
            }

            /// <summary>
            /// Returns null when the option was not given, so callers fall back to default
            /// categories; otherwise it splits on commas, trims spaces and quotes and drops blanks,
            /// so "'Plugin', Sync," gives ["Plugin", "Sync"], and a value of only separators gives
            /// an empty list, not null.
            /// </summary>
            public List<string> GetDiagCategories()
            {
                if (DiagCategories == DEFAULT_DIAG_CATEGORIES)
                    return null; // use defaults
                
                return DiagCategories.Split(',').Select(f => f.Trim(' ', '\'', '"')).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            }
        }

        public class ConsoleCommand<TOptions> : IConsoleCommand
            where TOptions : ConsoleOptions
        {
            private readonly Func<TOptions, CommandResult> _action;

            public Type OptionsType => typeof(TOptions);
            /// <summary>
            /// The cast holds because ConsoleMain only calls the command whose OptionsType equals
            /// the parsed options' exact type.
            /// </summary>
            public Func<ConsoleOptions, CommandResult> Action => options => _action((TOptions) options);

            public ConsoleCommand(Func<TOptions, CommandResult> action)
            {
                _action = action;
            }
        }

        
        [Verb("version", isDefault: false, HelpText = "Display version information.")]
        public class VersionOptions : ConsoleOptions, IVersionOptions
        {
            [Option('b', "bare", Default = false, HelpText = "If specified, only the bare version number is displayed.")]
            public bool BareOutput { get; set; }
        }
        

        /// <summary>
        /// An occurrence counts only when a value not starting with "-" follows it. The first value
        /// is replaced by all values joined with ";", then the later option-value pairs are removed
        /// from the last one backwards so earlier indices stay valid. With "tag",
        /// ["--tag","a","x","--tag","b"] becomes ["--tag","a;b","x"], and fewer than two
        /// occurrences leave the arguments as they are.
        /// </summary>
        private static void HandleMultipleOptions(ref string[] consoleArgs, params string[] multiParamNames)
        {
            var consoleArgsList = consoleArgs.ToList();

            foreach (var multiParamName in multiParamNames)
            {
                var multiParam = "--" + multiParamName;
                var positions = consoleArgsList.Select((p, i) => new {Param = p, Index = i}).Where(p => p.Param.Equals(multiParam) && p.Index + 1 < consoleArgsList.Count && !consoleArgsList[p.Index + 1].StartsWith("-")).ToArray();
                if (positions.Length <= 1)
                    continue;

                consoleArgsList[positions[0].Index + 1] = string.Join(";", positions.Select(u => consoleArgsList[u.Index + 1]));
                foreach (var p in positions.Skip(1).Reverse())
                    consoleArgsList.RemoveRange(p.Index, 2);
            }

            // The caller's array is replaced only when pairs were removed.
            if (consoleArgsList.Count != consoleArgs.Length)
            {
                consoleArgs = consoleArgsList.ToArray();
            }
        }

        /// <summary>
        /// Does nothing more, because the header RunAction prints before calling the action is the
        /// version output.
        /// </summary>
        private static CommandResult VersionAction(VersionOptions options)
        {
            return CommandResult.Success;
        }

        /// <summary>
        /// With zeroExitCodeForWarnings set, SuccessWithWarnings exits with Success's code;
        /// PluginKeyInstalled always exits with 10, and every other result uses its enum value.
        /// </summary>
        private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings)
        {
            if (zeroExitCodeForWarnings && commandResult == CommandResult.SuccessWithWarnings)
                return (int)CommandResult.Success;
            
            if (commandResult == CommandResult.PluginKeyInstalled)
                return 10;

            return (int) commandResult;
        }

        private static CommandResult RunAction(Func<ConsoleOptions, CommandResult> action, ConsoleOptions opt)
        {
            using (new ConsoleColorizer(ConsoleColor.Gray))
            {
                var versionOptions = opt as IVersionOptions;

                // Only version options with --bare get the number alone; every other command
                // prints the full header before its action.
                PrintToolHeader(versionOptions?.BareOutput == true);

                try
                {
                    return action(opt);
                }
                catch (Exception ex)
                {
                    // An AggregateException wrapping a single exception is reported as that
                    // exception, so the message shown is the real cause.
                    var flatEx = FlattenAggregateException(ex);
                    Console.Error.WriteLine("ERROR: " + flatEx.Message);
                    if (flatEx.InnerException != null)
                    {
                        Console.Error.WriteLine("  Underlying errors:");
                        Console.Error.Write(GetErrorMessageChain(flatEx.InnerException));
                    }

                    // The stack trace printed here is of the original exception, not the flattened
                    // one.
                    if (opt.GetVerbose())
                    {
                        Console.Error.WriteLine("Exception stack trace:");
                        Console.Error.WriteLine(ex);
                        Console.Error.WriteLine("Check https://help.example/troubleshooting for hints on typical errors.");
                    }
                    else
                    {
                        Console.Error.WriteLine("Check https://help.example/troubleshooting for hints on typical errors or use --verbose option for detailed diagnostic information.");
                    }
                    // Configuration errors get their own result and thus exit code; every other
                    // exception becomes ExceptionThrown.
                    return flatEx is SpecSyncConfigurationException ? CommandResult.InvalidConfiguration : CommandResult.ExceptionThrown;
                }
            }
        }

        /// <summary>
        /// Flatten unwraps nested aggregates; with zero or several inner exceptions the aggregate
        /// itself is returned unchanged.
        /// </summary>
        public static Exception FlattenAggregateException(Exception ex)
        {
            if (ex is AggregateException aggEx)
            {
                var flatInnerExceptions = aggEx.Flatten().InnerExceptions;
                if (flatInnerExceptions.Count == 1)
                    return flatInnerExceptions[0];
            }

            return ex;
        }

        private class HelpTextWriter : TextWriter
        {
            private readonly TextWriter _baseWriter;

            public HelpTextWriter(TextWriter baseWriter)
            {
                _baseWriter = baseWriter;
            }

            public override Encoding Encoding => _baseWriter.Encoding;

            /// <summary>
            /// The pattern takes the line break and indentation before the row along with it, so no
            /// blank line is left; it only matches when the whole row arrives in one Write call.
            /// </summary>
            public override void Write(string value)
            {
                // Hide custom-verbs version command from the help output
                value = Regex.Replace(value, @"\r?\n\s+version\s+Display version information\.", "");
                _baseWriter.Write(value);
            }
        }
    }
}
