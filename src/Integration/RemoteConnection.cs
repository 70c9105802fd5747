/*
 * The connection to the remote test case store. The Jira connector (src/Integration/Jira) implements it.
 */
using SpecSync.Projects;

namespace SpecSync.Integration
{
    public class RemoteTestCase
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Labels { get; set; } = new();
        public List<LocalTestCaseStep> BackgroundSteps { get; set; } = new();
        public List<LocalTestCaseStep> Steps { get; set; } = new();
        public List<LocalTestCaseExamples> Examples { get; set; } = new();
        // the local hash stored at the last push or pull, and when it was stored
        public string? SyncHash { get; set; }
        public DateTimeOffset Updated { get; set; }
        public DateTimeOffset? LastSynced { get; set; }
        public bool ChangedSinceSync => LastSynced == null || Updated > LastSynced;
    }

    public interface IRemoteConnection : IDisposable
    {
        string ProjectUrl { get; }
        string ProjectKey { get; }
        ITestCaseStore TestCases { get; }
        /// <summary>Where test results are published; null when the TCM solution has no test runs.</summary>
        ITestRunStore? TestRuns => TestCases as ITestRunStore;
    }

    public interface IRemoteConnectionFactory
    {
        IRemoteConnection OpenRemoteConnection();
    }

    public interface ITestCaseStore
    {
        RemoteTestCase? Get(string key);
        IReadOnlyList<RemoteTestCase> GetAll();
        string Create(LocalTestCase testCase, string syncHash);
        void Update(string key, LocalTestCase testCase, string syncHash);
        void SetSyncHash(string key, string syncHash);
        IReadOnlyList<(string Source, string Clone)> GetClonePairs(int? cloneOpId);
    }

    /// <summary>One result per linked test case, published to a test run.</summary>
    public record RemoteTestResult(string TestCaseKey, SpecSync.PublishTestResults.TestOutcome Outcome, TimeSpan Duration, string? ErrorMessage);

    public interface ITestRunStore
    {
        /// <summary>Checks the run and result settings, then creates a test run from the run settings (name, ...) and returns its key.</summary>
        string CreateTestRun(IReadOnlyDictionary<string, string> runSettings, IReadOnlyDictionary<string, string> resultSettings);
        /// <summary>Records the results with the result settings (comment, ...).</summary>
        void AddResults(string runKey, IReadOnlyList<RemoteTestResult> results, IReadOnlyDictionary<string, string> resultSettings);
        void AttachFile(string runKey, string fileName, byte[] content);
    }
}
