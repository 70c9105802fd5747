/*
 * The re-link command: after the test cases of a project were cloned, rewrites the scenarios'
 * @tc:SOURCE link tags to @tc:TARGET of the clones. Clone pairs come from the remote test cases
 * (their clone links) and from the optional work item clones CSV file (source and target columns).
 */
using System.Text.RegularExpressions;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Projects;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    public class ReLinkTask
    {
        private readonly SpecSyncConfiguration _configuration;
        private readonly ISpecSyncTracer _tracer;
        private readonly IFileSystem _fileSystem;
        private readonly IRemoteConnectionFactory _remoteConnectionFactory;
        private readonly LocalProject _localProject;

        public ReLinkTask(SpecSyncConfiguration configuration, ISpecSyncTracer tracer, IFileSystem fileSystem,
            IRemoteConnectionFactory remoteConnectionFactory, LocalProject localProject)
        {
            _configuration = configuration;
            _tracer = tracer;
            _fileSystem = fileSystem;
            _remoteConnectionFactory = remoteConnectionFactory;
            _localProject = localProject;
        }

        public CommandResult Execute()
        {
            var clones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The file is read first, so that a bad file fails before connecting.
            var filePairs = _configuration.ReLink.WorkItemClonesFile is { } clonesFile
                ? ReadClonesFile(_fileSystem.Path.GetFullPath(clonesFile, _configuration.ConfigurationBaseFolder ?? _fileSystem.Directory.GetCurrentDirectory()))
                : new List<(string Source, string Clone)>();

            using (var connection = _remoteConnectionFactory.OpenRemoteConnection())
            {
                foreach (var (source, clone) in connection.TestCases.GetClonePairs(_configuration.ReLink.CloneOpId))
                    clones[source] = clone;
            }
            foreach (var (source, clone) in filePairs)
                clones[source] = clone;
            _tracer.LogVerbose($"Found {clones.Count} clone pair(s).");

            var linked = _localProject.LoadAllTestCases().Where(tc => tc.TestCaseLink != null).ToList();
            var reLinked = linked.Where(tc => clones.ContainsKey(tc.TestCaseLink!)).ToList();
            foreach (var testCase in reLinked)
                _tracer.Log($"  {testCase.RelativePath}: '{testCase.Name}' @{LocalTestCase.LinkTagPrefix}{testCase.TestCaseLink} -> @{LocalTestCase.LinkTagPrefix}{clones[testCase.TestCaseLink!]}");

            if (reLinked.Count > 0)
            {
                if (_configuration.ToolSettings.DryRun)
                    _tracer.Log("Dry run: no feature file was changed.", TraceHighlight.Attention);
                else if (_configuration.Synchronization.DisableLocalChanges)
                    _tracer.Log("Local changes are disabled: no feature file was changed.", TraceHighlight.Attention);
                else
                    foreach (var featureFilePath in reLinked.Select(tc => tc.FeatureFilePath).Distinct())
                        FeatureFileUpdater.ReplaceLinks(_fileSystem, featureFilePath, clones);
            }

            _tracer.Log($"Re-linked {reLinked.Count} scenario(s), {linked.Count - reLinked.Count} link(s) without clone.", TraceHighlight.Valid);
            return CommandResult.Success;
        }

        /// <summary>
        /// A header row names the 'source' and 'target' columns (any order, other columns allowed);
        /// rows with an empty source or target are skipped.
        /// </summary>
        private List<(string Source, string Clone)> ReadClonesFile(string filePath)
        {
            if (!_fileSystem.File.Exists(filePath))
                throw new SpecSyncException($"The work item clones file '{filePath}' does not exist.");

            var rows = _fileSystem.File.ReadAllLines(filePath)
                .Where(line => line.Trim().Length > 0)
                // a value in double quotes may hold commas, and "" for a quote
                .Select(line => Regex.Matches(line, @"(?:^|,)\s*(?:""(?<quoted>(?:[^""]|"""")*)""|(?<plain>[^,]*))")
                    .Select(m => m.Groups["quoted"].Success ? m.Groups["quoted"].Value.Replace("\"\"", "\"").Trim() : m.Groups["plain"].Value.Trim()).ToArray())
                .ToList();
            var header = rows.FirstOrDefault() ?? Array.Empty<string>();
            var sourceIndex = Array.FindIndex(header, h => h.Equals("source", StringComparison.OrdinalIgnoreCase));
            var targetIndex = Array.FindIndex(header, h => h.Equals("target", StringComparison.OrdinalIgnoreCase));
            if (sourceIndex < 0 || targetIndex < 0)
                throw new SpecSyncException($"The work item clones file '{filePath}' must have a 'source' and a 'target' column.");

            return rows.Skip(1)
                .Select(row => (Source: row.ElementAtOrDefault(sourceIndex) ?? "", Clone: row.ElementAtOrDefault(targetIndex) ?? ""))
                .Where(pair => pair.Source.Length > 0 && pair.Clone.Length > 0)
                .ToList();
        }
    }
}
