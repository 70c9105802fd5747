/*
 * Runs push and publish-test-results end to end against an in-process Jira server with Zephyr
 * Scale endpoints, and unit-tests the TRX, JUnit, NUnit and Cucumber JSON result loaders. The
 * constructor starts the server, writes a configuration pointing at it, and writes a feature in
 * which three scenarios link PRJ-T1 to PRJ-T3 and Multiply is unlinked. It also seeds Zephyr with
 * matching test cases and writes TRX and JUnit result files plus a log to attach. Each CLI test
 * then reads the server's Zephyr state to check what was sent.
 */
using JiraServer;
using Microsoft.AspNetCore.Builder;
using SpecSync.PublishTestResults;
using SpecSync.PublishTestResults.Loaders;

namespace SpecSync.Tests;

public class PublishTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Port 0 lets the operating system pick a free port; GetAddress reads back the real address
    /// for the configuration.
    /// </summary>
    private readonly WebApplication _jira = JiraServerApp.Start("http://127.0.0.1:0");
    /// <summary>
    /// Read again on every access, so assertions always see the server's current state.
    /// </summary>
    private ZephyrScaleState Zephyr => ZephyrScaleEndpoints.GetState(_jira);

    public PublishTests()
    {
        // The $$$ raw string keeps the JSON's own braces literal and uses triple braces for the
        // server address. SetRunSettings looks for the exact text "\"testRunSettings\": {}", so
        // its spacing must stay as written.
        _folder.Write("specsync.json", $$$"""
            {"remote": {"serverUrl": "{{{JiraServerApp.GetAddress(_jira)}}}", "project": "PRJ", "user": "admin", "password": "admin-token"},
             "publishTestResults": {"testRunSettings": {}}, "jira": {"tcmSolution": "ZephyrScale"}}
            """);
        _folder.Write("Calc.feature", """
            Feature: Calculator
            @tc:PRJ-T1
            Scenario: Add
              Given I enter 1
            @tc:PRJ-T2
            Scenario: Subtract
              Given I enter 2
            @tc:PRJ-T3
            Scenario: Divide
              Given I enter 0
            @fast
            Scenario: Multiply
              Given I enter
                | 3 |
            """);
        var project = JiraServerApp.GetState(_jira).Projects[0];
        // Keys are built from the current count, giving PRJ-T1, PRJ-T2 and PRJ-T3 in order, which
        // match the @tc tags of Add, Subtract and Divide.
        foreach (var name in new[] { "Add", "Subtract", "Divide" })
            Zephyr.TestCases.Add(new ZephyrTestCase { Key = $"PRJ-T{Zephyr.TestCases.Count + 1}", Project = project, Name = name });
        // Only Add takes 1 s and only Divide fails with a message; Multiply matches the unlinked
        // scenario, and only test 1 has a definition.
        _folder.Write("results.trx", """
            <TestRun name="nightly" xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010"><Results>
              <UnitTestResult testId="1" testName="Add" duration="00:00:01" outcome="Passed" />
              <UnitTestResult testId="2" testName="Subtract" outcome="Passed" />
              <UnitTestResult testId="3" testName="Divide" outcome="Failed"><Output><ErrorInfo><Message>by zero</Message></ErrorInfo></Output></UnitTestResult>
              <UnitTestResult testId="4" testName="Multiply" outcome="Passed" /></Results>
              <TestDefinitions><UnitTest id="1"><TestMethod className="Calc.CalculatorFeature" name="Add" /></UnitTest></TestDefinitions>
            </TestRun>
            """);
        _folder.Write("results.xml", """
            <testsuite name="Calculator"><testcase name="Add" time="1" /><testcase name="Subtract" />
              <testcase name="Divide"><failure message="by zero" /></testcase><testcase name="Multiply" /></testsuite>
            """);
        _folder.Write("a.log", "log");
    }

    public void Dispose()
    {
        // The server is stopped synchronously before the folder goes, because Dispose cannot
        // await.
        _jira.DisposeAsync().AsTask().Wait();
        _folder.Dispose();
    }

    /// <summary>
    /// Prepends the command name to the given options.
    /// </summary>
    private CliRun Publish(params string[] args) => CliRun.Run(_folder.Path, ["publish-test-results", .. args]);

    /// <summary>
    /// Edits the configuration by plain text replacement, so it has no effect if the target text is
    /// missing.
    /// </summary>
    private void SetRunSettings(string settings) =>
        _folder.Write("specsync.json", _folder.Read("specsync.json").Replace("\"testRunSettings\": {}", settings));

    [Fact]
    public void Push_creates_zephyr_scale_test_cases_and_links_them()
    {
        // The second push finds every scenario linked and unchanged.
        var first = CliRun.Run(_folder.Path, "push");
        var second = CliRun.Run(_folder.Path, "push");

        Assert.Equal(0, first.ExitCode);
        // The unlinked Multiply is created as PRJ-T4, the next key after the three seeded cases,
        // and its tag is written back next to @fast.
        Assert.Contains("@fast @tc:PRJ-T4", _folder.Read("Calc.feature"));
        var testCase = Zephyr.FindTestCase("PRJ-T4")!;
        // The @fast tag becomes a label, and the data table is appended to the step description on
        // an indented line.
        Assert.Equal(("Multiply", """["fast"]""", """[{"description":"Given I enter\n  | 3 |"}]"""),
            (testCase.Name, testCase.Labels.ToJsonString(), testCase.Steps.ToJsonString()));
        Assert.Contains("Push: 0 linked, 0 updated, 4 unchanged", second.Output);
    }

    /// <summary>
    /// The run name comes from the TRX TestRun name or the JUnit testsuite name.
    /// </summary>
    [Theory]
    [InlineData("results.trx", "nightly")]
    [InlineData("results.xml", "Calculator")]
    public void Publish_creates_a_test_cycle_with_a_result_per_linked_test_case_and_skips_unlinked_results(string file, string runName)
    {
        var run = Publish("-r", file);

        // Skipping the unlinked Multiply result is what makes the exit code Warning.
        Assert.Equal((int)CommandResult.Warning, run.ExitCode);
        Assert.Contains("The test result 'Multiply' has no linked scenario; skipped.", run.All);
        var cycle = Assert.Single(Zephyr.TestCycles);
        Assert.Equal(runName, cycle.Name);
        // ExecutionTime is in milliseconds: 1 s for Add gives 1000, and results without a duration
        // give 0. The order follows the result file.
        Assert.Equal(["PRJ-T1:Pass:1000", "PRJ-T2:Pass:0", "PRJ-T3:Fail:0"], cycle.Results.Select(r => $"{r.TestCaseKey}:{r.Status}:{r.ExecutionTime}"));
        Assert.Equal("by zero", cycle.Results[2].Comment);
        // The result file itself is attached to the cycle.
        Assert.Equal([file], cycle.Attachments.Select(a => a.FileName));
    }

    [Fact]
    public void Run_and_result_settings_and_attached_files_land_on_the_test_cycle()
    {
        var run = Publish("-r", "results.xml", "--runName", "Run 1", "--runComment", "nightly build", "--testResultComment", "checked", "--attachFile", "a.log",
            "--testRunSetting", "iteration=Iteration 1", "--testResultSetting", "environment=Chrome");

        Assert.Equal((int)CommandResult.Warning, run.ExitCode);
        var cycle = Assert.Single(Zephyr.TestCycles);
        // --runComment lands in the cycle's "description" setting, and "iteration=..." from
        // --testRunSetting lands under its own key.
        Assert.Equal(("Run 1", "nightly build", "Iteration 1"), (cycle.Name, cycle.Settings["description"], cycle.Settings["iteration"]));
        Assert.All(cycle.Results, r => Assert.Equal("Chrome", r.Environment));
        // The --testResultComment text goes on every result; for the failed Divide, the error
        // message follows it on a new line.
        Assert.Equal(["checked", "checked", "checked\nby zero"], cycle.Results.Select(r => r.Comment));
        // The result file comes first, then each --attachFile file.
        Assert.Equal(["results.xml", "a.log"], cycle.Attachments.Select(a => a.FileName));
    }

    [Fact]
    public void Deprecated_options_still_work_and_warn()
    {
        var run = Publish("--testResultFile", "results.xml", "--testResultFileFormat", "JUnitXml", "--attachedFiles", "a.log");

        Assert.Equal((int)CommandResult.Warning, run.ExitCode);
        foreach (var option in new[] { "--testResultFile", "--testResultFileFormat", "--attachedFiles" })
            Assert.Contains($"The '{option}' setting has been deprecated", run.All);
        // The two attachments are results.xml and a.log, so the deprecated options still take
        // effect.
        Assert.Equal(2, Assert.Single(Zephyr.TestCycles).Attachments.Count);
    }

    [Fact]
    public void Dry_run_sends_nothing_and_an_unknown_run_or_result_setting_is_an_error_that_creates_no_cycle()
    {
        // A dry run still reports the skipped result as Warning, but, as checked below, it creates
        // no cycle.
        Assert.Equal((int)CommandResult.Warning, Publish("-r", "results.xml", "--dryRun").ExitCode);
        // An unknown --testResultSetting also leaves Zephyr without a cycle.
        Assert.Contains("Unknown test result setting 'browser'.", Publish("-r", "results.xml", "--testResultSetting", "browser=x").All);
        Assert.Empty(Zephyr.TestCycles);
        // The same kind of unknown key, given as a run setting in the configuration, ends with the
        // Error code.
        SetRunSettings("\"testRunSettings\": {\"nosuch\": \"1\"}");
        var unknown = Publish("-r", "results.xml");

        Assert.Equal((int)CommandResult.Error, unknown.ExitCode);
        Assert.Contains("Unknown test run setting 'nosuch'.", unknown.All);
        Assert.Empty(Zephyr.TestCycles);
    }

    [Fact]
    public void Jira_tcm_customization_has_no_test_runs_to_publish_to()
    {
        // Switching the TCM solution in the configuration makes publishing fail before any result
        // is read.
        _folder.Write("specsync.json", _folder.Read("specsync.json").Replace("ZephyrScale", "JiraTcmCustomization"));

        var run = Publish("-r", "results.trx");

        Assert.Equal((int)CommandResult.Error, run.ExitCode);
        Assert.Contains("Publishing test results is not available for the 'JiraTcmCustomization' TCM solution", run.All);
    }

    [Fact]
    public void Format_question_mark_lists_the_formats_and_an_unknown_format_is_an_error()
    {
        // "-f ?" lists the formats and exits with 0 without any result file.
        var list = Publish("-f", "?");
        var unknown = Publish("-r", "results.trx", "-f", "nosuch");

        Assert.Equal(0, list.ExitCode);
        foreach (var format in new[] { "TRX:", "JUnitXml:", "NUnitXml:", "CucumberJson:" })
            Assert.Contains(format, list.Output);
        Assert.Equal((int)CommandResult.Error, unknown.ExitCode);
        // The unknown-format message goes to the error stream and names all four formats.
        Assert.Contains("Unknown test result format 'nosuch'. Available formats: TRX, JUnitXml, NUnitXml, CucumberJson.", unknown.Error);
    }

    /// <summary>
    /// Compares five fields as one tuple, so a failure shows them all; the duration is checked
    /// separately as a TimeSpan.
    /// </summary>
    private static void AssertResult(TestRunResult result, string feature, string scenario, string? row, TestOutcome outcome, double seconds, string? error)
    {
        Assert.Equal((feature, scenario, row, outcome, error), (result.FeatureName, result.ScenarioName, result.ExampleRow, result.Outcome, result.ErrorMessage));
        Assert.Equal(TimeSpan.FromSeconds(seconds), result.Duration);
    }

    [Fact]
    public void Trx_reads_feature_and_scenario_from_properties_and_parameters_as_row()
    {
        // For test 1, the feature comes from the FeatureTitle property, the scenario from
        // Description, and the row from Parameter properties ("a=1"). Test 2 has no properties, so
        // its values come from TestMethod and from the parentheses in testName. "00:00:01.5" gives
        // 1.5 s and a missing duration gives 0.
        var run = new TrxTestResultLoader().Load("""
            <TestRun xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010"><Results>
                <UnitTestResult testId="1" testName="Add" duration="00:00:01.5" outcome="Passed" />
                <UnitTestResult testId="2" testName="Divide (4,0)" outcome="Failed" /></Results>
              <TestDefinitions><UnitTest id="1"><Description>Add two numbers</Description>
                  <Properties><Property><Key>FeatureTitle</Key><Value>Calculator</Value></Property>
                    <Property><Key>Parameter:a</Key><Value>1</Value></Property></Properties></UnitTest>
                <UnitTest id="2"><TestMethod className="Calc.CalculatorFeature" name="Divide" /></UnitTest></TestDefinitions>
            </TestRun>
            """);

        AssertResult(run.Results[0], "Calculator", "Add two numbers", "a=1", TestOutcome.Passed, 1.5, null);
        AssertResult(run.Results[1], "Calc.CalculatorFeature", "Divide", "4,0", TestOutcome.Failed, 0, null);
    }

    [Fact]
    public void JUnit_xml_reads_failures_errors_and_skips()
    {
        // "Divide(4,0)" splits into the name "Divide" and the row "4,0". The feature is the
        // testsuite name unless a classname is present. The failure's message attribute is used
        // instead of its body; an error body counts as Failed, and skipped counts as NotExecuted.
        var run = new JUnitXmlTestResultLoader().Load("""
            <testsuites><testsuite name="Calculator">
              <testcase name="Divide(4,0)" time="1"><failure message="Division by zero">trace</failure></testcase>
              <testcase classname="Calc" name="Crash" time="0"><error>boom</error></testcase>
              <testcase classname="Calc" name="Later" time="0"><skipped /></testcase>
            </testsuite></testsuites>
            """);

        AssertResult(run.Results[0], "Calculator", "Divide", "4,0", TestOutcome.Failed, 1, "Division by zero");
        AssertResult(run.Results[1], "Calc", "Crash", null, TestOutcome.Failed, 0, "boom");
        Assert.Equal(TestOutcome.NotExecuted, run.Results[2].Outcome);
    }

    [Fact]
    public void NUnit_xml_reads_descriptions_of_fixture_and_test()
    {
        // The fixture's Description gives the feature and the test case's Description gives the
        // scenario. The failure message is trimmed, and the duration 0.25 is in seconds.
        var run = new NUnitXmlTestResultLoader().Load("""
            <test-run><test-suite type="TestFixture" name="CalculatorFeature">
              <properties><property name="Description" value="Calculator" /></properties>
              <test-case name="Divide(4,0)" result="Failed" duration="0.25">
                <properties><property name="Description" value="Divide numbers" /></properties>
                <failure><message> Division by zero </message></failure></test-case>
              <test-case name="Skipped" result="Skipped" duration="0" />
            </test-suite></test-run>
            """);

        AssertResult(run.Results[0], "Calculator", "Divide numbers", "4,0", TestOutcome.Failed, 0.25, "Division by zero");
        Assert.Equal(TestOutcome.NotExecuted, run.Results[1].Outcome);
    }

    [Fact]
    public void Cucumber_json_sums_steps_skips_background_and_numbers_outline_rows()
    {
        // Step durations are nanoseconds and are summed: 500000000 + 250000000 gives 0.75 s. The
        // background element produces no result. The id ending ";;3" gives the row "#2", and a
        // skipped step after a failed one keeps the outcome Failed with 1 s.
        var run = new CucumberJsonTestResultLoader().Load("""
            [{"name": "Calculator", "elements": [
              {"type": "background", "name": "", "steps": [{"result": {"status": "passed", "duration": 1}}]},
              {"type": "scenario", "id": "calculator;add", "name": "Add", "steps": [
                {"result": {"status": "passed", "duration": 500000000}}, {"result": {"status": "passed", "duration": 250000000}}]},
              {"type": "scenario", "id": "calculator;divide;;3", "name": "Divide", "steps": [
                {"result": {"status": "failed", "duration": 1000000000, "error_message": "by zero"}}, {"result": {"status": "skipped"}}]}]}]
            """);

        Assert.Equal(2, run.Results.Count);
        AssertResult(run.Results[0], "Calculator", "Add", null, TestOutcome.Passed, 0.75, null);
        AssertResult(run.Results[1], "Calculator", "Divide", "#2", TestOutcome.Failed, 1, "by zero");
    }
}
