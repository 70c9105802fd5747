/*
 * Loads the configured test result files. The format comes from 'testResult/resultFormat' (the
 * '--testResultFormat' option) by loader name, case-insensitively; '?' lists the formats instead,
 * and with no format each file's loader is chosen from its extension and content.
 */
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.PublishTestResults;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Tracing;

namespace SpecSync.Tasks.PublishTestResults
{
    /// <summary>
    /// Turns the configured sources into LocalTestRun objects, one per source file and in source
    /// order, using the loaders of the TestResultLoaderProvider. The format setting is settled
    /// first: '?' only traces each loader's description, and any other value must name a loader or
    /// the call fails before a file is read. A missing, undetectable or unloadable file throws, so
    /// either every source loads or no run is returned.
    /// </summary>
    public class LoadTestResultTask
    {
        public const string ListFormatsValue = "?";

        private readonly SpecSyncConfiguration _configuration;
        private readonly IFileSystem _fileSystem;
        private readonly ISpecSyncTracer _tracer;
        private readonly TestResultLoaderProvider _loaderProvider;

        public LoadTestResultTask(SpecSyncConfiguration configuration, IFileSystem fileSystem, ISpecSyncTracer tracer, TestResultLoaderProvider loaderProvider)
        {
            _configuration = configuration;
            _fileSystem = fileSystem;
            _tracer = tracer;
            _loaderProvider = loaderProvider;
        }

        public static IEnumerable<ITestResultLoader> GetAvailableLoaders(TestResultLoaderProvider provider) => provider.GetLoaders();

        /// <summary>
        /// The format name is the text before the first colon of the loader's description, trimmed;
        /// a description 'Abc : text' gives 'Abc', and one without a colon is used whole.
        /// </summary>
        public static string GetFormatName(ITestResultLoader loader) => loader.ServiceDescription.Split(':', 2)[0].Trim();

        /// <summary>
        /// Returns null when only the formats were listed.
        /// </summary>
        public IReadOnlyList<LocalTestRun>? Execute()
        {
            var testResult = _configuration.PublishTestResults.TestResult;
            var loaders = GetAvailableLoaders(_loaderProvider).ToList();
            // Compared exactly and before the sources are checked, so '?' lists the formats even
            // when no test result file is configured.
            if (testResult.ResultFormat == ListFormatsValue)
            {
                _tracer.Log("Available test result formats:");
                foreach (var loader in loaders)
                    _tracer.Log("  " + loader.ServiceDescription);
                return null;
            }

            ITestResultLoader? selectedLoader = null;
            // An explicit format is matched trimmed and case-insensitively, and the error lists
            // every valid name.
            if (!string.IsNullOrWhiteSpace(testResult.ResultFormat))
                selectedLoader = loaders.FirstOrDefault(l => GetFormatName(l).Equals(testResult.ResultFormat.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new SpecSyncException($"Unknown test result format '{testResult.ResultFormat}'. Available formats: {string.Join(", ", loaders.Select(GetFormatName))}.");

            if (testResult.Sources == null || testResult.Sources.Count == 0)
                throw new SpecSyncConfigurationException("No test result file specified. Use the '--testResult' option or the 'publishTestResults/testResult/sources' setting.");

            var runs = new List<LocalTestRun>();
            foreach (var source in testResult.Sources)
            {
                string filePath = source.GetFullPath();
                if (!_fileSystem.File.Exists(filePath))
                    throw new SpecSyncException($"The test result file '{filePath}' was not found.");
                string content = _fileSystem.File.ReadAllText(filePath);
                // Without an explicit format, the first loader in provider order whose CanLoad
                // accepts the path and content is used; an explicit format skips this check
                // entirely.
                var loader = selectedLoader ?? loaders.FirstOrDefault(l => l.CanLoad(filePath, content))
                    ?? throw new SpecSyncException($"Unable to detect the format of the test result file '{filePath}'. Use the '--testResultFormat' option to specify it (use '?' to list possible formats).");
                LocalTestRun run;
                try
                {
                    run = loader.Load(content);
                }
                catch (Exception ex)
                {
                    // Any loader exception is rethrown with the file and format in the message and
                    // the original as the inner exception.
                    throw new SpecSyncException($"Unable to load the test result file '{filePath}' as {GetFormatName(loader)}: {ex.Message}", ex);
                }
                run.FilePath = filePath;
                run.Format = GetFormatName(loader);
                // A run the loader left unnamed takes the file name without extension, e.g.
                // 'results/run1.trx' gives 'run1'; the publish task uses the first run's name as
                // the default test run name.
                if (string.IsNullOrWhiteSpace(run.Name))
                    run.Name = Path.GetFileNameWithoutExtension(filePath);
                _tracer.Log($"Loaded {run.Results.Count} test result(s) from '{source.Value}' ({run.Format}).");
                runs.Add(run);
            }
            return runs;
        }
    }
}
