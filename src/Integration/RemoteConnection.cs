/*
 * Placeholder: the connection to the remote test case store, filled by the push issue.
 * The members below are the binding remote contract that re-link codes against.
 */
namespace SpecSync.Integration
{
    public interface IRemoteConnection : IDisposable
    {
        string ProjectUrl { get; }
        string ProjectKey { get; }
        ITestCaseStore TestCases { get; }
    }

    public interface IRemoteConnectionFactory
    {
        IRemoteConnection OpenRemoteConnection();
    }

    public interface ITestCaseStore
    {
        IReadOnlyList<(string Source, string Clone)> GetClonePairs(int? cloneOpId);
    }
}
