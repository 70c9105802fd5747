/*
 * Tests the CLI's re-link command, which moves scenario tags from their linked test cases to other
 * issues, against an in-process Jira server. The constructor writes the config and a two-scenario
 * feature file and pushes once, so each test starts with both scenarios tagged. The clone pairs
 * come either from Jira-style clones created through the server's REST API with basic auth or from
 * a CSV file. Links reads back the tagged keys in file order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JiraServer;
using Microsoft.AspNetCore.Builder;

namespace SpecSync.Tests;

public class ReLinkTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly WebApplication _server = JiraServerApp.Start("http://127.0.0.1:0");
    private readonly HttpClient _http;

    public ReLinkTests()
    {
        var address = JiraServerApp.GetAddress(_server);
        // The trailing slash makes relative paths such as "issue/KEY" resolve under /rest/api/2/
        // instead of replacing its last segment.
        _http = new HttpClient { BaseAddress = new Uri(address + "/rest/api/2/") };
        // These are the same credentials the config file gives the CLI.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin-token")));
        _folder.Write("specsync.json", $$"""{ "remote": { "serverUrl": "{{address}}", "project": "PRJ", "user": "admin", "password": "admin-token" } }""");
        _folder.Write("login.feature", """
            Feature: Login

            Scenario: Log in
              Then the user is logged in

            Scenario: Log out
              Then the login page is shown
            """);
        // A failed initial push stops the test here rather than in a later, less clear assertion.
        Assert.Equal(0, Run("push").ExitCode);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.StopAsync().Wait();
        _folder.Dispose();
    }

    private CliRun Run(params string[] args) => CliRun.Run(_folder.Path, args);

    private string[] Links() => Regex.Matches(_folder.Read("login.feature"), @"@tc:(\S+)").Select(m => m.Groups[1].Value).ToArray();

    // as Jira's clone action does: a copy of the issue and a 'Cloners' link from the copy to the source
    private string Clone(string key)
    {
        var fields = JsonNode.Parse(_http.GetStringAsync($"issue/{key}").Result)!["fields"]!;
        // Only project, type, summary, labels and steps are set; a field missing on the source is
        // copied as null.
        var copy = new JsonObject { ["project"] = new JsonObject { ["key"] = "PRJ" }, ["issuetype"] = new JsonObject { ["name"] = "Test Case" } };
        foreach (var name in new[] { "summary", "labels", JiraState.StepsFieldId })
            copy[name] = fields[name]?.DeepClone();
        var created = _http.PostAsync("issue", JsonContent.Create(new JsonObject { ["fields"] = copy })).Result.EnsureSuccessStatusCode();
        var clone = (string)JsonNode.Parse(created.Content.ReadAsStringAsync().Result)!["key"]!;
        var link = new JsonObject
        {
            ["type"] = new JsonObject { ["name"] = "Cloners" },
            ["inwardIssue"] = new JsonObject { ["key"] = clone }, ["outwardIssue"] = new JsonObject { ["key"] = key }
        };
        _http.PostAsync("issueLink", JsonContent.Create(link)).Result.EnsureSuccessStatusCode();
        return clone;
    }

    [Fact]
    public void Re_link_moves_the_links_to_the_clones_and_then_finds_nothing_to_re_link()
    {
        var keys = Links();
        var clones = keys.Select(Clone).ToArray();
        // The dry run reports both re-links but leaves the original keys in the file.
        Assert.Contains("Re-linked 2 scenario(s)", Run("re-link", "--dryRun").Output);
        Assert.Equal(keys, Links());

        var reLink = Run("re-link");

        Assert.Equal(0, reLink.ExitCode);
        Assert.Contains("Re-linked 2 scenario(s), 0 link(s) without clone", reLink.Output);
        Assert.Equal(clones, Links());
        // The clones have no clones of their own, so both current links are reported as without
        // clone.
        Assert.Contains("Re-linked 0 scenario(s), 2 link(s) without clone", Run("re-link").Output);
    }

    [Fact]
    public void Clones_file_adds_pairs_with_quoted_commas_and_a_file_without_target_column_or_missing_is_an_error_naming_it()
    {
        var keys = Links();
        // The columns are out of order, the first title holds a quoted comma and doubled quotes,
        // and the second target is quoted; each row pairs a source key with its target.
        _folder.Write("clones.csv", $"title,target,source\n\"Log in, \"\"happy\"\" path\",NEW-1,{keys[0]}\n2,\"NEW-2\",{keys[1]}\n");

        var reLink = Run("re-link", "--workItemClonesFile", "clones.csv");

        Assert.Equal(0, reLink.ExitCode);
        // The tags take the target keys even though the server has no such issues.
        Assert.Equal(new[] { "NEW-1", "NEW-2" }, Links());

        // This header has no target column, so the file is rejected and the error names it.
        _folder.Write("bad.csv", $"source,clone\nNEW-1,OTHER-1\n");
        var bad = Run("re-link", "--workItemClonesFile", "bad.csv");

        Assert.NotEqual(0, bad.ExitCode);
        Assert.Contains("bad.csv", bad.Error);
        Assert.Contains("missing.csv", Run("re-link", "--workItemClonesFile", "missing.csv").Error);
        // Neither failed run changed the tags written by the first run.
        Assert.Equal(new[] { "NEW-1", "NEW-2" }, Links());
    }
}
