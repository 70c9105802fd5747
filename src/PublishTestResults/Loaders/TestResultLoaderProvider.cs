/*
 * Placeholder: the test result loaders, filled by the publish issue.
 */
namespace SpecSync.PublishTestResults.Loaders
{
    public interface ITestResultLoader
    {
        string ServiceDescription { get; }
    }

    public class TestResultLoaderProvider
    {
        public IEnumerable<ITestResultLoader> GetLoaders() => Array.Empty<ITestResultLoader>();
    }
}
