/*
 * Reads Cucumber JSON result files (.json): an array of features, each with its 'elements'; every
 * element of type 'scenario' is one result. It failed if a step or hook failed, passed if all
 * passed, else it was not executed; durations are in nanoseconds. An outline's rows share the
 * scenario name and are told apart by the row number that ends the element id ('f;s;examples;3').
 */
using Newtonsoft.Json.Linq;

namespace SpecSync.PublishTestResults.Loaders
{
    public class CucumberJsonTestResultLoader : ITestResultLoader
    {
        public string ServiceDescription => "CucumberJson: Cucumber JSON result file (.json)";

        public bool CanLoad(string filePath, string content) =>
            LoaderHelper.HasExtension(filePath, ".json") && content.TrimStart().StartsWith('[');

        public LocalTestRun Load(string content)
        {
            var run = new LocalTestRun();
            foreach (var feature in JArray.Parse(content).OfType<JObject>())
            foreach (var scenario in (feature["elements"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if ((string?)scenario["type"] == "background")
                    continue;
                var results = new[] { "before", "steps", "after" }
                              .SelectMany(part => scenario[part] as JArray ?? new JArray())
                              .Select(step => step["result"]).OfType<JObject>().ToList();
                var statuses = results.Select(r => LoaderHelper.ParseOutcome((string?)r["status"])).ToList();
                string[] idParts = ((string?)scenario["id"] ?? "").Split(';');
                run.Results.Add(new TestRunResult
                {
                    TestName = (string?)scenario["name"] ?? "",
                    FeatureName = (string?)feature["name"],
                    ScenarioName = (string?)scenario["name"] ?? "",
                    ExampleRow = idParts.Length >= 4 && int.TryParse(idParts[^1], out int row) ? $"#{row - 1}" : null,
                    Outcome = statuses.Contains(TestOutcome.Failed) ? TestOutcome.Failed
                        : statuses.Count > 0 && statuses.All(s => s == TestOutcome.Passed) ? TestOutcome.Passed : TestOutcome.NotExecuted,
                    Duration = TimeSpan.FromTicks(results.Sum(r => (long?)r["duration"] ?? 0) / 100),
                    ErrorMessage = results.Select(r => (string?)r["error_message"]).FirstOrDefault(m => m != null)
                });
            }
            return run;
        }
    }
}
