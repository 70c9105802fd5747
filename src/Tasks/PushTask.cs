/*
 * The push command: brings the local scenarios to the remote server. An unlinked scenario gets a
 * new test case and its @tc: link tag in the feature file (link); a linked scenario whose content
 * changed since the last synchronization (its sync hash differs from the stored one), or whose test
 * case was changed remotely, updates its test case (update). The sync hash is stored with the test
 * case at each create and update.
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
    /// Walks the scenarios in load order and handles each one alone: an unlinked scenario is
    /// created remotely, and a linked one is compared by hash with its remote test case and updated
    /// when needed. Per-scenario SpecSyncException and IOException are traced and counted as
    /// failed, and the command ends with Success whatever the counts.
    /// </summary>
    public class PushTask
    {
        private readonly SpecSyncConfiguration _configuration;
        private readonly IRemoteConnectionFactory _connectionFactory;
        private readonly LocalProject _localProject;
        private readonly ITestCaseSyncHashCalculator _hashCalculator;
        private readonly IFileSystem _fileSystem;
        private readonly ISpecSyncTracer _tracer;

        public PushTask(SpecSyncConfiguration configuration, IRemoteConnectionFactory connectionFactory, LocalProject localProject,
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
            var enableUpdating = _configuration.Synchronization.EnableUpdatingExistingTestCases;
            var disableLocalChanges = _configuration.Synchronization.DisableLocalChanges;
            var dryRun = _configuration.ToolSettings.DryRun;
            var force = _configuration.ToolSettings.ForceUpdate;
            var dryRunSuffix = dryRun ? " (dry run)" : "";
            int linked = 0, updated = 0, unchanged = 0, failed = 0;

            using var connection = _connectionFactory.OpenRemoteConnection();
            var store = connection.TestCases;
            _tracer.Log($"Pushing scenario changes to {connection.ProjectUrl}" + dryRunSuffix, TraceHighlight.Information);

            var localTestCases = _localProject.LoadTestCases();
            // The remote listing is fetched only when some scenario is linked; a project of only
            // new scenarios needs no lookup.
            var remoteTestCases = localTestCases.Any(tc => tc.TestCaseLink != null)
                ? store.GetAll().ToDictionary(tc => tc.Key, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, RemoteTestCase>();

            foreach (var local in localTestCases)
            {
                var label = $"{local.TestCaseLink ?? "new"} ({local.RelativePath}:{local.Line})";
                try
                {
                    // The hash is calculated before the branch, since the same value is stored
                    // with a created test case and compared for a linked one.
                    var hash = _hashCalculator.Calculate(local);
                    if (local.TestCaseLink == null)
                    {
                        // Creating writes the link tag into the feature file, so disabled local
                        // changes also block linking; such a scenario counts as unchanged.
                        if (disableLocalChanges)
                        {
                            _tracer.LogVerbose($"{label}: scenario '{local.Name}' not linked, local changes are disabled");
                            unchanged++;
                            continue;
                        }
                        _tracer.Log($"{label}: creating test case for scenario '{local.Name}'" + dryRunSuffix);
                        if (!dryRun)
                        {
                            // The key exists only after Create, so the link tag can be written
                            // only afterwards.
                            var key = store.Create(local, hash);
                            FeatureFileUpdater.SetLink(_fileSystem, local, key);
                            _tracer.Log($"{label}: linked to {key}", TraceHighlight.Valid);
                        }
                        // Counted in dry run as well, where nothing is created.
                        linked++;
                        continue;
                    }

                    // A link missing from the listing is fetched on its own before counting as
                    // missing.
                    var remote = remoteTestCases.GetValueOrDefault(local.TestCaseLink) ?? store.Get(local.TestCaseLink);
                    if (remote == null)
                    {
                        _tracer.TraceError($"{label}: the linked test case does not exist");
                        failed++;
                        continue;
                    }

                    var localChanged = hash != remote.SyncHash;
                    // Skipped when updating is disabled, or when neither side changed and no force
                    // was given; with updating enabled, a local edit is updated, a remote-only
                    // change is updated too, and with force even an unchanged pair is.
                    if (!enableUpdating || !localChanged && !remote.ChangedSinceSync && !force)
                    {
                        // The suffix shows only when the skip came from disabled updating, since
                        // otherwise a local change leads to the update.
                        _tracer.LogVerbose($"{label}: unchanged" + (localChanged ? " (updating existing test cases is disabled)" : ""));
                        unchanged++;
                        continue;
                    }
                    _tracer.Log($"{label}: updating test case from scenario '{local.Name}'" +
                                (localChanged ? "" : remote.ChangedSinceSync ? " (changed remotely)" : " (forced)") + dryRunSuffix);
                    if (!dryRun)
                        store.Update(remote.Key, local, hash);
                    updated++;
                }
                catch (Exception ex) when (ex is SpecSyncException or IOException)
                {
                    _tracer.TraceError($"{label}: {ex.Message}");
                    failed++;
                }
            }

            _tracer.Log($"Push: {linked} linked, {updated} updated, {unchanged} unchanged, {failed} failed",
                failed > 0 ? TraceHighlight.Failure : TraceHighlight.Valid);
            // Failures affect only the summary highlight.
            return CommandResult.Success;
        }
    }
}
