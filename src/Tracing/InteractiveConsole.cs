/*
 * Placeholder: the interactive console of the init wizard, filled by the init issue.
 */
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
        public InteractiveConsole(ITraceListener? listener)
        {
        }

        public bool UserInteractive => throw new NotSupportedException();
        public void WriteLine(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0) => throw new NotSupportedException();
        public void WriteBulletPoint(string text, TraceHighlight highlight = TraceHighlight.Normal, int indent = 0) => throw new NotSupportedException();
        public string ReadValue(string label, string? defaultValue = null, Func<string, string?>? validator = null) => throw new NotSupportedException();
        public bool YesNoQuestion(string question, bool defaultValue) => throw new NotSupportedException();
        public T ChooseFromEnumQuestion<T>(string label, T defaultValue) where T : struct, Enum => throw new NotSupportedException();
    }

    public class UserInteractiveSessionRequiredException : Exception
    {
    }

    public class UserInputCancelledException : Exception
    {
    }
}
