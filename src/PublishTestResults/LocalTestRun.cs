/*
 * The test results read from one local result file: the run with its name and file, and for each
 * executed test its name, outcome, duration and error message, mapped to the scenario it ran
 * (feature name, scenario name and, for a scenario outline, the examples row).
 */
namespace SpecSync.PublishTestResults
{
    public enum TestOutcome
    {
        Passed,
        Failed,
        NotExecuted
    }

    public class TestRunResult
    {
        public string TestName { get; set; } = "";
        public string? FeatureName { get; set; }
        public string ScenarioName { get; set; } = "";
        /// <summary>
        /// Names the examples row of a scenario outline (its values, or its position), null for a
        /// plain scenario.
        /// </summary>
        public string? ExampleRow { get; set; }
        public TestOutcome Outcome { get; set; }
        public TimeSpan Duration { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class LocalTestRun
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Format { get; set; } = "";
        public List<TestRunResult> Results { get; set; } = new();
    }
}
