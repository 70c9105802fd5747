/*
 * Placeholder: reads a password from the console without echo, filled by the init issue.
 */
using SpecSync.Tracing;

namespace SpecSync.Integration
{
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
