/*
 * Edits feature files in place, keeping every line it does not change byte-for-byte.
 */
namespace SpecSync.Projects
{
    public static class FeatureFileUpdater
    {
        public static void SetLink(SpecSync.IO.IFileSystem fs, LocalTestCase testCase, string testCaseKey) =>
            throw new NotSupportedException("Not available yet.");

        public static int ReplaceLinks(SpecSync.IO.IFileSystem fs, string featureFilePath, IReadOnlyDictionary<string, string> sourceToTarget) =>
            throw new NotSupportedException("Not available yet.");

        public static void UpdateScenario(SpecSync.IO.IFileSystem fs, LocalTestCase testCase, string name,
            IReadOnlyList<string> tags, IReadOnlyList<LocalTestCaseStep> steps, IReadOnlyList<LocalTestCaseExamples>? examples) =>
            throw new NotSupportedException("Not available yet.");

        public static string CreateFeatureFile(SpecSync.IO.IFileSystem fs, string folder, string featureName,
            string scenarioName, string testCaseKey, IReadOnlyList<string> tags, IReadOnlyList<LocalTestCaseStep> steps,
            IReadOnlyList<LocalTestCaseExamples>? examples) =>
            throw new NotSupportedException("Not available yet.");
    }
}
