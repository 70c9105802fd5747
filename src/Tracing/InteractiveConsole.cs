/*
 * The interactive console of the init wizard: prints lines (with highlight and indent) and asks
 * questions, repeating a question until the answer is valid. Questions need a user at a terminal:
 * with redirected input or output they throw UserInteractiveSessionRequiredException, and ^C or the
 * end of the input throws UserInputCancelledException.
 */
using System.Text;

namespace SpecSync.Tracing
{
    public interface IConsole
    {
        bool UserInteractive { get; }
        void WriteLine(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0);
        void WriteBulletPoint(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0);
        string ReadValue(string label, string? defaultValue = null, Func<string, string?>? validator = null);
        bool YesNoQuestion(string question, bool defaultValue);
        T ChooseFromEnumQuestion<T>(string label, T defaultValue) where T : struct, Enum;
    }

    public class InteractiveConsole : IConsole
    {
        private readonly ITraceListener _listener;
        private readonly TextReader? _input;
        private readonly TextWriter? _output;

        public InteractiveConsole(ITraceListener? listener)
        {
            _listener = listener ?? new ConsoleTraceListener(null);
            UserInteractive = Environment.UserInteractive && !Console.IsInputRedirected && !Console.IsOutputRedirected;
        }

        /// <summary>
        /// A console over the given reader and writer instead of the process console (not used by
        /// the container, which only sees public constructors).
        /// </summary>
        internal InteractiveConsole(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
            _listener = new ConsoleTraceListener(output);
            UserInteractive = true;
        }

        public bool UserInteractive { get; }

        public void WriteLine(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0) =>
            _listener.WriteLine(new string(' ', indent * 2) + text, highlight);

        public void WriteBulletPoint(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0) =>
            WriteLine("* " + text, highlight, indent);

        /// <summary>
        /// An empty answer takes the default; without a default the question is asked again. A
        /// validator returns null for a valid value, otherwise the message shown before asking again.
        /// </summary>
        public string ReadValue(string label, string? defaultValue = null, Func<string, string?>? validator = null)
        {
            while (true)
            {
                Write(defaultValue == null ? $"{label}: " : $"{label} [{defaultValue}]: ");
                var value = ReadLine().Trim();
                if (value.Length == 0)
                {
                    if (defaultValue == null)
                        continue;
                    value = defaultValue;
                }

                var error = validator?.Invoke(value);
                if (error == null)
                    return value;
                WriteLine(error, TraceHighlight.Failure, 1);
            }
        }

        public bool YesNoQuestion(string question, bool defaultValue)
        {
            while (true)
            {
                Write($"{question}? {(defaultValue ? "[Y/n]" : "[y/N]")}: ");
                switch (ReadLine().Trim().ToLowerInvariant())
                {
                    case "": return defaultValue;
                    case "y" or "yes": return true;
                    case "n" or "no": return false;
                }
                WriteLine("Please answer 'y' or 'n'.", TraceHighlight.Failure, 1);
            }
        }

        /// <summary>
        /// The answer is the name of a value, in any casing.
        /// </summary>
        public T ChooseFromEnumQuestion<T>(string label, T defaultValue) where T : struct, Enum
        {
            var names = Enum.GetNames<T>();
            var answer = ReadValue(label, defaultValue.ToString(), value =>
                names.Any(n => n.Equals(value, StringComparison.OrdinalIgnoreCase)) ? null : "Please choose one of: " + string.Join(", ", names));
            return Enum.Parse<T>(names.First(n => n.Equals(answer, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Writes a question, so it needs a user at a terminal (ReadLine is called after it).
        /// </summary>
        internal void Write(string text)
        {
            if (!UserInteractive)
                throw new UserInteractiveSessionRequiredException();
            var output = _output ?? Console.Out;
            output.Write(text);
            output.Flush();
        }

        /// <summary>
        /// At a terminal the keys are read one by one (echoed only when asked), so that ^C cancels
        /// the question instead of ending the process; ^D or ^Z, like the end of the input, cancel too.
        /// </summary>
        internal string ReadLine(bool echo = true)
        {
            if (_input != null)
                return _input.ReadLine() ?? throw new UserInputCancelledException();

            var treatControlCAsInput = Console.TreatControlCAsInput;
            Console.TreatControlCAsInput = true;
            try
            {
                var line = new StringBuilder();
                for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
                {
                    if (key.KeyChar is '\x03' or '\x04' or '\x1a')
                        throw new UserInputCancelledException();
                    if (key.Key == ConsoleKey.Backspace && line.Length > 0)
                    {
                        line.Length--;
                        if (echo) Console.Write("\b \b");
                    }
                    else if (!char.IsControl(key.KeyChar))
                    {
                        line.Append(key.KeyChar);
                        if (echo) Console.Write(key.KeyChar);
                    }
                }
                return line.ToString();
            }
            finally
            {
                Console.WriteLine();
                Console.TreatControlCAsInput = treatControlCAsInput;
            }
        }
    }

    public class UserInteractiveSessionRequiredException : Exception
    {
    }

    public class UserInputCancelledException : Exception
    {
    }
}
