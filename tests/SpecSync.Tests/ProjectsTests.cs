/*
 * Tests loading local feature files into test cases, selecting them by filter expressions and
 * source-file globs, rewriting files through FeatureFileUpdater, and computing sync hashes. Load
 * builds a configuration rooted in the temporary folder, runs LocalProject.LoadTestCases and
 * stores the tracer's error count in _errors, so _errors always reflects the most recent Load. The
 * Login text covers feature tags, a background, a tagged and linked scenario with a data table,
 * and an indented outline with a doc string and tagged examples.
 */
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Projects;
using SpecSync.Synchronization;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tracing;

namespace SpecSync.Tests;

public class ProjectsTests : IDisposable
{
    /// <summary>
    /// The outline's "Scenario Outline" line is the 14th line of this text, which is the value the
    /// outline's Line is checked against.
    /// </summary>
    private const string Login = "@web\nFeature: Login\n\nBackground:\n  Given the app\n\n@done @tc:PRJ-1\nScenario: Login\n  When the user logs in\n    | user | pass |\n    | a    | b    |\n  Then ok\n\n  Scenario Outline: Enter <name>\n    Given the user enters <name>\n      \"\"\"\n      text\n      \"\"\"\n\n    @ex\n    Examples: Names\n      | name |\n      | Ann  |\n      | Bob  |\n";
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Set by each Load call, so it must be read before the next Load.
    /// </summary>
    private int _errors;

    private List<LocalTestCase> Load(string? filter = null, string? sourceFilter = null)
    {
        var config = new SpecSyncConfiguration { BaseFolder = _folder.Path };
        config.ToolSettings.LocalTestCaseFilter = filter;
        config.ToolSettings.SourceFileFilter = sourceFilter;
        var tracer = new SpecSyncTracer(new SyncSettings { Configuration = config }, new TaskTimer(), new ConsoleTraceListener(null));
        var testCases = new LocalProject(config, FileSystem.Instance, tracer).LoadTestCases().ToList();
        // ToList has already run the whole enumeration, so the count includes errors from every
        // parsed file.
        _errors = tracer.ErrorCount;
        return testCases;
    }

    [Fact]
    public void Loads_scenarios_and_outline_with_examples_and_link()
    {
        _folder.Write("login.feature", Login);
        // This copy under bin/ is not loaded: only the two scenarios of login.feature come back.
        _folder.Write("bin/copy.feature", Login);

        var testCases = Load();

        Assert.Equal(2, testCases.Count);
        // Test cases come back in file order, so index 0 is the scenario and index 1 is the
        // outline.
        var (login, outline) = (testCases[0], testCases[1]);
        Assert.Equal("PRJ-1", login.TestCaseLink);
        // From "@done @tc:PRJ-1", the link tag becomes TestCaseLink and only "done" stays in Tags,
        // without the "@".
        Assert.Equal(new[] { "done" }, login.Tags);
        Assert.Equal(new[] { "web" }, login.FeatureTags);
        Assert.Equal("Given", Assert.Single(login.BackgroundSteps).Keyword);
        // Row 0 is the header "user | pass", so row 1 holds the first data row.
        Assert.Equal(new[] { "a", "b" }, login.Steps[0].DataTable![1]);
        Assert.True(outline.IsOutline);
        Assert.Equal(14, outline.Line);
        Assert.Equal("login.feature", outline.RelativePath);
        Assert.Null(outline.TestCaseLink);
        Assert.Equal("text", outline.Steps[0].DocString);
        var examples = Assert.Single(outline.Examples);
        Assert.Equal(("Names", "ex", "name"), (examples.Name, examples.Tags[0], examples.Header[0]));
        Assert.Equal(new[] { "Ann", "Bob" }, examples.Rows.Select(r => r[0]));
    }

    [Theory]
    [InlineData("@done", "Login")]
    [InlineData("@web and not @done", "Enter <name>")]
    [InlineData("@ex or (@DONE and @missing)", "Enter <name>")]
    [InlineData("$name = \"login\"", "Login")]
    [InlineData("not $sourceFile = \"sub/other.feature\" and not @done", "Enter <name>")]
    public void Filter_selects_by_tags_and_fields(string filter, string expected)
    {
        _folder.Write("login.feature", Login);
        _folder.Write("sub/other.feature", "Feature: Other\nScenario: Other\n  Given x\n");

        Assert.Equal(expected, Assert.Single(Load(filter)).Name);
    }

    /// <summary>
    /// The cases are a dangling operator, an unclosed parenthesis, an unknown field and a missing
    /// operator. Each must fail at parse time with the filter text in the message.
    /// </summary>
    [Theory]
    [InlineData("@a and")]
    [InlineData("(@a or @b")]
    [InlineData("$title = \"x\"")]
    [InlineData("$name \"x\"")]
    public void Bad_filter_is_a_configuration_error_naming_it(string filter)
    {
        var ex = Assert.Throws<SpecSyncConfigurationException>(() => TestCaseFilter.Parse(filter));
        Assert.Contains(filter, ex.Message);
    }

