/*
 * Placeholder: the sync hash of a test case, filled by the push issue.
 */
namespace SpecSync.Synchronization.Hashing
{
    public interface ITestCaseSyncHashCalculator
    {
    }

    public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
    {
    }
}
