/*
 * Runs the CLI's push command end to end against an in-process Jira server bound to a free local
 * port, in a temporary folder holding a config that points at that server and a two-scenario
 * feature file. Each test runs the CLI in that folder, then checks the printed summary counts, the
 * issues in the server's state and the tags written back into the feature file. xUnit creates a
 * new instance for each test, so every test starts with an empty server and the original feature
 * text.
 */
using JiraServer;
using Microsoft.AspNetCore.Builder;

namespace SpecSync.Tests;

public class PushTests : IDisposable
{
    private const string Feature = """
        Feature: Login

        @done
        Scenario: Log in
          Given the user enters the password
          Then the user is logged in

        Scenario: Log out
          When the user logs out
          Then the login page is shown
        """;

    private readonly TempFolder _folder = new();
    /// <summary>
    /// Port 0 lets the OS pick a free port; GetAddress reads back the bound address for the config.
    /// </summary>
    private readonly WebApplication _server = JiraServerApp.Start("http://127.0.0.1:0");

    public PushTests()
    {
        // The $$ raw string keeps single braces as literal JSON, while {{...}} interpolates the
        // server address.
        _folder.Write("specsync.json", $$"""{ "remote": { "serverUrl": "{{JiraServerApp.GetAddress(_server)}}", "project": "PRJ", "user": "admin", "password": "admin-token" } }""");
        _folder.Write("login.feature", Feature);
    }

    public void Dispose()
    {
        _server.StopAsync().Wait();
        _folder.Dispose();
    }

    private List<JiraIssue> Issues => JiraServerApp.GetState(_server).Issues;

    /// <summary>
    /// Single throws unless exactly one issue has the key, so a missing issue fails the test here.
    /// </summary>
    private string Steps(string key) => Issues.Single(i => i.Key == key).Fields[JiraState.StepsFieldId]!.ToString();

    private CliRun Run(params string[] args) => CliRun.Run(_folder.Path, args);

    /// <summary>
    /// String.Replace changes every occurrence, so callers pick text that appears only once in the
    /// file.
    /// </summary>
    private void EditStep(string from, string to) => _folder.Write("login.feature", _folder.Read("login.feature").Replace(from, to));

    [Fact]
    public void Push_creates_and_links_new_scenarios_and_a_second_push_leaves_them_unchanged()
    {
        var push = Run("push");

        Assert.Equal(0, push.ExitCode);
        Assert.Contains("2 linked, 0 updated, 0 unchanged, 0 failed", push.Output);
        // Issues are created in scenario order, so "Log in" gets PRJ-1 and "Log out" gets PRJ-2.
        Assert.Equal(["Log in", "Log out"], Issues.Select(i => i.Fields["summary"]!.ToString()));
        Assert.Contains("the user logs out", Steps("PRJ-2"));
        var text = _folder.Read("login.feature").Replace("\r", "");
        // The tag is appended to the existing @done tag line, while the untagged scenario gets a
        // tag line of its own.
        Assert.Contains("@done @tc:PRJ-1\nScenario: Log in", text);
        Assert.Contains("\n@tc:PRJ-2\nScenario: Log out", text);

        // Both scenarios are now tagged and match their test cases, so nothing is linked or
        // updated.
        var again = Run("push");

        Assert.Equal(0, again.ExitCode);
        Assert.Contains("0 linked, 0 updated, 2 unchanged, 0 failed", again.Output);
    }

    [Fact]
    public void Changed_scenario_updates_its_test_case_unless_link_only()
    {
        Run("push");
        EditStep("logs out", "signs out");

        // With --linkOnly the edited scenario counts as unchanged and the server keeps the old
        // step text.
        Assert.Contains("0 updated, 2 unchanged", Run("push", "--linkOnly").Output);
        Assert.DoesNotContain("signs out", Steps("PRJ-2"));

        var push = Run("push");

        Assert.Equal(0, push.ExitCode);
        Assert.Contains("0 linked, 1 updated, 1 unchanged, 0 failed", push.Output);
        Assert.Contains("the user signs out", Steps("PRJ-2"));
        Assert.Contains("0 updated, 2 unchanged", Run("push").Output);
        // --force updates both test cases even though neither differs.
        Assert.Contains("2 updated, 0 unchanged", Run("push", "--force").Output);
    }

    [Fact]
    public void Dry_run_changes_neither_the_server_nor_the_files()
    {
        var push = Run("push", "--dryRun");

        Assert.Equal(0, push.ExitCode);
        Assert.Contains("2 linked", push.Output);
        Assert.Empty(Issues);
        Assert.Equal(Feature, _folder.Read("login.feature"));

        Run("push");
        EditStep("logs out", "signs out");
        Assert.Contains("1 updated", Run("push", "--dryRun").Output);
        Assert.DoesNotContain("signs out", Steps("PRJ-2"));
    }

    [Fact]
    public void Filter_and_disabled_local_changes_limit_what_is_linked()
    {
        // With local changes disabled no tag can be written back, so neither scenario is linked
        // and both count as unchanged.
        Assert.Contains("0 linked, 0 updated, 2 unchanged", Run("push", "--disableLocalChanges").Output);
        Assert.Empty(Issues);
        Assert.Equal(Feature, _folder.Read("login.feature"));

        var push = Run("push", "--filter", "@done");

        Assert.Equal(0, push.ExitCode);
        Assert.Contains("1 linked, 0 updated, 0 unchanged", push.Output);
        Assert.Single(Issues);
        Assert.DoesNotContain("@tc:PRJ-2", _folder.Read("login.feature"));
    }

    [Fact]
    public void Link_to_a_missing_test_case_fails_that_scenario_and_the_others_go_on()
    {
        // The first scenario now points at a key the server never created, so PRJ-1 goes to "Log
        // out" instead.
        EditStep("@done", "@tc:PRJ-99");

        var push = Run("push");

        Assert.Equal((int)CommandResult.Error, push.ExitCode);
        Assert.Contains("PRJ-99", push.All);
        Assert.Contains("1 linked, 0 updated, 0 unchanged, 1 failed", push.Output);
        Assert.Contains("@tc:PRJ-1\nScenario: Log out", _folder.Read("login.feature").Replace("\r", ""));
    }
}
