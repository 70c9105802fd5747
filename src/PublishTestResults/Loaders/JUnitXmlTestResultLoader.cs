/*
 * Reads JUnit XML files (as written by Cucumber, Maven Surefire, pytest and most CI tools): each
 * 'testcase' is one scenario, its 'classname' (else its suite's name) the feature and its name the
 * scenario, with arguments in the name as the examples row; 'failure' or 'error' makes it failed
 * and 'skipped' not executed.
 */
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders
{
    public class JUnitXmlTestResultLoader : ITestResultLoader
    {
        public string ServiceDescription => "JUnitXml: JUnit XML result file (.xml) of Cucumber, JUnit and other runners";

        public bool CanLoad(string filePath, string content) =>
            LoaderHelper.GetXmlRootName(content) is "testsuites" or "testsuite";

        public LocalTestRun Load(string content)
        {
            var document = XDocument.Parse(content);
            var run = new LocalTestRun { Name = (string?)document.Root!.Attribute("name") ?? "" };
            foreach (var testCase in document.Descendants("testcase"))
            {
                string testName = (string?)testCase.Attribute("name") ?? "";
                var (scenarioName, row) = LoaderHelper.SplitArguments(testName);
                var failure = testCase.Element("failure") ?? testCase.Element("error");
                run.Results.Add(new TestRunResult
                {
                    TestName = testName,
                    FeatureName = (string?)testCase.Attribute("classname") ?? (string?)testCase.Parent?.Attribute("name"),
                    ScenarioName = scenarioName,
                    ExampleRow = row,
                    Outcome = failure != null ? TestOutcome.Failed : testCase.Element("skipped") != null ? TestOutcome.NotExecuted : TestOutcome.Passed,
                    Duration = LoaderHelper.ParseSeconds((string?)testCase.Attribute("time")),
                    ErrorMessage = failure == null ? null : (string?)failure.Attribute("message") ?? failure.Value
                });
            }
            return run;
        }
    }
}
