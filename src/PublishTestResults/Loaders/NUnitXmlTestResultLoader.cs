/*
 * Reads NUnit 3 XML result files ('test-run' root): each 'test-case' is one scenario, its fixture's
 * 'Description' property (else its class name) the feature and its own 'Description' property
 * (else its method name) the scenario, with the arguments in its name as the examples row.
 */
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders
{
    public class NUnitXmlTestResultLoader : ITestResultLoader
    {
        public string ServiceDescription => "NUnitXml: NUnit 3 XML result file (.xml)";

        public bool CanLoad(string filePath, string content) => LoaderHelper.GetXmlRootName(content) == "test-run";

        public LocalTestRun Load(string content)
        {
            var document = XDocument.Parse(content);
            var run = new LocalTestRun { Name = (string?)document.Root!.Attribute("name") ?? "" };
            foreach (var testCase in document.Descendants("test-case"))
            {
                string testName = (string?)testCase.Attribute("name") ?? "";
                var (methodName, row) = LoaderHelper.SplitArguments(testName);
                var fixture = testCase.Ancestors("test-suite").FirstOrDefault(s => (string?)s.Attribute("type") == "TestFixture");
                run.Results.Add(new TestRunResult
                {
                    TestName = testName,
                    FeatureName = GetDescription(fixture) ?? (string?)testCase.Attribute("classname"),
                    ScenarioName = GetDescription(testCase) ?? (string?)testCase.Attribute("methodname") ?? methodName,
                    ExampleRow = row,
                    Outcome = LoaderHelper.ParseOutcome((string?)testCase.Attribute("result")),
                    Duration = LoaderHelper.ParseSeconds((string?)testCase.Attribute("duration")),
                    ErrorMessage = testCase.Element("failure")?.Element("message")?.Value.Trim()
                });
            }
            return run;
        }

        private static string? GetDescription(XElement? element) =>
            (string?)element?.Element("properties")?.Elements("property")
                             .FirstOrDefault(p => (string?)p.Attribute("name") == "Description")?.Attribute("value");
    }
}
