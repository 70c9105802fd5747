/*
 * Covers how configuration is loaded, overridden and reported. Tests run the info command with and
 * without a config file or licence, and check the exit codes for a broken file, a missing file and
 * bad overrides. ConfigUtils.OverrideConfigSettings is also called directly to check type
 * conversion and its error messages. The loader's base-folder and discovery options are tested,
 * and so is merging credentials from the user config under HOME. Tests that change the current
 * directory or HOME put them back in a finally block.
 */
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Tracing;

namespace SpecSync.Tests;

public class ConfigurationTests : IDisposable
{
    private const string JiraConfig = """{ "remote": { "serverUrl": "http://jira:8080/", "project": "PRJ" }, "jira": { "tcmSolution": "ZephyrScale" } }""";
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void Info_without_a_config_file_reports_the_defaults_and_no_licence()
    {
        // With no specsync.json in the folder, the defaults are reported, and the licence is
        // looked for as specsync.lic in the run folder.
        var run = CliRun.Run(_folder.Path, "info");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Configuration file: none found, default settings are used", run.Output);
        Assert.Contains("TCM solution: SpecFlowPlusLink", run.Output);
        Assert.Contains($"License: none found ({Path.Combine(_folder.Path, "specsync.lic")})", run.Output);
    }

    /// <summary>
    /// The three cases are a plain key, an existing .lic file and a missing .lic file. The file
    /// path is resolved against the run folder, not the sub folder of the config file, so "{0}" is
    /// the temp folder itself. LicenseVerifier refuses every licence, so only the message prefix is
    /// fixed.
    /// </summary>
    [Theory]
    [InlineData("specsync.json", "somekey", "License: not valid (license key): ")]
    [InlineData("sub/my.json", "my.lic", "License: not valid ({0}/my.lic): ")]
    [InlineData("sub/my.json", "none.lic", "License: not valid, the license file '{0}/none.lic' was not found")]
    public void Info_reports_the_config_file_used_and_refuses_the_licence(string configFile, string license, string expected)
    {
        var configPath = _folder.Write(configFile, JiraConfig);
        _folder.Write("my.lic", "licence text");

        // Discovery finds specsync.json on its own, so only the licence is passed. Any other
        // config file is named as the positional argument.
        var run = configFile == "specsync.json"
            ? CliRun.Run(_folder.Path, "info", "--license", license)
            : CliRun.Run(_folder.Path, "info", configFile, "--license", license);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Configuration file: {configPath}", run.Output);
        Assert.Contains("Project URL: http://jira:8080/PRJ", run.Output);
        Assert.Contains("TCM solution: ZephyrScale", run.Output);
        // string.Format puts the temp folder path in place of "{0}".
        Assert.Contains(string.Format(expected, _folder.Path), run.Output);
    }

    /// <summary>
    /// One case is a truncated JSON file loaded by info, the other a missing file named explicitly
    /// to push. Both must exit with InvalidConfiguration.
    /// </summary>
    [Theory]
    [InlineData("info", "{ \"remote\": ", "specsync.json' cannot be loaded: ")]
    [InlineData("push", null, "missing.json' was not found.")]
    public void Bad_json_or_missing_config_file_is_an_invalid_configuration(string command, string? content, string expected)
    {
        if (content != null)
            _folder.Write("specsync.json", content);

        var run = content != null ? CliRun.Run(_folder.Path, command) : CliRun.Run(_folder.Path, command, "missing.json");

        Assert.Equal((int)CommandResult.InvalidConfiguration, run.ExitCode);
        // The error names the config file by its absolute path under the temp folder and goes to
        // the error stream.
        Assert.Contains($"ERROR: The configuration file '{Path.Combine(_folder.Path, expected)}", run.Error);
    }

    [Fact]
    public void Config_overrides_are_applied_and_logged_at_verbose_output()
    {
        // The first override sets the output level to Verbose, and at that level the applied
        // overrides are listed. The second uses different casing and is echoed as
        // "toolSettings/diagCategories". The third shows that a value may contain spaces.
        var run = CliRun.Run(_folder.Path, "info", "--configOverride", "toolSettings/outputLevel=Verbose",
            "--configOverride", "ToolSettings/DiagCategories=A;B", "--configOverride", "publishTestResults/testRunSettings/name=Run 1");
        // An unknown setting name is not ignored; the whole run fails with InvalidConfiguration.
        var unknown = CliRun.Run(_folder.Path, "info", "--configOverride", "toolSettings/noSuch=1");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains(string.Join(Environment.NewLine, "Overriding configuration settings with:",
            "  toolSettings/outputLevel = Verbose", "  toolSettings/diagCategories = A;B", "  publishTestResults/testRunSettings/name = Run 1"), run.Output);
        Assert.Equal((int)CommandResult.InvalidConfiguration, unknown.ExitCode);
        Assert.Contains("ERROR: Unknown configuration setting 'toolSettings/noSuch' in configuration override.", unknown.Error);
    }

