/*
 * The readable text of a test case's steps in the Jira steps field, and its parsing back:
 *   Background:            (only when the feature has a background, then "Scenario:" follows)
 *   Given the user is on the <page> page
 *     | name | value |
 *     """
 *     a doc string
 *     """
 *
 *   @tag
 *   Examples: name
 *     | page |
 *     | home |
 * Parsing the formatted text gives the same steps and examples back; any other line becomes a '*' step.
 */
using System.Text;
using SpecSync.Projects;

namespace SpecSync.Integration.Jira
{
    public class JiraStepsText
    {
        /// <summary>
        /// Keywords are tried in this order. A line matches one only if it equals the keyword or
        /// continues with a space, so "Givenx" becomes a '*' step with the whole line as its text.
        /// </summary>
        private static readonly string[] StepKeywords = { "Given", "When", "Then", "And", "But", "*" };

        /// <summary>
        /// These three lists are filled only by Parse. Format is static and takes its input as
        /// arguments.
        /// </summary>
        public List<LocalTestCaseStep> BackgroundSteps { get; } = new();
        public List<LocalTestCaseStep> Steps { get; } = new();
        public List<LocalTestCaseExamples> Examples { get; } = new();

        public static string Format(IReadOnlyList<LocalTestCaseStep> backgroundSteps, IReadOnlyList<LocalTestCaseStep> steps,
            IReadOnlyList<LocalTestCaseExamples> examples)
        {
            var lines = new List<string>();
            // The Background block is written only when there are background steps. The
            // "Scenario:" marker after it switches Parse back to the scenario steps.
            if (backgroundSteps.Count > 0)
            {
                lines.Add("Background:");
                AddSteps(lines, backgroundSteps);
                lines.Add("Scenario:");
            }
            AddSteps(lines, steps);
            foreach (var example in examples)
            {
                // A blank line separates each examples block. Parse skips blank lines, so this
                // only aids reading.
                lines.Add("");
                if (example.Tags.Count > 0)
                    lines.Add(string.Join(" ", example.Tags.Select(t => "@" + t)));
                lines.Add(string.IsNullOrEmpty(example.Name) ? "Examples:" : "Examples: " + example.Name);
                // An examples block without a header produces no table lines, so its rows are not
                // written.
                if (example.Header.Count > 0)
                    AddTable(lines, new[] { example.Header }.Concat(example.Rows).ToList());
            }
            return string.Join("\n", lines);
        }

        private static void AddSteps(List<string> lines, IReadOnlyList<LocalTestCaseStep> steps)
        {
            foreach (var step in steps)
            {
                lines.Add(step.Keyword + " " + step.Text);
                if (step.DataTable != null)
                    AddTable(lines, step.DataTable);
                if (step.DocString != null)
                {
                    // A doc string that contains """ is fenced with ``` instead. Parse ends the
                    // doc string at the first line equal to the fence, so this keeps it from
                    // stopping early.
                    var delimiter = step.DocString.Contains("\"\"\"") ? "```" : "\"\"\"";
                    lines.Add("  " + delimiter);
                    // An empty doc string gives two adjacent fence lines, which Parse reads back
                    // as "".
                    if (step.DocString != "")
                        lines.AddRange(step.DocString.Replace("\r\n", "\n").Split('\n').Select(l => l == "" ? "" : "  " + l));
                    lines.Add("  " + delimiter);
                }
            }
        }

