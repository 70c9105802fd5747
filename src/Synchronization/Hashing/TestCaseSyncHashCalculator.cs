/*
 * The sync hash of a local test case: a stable hex digest of its content (name, tags, steps and
 * examples), stored with the remote test case so that a later push can tell whether it changed.
 */
using SpecSync.Projects;

namespace SpecSync.Synchronization.Hashing
{
    public interface ITestCaseSyncHashCalculator
    {
        string Calculate(LocalTestCase testCase);
    }

    public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
    {
        public string Calculate(LocalTestCase testCase) => throw new NotSupportedException("Not available yet.");
    }
}
