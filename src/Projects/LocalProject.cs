/*
 * The local feature-file project: the scenarios of the *.feature files under the base folder
 * (bin and obj skipped), narrowed by the source file filter (glob patterns on the relative path)
 * and the local test case filter.
 */
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;
using SpecSync.Configuration;
using SpecSync.Tracing;

namespace SpecSync.Projects
{
    public class LocalProject
    {
        private readonly SpecSyncConfiguration _configuration;
        private readonly SpecSync.IO.IFileSystem _fileSystem;
        private readonly ISpecSyncTracer _tracer;

        public LocalProject(SpecSyncConfiguration configuration, SpecSync.IO.IFileSystem fileSystem, ISpecSyncTracer tracer)
        {
            _configuration = configuration;
            _fileSystem = fileSystem;
            _tracer = tracer;
        }

        /// <summary>
        /// Falls back to the current directory when no base folder is configured.
        /// </summary>
        public string BaseFolder => _configuration.BaseFolder ?? _fileSystem.Directory.GetCurrentDirectory();

        public IReadOnlyList<LocalTestCase> LoadTestCases()
        {
            // When TestCaseFilter.Parse returns null, every test case from LoadAllTestCases is
            // kept.
            var filter = TestCaseFilter.Parse(_configuration.ToolSettings.LocalTestCaseFilter);
            return LoadAllTestCases().Where(tc => filter == null || filter.Matches(tc)).ToList();
        }

        public IReadOnlyList<LocalTestCase> LoadAllTestCases(bool applySourceFileFilter = true)
        {
            // Passing false skips the source file filter, so every feature file is read.
            var sourceFilters = ParseSourceFileFilter(applySourceFileFilter ? _configuration.ToolSettings.SourceFileFilter : null);
            var baseFolder = _fileSystem.Path.GetFullPath(BaseFolder);
            // Relative paths use '/' so that the patterns and the bin/obj check behave the same on
            // every OS. Only folder names are checked; the file name is skipped. Ordinal sorting
            // keeps the file order stable.
            var files = _fileSystem.Directory.EnumerateFiles(baseFolder, "*.feature", SearchOption.AllDirectories)
                .Select(path => (path, relativePath: _fileSystem.Path.GetRelativePath(baseFolder, path).Replace('\\', '/')))
                .Where(f => !f.relativePath.Split('/').SkipLast(1).Any(d => d.Equals("bin", StringComparison.OrdinalIgnoreCase) || d.Equals("obj", StringComparison.OrdinalIgnoreCase)))
                .Where(f => sourceFilters.Count == 0 || sourceFilters.Any(r => r.IsMatch(f.relativePath)))
                .OrderBy(f => f.relativePath, StringComparer.Ordinal);

            var testCases = new List<LocalTestCase>();
            foreach (var (path, relativePath) in files)
            {
                try
                {
                    // ParseFeatureFile is lazy, so its parse error is raised inside AddRange and
                    // is caught here. A broken file is traced and skipped, and the other files
                    // still load.
                    testCases.AddRange(ParseFeatureFile(_fileSystem.File.ReadAllText(path), path, relativePath));
                }
                catch (ParserException ex)
                {
                    _tracer.TraceError($"The feature file '{relativePath}' cannot be parsed: {ex.Message}");
                }
            }
            return testCases;
        }

        /// <summary>
        /// Glob patterns separated by ';' or ',': '**' spans folders, '*' and '?' stay within one.
        /// </summary>
        internal static List<Regex> ParseSourceFileFilter(string? sourceFileFilter) =>
            (sourceFileFilter ?? "").Split(';', ',').Select(p => p.Trim().Replace('\\', '/')).Where(p => p.Length > 0)
                .Select(p => new Regex("^" + Regex.Escape(p.StartsWith("./") ? p[2..] : p)
                    .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
                    RegexOptions.IgnoreCase))
                .ToList();

        internal static IEnumerable<LocalTestCase> ParseFeatureFile(string content, string path, string relativePath)
        {
            var feature = new Parser().Parse(new StringReader(content)).Feature;
            // A file with no Feature yields no test cases.
            if (feature == null)
                yield break;
            var featureTags = GetTags(feature.Tags);
            var backgroundSteps = feature.Children.OfType<Background>().SelectMany(b => b.Steps).ToList();
            // Scenarios inside a Rule inherit the feature's tags and then the Rule's tags. Their
            // background steps are the feature's followed by the Rule's, the order
            // FeatureFileUpdater relies on when it drops the Rule's steps from the end. Sorting by
            // line keeps file order across Rules.
            var scenarios = feature.Children.OfType<Scenario>().Select(s => (s, featureTags, backgroundSteps))
                .Concat(feature.Children.OfType<Rule>().SelectMany(r => r.Children.OfType<Scenario>().Select(s => (s,
                    featureTags.Concat(GetTags(r.Tags)).ToList(),
                    backgroundSteps.Concat(r.Children.OfType<Background>().SelectMany(b => b.Steps)).ToList()))))
                .OrderBy(x => x.s.Location.Line);
            foreach (var (scenario, inheritedTags, background) in scenarios)
            {
                var tags = GetTags(scenario.Tags);
                // The first tag starting with the link prefix, ignoring case, is the link. Every
                // tag equal to it is removed from Tags, and the text after the prefix becomes
                // TestCaseLink.
                var link = tags.FirstOrDefault(t => t.StartsWith(LocalTestCase.LinkTagPrefix, StringComparison.OrdinalIgnoreCase));
                yield return new LocalTestCase
                {
                    FeatureFilePath = path,
                    RelativePath = relativePath,
                    FeatureName = feature.Name,
                    Name = scenario.Name,
                    Description = string.IsNullOrWhiteSpace(scenario.Description) ? null : scenario.Description.Trim(),
                    IsOutline = scenario.Examples.Any(),
                    Line = scenario.Location.Line,
                    Tags = tags.Where(t => t != link).ToList(),
                    FeatureTags = inheritedTags,
                    BackgroundSteps = background.Select(ToStep).ToList(),
                    Steps = scenario.Steps.Select(ToStep).ToList(),
                    Examples = scenario.Examples.Select(e => new LocalTestCaseExamples
                    {
                        Name = string.IsNullOrWhiteSpace(e.Name) ? null : e.Name,
                        Tags = GetTags(e.Tags),
                        Header = e.TableHeader?.Cells.Select(c => c.Value).ToList() ?? new List<string>(),
                        Rows = e.TableBody.Select(r => r.Cells.Select(c => c.Value).ToList()).ToList()
                    }).ToList(),
                    TestCaseLink = link?.Substring(LocalTestCase.LinkTagPrefix.Length)
                };
            }
        }

        private static List<string> GetTags(IEnumerable<Tag> tags) => tags.Select(t => t.Name.TrimStart('@')).ToList();

        /// <summary>
        /// The keyword is trimmed so that FormatSteps can put exactly one space after it.
        /// </summary>
        private static LocalTestCaseStep ToStep(Step step) => new()
        {
            Keyword = step.Keyword.Trim(),
            Text = step.Text,
            DocString = step.DocString?.Content,
            DataTable = step.DataTable?.Rows.Select(r => r.Cells.Select(c => c.Value).ToList()).ToList()
        };
    }
}