    /// <summary>
    /// The deprecated option gives a warning. On its own that makes the exit code Warning;
    /// --treatWarningsAsErrors turns it into Error and --zeroExitCodeForWarnings into Success.
    /// </summary>
    [Theory]
    [InlineData(null, CommandResult.Warning)]
    [InlineData("--treatWarningsAsErrors", CommandResult.Error)]
    [InlineData("--zeroExitCodeForWarnings", CommandResult.Success)]
    public void Deprecated_diag_alias_warns_and_sets_the_exit_code(string? option, CommandResult expected)
    {
        // OfType<string> removes the null option, so the first case runs with no extra flag.
        var run = CliRun.Run(_folder.Path, new[] { "info", "--diagCategories", "X", option }.OfType<string>().ToArray());

        Assert.Equal((int)expected, run.ExitCode);
        Assert.Contains("WARNING: The '--diagCategories' setting has been deprecated and will be removed in v6. Please use '--diag' instead.", run.Output);
    }

    [Fact]
    public void Log_option_copies_the_output_lines_into_the_file()
    {
        // The deprecated option is added only so that a WARNING line is produced and should appear
        // in the log.
        var run = CliRun.Run(_folder.Path, "info", "--log", "out.log", "--diagCategories", "X");

        var logged = _folder.Read("out.log");
        Assert.Contains("WARNING:", logged);
        Assert.Contains("Configuration file: none found", logged);
        // The console output must end with the whole log text, so the file holds a tail of what
        // was printed, in the same order.
        Assert.EndsWith(logged, run.Output);
    }

    [Fact]
    public void Diag_Timing_logs_the_elapsed_time_where_the_task_starts_and_ends()
    {
        // The pattern needs a "task started" timing line and, after it, a "task finished" one;
        // (.|\n)* spans the lines between. The second run shows nothing is timed without --diag.
        var run = CliRun.Run(_folder.Path, "info", "--diag", "Timing");

        Assert.Matches(@"\[Timing\] \d+ms: info: task started(.|\n)*\[Timing\] \d+ms: info: task finished", run.Output);
        Assert.DoesNotContain("[Timing]", CliRun.Run(_folder.Path, "info").Output);
    }

    [Fact]
    public void Overrides_set_values_with_the_type_of_the_setting()
    {
        // The callback receives the text that lists the applied overrides, so it can be checked
        // below.
        var config = new SpecSyncConfiguration();
        string? applied = null;

        // These entries test bool, int and case-insensitive enum parsing and a section name in any
        // case ("RELINK"). "b.png" has no '=' and follows a list setting, so it is added to that
        // list. In the last entry only the first '=' splits the name from the value, so "x=y" is
        // kept whole.
        ConfigUtils.OverrideConfigSettings(config, new[]
        {
            "toolSettings/dryRun=true", "RELINK/cloneOpId=12", "jira/tcmSolution=zephyrScale", "toolSettings/outputLevel=quiet",
            "publishTestResults/testResult/attachedFiles=a.png", "b.png", "publishTestResults/testResultSettings/comment=x=y"
        }, FileSystem.Instance, a => applied = a);

        Assert.True(config.ToolSettings.DryRun);
        Assert.Equal(12, config.ReLink.CloneOpId);
        Assert.Equal(JiraTcmSolution.ZephyrScale, config.Jira!.TcmSolution);
        Assert.Equal(OutputLevel.Quiet, config.ToolSettings.OutputLevel);
        Assert.Equal(new[] { "a.png", "b.png" }, config.PublishTestResults.TestResult.AttachedFiles);
        Assert.Equal("x=y", config.PublishTestResults.TestResultSettings["comment"]);
        // Names are logged with their usual casing, and list values are joined with ';'.
        Assert.Contains("  reLink/cloneOpId = 12", applied);
        Assert.Contains("  publishTestResults/testResult/attachedFiles = a.png;b.png", applied);
    }

