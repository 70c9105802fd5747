/*
 * The pull command: brings test case changes from the remote server back into the feature files.
 * Linked scenarios whose test case changed remotely since the last sync (and not locally) are
 * rewritten (change), and test cases that no scenario links get a new feature file (create). The
 * sync hash of every pulled scenario is stored with its test case, so a following push sees it as
 * unchanged.
 */
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Projects;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    /// <summary>
    /// Works in two passes over one open connection: first every linked local scenario is compared
    /// with its remote test case and possibly rewritten, then, when enabled, unlinked remote test
    /// cases become new feature files. Each scenario written in either pass is recorded in a shared
    /// map by test case key, and only after both passes are the sync hashes stored for those keys.
    /// Errors of one test case are traced and counted as failed without stopping the others.
    /// </summary>
    public class PullTask
    {
        private readonly SpecSyncConfiguration _configuration;
        private readonly IRemoteConnectionFactory _connectionFactory;
        private readonly LocalProject _localProject;
        private readonly ITestCaseSyncHashCalculator _hashCalculator;
        private readonly IFileSystem _fileSystem;
        private readonly ISpecSyncTracer _tracer;

        public PullTask(SpecSyncConfiguration configuration, IRemoteConnectionFactory connectionFactory, LocalProject localProject,
            ITestCaseSyncHashCalculator hashCalculator, IFileSystem fileSystem, ISpecSyncTracer tracer)
        {
            _configuration = configuration;
            _connectionFactory = connectionFactory;
            _localProject = localProject;
            _hashCalculator = hashCalculator;
            _fileSystem = fileSystem;
            _tracer = tracer;
        }

        public CommandResult Execute()
        {
            var pullSettings = _configuration.Synchronization.Pull;
            var disableLocalChanges = _configuration.Synchronization.DisableLocalChanges;
            var dryRun = _configuration.ToolSettings.DryRun;
            var force = _configuration.ToolSettings.ForceUpdate;
            // Summary counters; StoreSyncHashes adds its own failures to failed by reference.
            int changed = 0, created = 0, unchanged = 0, failed = 0;
            // test case key -> the scenario as written (for its sync hash when it cannot be read back)
            var pulled = new Dictionary<string, LocalTestCase>(StringComparer.OrdinalIgnoreCase);

            using var connection = _connectionFactory.OpenRemoteConnection();
            var store = connection.TestCases;
            _tracer.Log($"Pulling test case changes from {connection.ProjectUrl}" + (dryRun ? " (dry run)" : ""), TraceHighlight.Information);

            // One listing serves both passes; keys compare ignoring case, as in pulled.
            var remoteTestCases = store.GetAll().ToDictionary(tc => tc.Key, StringComparer.OrdinalIgnoreCase);
            var localTestCases = _localProject.LoadTestCases();

            // bottom up, so that rewriting a scenario does not move the lines of the ones still to come
            foreach (var local in localTestCases.Where(tc => tc.TestCaseLink != null).OrderByDescending(tc => tc.Line))
            {
                var key = local.TestCaseLink!;
                var label = $"{key} ({local.RelativePath}:{local.Line})";
                // Only SpecSyncException and IOException from this scenario are caught and
                // counted; any other exception leaves the loop and ends the command.
                try
                {
                    // A link missing from the listing is fetched on its own before it counts as a
                    // missing test case.
                    var remote = remoteTestCases.GetValueOrDefault(key) ?? store.Get(key);
                    if (remote == null)
                    {
                        _tracer.TraceError($"{label}: the linked test case does not exist");
                        failed++;
                        continue;
                    }

                    // The local scenario counts as changed locally when its current hash differs
                    // from the hash stored at the last sync.
                    var localChanged = _hashCalculator.Calculate(local) != remote.SyncHash;
                    // Skipped when changing local scenarios is disabled, or when the remote did
                    // not change and either the local did or no force was given. With force, a
                    // remote-unchanged test case is still pulled if the local scenario is
                    // unchanged; a remote change always continues to the conflict check below.
                    if (!pullSettings.EnableChangingExistingLocalTestCases || !remote.ChangedSinceSync && (localChanged || !force))
                    {
                        _tracer.LogVerbose($"{label}: unchanged" + (localChanged ? " (changed locally only)" : ""));
                        unchanged++;
                        continue;
                    }
                    // Reached with localChanged only when the remote changed too, so both sides
                    // changed; the local scenario wins and counts as unchanged.
                    if (localChanged)
                    {
                        _tracer.TraceWarning(WarningCode.SynchronizationWarning,
                            $"{label}: the scenario '{local.Name}' and its test case were both changed since the last synchronization; the local scenario is kept. Push or edit it to resolve.");
                        unchanged++;
                        continue;
                    }
                    // Checked after the conflict test, so a conflict is still reported when local
                    // changes are disabled.
                    if (disableLocalChanges)
                    {
                        _tracer.LogVerbose($"{label}: not updated, local changes are disabled");
                        unchanged++;
                        continue;
                    }

                    // push writes the scenario's own tags as labels, so the labels are its tags as they are
                    var tags = remote.Labels;
                    // Remote examples replace the local ones only for an outline and only when the
                    // remote has any; otherwise null goes to the updater and the recorded copy
                    // keeps the local examples.
                    var examples = local.IsOutline && remote.Examples is { Count: > 0 } ? remote.Examples : null;
                    _tracer.Log($"{label}: updating scenario '{local.Name}'" + (dryRun ? " (dry run)" : ""));
                    if (!dryRun)
                        FeatureFileUpdater.UpdateScenario(_fileSystem, local, remote.Name, tags, remote.BackgroundSteps, remote.Steps, examples);
                    // Recorded in dry run too, but its hash is stored only outside dry run.
                    pulled[key] = WithContent(local, remote.Name, tags, remote.BackgroundSteps, remote.Steps, examples ?? local.Examples);
                    changed++;
                }
                catch (Exception ex) when (ex is SpecSyncException or IOException)
                {
                    _tracer.TraceError($"{label}: {ex.Message}");
                    failed++;
                }
            }

            if (pullSettings.EnableCreatingNewLocalTestCases)
            {
                // linked from any scenario under the base folder, whatever the source file filter
                var linkedKeys = _localProject.LoadAllTestCases(applySourceFileFilter: false).Select(tc => tc.TestCaseLink).OfType<string>()
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A null filter lets every candidate through; each candidate is tested before any
                // file is written.
                var filter = TestCaseFilter.Parse(_configuration.ToolSettings.LocalTestCaseFilter);
                var folder = _configuration.BaseFolder ?? _fileSystem.Directory.GetCurrentDirectory();
                foreach (var remote in remoteTestCases.Values.Where(tc => !linkedKeys.Contains(tc.Key)))
                {
                    // The candidate has no file path yet; it carries the remote content and link
                    // so the filter can be applied and, if the file cannot be read back later, its
                    // hash can still be calculated.
                    var candidate = WithContent(new LocalTestCase
                        {
                            FeatureFilePath = "", RelativePath = "", FeatureName = remote.Name, FeatureTags = new(),
                            TestCaseLink = remote.Key
                        },
                        remote.Name, remote.Labels, remote.BackgroundSteps, remote.Steps, remote.Examples);
                    // An outline is inferred from the remote having examples; only then are
                    // examples passed to the new file.
                    candidate.IsOutline = candidate.Examples.Count > 0;
                    if (filter != null && !filter.Matches(candidate))
                        continue;
                    // Unlike in the first pass, a test case skipped here is counted in no counter.
                    if (disableLocalChanges)
                    {
                        _tracer.LogVerbose($"{remote.Key}: no scenario created, local changes are disabled");
                        continue;
                    }
                    try
                    {
                        _tracer.Log($"{remote.Key}: creating scenario '{remote.Name}'" + (dryRun ? " (dry run)" : ""));
                        if (!dryRun)
                            FeatureFileUpdater.CreateFeatureFile(_fileSystem, folder, remote.Name, remote.Name, remote.Key,
                                remote.Labels, remote.BackgroundSteps, remote.Steps, candidate.IsOutline ? remote.Examples : null);
                        pulled[remote.Key] = candidate;
                        created++;
                    }
                    catch (Exception ex) when (ex is SpecSyncException or IOException)
                    {
                        _tracer.TraceError($"{remote.Key}: {ex.Message}");
                        failed++;
                    }
                }
            }

            // Runs once after all files are written, so the read-back in StoreSyncHashes sees the
            // final content of every file.
            if (!dryRun && pulled.Count > 0)
                StoreSyncHashes(store, pulled, ref failed);

            _tracer.Log($"Pull: {changed} changed, {created} created, {unchanged} unchanged, {failed} failed",
                failed > 0 ? TraceHighlight.Failure : TraceHighlight.Valid);
            // Failures show only in the summary highlight, never in the result.
            return CommandResult.Success;
        }

        /// <summary>
        /// Reads the written scenarios back, so the stored hash is the one a following push calculates.
        /// </summary>
        private void StoreSyncHashes(ITestCaseStore store, Dictionary<string, LocalTestCase> pulled, ref int failed)
        {
            // Every linked scenario in the project is loaded again; a later scenario with the same
            // link overwrites an earlier one in this map.
            var written = new Dictionary<string, LocalTestCase>(StringComparer.OrdinalIgnoreCase);
            foreach (var testCase in _localProject.LoadAllTestCases().Where(tc => tc.TestCaseLink != null))
                written[testCase.TestCaseLink!] = testCase;
            foreach (var (key, testCase) in pulled)
            {
                try
                {
                    // The read-back scenario is preferred; the in-memory copy built by WithContent
                    // is the fallback when no scenario carries the key. Only SpecSyncException is
                    // caught here, so any other error ends the command after the hashes stored so
                    // far.
                    store.SetSyncHash(key, _hashCalculator.Calculate(written.GetValueOrDefault(key) ?? testCase));
                }
                catch (SpecSyncException ex)
                {
                    _tracer.TraceError($"{key}: {ex.Message}");
                    failed++;
                }
            }
        }

        /// <summary>
        /// Builds a fresh LocalTestCase with the location, description and outline flag of testCase
        /// and the given content; the lists are copied, so later changes to the inputs do not reach
        /// it.
        /// </summary>
        private static LocalTestCase WithContent(LocalTestCase testCase, string name, IReadOnlyList<string> tags,
            IReadOnlyList<LocalTestCaseStep> backgroundSteps, IReadOnlyList<LocalTestCaseStep> steps, IReadOnlyList<LocalTestCaseExamples> examples) => new()
        {
            FeatureFilePath = testCase.FeatureFilePath, RelativePath = testCase.RelativePath, FeatureName = testCase.FeatureName,
            Name = name, Description = testCase.Description, IsOutline = testCase.IsOutline, Line = testCase.Line,
            Tags = tags.ToList(), FeatureTags = testCase.FeatureTags, BackgroundSteps = backgroundSteps.ToList(),
            Steps = steps.ToList(), Examples = examples.ToList(), TestCaseLink = testCase.TestCaseLink
        };
    }
}
