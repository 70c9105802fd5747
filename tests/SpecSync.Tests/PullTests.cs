/*
 * Runs pull end to end against an in-process Jira server. An HttpClient with basic auth on REST
 * API v2 plays a user editing issues on the server, and the temporary folder holds the
 * configuration and a two-scenario feature. Most tests first push to link both scenarios and store
 * their state, then edit the server or the file and run pull, checking the summary counts in the
 * output and the resulting feature text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JiraServer;
using Microsoft.AspNetCore.Builder;

namespace SpecSync.Tests;

public class PullTests : IDisposable
{
    private const string Feature = """
        Feature: Login

        Scenario: Log in
          Given the user enters the password
          Then the user is logged in

        Scenario: Log out
          When the user logs out
          Then the login page is shown
        """;

    private readonly TempFolder _folder = new();
    private readonly WebApplication _server = JiraServerApp.Start("http://127.0.0.1:0");
    private readonly HttpClient _http;

    public PullTests()
    {
        var address = JiraServerApp.GetAddress(_server);
        _http = new HttpClient { BaseAddress = new Uri(address + "/rest/api/2/") };
        // Uses the same user and password as the configuration, so the CLI and the test act as one
        // account.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin-token")));
        _folder.Write("specsync.json", $$"""{ "remote": { "serverUrl": "{{address}}", "project": "PRJ", "user": "admin", "password": "admin-token" } }""");
        _folder.Write("login.feature", Feature);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.StopAsync().Wait();
        _folder.Dispose();
    }

    private CliRun Run(params string[] args) => CliRun.Run(_folder.Path, args);

    private string[] PushAndGetKeys()
    {
        Assert.Equal(0, Run("push").ExitCode);
        // Keys come back in file order: index 0 is "Log in" and index 1 is "Log out".
        return Regex.Matches(_folder.Read("login.feature"), @"@tc:(PRJ-\d+)").Select(m => m.Groups[1].Value).ToArray();
    }

    /// <summary>
    /// Blocks on the request and returns the issue's "fields" object.
    /// </summary>
    private JsonNode GetFields(string key) => JsonNode.Parse(_http.GetStringAsync($"issue/{key}").Result)!["fields"]!;

    // as a user edits the issue in Jira
    private void EditIssue(string key, string summary, string oldStepText, string newStepText)
    {
        // The steps field is one string, edited by text replacement; if oldStepText does not
        // occur, the steps stay the same and only the summary changes.
        var steps = ((string)GetFields(key)[JiraState.StepsFieldId]!).Replace(oldStepText, newStepText);
        var body = new JsonObject { ["fields"] = new JsonObject { ["summary"] = summary, [JiraState.StepsFieldId] = steps } };
        // A failed edit throws here instead of leaving the test to fail later on a misleading
        // assertion.
        _http.PutAsync($"issue/{key}", JsonContent.Create(body)).Result.EnsureSuccessStatusCode();
    }

    [Fact]
    public void Pull_updates_only_the_scenario_changed_on_the_server_and_a_following_push_changes_nothing()
    {
        var keys = PushAndGetKeys();
        // Only "Log out" is edited, so pull should count one changed and one unchanged.
        EditIssue(keys[1], "Sign out", "logs out", "signs out");

        var pull = Run("pull");

        Assert.Equal(0, pull.ExitCode);
        Assert.Contains("1 changed, 0 created, 1 unchanged, 0 failed", pull.Output);
        var text = _folder.Read("login.feature");
        Assert.Contains("Scenario: Sign out", text);
        Assert.Contains("When the user signs out", text);
        // Line endings are normalized before checking that "Log in" kept its name.
        Assert.Contains("Scenario: Log in\n", text.Replace("\r", ""));
        // Once the pull is done, a push and a second pull both find nothing to sync.
        Assert.Contains("0 linked, 0 updated, 2 unchanged, 0 failed", Run("push").Output);
        Assert.Contains("0 changed, 0 created, 2 unchanged", Run("pull").Output);
    }

    [Fact]
    public void Unlinked_test_case_is_created_only_when_creating_is_on()
    {
        PushAndGetKeys();
        // Deleting the file leaves both server test cases with no local scenario.
        File.Delete(Path.Combine(_folder.Path, "login.feature"));

        Assert.Contains("0 created", Run("pull").Output);
        Assert.Empty(Directory.GetFiles(_folder.Path, "*.feature"));

        // --createOnly writes new feature files for the keys a fresh server gave the first push,
        // PRJ-1 and PRJ-2.
        var pull = Run("pull", "--createOnly");

        Assert.Equal(0, pull.ExitCode);
        var created = string.Concat(Directory.GetFiles(_folder.Path, "*.feature").Select(File.ReadAllText));
        Assert.Contains("@tc:PRJ-1", created);
        Assert.Contains("@tc:PRJ-2", created);
        Assert.Contains("When the user logs out", created);
    }

    [Fact]
    public void Create_only_with_a_source_file_filter_creates_no_scenario_for_test_cases_linked_outside_the_filter()
    {
        PushAndGetKeys();

        var pull = Run("pull", "--createOnly", "--sourceFileFilter", "sub/**");

        Assert.Contains("0 created", pull.Output);
        Assert.Single(Directory.GetFiles(_folder.Path, "*.feature", SearchOption.AllDirectories));
    }

    [Fact]
    public void Background_changed_on_the_server_is_pulled_into_the_feature_and_pushed_to_the_sibling_test_cases()
    {
        var keys = PushAndGetKeys();
        // The new step text embeds "Background:" and "Scenario:" lines, which pull turns into a
        // feature background.
        EditIssue(keys[0], "Log in", "Given the user enters", "Background:\nGiven the app is open\nScenario:\nGiven the user enters");

        Assert.Contains("1 changed", Run("pull").Output);

        Assert.Contains("Background:\n  Given the app is open\n", _folder.Read("login.feature").Replace("\r", ""));
        // The new background belongs to the whole feature, so the next push updates the sibling
        // "Log out" test case as well.
        Assert.Contains("0 linked, 1 updated, 1 unchanged, 0 failed", Run("push").Output);
        Assert.Contains("Given the app is open", (string)GetFields(keys[1])[JiraState.StepsFieldId]!);
    }

    [Fact]
    public void Scenario_changed_on_both_sides_is_kept_with_a_warning()
    {
        // With edits on both sides, the local text is kept, the server text is not pulled, and the
        // run ends with a Warning.
        var keys = PushAndGetKeys();
        EditIssue(keys[1], "Sign out", "logs out", "signs out");
        _folder.Write("login.feature", _folder.Read("login.feature").Replace("the login page", "the start page"));

        var pull = Run("pull");

        Assert.Equal((int)CommandResult.Warning, pull.ExitCode);
        Assert.Contains("both changed", pull.Output);
        Assert.Contains("Then the start page is shown", _folder.Read("login.feature"));
        Assert.DoesNotContain("signs out", _folder.Read("login.feature"));
    }

    /// <summary>
    /// Neither option changes the file. A following plain pull still counts one change, which shows
    /// that no sync hash was stored.
    /// </summary>
    [Theory]
    [InlineData("--dryRun")]
    [InlineData("--disableLocalChanges")]
    public void Dry_run_and_disabled_local_changes_change_no_file_and_store_no_sync_hash(string option)
    {
        var keys = PushAndGetKeys();
        EditIssue(keys[1], "Sign out", "logs out", "signs out");
        var before = _folder.Read("login.feature");

        Assert.Equal(0, Run("pull", option).ExitCode);

        Assert.Equal(before, _folder.Read("login.feature"));
        Assert.Contains("1 changed, 0 created, 1 unchanged", Run("pull").Output);
        Assert.Contains("Scenario: Sign out", _folder.Read("login.feature"));
    }

    /// <summary>
    /// With --force the local edit of "Log out" survives, and unlike the both-changed case the run
    /// ends with 0.
    /// </summary>
    [Fact]
    public void Force_pulls_unchanged_test_cases_but_keeps_locally_changed_ones()
    {
        PushAndGetKeys();
        _folder.Write("login.feature", _folder.Read("login.feature").Replace("the login page", "the start page"));

        var pull = Run("pull", "--force");

        Assert.Equal(0, pull.ExitCode);
        Assert.Contains("1 changed, 0 created, 1 unchanged", pull.Output);
        Assert.Contains("Then the start page is shown", _folder.Read("login.feature"));
    }
}
