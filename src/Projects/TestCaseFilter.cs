/*
 * The local test case condition of --filter / localTestCaseFilter: tags ('@done'), '$name = "…"'
 * and '$sourceFile = "…"' conditions, combined with 'and', 'or', 'not' and parentheses ('not'
 * binds tightest, then 'and', then 'or'). Tags are matched over the scenario's, the feature's
 * (and rule's) and the examples' tags.
 */
using System.Text.RegularExpressions;
using SpecSync.Configuration;

namespace SpecSync.Projects
{
    /// <summary>
    /// Turns a filter expression into a predicate over local test cases: Parse splits the text into
    /// tokens with TokenRegex, then a recursive descent (ParseOr, ParseAnd, ParseNot, ParsePrimary)
    /// consumes them through one shared position passed by ref and composes closures, one per
    /// operator or condition. Matches only runs the composed closure, so all syntax errors surface
    /// at Parse time as a SpecSyncConfigurationException that quotes the whole expression.
    /// </summary>
    public class TestCaseFilter
    {
        /// <summary>
        /// Leading whitespace is skipped; a token is one of '(', ')' or '=', a double-quoted string
        /// with backslash escapes, or a run of other non-space characters, so '$name = "a b"' gives
        /// '$name', '=' and '"a b"'. Any other character, such as an unclosed quote, lands in
        /// 'bad'.
        /// </summary>
        private static readonly Regex TokenRegex = new(@"\s*(?:(?<token>[()=])|(?<token>""(?:[^""\\]|\\.)*"")|(?<token>[^\s()=""]+)|(?<bad>\S))", RegexOptions.Compiled);

        private readonly Func<LocalTestCase, bool> _predicate;

        private TestCaseFilter(Func<LocalTestCase, bool> predicate)
        {
            _predicate = predicate;
        }

        public static TestCaseFilter? Parse(string? expression)
        {
            // A blank expression yields null rather than a filter that matches everything, so
            // callers must treat null as no filtering.
            if (string.IsNullOrWhiteSpace(expression))
                return null;
            var tokens = new List<string>();
            foreach (Match match in TokenRegex.Matches(expression))
            {
                if (match.Groups["bad"].Success)
                    throw Error(expression, $"unexpected '{match.Value.Trim()}'");
                tokens.Add(match.Groups["token"].Value);
            }
            var position = 0;
            var predicate = ParseOr(tokens, ref position, expression);
            // Tokens left after a full parse are an error: '@a @b' stops after '@a' and reports
            // "unexpected '@b'".
            if (position < tokens.Count)
                throw Error(expression, $"unexpected '{tokens[position]}'");
            return new TestCaseFilter(predicate);
        }

        public bool Matches(LocalTestCase testCase) => _predicate(testCase);

        private static Func<LocalTestCase, bool> ParseOr(List<string> tokens, ref int position, string expression)
        {
            var left = ParseAnd(tokens, ref position, expression);
            while (IsKeyword(tokens, position, "or"))
            {
                position++;
                // The current predicate is copied into l before left is reassigned; a lambda
                // capturing left itself would call its own new value and recurse without end.
                var (l, r) = (left, ParseAnd(tokens, ref position, expression));
                left = tc => l(tc) || r(tc);
            }
            return left;
        }

        private static Func<LocalTestCase, bool> ParseAnd(List<string> tokens, ref int position, string expression)
        {
            var left = ParseNot(tokens, ref position, expression);
            while (IsKeyword(tokens, position, "and"))
            {
                position++;
                var (l, r) = (left, ParseNot(tokens, ref position, expression));
                left = tc => l(tc) && r(tc);
            }
            return left;
        }

        private static Func<LocalTestCase, bool> ParseNot(List<string> tokens, ref int position, string expression)
        {
            if (IsKeyword(tokens, position, "not"))
            {
                position++;
                // Recursing here lets 'not not @a' nest, and keeps 'not' tighter than 'and'.
                var operand = ParseNot(tokens, ref position, expression);
                return tc => !operand(tc);
            }
            return ParsePrimary(tokens, ref position, expression);
        }

        private static Func<LocalTestCase, bool> ParsePrimary(List<string> tokens, ref int position, string expression)
        {
            if (position >= tokens.Count)
                throw Error(expression, "unexpected end");
            var token = tokens[position++];
            if (token == "(")
            {
                var inner = ParseOr(tokens, ref position, expression);
                if (position >= tokens.Count || tokens[position] != ")")
                    throw Error(expression, "missing ')'");
                position++;
                return inner;
            }
            // A bare '@' falls through to the final "unexpected" error.
            if (token.StartsWith('@') && token.Length > 1)
            {
                var tag = token[1..];
                // The tag is compared without its '@' and ignoring case over the scenario, feature
                // and every examples block, so an outline matches if any of its examples blocks
                // carries the tag.
                return tc => tc.Tags.Concat(tc.FeatureTags).Concat(tc.Examples.SelectMany(e => e.Tags))
                    .Contains(tag, StringComparer.OrdinalIgnoreCase);
            }
            if (token.StartsWith('$') && token.Length > 1)
            {
                Func<LocalTestCase, string> field = token[1..].ToLowerInvariant() switch
                {
                    "name" => tc => tc.Name,
                    "sourcefile" => tc => tc.RelativePath,
                    _ => throw Error(expression, $"unknown field '{token}'")
                };
                // Both the '=' and a quoted value must follow the field, else the expression is
                // rejected.
                if (position + 1 >= tokens.Count || tokens[position] != "=" || !tokens[position + 1].StartsWith('"'))
                    throw Error(expression, $"'{token}' must be followed by '= \"value\"'");
                // The quotes are cut off and each backslash escape reduced to its character, so
                // '"a \"b\""' gives 'a "b"'.
                var value = Regex.Replace(tokens[position + 1][1..^1], @"\\(.)", "$1");
                position += 2;
                // The whole field must equal the value ignoring case; no partial or wildcard match
                // is made.
                return tc => string.Equals(field(tc), value, StringComparison.OrdinalIgnoreCase);
            }
            throw Error(expression, $"unexpected '{token}'");
        }

        private static bool IsKeyword(List<string> tokens, int position, string keyword) =>
            position < tokens.Count && tokens[position].Equals(keyword, StringComparison.OrdinalIgnoreCase);

        private static SpecSyncConfigurationException Error(string expression, string detail) =>
            new($"Invalid local test case filter '{expression}': {detail}.");
    }
}
