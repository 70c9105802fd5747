/*
 * Publishes local test results: loads the result files (or lists the formats and ends), matches
 * each result to a linked scenario (by feature and scenario name; the rows of an outline make one
 * result), creates one test run with the run settings, records a result per linked test case with
 * the result settings and attaches the result files and the extra attached files. A result with
 * no linked scenario is reported and skipped; with dryRun nothing is sent.
 */
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Projects;
using SpecSync.PublishTestResults;
using SpecSync.Tasks.PublishTestResults;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    /// <summary>
    /// LoadTestResultTask supplies the runs, LocalProject the linked scenarios, and the
    /// connection's TestRuns store receives one new run. Results from all runs are grouped by test
    /// case key before anything is sent, and every attachment is checked before the connection
    /// opens, so a missing file fails with nothing created. A null from the loader means the
    /// formats were only listed.
    /// </summary>
    public class PublishTestResultsTask
    {
        private readonly LoadTestResultTask _loadTestResultTask;
        private readonly SpecSyncConfiguration _configuration;
        private readonly LocalProject _localProject;
        private readonly IRemoteConnectionFactory _remoteConnectionFactory;
        private readonly IFileSystem _fileSystem;
        private readonly ISpecSyncTracer _tracer;

        public PublishTestResultsTask(LoadTestResultTask loadTestResultTask, SpecSyncConfiguration configuration, LocalProject localProject,
            IRemoteConnectionFactory remoteConnectionFactory, IFileSystem fileSystem, ISpecSyncTracer tracer)
        {
            _loadTestResultTask = loadTestResultTask;
            _configuration = configuration;
            _localProject = localProject;
            _remoteConnectionFactory = remoteConnectionFactory;
            _fileSystem = fileSystem;
            _tracer = tracer;
        }

        public CommandResult Execute()
        {
            var testRuns = _loadTestResultTask.Execute();
            if (testRuns == null)
                return CommandResult.Success;

            // Only scenarios with a link can receive a result; when several scenarios match one
            // result, the first in load order wins.
            var linkedTestCases = _localProject.LoadTestCases().Where(tc => tc.TestCaseLink != null).ToList();
            // Keys are compared ignoring case, so scenarios whose links differ only in case share
            // one group and one remote result.
            var matches = new Dictionary<string, List<TestRunResult>>(StringComparer.OrdinalIgnoreCase);
            foreach (var result in testRuns.SelectMany(r => r.Results))
            {
                var testCase = linkedTestCases.FirstOrDefault(tc => IsMatch(tc, result));
                if (testCase == null)
                {
                    _tracer.TraceWarning(WarningCode.SynchronizationWarning, $"The test result '{result.TestName}' has no linked scenario; skipped.");
                    continue;
                }
                if (!matches.TryGetValue(testCase.TestCaseLink!, out var list))
                    matches[testCase.TestCaseLink!] = list = new List<TestRunResult>();
                list.Add(result);
            }
            // Each group becomes one result: Failed if any row failed, Passed only if every row
            // passed, otherwise NotExecuted, so a Passed and a NotExecuted row give NotExecuted.
            // Durations add up (2 s and 3 s give 5 s) and non-null error messages are joined by
            // newlines, or null when there are none.
            var results = matches.Select(m => new RemoteTestResult(m.Key,
                m.Value.Any(r => r.Outcome == TestOutcome.Failed) ? TestOutcome.Failed :
                m.Value.All(r => r.Outcome == TestOutcome.Passed) ? TestOutcome.Passed : TestOutcome.NotExecuted,
                TimeSpan.FromTicks(m.Value.Sum(r => r.Duration.Ticks)),
                m.Value.Any(r => r.ErrorMessage != null) ? string.Join("\n", m.Value.Select(r => r.ErrorMessage).Where(e => e != null)) : null)).ToList();

            var publishSettings = _configuration.PublishTestResults;
            // A copy, so adding the default name leaves the configured settings untouched; a
            // configured 'name' in any casing wins. testRuns[0] exists because at least one source
            // is required and each source yields a run.
            var runSettings = new Dictionary<string, string>(publishSettings.TestRunSettings, StringComparer.OrdinalIgnoreCase);
            if (!runSettings.ContainsKey("name"))
                runSettings["name"] = testRuns[0].Name;
            var attachments = testRuns.Select(r => r.FilePath).Concat(publishSettings.TestResult.AttachedFiles ?? []).ToList();
            foreach (var attachment in attachments.Where(a => !_fileSystem.File.Exists(a)))
                throw new SpecSyncException($"The file to attach '{attachment}' was not found.");

            using var connection = _remoteConnectionFactory.OpenRemoteConnection();
            // This check comes before the dry-run exit, so a dry run still reports a TCM solution
            // without test runs.
            var testRunStore = connection.TestRuns ?? throw new SpecSyncException(
                $"Publishing test results is not available for the '{_configuration.Jira?.TcmSolution ?? JiraTcmSolution.JiraTcmCustomization}' TCM solution: it has no test runs. Use 'ZephyrScale' as 'jira/tcmSolution' to publish to test cycles.");
            if (_configuration.ToolSettings.DryRun)
            {
                _tracer.Log($"Dry run: would publish {results.Count} test result(s) to a new test run '{runSettings["name"]}' and attach {attachments.Count} file(s).");
                return CommandResult.Success;
            }

            // The run is created first because its key addresses both the results and each
            // attachment, which is stored under its file name only.
            var runKey = testRunStore.CreateTestRun(runSettings, publishSettings.TestResultSettings);
            testRunStore.AddResults(runKey, results, publishSettings.TestResultSettings);
            foreach (var attachment in attachments)
                testRunStore.AttachFile(runKey, Path.GetFileName(attachment), _fileSystem.File.ReadAllBytes(attachment));
            _tracer.Log($"Published {results.Count} test result(s) to test run {runKey} '{runSettings["name"]}' with {attachments.Count} attachment(s).");
            return CommandResult.Success;
        }

        /// <summary>
        /// Names match ignoring case, spaces and punctuation, so a method or class name generated from
        /// a scenario ('AddTwoNumbers', 'Calc.CalculatorFeature') matches it too.
        /// </summary>
        private static bool IsMatch(LocalTestCase testCase, TestRunResult result)
        {
            if (Normalize(result.ScenarioName) != Normalize(testCase.Name))
                return false;
            if (result.FeatureName == null)
                return true;
            var feature = Normalize(testCase.FeatureName);
            // Both the full result feature name and its last dot-separated part are tried, each
            // also against the scenario's feature plus 'feature': for 'Calc.CalculatorFeature' and
            // a feature 'Calculator', the candidates normalize to 'calccalculatorfeature' and
            // 'calculatorfeature', and the second equals 'calculator' + 'feature'.
            return new[] { result.FeatureName, result.FeatureName.Split('.').Last() }.Select(Normalize).Any(f => f == feature || f == feature + "feature");
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so 'Add two numbers!' and 'AddTwoNumbers'
        /// both become 'addtwonumbers'.
        /// </summary>
        private static string Normalize(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
