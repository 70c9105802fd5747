/*
 * Placeholder: the connection to the remote test case store, filled by the push issue.
 */
namespace SpecSync.Integration
{
    public interface IRemoteConnection
    {
    }

    public interface IRemoteConnectionFactory
    {
        IRemoteConnection OpenRemoteConnection();
    }
}
