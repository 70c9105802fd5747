/*
 * Placeholder: loads test result files, filled by the publish issue.
 */
using SpecSync.PublishTestResults.Loaders;

namespace SpecSync.Tasks.PublishTestResults
{
    public class LoadTestResultTask
    {
        public static IEnumerable<ITestResultLoader> GetAvailableLoaders(TestResultLoaderProvider provider) => provider.GetLoaders();
    }
}
