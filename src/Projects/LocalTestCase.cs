/*
 * A local test case: one scenario or scenario outline of a feature file, with its steps, examples,
 * tags and the link tag (@tc:KEY-n) that ties it to its remote test case.
 */
namespace SpecSync.Projects
{
    public class LocalTestCaseStep
    {
        public string Keyword { get; set; } = "";
        public string Text { get; set; } = "";
        public string? DocString { get; set; }
        public List<List<string>>? DataTable { get; set; }
    }

    public class LocalTestCaseExamples
    {
        public string? Name { get; set; }
        public List<string> Tags { get; set; } = new();
        public List<string> Header { get; set; } = new();
        public List<List<string>> Rows { get; set; } = new();
    }

    public class LocalTestCase
    {
        public const string LinkTagPrefix = "tc:";

        public string FeatureFilePath { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string FeatureName { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public bool IsOutline { get; set; }
        public int Line { get; set; }
        public List<string> Tags { get; set; } = new();
        public List<string> FeatureTags { get; set; } = new();
        public List<LocalTestCaseStep> BackgroundSteps { get; set; } = new();
        public List<LocalTestCaseStep> Steps { get; set; } = new();
        public List<LocalTestCaseExamples> Examples { get; set; } = new();
        public string? TestCaseLink { get; set; }
    }
}
