/*
 * Placeholder: the connection to the remote test case store, filled by the push issue.
 */
using SpecSync.Tracing;

namespace SpecSync.Integration
{
    public interface IRemoteConnection
    {
    }

    public interface IRemoteConnectionFactory
    {
        IRemoteConnection OpenRemoteConnection();
    }

    public interface IPasswordHelper
    {
        string ReadPassword(string label);
    }

    public class ConsolePasswordHelper : IPasswordHelper
    {
        public ConsolePasswordHelper(IConsole console)
        {
        }

        public string ReadPassword(string label) => throw new NotSupportedException();
    }
}
