/*
 * Drives the init wizard by feeding it scripted answers and checks the config file it writes.
 * Connection checks go to an in-process JiraServerApp, so credentials and certificates are tested
 * for real. The upgrade tests rewrite a file full of deprecated settings and compare what loads
 * before and after. The answers are consumed in prompt order, so adding or removing a prompt in
 * the wizard changes what each string answers.
 */
using JiraServer;
using Microsoft.AspNetCore.Builder;
using SpecSync.CLI;
using SpecSync.Configuration;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Tests;

public class InitUpgradeTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Runs the tool with a console that reads the given answers (one a line) and writes to the
    /// captured output, as a user at a terminal would answer the wizard.
    /// </summary>
    private class AnsweringCliHandler(params string[] answers) : CliHandler(SpecSync.IO.FileSystem.Instance)
    {
        /// <summary>
        /// Registers an InteractiveConsole that reads the answers joined by newlines. The final
        /// newline ends the last answer. Once the reader is empty the input has ended, and the
        /// wizard cancels, as the tests below rely on.
        /// </summary>
        protected override ISynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config) =>
            SynchronizationEngine.Initialize(config,
                c => c.RegisterInstanceAs<IConsole>(new InteractiveConsole(new StringReader(string.Join("\n", answers) + "\n"), Console.Out)),
                ConfigureContainerForProduct);
    }

    private CliRun Init(params string[] answers) => CliRun.Run(new AnsweringCliHandler(answers), _folder.Path, "init");

    [Fact]
    public void Init_typed_through_with_a_connection_check_writes_the_config_file_that_push_works_with()
    {
        // Port 0 lets the system pick a free port; GetAddress returns the address actually bound.
        var server = JiraServerApp.Start("http://127.0.0.1:0");
        var home = Environment.GetEnvironmentVariable("HOME");
        // The wizard stores the user in the user config, so HOME is redirected to a scratch folder
        // to keep it out of the real one.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(_folder.Path, "home")).FullName);
        try
        {
            // The answers follow the prompts: server address and project key, "y" and the user and
            // token for the connection check, then the TCM solution, its test case issue type and
            // steps field, and a final "y".
            var run = Init(JiraServerApp.GetAddress(server), "PRJ", "y", "admin", "admin-token", "y", "JiraTcmCustomization", "Test Case", "Test Case Steps", "y");

            Assert.Contains("Connection was successful.", run.Output);
            Assert.Contains("Config file saved.", run.Output);
            var config = new SpecSyncConfigurationLoader().Load(Path.Combine(_folder.Path, "specsync.json"), SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);
            // The project URL is stored as the server address plus "/PRJ".
            Assert.Equal(JiraServerApp.GetAddress(server) + "/PRJ", config.Remote.ProjectUrl);
            Assert.DoesNotContain("\"user\"", _folder.Read("specsync.json"));
            Assert.Equal(JiraTcmSolution.JiraTcmCustomization, config.Jira!.TcmSolution);
            Assert.Equal("Test Case Steps", config.Jira.CustomStepsField.Field.Name);
            // The user is read back from the user config under the scratch HOME, where the wizard
            // saved it as the only known remote.
            Assert.Equal("admin", Assert.Single(config.KnownRemotes).User);

            _folder.Write("a.feature", "Feature: F\n\nScenario: S\n  Given a step\n");
            // Push works with the saved file. It gets the user from the known remote and the
            // password from the command line, and it creates exactly one issue.
            Assert.Equal(0, CliRun.Run(_folder.Path, "push", "--password", "admin-token").ExitCode);
            Assert.Single(JiraServerApp.GetState(server).Issues);
        }
        finally
        {
            // HOME is restored and the server is stopped even if an assertion fails.
            Environment.SetEnvironmentVariable("HOME", home);
            ((IDisposable)server).Dispose();
        }
    }

    [Fact]
    public void Init_with_a_wrong_password_prints_the_connection_error_and_cancels()
    {
        // Start returns a WebApplication, and it is cast to IDisposable so that "using" can stop
        // it.
        using var server = (IDisposable)JiraServerApp.Start("http://127.0.0.1:0");

        // The answers end after the wrong token. The wizard prints the login error, ends with
        // "Cancelled." and writes no file.
        var run = Init(JiraServerApp.GetAddress((WebApplication)server), "PRJ", "y", "admin", "wrong");

        Assert.Contains("refused the login of user 'admin'", run.Output);
        Assert.EndsWith("Cancelled." + Environment.NewLine, run.Output);
        Assert.False(File.Exists(Path.Combine(_folder.Path, "specsync.json")));
    }

    [Fact]
    public void Init_connection_check_trusts_the_certificate_thumbprint_given_to_init()
    {
        // The options object is passed so that, after Start, the test can read the certificate the
        // https server uses.
        var options = new JiraServerOptions();
        using var server = (IDisposable)JiraServerApp.Start("https://127.0.0.1:0", options);

        // The thumbprint is given to init itself and must apply to the wizard's connection check.
        // The answers stop after the token, so only the success line is checked.
        var run = CliRun.Run(new AnsweringCliHandler(JiraServerApp.GetAddress((WebApplication)server), "PRJ", "y", "admin", "admin-token"),
            _folder.Path, "init", "--ignoreCertificateErrorsForThumbprint", options.Certificate!.Thumbprint);

        Assert.Contains("Connection was successful.", run.Output);
    }

    [Fact]
    public void Init_asks_again_after_a_bad_server_url_or_project_key()
    {
        var run = Init("ftp://jira", "http://jira:8080", "P R", "P1", "n", "ZephyrScale", "y");

        Assert.Contains("Invalid server URL.", run.Output);
        Assert.Contains("Invalid Jira project key.", run.Output);
        Assert.Contains("Config file saved.", run.Output);
        var file = _folder.Read("specsync.json");
        // The server URL is saved as typed, separate from the project key.
        Assert.Contains("\"serverUrl\": \"http://jira:8080\"", file);
        Assert.Contains("\"project\": \"P1\"", file);
        Assert.DoesNotContain("testCaseIssueType", file);
    }

    [Fact]
    public void Init_declining_the_overwrite_or_ending_the_input_cancels_and_writes_nothing()
    {
        // An existing file makes the first prompt the overwrite question, so "n" cancels at once
        // and the file keeps its content.
        _folder.Write("specsync.json", "{}");
        var declined = Init("n");
        // Here the single answer runs out partway through the wizard. The end of input cancels it,
        // so new.json is never created.
        var ended = CliRun.Run(new AnsweringCliHandler("http://jira"), _folder.Path, "init", "--config", "new.json");

        Assert.Contains("The configuration file already exists.", declined.Output);
        Assert.EndsWith("Cancelled." + Environment.NewLine, declined.Output);
        Assert.Equal("{}", _folder.Read("specsync.json"));
        Assert.EndsWith("Cancelled." + Environment.NewLine, ended.Output);
        Assert.False(File.Exists(Path.Combine(_folder.Path, "new.json")));
    }

    [Fact]
    public void Init_with_redirected_input_asks_for_an_interactive_client()
    {
        // With the default console the test host's input is redirected, so init refuses to start
        // and writes nothing.
        var run = CliRun.Run(_folder.Path, "init");

        Assert.Contains("The init command requires interactive client.", run.Output);
        Assert.Contains("Cancelled.", run.Output);
        Assert.False(File.Exists(Path.Combine(_folder.Path, "specsync.json")));
    }

    /// <summary>
    /// Every setting name here is a deprecated form. synchronization/pull sets both the old and the
    /// new name of the same setting, so upgrade must drop the old one.
    /// </summary>
    private const string OldConfig = """
        {
          "remote": { "serverUrl": "http://jira", "project": "PRJ" },
          "toolSettings": { "tagFilter": "@smoke", "logFile": "2024-01-01" },
          "synchronization": { "pull": { "enableChangingExistingScenarios": false, "enableCreatingNewLocalTestCases": true, "EnableCreatingScenariosForNewTestCases": false } },
          "publishTestResults": { "runName": "Nightly", "runComment": "c1", "testResultComment": "c2", "testResult": { "files": "r.trx", "fileFormat": "TRX" } }
        }
        """;

    [Fact]
    public void Upgrade_moves_deprecated_settings_to_their_current_form_and_the_file_reloads_without_warnings()
    {
        var path = _folder.Write("specsync.json", OldConfig);
        // The file is loaded before the upgrade so its values and warnings can be compared with
        // the upgraded file.
        var before = new SpecSyncConfigurationLoader().Load(path, SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);

        var run = CliRun.Run(_folder.Path, "upgrade");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("'toolSettings/tagFilter' changed to 'toolSettings/localTestCaseFilter'", run.Output);
        Assert.Contains("'synchronization/pull/enableCreatingScenariosForNewTestCases' removed, 'synchronization/pull/enableCreatingNewLocalTestCases' is already set", run.Output);
        var after = new SpecSyncConfigurationLoader().Load(path, SpecSyncConfigurationLoadingOptions.NoConfigDiscovery);
        // The number of deprecation warnings before the upgrade must equal the size of
        // DeprecatedSettings, and after it there must be no warnings at all.
        Assert.Equal(SpecSyncConfigurationLoader.DeprecatedSettings.Count, before.Warnings.Count(w => w.Code == ConfigurationWarningCode.DeprecatedSetting));
        Assert.Empty(after.Warnings);
        // The loader already maps deprecated names, so the values must be the same before and
        // after the upgrade.
        foreach (var config in new[] { before, after })
        {
            Assert.Equal("@smoke", config.ToolSettings.LocalTestCaseFilter);
            Assert.Equal("2024-01-01", config.ToolSettings.LogFile);
            Assert.Equal("http://jira/PRJ", config.Remote.ProjectUrl);
            Assert.False(config.Synchronization.Pull.EnableChangingExistingLocalTestCases);
            Assert.True(config.Synchronization.Pull.EnableCreatingNewLocalTestCases);
            // "files" becomes a single entry in Sources, "fileFormat" becomes ResultFormat, and
            // the run and result comments go into the settings dictionaries.
            Assert.Equal("r.trx", Assert.Single(config.PublishTestResults.TestResult.Sources!).Value);
            Assert.Equal("TRX", config.PublishTestResults.TestResult.ResultFormat);
            Assert.Equal("Nightly", config.PublishTestResults.TestRunSettings["name"]);
            Assert.Equal("c1", config.PublishTestResults.TestRunSettings["comment"]);
            Assert.Equal("c2", config.PublishTestResults.TestResultSettings["comment"]);
        }
        // The old name must be gone from the rewritten file, not just mapped when it is loaded.
        Assert.DoesNotContain("tagFilter", _folder.Read("specsync.json"));
    }

    [Fact]
    public void Upgrade_leaves_a_current_file_as_it_was_and_a_missing_file_is_an_error()
    {
        var content = "{ \"toolSettings\": { \"localTestCaseFilter\": \"@smoke\" } }";
        _folder.Write("cfg/specsync.json", content);

        // --config may name a folder, in which case specsync.json inside it is used.
        var current = CliRun.Run(_folder.Path, "upgrade", "--config", "cfg");
        var missing = CliRun.Run(_folder.Path, "upgrade", "--config", "nosuch.json");

        Assert.Equal(0, current.ExitCode);
        Assert.Contains("is up to date, nothing to upgrade.", current.Output);
        // An up-to-date file is left exactly as it was.
        Assert.Equal(content, _folder.Read("cfg/specsync.json"));
        Assert.Equal((int)CommandResult.InvalidConfiguration, missing.ExitCode);
        Assert.Contains("nosuch.json' was not found.", missing.Error);
    }
}
