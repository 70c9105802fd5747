/*
 * Tests command-line parsing end to end through CliRun: help and version output, rejection of
 * unknown input, the parse diagram directive, and how flags combine with configuration values.
 * xUnit creates a new instance for each test, so each test gets its own TempFolder, which Dispose
 * removes.
 */
using SpecSync.CLI;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Utils;

namespace SpecSync.Tests;

public class CommandLineTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Each command name is matched with two spaces before it and one after, as it appears in the
    /// indented command list.
    /// </summary>
    [Fact]
    public void Help_prints_header_and_all_seven_commands()
    {
        var run = CliRun.Run(_folder.Path, "--help");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith(AppEnvironment.GetProductSummary(), run.Output);
        Assert.Contains(AppEnvironment.ProductCopyright, run.Output);
        foreach (var command in new[] { "init", "upgrade", "push", "pull", "publish-test-results", "re-link", "info" })
            Assert.Contains("  " + command + " ", run.Output);
    }

    [Fact]
    public void Help_verb_is_the_help_option()
    {
        // The "help" verb must give byte-for-byte the same text as "--help".
        Assert.Equal(CliRun.Run(_folder.Path, "--help").Output, CliRun.Run(_folder.Path, "help").Output);
    }

    [Fact]
    public void Push_help_lists_options_with_defaults_and_aliases()
    {
        var run = CliRun.Run(_folder.Path, "push", "--help");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("--filter, --tagFilter <CONDITION>", run.Output);
        Assert.Contains("-v, --verbose", run.Output);
        Assert.Contains("[default: not filtered]", run.Output);
        Assert.Contains("--linkOnly", run.Output);
    }

    /// <summary>
    /// Both argument forms must print exactly the version and a newline, and nothing else.
    /// </summary>
    [Theory]
    [InlineData("--version")]
    [InlineData("version", "-b")]
    public void Version_prints_the_bare_version_line(params string[] args)
    {
        var run = CliRun.Run(_folder.Path, args);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(AppEnvironment.ProductVersion + Environment.NewLine, run.Output);
    }

    /// <summary>
    /// An unknown option and an unknown command both exit with InvalidArgument. The product summary
    /// still heads the output, and the bad token appears on one of the two streams.
    /// </summary>
    [Theory]
    [InlineData("push", "--nosuch")]
    [InlineData("nosuch")]
    public void Unknown_option_or_command_is_an_invalid_argument(params string[] args)
    {
        var run = CliRun.Run(_folder.Path, args);

        Assert.Equal((int)CommandResult.InvalidArgument, run.ExitCode);
        Assert.StartsWith(AppEnvironment.GetProductSummary(), run.Output);
        Assert.Contains("nosuch", run.All);
    }

    [Fact]
    public void Diagram_directive_shows_the_parse()
    {
        // The directive prints how the arguments were parsed and exits with 0.
        var run = CliRun.Run(_folder.Path, "[diagram]", "push", "--verbose");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("[ specsync [ push [ --verbose ]", run.Output);
    }

    [Fact]
    public void Omitted_flags_keep_their_configuration_values()
    {
        // The file sets each flag away from its default, and the push below passes no flags, so
        // every value the file set must survive.
        _folder.Write("specsync.json", """
            { "synchronization": { "disableLocalChanges": true, "enableUpdatingExistingTestCases": false },
              "toolSettings": { "forceUpdate": true, "dryRun": true, "treatWarningsAsErrors": true } }
            """);
        var handler = new CapturingCliHandler();

        // The exit code is ignored here, because the handler stops the run on purpose once it has
        // the configuration.
        CliRun.Run(handler, _folder.Path, "push");

        var config = handler.Configuration!;
        Assert.True(config.Synchronization.DisableLocalChanges);
        Assert.False(config.Synchronization.EnableUpdatingExistingTestCases);
        Assert.True(config.ToolSettings.ForceUpdate);
        Assert.True(config.ToolSettings.DryRun);
        Assert.True(config.ToolSettings.TreatWarningsAsErrors);
    }

    /// <summary>
    /// Keeps the configuration that the command line built and runs no engine.
    /// </summary>
    private class CapturingCliHandler : CliHandler
    {
        public CapturingCliHandler() : base(SpecSync.IO.FileSystem.Instance)
        {
        }

        public SpecSyncConfiguration? Configuration { get; private set; }

        /// <summary>
        /// Receives the configuration the command line produced and throws so that the run stops
        /// before any engine or remote connection is created.
        /// </summary>
        protected override ISynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
        {
            Configuration = config;
            throw new OperationCanceledException("captured");
        }
    }
}