    /// <summary>
    /// Each entry is checked for the start of its message: a value of the wrong type, a value for a
    /// whole section, a name that does not resolve (a knownRemotes member, top-level "product", a
    /// path past a leaf, empty segments), and an entry with no '=' that follows no list setting.
    /// </summary>
    [Theory]
    [InlineData("toolSettings/dryRun=yes", "Invalid value 'yes' for configuration setting 'toolSettings/dryRun'")]
    [InlineData("reLink/cloneOpId=x", "Invalid value 'x' for configuration setting 'reLink/cloneOpId'")]
    [InlineData("toolSettings/outputLevel=7", "Invalid value '7' for configuration setting 'toolSettings/outputLevel'")]
    [InlineData("toolSettings=x", "Invalid value 'x' for configuration setting 'toolSettings'")]
    [InlineData("knownRemotes/user=x", "Unknown configuration setting 'knownRemotes/user'")]
    [InlineData("product=Jira", "Unknown configuration setting 'product'")]
    [InlineData("toolSettings/outputLevel/x=1", "Unknown configuration setting 'toolSettings/outputLevel/x'")]
    [InlineData("/=1", "Unknown configuration setting '/'")]
    [InlineData("toolSettings", "Invalid configuration override 'toolSettings'")]
    public void Bad_override_is_a_configuration_error_naming_it(string entry, string expected)
    {
        var ex = Assert.Throws<SpecSyncConfigurationException>(() =>
            ConfigUtils.OverrideConfigSettings(new SpecSyncConfiguration(), new[] { entry }, FileSystem.Instance, _ => { }));

        Assert.StartsWith(expected, ex.Message);
    }

    [Fact]
    public void Loader_options_choose_the_base_folder_and_the_discovery()
    {
        // The config file sits at the root of the temp folder, and the run happens in an empty sub
        // folder.
        var configPath = _folder.Write("specsync.json", JiraConfig);
        var sub = Directory.CreateDirectory(Path.Combine(_folder.Path, "sub")).FullName;
        var loader = new SpecSyncConfigurationLoader();
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(sub);
        try
        {
            // The sub folder has no specsync.json, yet the loader finds the root's file. With
            // BaseFolderIsConfigFolder the base folder is the folder of that file, not the current
            // one.
            var discovered = loader.Load(Path.Combine(sub, "specsync.json"), SpecSyncConfigurationLoadingOptions.BaseFolderIsConfigFolder);
            // With NoConfigDiscovery the base folder stays the current directory, even though the
            // file is in the root.
            var given = loader.Load(configPath, SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);

            Assert.Equal(configPath, discovered.ConfigFilePath);
            Assert.Equal(_folder.Path, discovered.BaseFolder);
            Assert.Equal(sub, given.BaseFolder);
            // Without discovery, a path that does not exist is a configuration error.
            Assert.Throws<SpecSyncConfigurationException>(() =>
                loader.Load(Path.Combine(sub, "specsync.json"), SpecSyncConfigurationLoadingOptions.NoConfigDiscovery));
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }
    }

    [Fact]
    public void User_config_known_remote_gives_credentials_to_a_matching_remote_without_user()
    {
        // HOME is pointed at the temp folder, so the user config is read from
        // .specsync/specsync-user.json inside it.
        var previousHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", _folder.Path);
        try
        {
            // The second remote matches JiraConfig's project URL even though its scheme and host
            // are upper case and it ends in '/'. The first remote matches nothing.
            _folder.Write(".specsync/specsync-user.json",
                """{ "knownRemotes": [ { "projectUrl": "http://other/X", "user": "bob" }, { "projectUrl": "HTTP://JIRA:8080/PRJ/", "user": "ann", "password": "pw" } ] }""");
            var loader = new SpecSyncConfigurationLoader();

            var config = loader.Load(_folder.Write("a.json", JiraConfig), SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);
            // This config names its own user, so the known remote's credentials are not applied,
            // and the password stays null.
            var ownUser = loader.Load(_folder.Write("b.json", """{ "remote": { "projectUrl": "http://jira:8080/PRJ", "user": "me" } }"""),
                SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);

            Assert.Equal(("ann", "pw"), (config.Remote.User, config.Remote.Password));
            Assert.Equal(("me", null), (ownUser.Remote.User, ownUser.Remote.Password));
            // Every known remote is kept in the loaded configuration, whether or not it matched.
            Assert.Equal(2, config.KnownRemotes.Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", previousHome);
        }
    }
}
