/*
 * Reads Visual Studio test result (.trx) files. A scenario's feature comes from the test's
 * 'FeatureTitle' property (else its class name) and its name from the test description (else the
 * method name); the 'Parameter:' properties or the arguments in the test name give the examples row.
 */
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders
{
    /// <summary>
    /// Reads a TRX document by first indexing its UnitTest definitions by id, then building one
    /// TestRunResult per UnitTestResult from the result's attributes and the matching definition's
    /// properties, TestMethod and Description.
    /// </summary>
    public class TrxTestResultLoader : ITestResultLoader
    {
        public string ServiceDescription => "TRX: Visual Studio test result file (.trx) of MSTest, NUnit or xUnit runs";

        public bool CanLoad(string filePath, string content) =>
            LoaderHelper.HasExtension(filePath, ".trx") || LoaderHelper.GetXmlRootName(content) == "TestRun";

        public LocalTestRun Load(string content)
        {
            var document = XDocument.Parse(content);
            // Element names are qualified with the root's own namespace, so lookups work whether
            // or not the file declares the TRX namespace.
            XNamespace ns = document.Root!.Name.Namespace;
            // Grouping before ToDictionary keeps the first definition of a repeated id instead of
            // throwing.
            var definitions = document.Descendants(ns + "UnitTest")
                                      .GroupBy(u => (string?)u.Attribute("id") ?? "")
                                      .ToDictionary(g => g.Key, g => g.First());
            var run = new LocalTestRun { Name = (string?)document.Root.Attribute("name") ?? "" };
            foreach (var result in document.Descendants(ns + "UnitTestResult"))
            {
                // A result whose testId has no definition gets null here, leaving properties empty
                // and the names taken from testName alone.
                definitions.TryGetValue((string?)result.Attribute("testId") ?? "", out var definition);
                var properties = definition?.Descendants(ns + "Property")
                                           .ToDictionary(p => p.Element(ns + "Key")?.Value ?? "", p => p.Element(ns + "Value")?.Value ?? "")
                                 ?? new Dictionary<string, string>();
                var method = definition?.Element(ns + "TestMethod");
                string testName = (string?)result.Attribute("testName") ?? "";
                var (methodName, row) = LoaderHelper.SplitArguments(testName);
                // Substring(10) drops the 'Parameter:' prefix, so key 'Parameter:a' with value '1'
                // gives 'a=1'; these take precedence over the arguments in the test name.
                var parameters = properties.Where(p => p.Key.StartsWith("Parameter:")).Select(p => $"{p.Key.Substring(10)}={p.Value}").ToList();
                // An unparsable or missing duration leaves it at zero.
                TimeSpan.TryParse((string?)result.Attribute("duration"), System.Globalization.CultureInfo.InvariantCulture, out var duration);
                run.Results.Add(new TestRunResult
                {
                    TestName = testName,
                    FeatureName = properties.GetValueOrDefault("FeatureTitle") ?? (string?)method?.Attribute("className"),
                    ScenarioName = definition?.Element(ns + "Description")?.Value ?? methodName,
                    ExampleRow = parameters.Any() ? string.Join(", ", parameters) : row,
                    Outcome = LoaderHelper.ParseOutcome((string?)result.Attribute("outcome")),
                    Duration = duration,
                    ErrorMessage = result.Descendants(ns + "ErrorInfo").Elements(ns + "Message").FirstOrDefault()?.Value
                });
            }
            return run;
        }
    }
}
