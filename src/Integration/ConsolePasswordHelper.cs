/*
 * Reads a password from the console without echo: key by key at a terminal, or as a line from the
 * console's reader when it does not read the terminal.
 */
using System.Text;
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
            if (!console.ReadsTerminal)
                return console.ReadLine();

            var password = new StringBuilder();
            for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
            {
                if (key.Key == ConsoleKey.Backspace)
                    password.Length = Math.Max(0, password.Length - 1);
                else if (!char.IsControl(key.KeyChar))
                    password.Append(key.KeyChar);
            }
            Console.WriteLine();
            return password.ToString();
        }
    }
}
