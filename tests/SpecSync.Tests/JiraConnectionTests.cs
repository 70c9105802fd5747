/*
 * Runs push against an in-process JiraServerApp to check the errors for a refused login, an
 * unknown project, an unreachable server and an untrusted certificate. It also opens an
 * IRemoteConnection directly through the engine's container to test the test case store: the steps
 * text round trip, change detection, clone pairs, and configuration errors for a missing issue
 * type or steps field. Each test gets a new server on a free port and its own folder, and Dispose
 * stops the server and deletes the folder.
 */
using JiraServer;
using Microsoft.AspNetCore.Builder;
using SpecSync.CLI;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.Integration.Jira;
using SpecSync.IO;
using SpecSync.Projects;
using SpecSync.Synchronization;

namespace SpecSync.Tests;

public class JiraConnectionTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Port 0 lets the system choose the port; GetAddress returns it.
    /// </summary>
    private readonly WebApplication _server = JiraServerApp.Start("http://127.0.0.1:0");

    public void Dispose()
    {
        ((IDisposable)_server).Dispose();
        _folder.Dispose();
    }

    private CliRun Push(string serverUrl, string project, string password)
    {
        // The $$ raw string keeps single braces literal, so only {{...}} is interpolated.
        _folder.Write("specsync.json", $$"""{ "remote": { "serverUrl": "{{serverUrl}}", "project": "{{project}}", "user": "admin", "password": "{{password}}" } }""");
        _folder.Write("a.feature", "Feature: F\n\nScenario: S\n  Given a step\n");
        return CliRun.Run(_folder.Path, "push");
    }

    [Theory]
    [InlineData("wrong-token", "PRJ", "refused the login of user 'admin'")]
    [InlineData("admin-token", "NOPE", "The Jira project 'NOPE' does not exist")]
    public void Refused_login_or_unknown_project_is_an_error(string password, string project, string message)
    {
        // Both failures exit with Error, print to the error stream, and leave the server without
        // issues.
        var run = Push(JiraServerApp.GetAddress(_server), project, password);

        Assert.Equal((int)CommandResult.Error, run.ExitCode);
        Assert.Contains(message, run.Error);
        Assert.Empty(JiraServerApp.GetState(_server).Issues);
    }

    [Fact]
    public void User_that_is_a_personal_access_token_is_sent_as_bearer_token()
    {
        // The server is started with this token as its Pat, and --user passes the token with no
        // password. Push only succeeds if the tool sends the token in a way the server accepts.
        var token = "MDM0MjM5NDc2MDxiqx4+sMRjFTNaW1jPvN8n3ONe";
        using var server = JiraServerApp.Start("http://127.0.0.1:0", new JiraServerOptions { Pat = token });
        _folder.Write("specsync.json", $$"""{ "remote": { "projectUrl": "{{JiraServerApp.GetAddress(server)}}/PRJ" } }""");
        _folder.Write("a.feature", "Feature: F\n\nScenario: S\n  Given a step\n");

        var run = CliRun.Run(_folder.Path, "push", "--user", token);

        Assert.Equal(0, run.ExitCode);
        Assert.Single(JiraServerApp.GetState(server).Issues);
    }

    [Fact]
    public async Task Unreachable_server_is_an_error()
    {
        var address = JiraServerApp.GetAddress(_server);
        // The server is stopped but its address is kept, so the push finds nothing listening
        // there.
        await _server.StopAsync();

        var run = Push(address, "PRJ", "admin-token");

        Assert.Equal((int)CommandResult.Error, run.ExitCode);
        Assert.Contains("Unable to connect to the Jira server " + address, run.Error);
    }

    [Fact]
    public void Https_certificate_is_refused_unless_its_thumbprint_is_given()
    {
        var options = new JiraServerOptions();
        // The https server uses the certificate in options, and without a thumbprint push refuses
        // it.
        using var https = JiraServerApp.Start("https://127.0.0.1:0", options);
        var run = Push(JiraServerApp.GetAddress(https), "PRJ", "admin-token");
        Assert.Equal((int)CommandResult.Error, run.ExitCode);
        Assert.Contains("is not trusted", run.Error);

        // The second run reuses the files Push wrote. The thumbprint is given in lower case and
        // still matches.
        run = CliRun.Run(_folder.Path, "push", "--ignoreCertificateErrorsForThumbprint", options.Certificate!.Thumbprint.ToLowerInvariant());
        Assert.Equal(0, run.ExitCode);
        Assert.Single(JiraServerApp.GetState(https).Issues);
    }

    /// <summary>
    /// Builds a configuration in code. A known remote whose URL is the project URL plus '/'
    /// supplies the credentials. The configure callback may then replace the Jira section. Finally
    /// it resolves the remote connection from an engine set up like the product's; the caller
    /// disposes it.
    /// </summary>
    private IRemoteConnection Open(Action<SpecSyncConfiguration>? configure = null)
    {
        var config = new SpecSyncConfiguration { BaseFolder = _folder.Path };
        config.Remote.ProjectUrl = JiraServerApp.GetAddress(_server) + "/PRJ";
        config.KnownRemotes.Add(new KnownRemoteConfiguration { ProjectUrl = config.Remote.ProjectUrl + "/", User = "admin", Password = "admin-token" });
        configure?.Invoke(config);
        var engine = SynchronizationEngine.Initialize(config, null, new CliHandler(FileSystem.Instance).ConfigureContainerForProduct);
        return engine.Container.Resolve<IRemoteConnectionFactory>().OpenRemoteConnection();
    }

    [Fact]
    public void Test_case_steps_round_trip_through_the_steps_field()
    {
        // The test case covers escaping: '|' and '\' in table cells and an empty cell, doc strings
        // with a blank line and a triple quote, and an outline with two example blocks, one named
        // and tagged and one without either.
        var testCase = new LocalTestCase
        {
            Name = "Login with <user>", Tags = ["done", "smoke"], IsOutline = true,
            BackgroundSteps = [new() { Keyword = "Given", Text = "the app is running" }],
            Steps =
            [
                new() { Keyword = "Given", Text = "the users", DataTable = [["name", "role"], ["a|b", "admin\\x"], ["c", ""]] },
                new() { Keyword = "When", Text = "<user> logs in with", DocString = "{\n  \"password\": \"x\"\n}\n\nend" },
                new() { Keyword = "Then", Text = "the text is", DocString = "a \"\"\" quote" },
                new() { Keyword = "And", Text = "the result is <result>" }
            ],
            Examples =
            [
                new() { Name = "good", Tags = ["fast"], Header = ["user", "result"], Rows = [["a", "ok"], ["c", "welcome back"]] },
                new() { Header = ["user", "result"], Rows = [["x", "denied"]] }
            ]
        };
        using var connection = Open();
        // On a new server the first created issue gets the key "PRJ-1".
        var key = connection.TestCases.Create(testCase, "hash1");

        var remote = connection.TestCases.Get(key)!;
        // Right after Create the stored hash is returned, and the issue does not count as changed.
        Assert.Equal(("PRJ-1", "Login with <user>", "hash1", false), (remote.Key, remote.Name, remote.SyncHash, remote.ChangedSinceSync));
        Assert.Equal(testCase.Tags, remote.Labels);
        // The strict equivalence checks mean every step, table, doc string and example survives
        // storage unchanged.
        Assert.Equivalent(testCase.BackgroundSteps, remote.BackgroundSteps, strict: true);
        Assert.Equivalent(testCase.Steps, remote.Steps, strict: true);
        Assert.Equivalent(testCase.Examples, remote.Examples, strict: true);
        // This reads the raw text the store wrote into the server's steps field.
        var text = (string)JiraServerApp.GetState(_server).Issues[0].Fields[JiraState.StepsFieldId]!;
        // Inside a cell, '|' is written as '\|' and '\' is doubled.
        Assert.Contains("  | a\\|b | admin\\\\x |", text);
        var parsed = JiraStepsText.Parse(text);
        // Parsing the stored text and formatting it again must give the same text.
        Assert.Equal(text, JiraStepsText.Format(parsed.BackgroundSteps, parsed.Steps, parsed.Examples));

        // a text typed in Jira: non-keyword lines become '*' steps, and the formatted form is stable
        parsed = JiraStepsText.Parse("Open the page\r\nThen  it shows\r\n   | x |y|\r\n");
        // CRLF becomes "\n", the double space after a keyword shrinks to one, the cells are
        // padded, and the final newline is dropped.
        Assert.Equal("* Open the page\nThen it shows\n  | x | y |", JiraStepsText.Format(parsed.BackgroundSteps, parsed.Steps, parsed.Examples));
    }

    [Fact]
    public void Edits_in_Jira_show_as_changed_since_the_sync_and_clones_are_found()
    {
        using var connection = Open();
        var store = connection.TestCases;
        var source = store.Create(new LocalTestCase { Name = "A", Steps = [new() { Keyword = "Given", Text = "x" }] }, "h1");
        var clone = store.Create(new LocalTestCase { Name = "A copy" }, "h2");
        var state = JiraServerApp.GetState(_server);
        // The link is added directly in the server state, under its lock, with the clone as the
        // first issue and the source as the second.
        lock (state.Lock)
            state.AddLink(state.LinkTypes[0], state.FindIssue(clone)!, state.FindIssue(source)!);
        var client = ((JiraConnection)connection).Client;
        // The summary is changed through the REST client, not the store, as a user editing in Jira
        // would change it.
        client.Put("issue/" + source, new System.Text.Json.Nodes.JsonObject { ["fields"] = new System.Text.Json.Nodes.JsonObject { ["summary"] = "B" } });

        var all = store.GetAll();
        // Both issues report changed since sync: the source after its summary edit, and the clone
        // after only the link was added.
        Assert.Equal([(source, "B", true), (clone, "A copy", true)], all.Select(t => (t.Key, t.Name, t.ChangedSinceSync)));
        // Setting a new sync hash clears the changed flag.
        store.SetSyncHash(source, "h3");
        Assert.Equal(("h3", false), (store.Get(source)!.SyncHash, store.Get(source)!.ChangedSinceSync));
        // An unknown key returns null; it does not throw.
        Assert.Null(store.Get("PRJ-99"));
        // The link gives exactly one pair, with the source first and the clone second.
        Assert.Equal([(source, clone)], store.GetClonePairs(null));
    }

    [Fact]
    public void Missing_issue_type_or_steps_field_is_a_configuration_error()
    {
        // The issue type is checked when TestCases is first read, not when the connection opens.
        // The error names the missing type.
        using var connection = Open(c => c.Jira = new JiraConfiguration { TestCaseIssueType = new() { Name = "Story" } });
        Assert.Contains("'Story'", Assert.Throws<SpecSyncConfigurationException>(() => connection.TestCases).Message);
        // A steps field that does not exist on the server fails the same way, and the error names
        // it.
        using var other = Open(c => c.Jira = new JiraConfiguration { CustomStepsField = new() { Field = new() { Name = "Steps" } } });
        Assert.Contains("'Steps'", Assert.Throws<SpecSyncConfigurationException>(() => other.TestCases).Message);
    }
}
