using SpecSync.PublishTestResults;
using SpecSync.PublishTestResults.Loaders;

namespace SpecSync.Tests;

public class TestResultLoaderTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private static void AssertResult(TestRunResult result, string feature, string scenario, string? row, TestOutcome outcome, double seconds, string? error)
    {
        Assert.Equal((feature, scenario, row, outcome, error), (result.FeatureName, result.ScenarioName, result.ExampleRow, result.Outcome, result.ErrorMessage));
        Assert.Equal(TimeSpan.FromSeconds(seconds), result.Duration);
    }

    [Fact]
    public void Trx_reads_feature_and_scenario_from_properties_and_parameters_as_row()
    {
        var run = new TrxTestResultLoader().Load("""
            <TestRun name="nightly" xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010">
              <Results>
                <UnitTestResult testId="1" testName="AddTwoNumbers" duration="00:00:01.5000000" outcome="Passed" />
                <UnitTestResult testId="2" testName="Divide (4,0)" duration="00:00:00.2500000" outcome="Failed">
                  <Output><ErrorInfo><Message>Division by zero</Message></ErrorInfo></Output>
                </UnitTestResult>
              </Results>
              <TestDefinitions>
                <UnitTest id="1"><Description>Add two numbers</Description>
                  <Properties><Property><Key>FeatureTitle</Key><Value>Calculator</Value></Property>
                    <Property><Key>Parameter:a</Key><Value>1</Value></Property></Properties>
                  <TestMethod className="Calc.CalculatorFeature" name="AddTwoNumbers" /></UnitTest>
                <UnitTest id="2"><TestMethod className="Calc.CalculatorFeature" name="Divide" /></UnitTest>
              </TestDefinitions>
            </TestRun>
            """);

        Assert.Equal("nightly", run.Name);
        AssertResult(run.Results[0], "Calculator", "Add two numbers", "a=1", TestOutcome.Passed, 1.5, null);
        AssertResult(run.Results[1], "Calc.CalculatorFeature", "Divide", "4,0", TestOutcome.Failed, 0.25, "Division by zero");
    }

    [Fact]
    public void JUnit_xml_reads_failures_errors_and_skips()
    {
        var run = new JUnitXmlTestResultLoader().Load("""
            <testsuites><testsuite name="Calculator">
              <testcase classname="Calculator" name="Add two numbers" time="0.5" />
              <testcase name="Divide(4,0)" time="1"><failure message="Division by zero">trace</failure></testcase>
              <testcase classname="Calculator" name="Crash" time="0"><error>boom</error></testcase>
              <testcase classname="Calculator" name="Later" time="0"><skipped /></testcase>
            </testsuite></testsuites>
            """);

        AssertResult(run.Results[0], "Calculator", "Add two numbers", null, TestOutcome.Passed, 0.5, null);
        AssertResult(run.Results[1], "Calculator", "Divide", "4,0", TestOutcome.Failed, 1, "Division by zero");
        AssertResult(run.Results[2], "Calculator", "Crash", null, TestOutcome.Failed, 0, "boom");
        Assert.Equal(TestOutcome.NotExecuted, run.Results[3].Outcome);
    }

    [Fact]
    public void NUnit_xml_reads_descriptions_of_fixture_and_test()
    {
        var run = new NUnitXmlTestResultLoader().Load("""
            <test-run name="Calc.dll"><test-suite type="TestFixture" name="CalculatorFeature">
              <properties><property name="Description" value="Calculator" /></properties>
              <test-case name="Divide(4,0)" methodname="Divide" classname="Calc.CalculatorFeature" result="Failed" duration="0.25">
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
        var run = new CucumberJsonTestResultLoader().Load("""
            [{"name": "Calculator", "elements": [
              {"type": "background", "name": "", "steps": [{"result": {"status": "passed", "duration": 1}}]},
              {"type": "scenario", "id": "calculator;add", "name": "Add", "steps": [
                {"result": {"status": "passed", "duration": 500000000}}, {"result": {"status": "passed", "duration": 250000000}}]},
              {"type": "scenario", "id": "calculator;divide;;3", "name": "Divide", "steps": [
                {"result": {"status": "failed", "duration": 1000000000, "error_message": "Division by zero"}},
                {"result": {"status": "skipped"}}]},
              {"type": "scenario", "id": "calculator;later", "name": "Later", "steps": [{"result": {"status": "undefined"}}]}]}]
            """);

        Assert.Equal(3, run.Results.Count);
        AssertResult(run.Results[0], "Calculator", "Add", null, TestOutcome.Passed, 0.75, null);
        AssertResult(run.Results[1], "Calculator", "Divide", "#2", TestOutcome.Failed, 1, "Division by zero");
        Assert.Equal(TestOutcome.NotExecuted, run.Results[2].Outcome);
    }

    [Fact]
    public void Format_question_mark_lists_the_formats_and_an_unknown_format_is_an_error()
    {
        _folder.Write("specsync.json", """{"remote": {"serverUrl": "http://127.0.0.1:1", "project": "P"}}""");

        var list = CliRun.Run(_folder.Path, "publish-test-results", "-f", "?");
        var unknown = CliRun.Run(_folder.Path, "publish-test-results", "-r", "r.trx", "-f", "nosuch");

        Assert.Equal(0, list.ExitCode);
        foreach (var format in new[] { "TRX:", "JUnitXml:", "NUnitXml:", "CucumberJson:" })
            Assert.Contains(format, list.Output);
        Assert.Equal((int)CommandResult.Error, unknown.ExitCode);
        Assert.Contains("Unknown test result format 'nosuch'. Available formats: TRX, JUnitXml, NUnitXml, CucumberJson.", unknown.Error);
    }
}