        private static void AddTable(List<string> lines, List<List<string>> rows)
        {
            // Backslashes are escaped first so the backslashes added for '|' and newline aren't
            // doubled, e.g. cell "a|b" is written as "a\|b".
            var escaped = rows.Select(r => r.Select(c => c.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n")).ToList()).ToList();
            // Each column is as wide as its longest escaped cell across all rows. Rows shorter
            // than the widest count as 0 for the missing columns.
            var widths = Enumerable.Range(0, escaped.Max(r => r.Count))
                .Select(i => escaped.Max(r => i < r.Count ? r[i].Length : 0)).ToList();
            // Example: with widths [4, 2], row ["ab", "c"] becomes "  | ab   | c  |".
            lines.AddRange(escaped.Select(r => "  | " + string.Join(" | ", r.Select((c, i) => c.PadRight(widths[i]))) + " |"));
        }

        public static JiraStepsText Parse(string? text)
        {
            var result = new JiraStepsText();
            // Steps that appear before any marker line go to Steps.
            var target = result.Steps;
            LocalTestCaseExamples? examples = null;
            var pendingTags = new List<string>();
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Matching uses the trimmed line. lines[i] keeps its indent for the doc-string
                // handling below.
                var line = lines[i].Trim();
                if (line == "")
                    continue;
                if (line == "Background:" || line == "Scenario:")
                {
                    target = line == "Background:" ? result.BackgroundSteps : result.Steps;
                    continue;
                }
                if (line.StartsWith("@"))
                {
                    // Tags accumulate until the next Examples line, e.g. "@a @b" adds "a" and "b".
                    pendingTags.AddRange(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => t.TrimStart('@')));
                    continue;
                }
                if (line == "Examples:" || line.StartsWith("Examples: "))
                {
                    // "Examples: " is 10 characters, so the rest is the name. A bare "Examples:"
                    // has 9 characters and gets a null name. The pending tags move to this block.
                    examples = new LocalTestCaseExamples { Name = line.Length > 10 ? line.Substring(10).Trim() : null, Tags = pendingTags };
                    pendingTags = new List<string>();
                    result.Examples.Add(examples);
                    continue;
                }
                var lastStep = target.LastOrDefault();
                if (line.StartsWith("|"))
                {
                    var cells = ParseRow(line);
                    // Inside an examples block, the first row becomes the header and later rows
                    // become data rows. Outside one, rows join the data table of the last step.
                    // Rows with neither are dropped.
                    if (examples != null)
                    {
                        if (examples.Header.Count == 0) examples.Header = cells;
                        else examples.Rows.Add(cells);
                    }
                    else if (lastStep != null)
                        (lastStep.DataTable ??= new List<List<string>>()).Add(cells);
                    continue;
                }
                // A fence opens a doc string only under a step and outside an examples block.
                if ((line == "\"\"\"" || line == "```") && lastStep != null && examples == null)
                {
                    var indent = lines[i].Length - lines[i].TrimStart().Length;
                    var content = new List<string>();
                    // Reads up to the line that trims to the same fence, or to the end of the
                    // text. The outer loop's i++ then steps past the closing fence.
                    for (i++; i < lines.Length && lines[i].Trim() != line; i++)
                        content.Add(RemoveIndent(lines[i], indent));
                    lastStep.DocString = string.Join("\n", content);
                    continue;
                }
                // Any other line ends the open examples block, so later tables attach to steps
                // again.
                examples = null;
                var keyword = StepKeywords.FirstOrDefault(k => line == k || line.StartsWith(k + " "));
                target.Add(keyword == null
                    ? new LocalTestCaseStep { Keyword = "*", Text = line }
                    : new LocalTestCaseStep { Keyword = keyword, Text = line.Substring(keyword.Length).Trim() });
            }
            return result;
        }

        private static string RemoveIndent(string line, int indent)
        {
            // Removes at most indent leading whitespace characters, e.g. with indent 2, "    x"
            // becomes "  x" and " x" becomes "x".
            int spaces = 0;
            while (spaces < indent && spaces < line.Length && char.IsWhiteSpace(line[spaces]))
                spaces++;
            return line.Substring(spaces);
        }

        /// <summary>Cells of '| a | b\|c |' with Gherkin's escapes (\|, \\, \n), trimmed.</summary>
        private static List<string> ParseRow(string line)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            // Starting at 1 skips the leading '|'.
            for (int i = 1; i < line.Length; i++)
            {
                // A backslash at the end of the line is kept literally.
                if (line[i] == '\\' && i + 1 < line.Length)
                {
                    var next = line[++i];
                    // \n gives a newline, \| and \\ give the character itself, and any other
                    // escape keeps both characters, e.g. "\t" stays "\t". So "| a | b\|c |" yields
                    // "a" and "b|c".
                    cell.Append(next == 'n' ? '\n' : next == '|' || next == '\\' ? next : '\\');
                    if (next != 'n' && next != '|' && next != '\\')
                        cell.Append(next);
                }
                else if (line[i] == '|')
                {
                    // Text after the last '|' is never added as a cell.
                    cells.Add(cell.ToString().Trim());
                    cell.Clear();
                }
                else
                    cell.Append(line[i]);
            }
            return cells;
        }
    }
}