    [Fact]
    public void Source_file_filter_globs_and_unparsable_file_is_an_error()
    {
        _folder.Write("a.feature", "Feature: A\nScenario: A\n  Given x\n");
        _folder.Write("sub/deep/b.feature", "Feature: B\nScenario: B\n  Given x\n");
        _folder.Write("sub/c.feature", "Feature: C\nScenario: C\n  Given x\n");
        _folder.Write("sub/bad.feature", "Feature: Bad\nScenario: Bad\n  Given x\n  not gherkin\n");

        Assert.Equal(new[] { "C", "B" }, Load(sourceFilter: "sub/**/*.feature").Select(t => t.Name));
        Assert.Equal(1, _errors);
        Assert.Equal(new[] { "A", "B" }, Load(sourceFilter: "*.feature; sub/deep/*.feature").Select(t => t.Name));
        Assert.Equal(0, _errors);
    }

    [Fact]
    public void SetLink_adds_tags_keeping_other_text_and_ReplaceLinks_renames()
    {
        // The file starts with a BOM, uses CRLF, indents its scenarios, and has a tag line with
        // extra spaces and a trailing comment, so the updater must keep all of them.
        var path = _folder.Write("a.feature", "\uFEFFFeature: A\r\n\r\n  Scenario: One\r\n    Given x\r\n\r\n  @done   # note\r\n  Scenario: Two\r\n    Given y\r\n");
        var testCases = Load();

        // The first scenario has no tag line, so a new "@tc:" line is added at its indentation;
        // the second gets the tag appended to its existing tags, before the spaces and the
        // comment.
        FeatureFileUpdater.SetLink(FileSystem.Instance, testCases[0], "PRJ-7");
        FeatureFileUpdater.SetLink(FileSystem.Instance, testCases[1], "PRJ-8");

        // 0xEF is the first byte of the UTF-8 BOM, so the BOM survives. ReadAllText drops the BOM,
        // which is why the expected text starts at "Feature".
        Assert.Equal(0xEF, File.ReadAllBytes(path)[0]);
        Assert.Equal("Feature: A\r\n\r\n  @tc:PRJ-7\r\n  Scenario: One\r\n    Given x\r\n\r\n  @done @tc:PRJ-8   # note\r\n  Scenario: Two\r\n    Given y\r\n", File.ReadAllText(path));
        Assert.Equal(new[] { "PRJ-7", "PRJ-8" }, Load().Select(t => t.TestCaseLink));

        // One link is renamed, and the return value is expected to be 1.
        Assert.Equal(1, FeatureFileUpdater.ReplaceLinks(FileSystem.Instance, path, new Dictionary<string, string> { ["PRJ-8"] = "PRJ-80" }));
        Assert.Equal(new[] { "PRJ-7", "PRJ-80" }, Load().Select(t => t.TestCaseLink));
    }

    [Fact]
    public void UpdateScenario_rewrites_name_tags_steps_and_examples_only()
    {
        var path = _folder.Write("login.feature", Login);
        var outline = Load()[1];

        // Passes a new name, tags, one step and nameless examples, and keeps the background.
        FeatureFileUpdater.UpdateScenario(FileSystem.Instance, outline, "Type <who>", new[] { "new" }, outline.BackgroundSteps,
            new[] { new LocalTestCaseStep { Keyword = "When", Text = "typing <who>" } },
            new[] { new LocalTestCaseExamples { Header = { "who" }, Rows = { new() { "Cy" } } } });

        // Everything before the outline stays byte for byte. The outline is rewritten at two-space
        // indentation, and "Cy" is padded to the three-character width of the "who" header.
        Assert.Equal(Login[..Login.IndexOf("\n  Scenario Outline", StringComparison.Ordinal)] +
            "\n  @new\n  Scenario Outline: Type <who>\n    When typing <who>\n\n    Examples:\n      | who |\n      | Cy  |\n", File.ReadAllText(path));
        var reloaded = Load()[1];
        // The reloaded outline matches the in-memory object, which shows that UpdateScenario also
        // updates the passed test case's name.
        Assert.Equal((reloaded.Line, reloaded.Name), (outline.Line, outline.Name));

        // The file name comes from the feature title "Login" and is compared in lowercase. The new
        // file is written under the "new" subfolder.
        var created = FeatureFileUpdater.CreateFeatureFile(FileSystem.Instance, Path.Combine(_folder.Path, "new"), "Login", "Type <who>",
            "PRJ-9", outline.Tags, outline.BackgroundSteps, outline.Steps, outline.Examples);
        // The glob limits loading to the created file, so Single does not see login.feature.
        var parsed = Load(sourceFilter: "new/*.feature").Single();
        Assert.Equal(("login.feature", "PRJ-9", "Cy"), (Path.GetFileName(created).ToLowerInvariant(), parsed.TestCaseLink, parsed.Examples[0].Rows[0][0]));
        Assert.Equal(("Type <who>", "new", "typing <who>"), (parsed.Name, parsed.Tags.Single(), parsed.Steps.Single().Text));
    }

    /// <summary>
    /// Clearing the link and moving the line leave the hash unchanged, while editing one step's
    /// text changes it.
    /// </summary>
    [Fact]
    public void Hash_is_stable_ignores_link_and_changes_on_step_edit()
    {
        _folder.Write("login.feature", Login);
        var calculator = new TestCaseSyncHashCalculator();
        var login = Load()[0];
        var hash = calculator.Calculate(login);

        login.TestCaseLink = null;
        login.Line = 99;
        Assert.Equal(hash, calculator.Calculate(login));
        login.Steps[1].Text = "not ok";
        Assert.NotEqual(hash, calculator.Calculate(login));
    }
}
