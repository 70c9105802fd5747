/*
 * Runs the command-line tool: it builds a root command from the commands a subclass supplies,
 * wraps the help and version actions, parses the arguments and invokes whatever the parse
 * selected. Command actions bound through ConfigureCommand go through RunCommand. RunCommand
 * prints the tool header, runs the action inside an exception handler and maps the resulting
 * CommandResult to a process exit code. That code depends on build-server detection, on the force
 * and zero-for-warnings flags, and on a per-command override that a failed action sets. A parse
 * error prints the header first and ends with the invalid-argument code.
 */
using System.CommandLine;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Runtime.InteropServices;
using System.Text;
using SpecSync.CLI.Commands;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Telemetry;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.CLI.Infrastructure
{
    /// <summary>
    ///     Base class for console app.
    /// </summary>
    public abstract class CliHandlerBase
    {
        /// <summary>
        /// Pairs the parser and invocation settings for one run; both start from library defaults,
        /// and a subclass may change them in UpdateConfiguration before parsing.
        /// </summary>
        public class CommandLineConfiguration
        {
            public ParserConfiguration ParserConfiguration { get; } = new();

            public InvocationConfiguration InvocationConfiguration { get; } = new();
        }

        /// <summary>
        /// Decorates the library's help action so the tool header comes before the help text; it
        /// copies the inner action's Terminating value so the parser treats the wrapper like the
        /// original.
        /// </summary>
        private class SyncActionWrapper : SynchronousCommandLineAction
        {
            private readonly SynchronousCommandLineAction action;

            public SyncActionWrapper(SynchronousCommandLineAction action)
            {
                this.action = action;
                this.Terminating = this.action.Terminating; 
            }

            public override bool Terminating { get; }

            public override int Invoke(ParseResult result)
            {
                // On a parse error Run has already printed the header before invoking, so skipping
                // it here keeps it from appearing twice.
                if (!result.IsParseError())
                    PrintToolHeader(result.InvocationConfiguration.Output);
                return this.action.Invoke(result);
            }
        }

        /// <summary>
        /// Replaces the version option's action: it prints a single line holding only the version,
        /// with no header, and reports success.
        /// </summary>
        private class BareVersionAction : SynchronousCommandLineAction
        {
            public override int Invoke(ParseResult result)
            {
                PrintBareVersion(result.InvocationConfiguration.Output);
                return 0;
            }
        }

        private readonly string description;
        private readonly string? toolName;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CliHandlerBase" /> class.
        /// </summary>
        protected CliHandlerBase(SpecSync.IO.IFileSystem fileSystem, string description, string? toolName = null)
        {
            this.description = description;
            this.toolName = toolName;
            this.FileSystem = fileSystem;
        }

        public SpecSync.IO.IFileSystem FileSystem { get; }

        /// <summary>
        /// Supplies the commands to register under the root command; they are added in the order
        /// returned.
        /// </summary>
        protected abstract IEnumerable<ConsoleCommand> CreateCommands();

        /// <summary>
        /// Steps run in a fixed order. The executable name is set before the root command is
        /// created. The help and version actions are swapped before parsing. Telemetry is awaited
        /// after invocation, before the exit code is returned.
        /// </summary>
        public virtual async Task<int> Run(string[] args)
        {
            InitializeAppEnvironment();

            // Set before anything is written, so every later line of output, header included, uses
            // UTF-8.
            Console.OutputEncoding = Encoding.UTF8;
            // Stored before the root command is constructed on the next line, so the root command
            // is created with this name.
            if (this.toolName != null)
                ConsoleCommandExtensions.SetExecutableNameForRootCommand(this.toolName);
            var rootCommand = new RootCommand(ConsoleCommandExtensions.GetDescription(this.description));
            foreach (var command in this.CreateCommands())
                rootCommand.Add(command);

            // Adds the library's diagram directive, which shows how the arguments were parsed
            // instead of running a command.
            rootCommand.Add(new DiagramDirective());

            // Activate the option `--help` with our custom `PrintToolHeader` action
            var helpOption = rootCommand.Options.OfType<HelpOption>().First();
            // The original action stays inside the wrapper, so the library still produces the help
            // text after the header.
            helpOption.Action = new SyncActionWrapper((SynchronousCommandLineAction)helpOption.Action!);

            // Replace the standard version option to be bare and print a custom message
            var versionOption = rootCommand.Options.OfType<VersionOption>().First();
            // No header is printed for version requests, so the output is just the version line.
            versionOption.Action = new BareVersionAction();

            // Build the command configuration
            var commandLineConfiguration = new CommandLineConfiguration();
            // Subclass hook; the base implementation turns off response files, so an argument
            // starting with '@' is taken literally and not expanded from a file.
            this.UpdateConfiguration(commandLineConfiguration);

            // Allow customization of args as string[] array
            args = GetCompatibilityArgs(args);

            // Parse errors do not throw here; they are recorded in the result, and the library
            // selects its parse-error action.
            var result = rootCommand.Parse(args, commandLineConfiguration.ParserConfiguration);

            // The header is written before invocation because the invoked parse-error action
            // prints the error messages, and the header has to come first.
            if (result.IsParseError())
                PrintToolHeader(commandLineConfiguration.InvocationConfiguration.Output);

            int exitCode = await result.InvokeAsync(commandLineConfiguration.InvocationConfiguration);
            // Whatever the parse-error action returned is replaced. For example, an unknown option
            // yields CommandResult.InvalidArgument even though help text was shown.
            if (result.IsParseError()) 
                exitCode = (int) CommandResult.InvalidArgument;

            // Only hangs for real events (not in test runs)
            await TelemetryService.Instance.WaitToFinish();

            return exitCode;
        }

        /// <summary>
        /// Called once by Run before parsing; an override that skips the base call leaves
        /// response-file handling at the parser default.
        /// </summary>
        protected virtual void UpdateConfiguration(CommandLineConfiguration commandLineConfiguration)
        {
            commandLineConfiguration.ParserConfiguration.ResponseFileTokenReplacer = null; // disable response files
        }

        /// <summary>
        /// Hook for rewriting raw arguments before parsing; the base version returns them
        /// unchanged.
        /// </summary>
        protected virtual string[] GetCompatibilityArgs(string[] args) => args;

        /// <summary>
        /// Registers the command's options, binds its action and returns the same instance so the
        /// call can be used inline. For each parse, the bound action builds a new CliContext from
        /// the parse result and the handler's file system. It then goes through RunCommand for the
        /// header, error handling and exit-code mapping.
        /// </summary>
        protected TCommand ConfigureCommand<TCommand>(TCommand command, Func<TCommand, CliContext, CommandResult> action)
            where TCommand : ConsoleCommand
        {
            command.AddCommandOptions(this.FileSystem);
            command.SetAction(
                result => RunCommand<TCommand>(action, command, new CliContext(result, this.FileSystem)));

            return command;
        }

        public static void PrintBareVersion(TextWriter console)
        {
            console.WriteLine(AppEnvironment.ProductVersion);
        }

        public static void PrintToolHeader(TextWriter console)
        {
            using (new ConsoleColorizer(ConsoleColor.Green))
            {
                // On an Azure DevOps build agent the '##[section]' prefix makes the pipeline log
                // show the summary as a section heading; the prefix goes to the process console,
                // not to the given writer.
                if (AppEnvironment.IsAzureDevOpsBuildServer)
                {
                    Console.Write("##[section]"); // https://docs.microsoft.com/en-us/azure/devops/pipelines/scripts/logging-commands?view=vsts&tabs=vstsps
                }

                console.WriteLine(AppEnvironment.GetProductSummary());
            }

            using (new ConsoleColorizer(ConsoleColor.White))
            {
                console.WriteLine(AppEnvironment.ProductCopyright);
                console.WriteLine();
            }
        }

        /// <summary>
        /// Writes the exception's message and then the message of each inner exception below it,
        /// one per line, each indented by four spaces. For example, a wrapper around an I/O error
        /// gives two lines. A null argument gives an empty string.
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            StringBuilder messageChain = new StringBuilder();
            while (ex != null)
            {
                messageChain.Append("    ");
                messageChain.AppendLine(ex.Message);
                ex = ex.InnerException!;
            }

            return messageChain.ToString();
        }

        /// <summary>
        /// Records the .NET runtime identifier of the current process in the shared environment
        /// settings; Run calls this first.
        /// </summary>
        public static void InitializeAppEnvironment()
        {
            AppEnvironment.DotNetRuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        }

        /// <summary>
        /// Maps a command result to the exit code. Build-server control wins unless forcing is on;
        /// after that, a Warning becomes 0 when requested, and any other result keeps its numeric
        /// value. For example, a Warning with --zeroExitCodeForWarnings and no build server gives
        /// 0.
        /// </summary>
        private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings,
            bool forceExitCode)
        {
            if (AppEnvironment.UseBuildServerControl && !forceExitCode)
                return 0; // build servers like Azure DevOps agent think that program has crashed on non-zero exit codes.

            if (zeroExitCodeForWarnings && commandResult == CommandResult.Warning)
                return 0;

            return (int) commandResult;
        }

        /// <summary>
        /// Runs one command: an optional debugger launch, the header, the action, then exit-code
        /// mapping. The force flag is read after the action, so the override that RunAction sets on
        /// failure is already in effect.
        /// </summary>
        public static int RunCommand<TCommand>(Func<TCommand, CliContext, CommandResult> action, TCommand command, CliContext context)
            where TCommand : ConsoleCommand
        {
            // Launching first lets the debugger attach before any output is written or the action
            // runs.
            if (command.LaunchDebugger.GetValue(context))
            {
                System.Diagnostics.Debugger.Launch();
            }

            PrintToolHeader(context.ParseResult.InvocationConfiguration.Output);

            var result = RunAction(action, command, context);
            var exitCode = GetExitCode(result, command.GetZeroExitCodeForWarnings(context).GetValueOrDefault(),
                command.GetForceExitCode(context).GetValueOrDefault());

            // Shows the final code together with the result name, for example '# Exit code: 0
            // (Warning)' when warnings are mapped to zero.
            if (command.GetVerbose(context))
                using (new ConsoleColorizer(ConsoleColor.DarkGray))
                    Console.WriteLine($"# Exit code: {exitCode} ({result})");

            return exitCode;
        }

        /// <summary>
        /// Invokes the action and turns any exception into a CommandResult instead of letting it
        /// escape, so RunCommand can still compute an exit code.
        /// </summary>
        private static CommandResult RunAction<TCommand>(Func<TCommand, CliContext, CommandResult> action, TCommand command, CliContext context)
            where TCommand : ConsoleCommand
        {
            using (new ConsoleColorizer(ConsoleColor.Gray))
            {
                CommandResult result;
                try
                {
                    result = action(command, context);
                }
                catch (Exception originalException)
                {
                    // If an AggregateException wraps a single exception, that exception is
                    // unwrapped so its own message is shown instead of the aggregate's generic
                    // text.
                    Exception ex = FlattenAggregateException(originalException);
                    Console.Error.WriteLine("ERROR: " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        Console.Error.WriteLine("  Underlying errors:");
                        // The chain starts at the inner exception, because the outer message is
                        // already on the ERROR line.
                        Console.Error.Write(GetErrorMessageChain(ex.InnerException));
                    }

                    if (command.GetVerbose(context))
                    {
                        Console.Error.WriteLine("Exception stack trace:");
                        // The stack trace comes from the original exception, aggregate wrapper
                        // included, not from the flattened one.
                        Console.Error.WriteLine(originalException);
                        Console.Error.WriteLine(
                            "Check https://docs.example/specsync-troubleshooting for hints on typical errors.");
                    }
                    else
                    {
                        Console.Error.WriteLine(
                            "Check https://docs.example/specsync-troubleshooting" +
                            " for hints on typical errors or use --verbose option for detailed diagnostic information.");
                    }

                    // Configuration exceptions get their own result, so the exit code
                    // distinguishes a bad configuration from other failures.
                    result = ex is SpecSyncConfigurationException
                        ? CommandResult.InvalidConfiguration
                        : CommandResult.Error;

                    // Sets the per-command override so GetExitCode does not return 0 under
                    // build-server control for this failure, whatever --forceExitCode said.
                    command.SetGlobalForceExitCode(true);
                }

                return result;
            }
        }

        /// <summary>
        /// After nested aggregates are flattened, returns the only inner exception when there is
        /// exactly one. For example, an aggregate wrapping an aggregate that wraps one timeout
        /// gives the timeout. With several inner exceptions, or for a non-aggregate, the argument
        /// is returned as it is.
        /// </summary>
        public static Exception FlattenAggregateException(Exception ex)
        {
            if (ex is AggregateException aggregateEx)
            {
                var innerExceptions = aggregateEx.Flatten().InnerExceptions;
                if (innerExceptions.Count == 1) return innerExceptions[0];
                return ex;
            }

            return ex;
        }
    }
}
