/*
 * Reads a password from the console without echo (key by key at a terminal, see
 * InteractiveConsole.ReadLine), or as a line from the console's reader when it does not read the
 * terminal.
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
        private readonly IConsole _console;

        public ConsolePasswordHelper(IConsole console)
        {
            _console = console;
        }

        public string ReadPassword(string label)
        {
            if (_console is not InteractiveConsole console)
                return _console.ReadValue(label);

            console.Write(label + ": ");
            return console.ReadLine(echo: false);
        }
    }
}
