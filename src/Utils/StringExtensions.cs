/*
 * String helpers: splitting on a delimiter, camel casing and colouring
 * text for the terminal.
 */
namespace SpecSync.Utils
{
    public static class Splitter
    {
        /// <summary>
        /// Splits on the delimiter and trims each piece, e.g. 'a; b' gives ['a', 'b'].
        /// </summary>
        public static IEnumerable<string> Split(string value, char delimiter) =>
            value.Split(delimiter).Select(part => part.Trim());
    }

    public static class StringExtensions
    {
        public static string ToCamelCase(this string value) =>
            string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);

        public static string CommandExampleColor(this string text) => Colorize(text, "36");

        public static string ProductNameColor(this string text) => Colorize(text, "32");

        /// <summary>
        /// Wraps the text in an ANSI colour sequence only when standard output is a terminal, so
        /// redirected output stays plain.
        /// </summary>
        private static string Colorize(string text, string ansiColorCode) =>
            Console.IsOutputRedirected ? text : $"\u001b[{ansiColorCode}m{text}\u001b[0m";
    }
}
