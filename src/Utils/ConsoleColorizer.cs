/*
 * Sets the console foreground colour for the lifetime of a using block and restores the previous one.
 */
namespace SpecSync.Utils
{
    public class ConsoleColorizer : IDisposable
    {
        private readonly ConsoleColor _previousColor;

        public ConsoleColorizer(ConsoleColor color)
        {
            _previousColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
        }

        public void Dispose()
        {
            Console.ForegroundColor = _previousColor;
        }
    }
}
