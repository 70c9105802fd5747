/*
 * Edits feature files in place: the link tag of a scenario, link renames, a scenario's name, tags,
 * steps and examples, and the feature's Background. Every line it does not change is kept
 * byte-for-byte (line endings, the byte order mark and indentation included). The scenario is
 * found again by re-parsing the file (same name, nearest to its recorded line), so earlier edits
 * of the same file do not misplace it.
 */
using System.Text;
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;

namespace SpecSync.Projects
{
    public static class FeatureFileUpdater
    {
        /// <summary>
        /// Read compares the start of the file's bytes with this array, and Write puts it back in
        /// front only when it was there.
        /// </summary>
        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

        /// <summary>
        /// The file as a list of lines, each keeping its own line ending (the last line may have
        /// none). HasBom records whether the Bom was stripped on reading. NewLine is the ending
        /// given to inserted lines: "\r\n" when the file has any CRLF, otherwise "\n".
        /// </summary>
        private class FeatureFileLines
        {
            public bool HasBom;
            public List<string> Lines = new();
            public string NewLine = "\n";

            /// <summary>
            /// Content is the line's text without its ending, and Indent is the run of leading
            /// spaces and tabs; both take a 0-based index.
            /// </summary>
            public string Content(int index) => Lines[index].TrimEnd('\r', '\n');
            public string Indent(int index) => Regex.Match(Lines[index], @"^[ \t]*").Value;

            /// <summary>
            /// Removes the 0-based lines from start up to endExclusive and inserts the new lines
            /// there, each with NewLine appended, so start == endExclusive is a pure insertion.
            /// </summary>
            public void Replace(int start, int endExclusive, IEnumerable<string> newLines)
            {
                // Appending after a last line that has no line ending gives that line one first;
                // otherwise the first inserted line would be glued onto it.
                if (start == Lines.Count && Lines.Count > 0 && !Lines[^1].EndsWith('\n'))
                    Lines[^1] += NewLine;
                Lines.RemoveRange(start, endExclusive - start);
                Lines.InsertRange(start, newLines.Select(l => l + NewLine));
            }
        }

        /// <summary>
        /// Puts the link tag on the scenario in one of three ways. It overwrites an existing link
        /// tag in place, or appends the tag after the last tag on that tag's line, or inserts a new
        /// tag line above the scenario with the scenario's indentation. It then updates the test
        /// case's link and line.
        /// </summary>
        public static void SetLink(SpecSync.IO.IFileSystem fs, LocalTestCase testCase, string testCaseKey)
        {
            var file = Read(fs, testCase.FeatureFilePath);
            var scenario = FindScenario(file, testCase);
            var index = scenario.Location.Line - 1;
            var link = "@" + LocalTestCase.LinkTagPrefix + testCaseKey;
            var existing = scenario.Tags.FirstOrDefault(IsLinkTag);
            var lastTag = scenario.Tags.LastOrDefault();
            // Tag.Name includes the '@', so the whole old tag is replaced. For appending, a tag
            // "@smoke" at column 3 gives an insertion point at column 9, right after it.
            if (existing != null)
                ReplaceInLine(file, existing.Location, existing.Name.Length, link);
            else if (lastTag != null)
                ReplaceInLine(file, new Location(lastTag.Location.Line, lastTag.Location.Column + lastTag.Name.Length), 0, " " + link);
            else
            {
                file.Replace(index, index, new[] { file.Indent(index) + link });
                index++;
            }
            Write(fs, testCase.FeatureFilePath, file);
            testCase.TestCaseLink = testCaseKey;
            testCase.Line = index + 1;
        }

        /// <summary>
        /// Rewrites link tags whose key is in the map and returns how many were rewritten.
        /// </summary>
        public static int ReplaceLinks(SpecSync.IO.IFileSystem fs, string featureFilePath, IReadOnlyDictionary<string, string> sourceToTarget)
        {
            var file = Read(fs, featureFilePath);
            var count = 0;
            for (var i = 0; i < file.Lines.Count; i++)
            {
                // Only tag lines, those starting with '@' after indentation, are searched.
                if (!file.Lines[i].TrimStart().StartsWith('@'))
                    continue;
                // The lookbehind needs the link prefix right after '@' at the start of the line or
                // after whitespace, ignoring case. The key runs up to whitespace, '@' or '#'.
                // ++count > 0 is always true, so it only counts the replacement.
                file.Lines[i] = Regex.Replace(file.Lines[i], @"(?<=(?:^|\s)@" + LocalTestCase.LinkTagPrefix + @")[^\s@#]+",
                    m => sourceToTarget.TryGetValue(m.Value, out var target) && ++count > 0 ? target : m.Value, RegexOptions.IgnoreCase);
            }
            // The file is written only when at least one key was replaced.
            if (count > 0)
                Write(fs, featureFilePath, file);
            return count;
        }

        /// <summary>
        /// A null examples list leaves the scenario's examples untouched, while an empty list
        /// removes them.
        /// </summary>
        public static void UpdateScenario(SpecSync.IO.IFileSystem fs, LocalTestCase testCase, string name,
            IReadOnlyList<string> tags, IReadOnlyList<LocalTestCaseStep> backgroundSteps, IReadOnlyList<LocalTestCaseStep> steps,
            IReadOnlyList<LocalTestCaseExamples>? examples)
        {
            var file = Read(fs, testCase.FeatureFilePath);
            var scenario = FindScenario(file, testCase);
            // Backgrounds are compared by their formatted text. Rewriting the Background shifts
            // the lines below it, so the recorded line is moved by the growth before the scenario
            // is found again.
            if (!FormatSteps(backgroundSteps, "").SequenceEqual(FormatSteps(testCase.BackgroundSteps, "")))
            {
                testCase.Line = scenario.Location.Line + ReplaceBackground(file, scenario, backgroundSteps);
                scenario = FindScenario(file, testCase);
            }
            var index = scenario.Location.Line - 1;
            var (stepsStart, stepsEnd, stepIndent) = StepsRange(file, scenario);

            // bottom-up, so that the line numbers of the parts above stay valid
            if (examples != null)
            {
                // All examples blocks are replaced as one range, from the first block's first tag
                // line to the last block's last table line. The first block's indentation and
                // keyword are kept for the new blocks.
                var oldExamples = scenario.Examples.ToList();
                if (oldExamples.Any())
                {
                    var first = oldExamples[0];
                    var last = oldExamples[^1];
                    var start = FirstLineIndex(first);
                    var end = (last.TableBody.LastOrDefault()?.Location ?? last.TableHeader?.Location ?? last.Location).Line;
                    file.Replace(start, end, FormatExamples(examples, file.Indent(first.Location.Line - 1), first.Keyword));
                }
                else if (examples.Any())
                    file.Replace(stepsEnd, stepsEnd, FormatExamples(examples, stepIndent, "Examples").Prepend(""));
            }
            // This works only because the examples below were edited first; the step line numbers
            // from StepsRange are still valid.
            file.Replace(stepsStart, stepsEnd, FormatSteps(steps, stepIndent));
            // Keeps the indentation and keyword and appends whatever follows Content, which is the
            // line's original ending.
            file.Lines[index] = file.Indent(index) + scenario.Keyword + ": " + name + file.Lines[index][file.Content(index).Length..];

            // The scenario's existing link tag is kept and placed last. When there is none, the
            // null is dropped by OfType.
            var link = scenario.Tags.FirstOrDefault(IsLinkTag)?.Name;
            var tagLine = string.Join(" ", tags.Select(t => "@" + t.TrimStart('@')).Append(link).OfType<string>());
            // All of the scenario's tag lines, and any lines between them, become a single line at
            // the first tag line's place and indentation. With no tags the line is inserted above
            // the scenario line, and an empty tag set leaves no tag line.
            var tagLines = scenario.Tags.Select(t => t.Location.Line - 1).ToList();
            var tagStart = tagLines.Any() ? tagLines.Min() : index;
            var newTagLines = tagLine.Length > 0 ? new[] { file.Indent(tagStart) + tagLine } : Array.Empty<string>();
            file.Replace(tagStart, tagLines.Any() ? tagLines.Max() + 1 : index, newTagLines);
            Write(fs, testCase.FeatureFilePath, file);

            testCase.Name = name;
            testCase.Tags = tags.Select(t => t.TrimStart('@')).ToList();
            testCase.BackgroundSteps = backgroundSteps.ToList();
            testCase.Steps = steps.ToList();
            if (examples != null)
                testCase.Examples = examples.ToList();
            testCase.Line = tagStart + newTagLines.Length + 1;
        }

        /// <summary>
        /// Writes a new feature file and returns its path; the file gets Environment.NewLine
        /// endings and no Bom.
        /// </summary>
        public static string CreateFeatureFile(SpecSync.IO.IFileSystem fs, string folder, string featureName,
            string scenarioName, string testCaseKey, IReadOnlyList<string> tags, IReadOnlyList<LocalTestCaseStep> backgroundSteps,
            IReadOnlyList<LocalTestCaseStep> steps, IReadOnlyList<LocalTestCaseExamples>? examples)
        {
            fs.Directory.CreateDirectory(folder);
            // Characters that are invalid in file names are removed; if nothing is left, the test
            // case key names the file.
            var fileName = string.Concat(featureName.Split(fs.Path.GetInvalidFileNameChars())).Trim();
            if (fileName.Length == 0)
                fileName = testCaseKey;
            var path = fs.Path.Combine(folder, fileName + ".feature");
            // A taken name gets a numbered suffix starting at 2: "Login.feature" exists, so
            // "Login_2.feature" is used.
            for (var n = 2; fs.File.Exists(path); n++)
                path = fs.Path.Combine(folder, $"{fileName}_{n}.feature");

            var hasExamples = examples != null && examples.Any();
            var lines = new List<string> { "Feature: " + featureName, "" };
            if (backgroundSteps.Any())
                lines.AddRange(FormatSteps(backgroundSteps, "  ").Prepend("Background:").Append(""));
            // The tag line is always written, because it carries the link tag.
            lines.Add(string.Join(" ", tags.Select(t => "@" + t.TrimStart('@')).Append("@" + LocalTestCase.LinkTagPrefix + testCaseKey)));
            lines.Add((hasExamples ? "Scenario Outline: " : "Scenario: ") + scenarioName);
            lines.AddRange(FormatSteps(steps, "  "));
            if (hasExamples)
                lines.AddRange(FormatExamples(examples!, "  ", "Examples").Prepend(""));
            fs.File.WriteAllText(path, string.Concat(lines.Select(l => l + Environment.NewLine)));
            return path;
        }

        /// <summary>
        /// Case-insensitive; Tag.Name includes the leading '@'.
        /// </summary>
        private static bool IsLinkTag(Tag tag) => tag.Name.StartsWith("@" + LocalTestCase.LinkTagPrefix, StringComparison.OrdinalIgnoreCase);

        private static FeatureFileLines Read(SpecSync.IO.IFileSystem fs, string path)
        {
            var bytes = fs.File.ReadAllBytes(path);
            var hasBom = bytes.AsSpan().StartsWith(Bom);
            // The Bom is cut off before decoding so it does not end up in the first line.
            var text = Encoding.UTF8.GetString(bytes, hasBom ? Bom.Length : 0, bytes.Length - (hasBom ? Bom.Length : 0));
            // Splitting after each "\n" keeps the endings on their lines. A text ending in "\n"
            // leaves an empty last piece, which is dropped.
            return new FeatureFileLines
            {
                HasBom = hasBom,
                Lines = Regex.Split(text, @"(?<=\n)").Where(l => l.Length > 0).ToList(),
                NewLine = text.Contains("\r\n") ? "\r\n" : "\n"
            };
        }

        private static void Write(SpecSync.IO.IFileSystem fs, string path, FeatureFileLines file) =>
            fs.File.WriteAllBytes(path, (file.HasBom ? Bom : Array.Empty<byte>()).Concat(Encoding.UTF8.GetBytes(string.Concat(file.Lines))).ToArray());

        /// <summary>
        /// Parses the current in-memory lines, not the file on disk, so edits made earlier in this
        /// run are taken into account.
        /// </summary>
        private static Scenario FindScenario(FeatureFileLines file, LocalTestCase testCase)
        {
            GherkinDocument document;
            try
            {
                document = new Parser().Parse(new StringReader(string.Concat(file.Lines)));
            }
            catch (ParserException ex)
            {
                throw new SpecSyncException($"The feature file '{testCase.RelativePath}' cannot be parsed: {ex.Message}", ex);
            }
            var children = document.Feature?.Children ?? Enumerable.Empty<IHasLocation>();
            // Scenarios directly under the feature and inside Rules are both considered.
            var scenarios = children.OfType<Scenario>().Concat(children.OfType<Rule>().SelectMany(r => r.Children.OfType<Scenario>())).ToList();
            var candidates = scenarios.Where(s => s.Name == testCase.Name).ToList();
            return (candidates.Any() ? candidates : scenarios)
                       .OrderBy(s => s.Location.Line < testCase.Line ? 1 : 0).ThenBy(s => Math.Abs(s.Location.Line - testCase.Line)).FirstOrDefault()
                   ?? throw new SpecSyncException($"The scenario '{testCase.Name}' cannot be found in the feature file '{testCase.RelativePath}'.");
        }

        /// <summary>
        /// Gives the feature's Background the steps (less those of the scenario's rule's own Background, which stay);
        /// returns by how many lines the file grew.
        /// </summary>
        private static int ReplaceBackground(FeatureFileLines file, Scenario scenario, IReadOnlyList<LocalTestCaseStep> steps)
        {
            var feature = new Parser().Parse(new StringReader(string.Concat(file.Lines))).Feature!;
            // The Rule holding the scenario is found by the scenario's line.
            var rule = feature.Children.OfType<Rule>().FirstOrDefault(r => r.Children.OfType<Scenario>().Any(s => s.Location.Line == scenario.Location.Line));
            // The given steps end with the rule's own Background steps, as LocalProject joins
            // them, so that many are dropped from the end. Given three steps and a rule Background
            // of one, the first two go to the feature.
            var featureSteps = steps.SkipLast(rule?.Children.OfType<Background>().SelectMany(b => b.Steps).Count() ?? 0).ToList();
            var background = feature.Children.OfType<Background>().FirstOrDefault();
            var count = file.Lines.Count;
            // An existing Background keeps its keyword line even when it is left with no steps.
            if (background != null)
            {
                var (start, end, indent) = StepsRange(file, background);
                file.Replace(start, end, FormatSteps(featureSteps, indent));
            }
            else if (featureSteps.Any())
            {
                // A new Background goes before the feature's first child, including that child's
                // tags, at the child's indentation. Its steps are indented two more, and a blank
                // line follows it.
                var first = feature.Children.First();
                var start = FirstLineIndex(first);
                var indent = file.Indent(first.Location.Line - 1);
                file.Replace(start, start, FormatSteps(featureSteps, indent + "  ").Prepend(indent + "Background:").Append(""));
            }
            // The result can be negative when the Background shrank.
            return file.Lines.Count - count;
        }

        /// <summary>
        /// The lines of a scenario's or background's steps (an empty range after its description when
        /// it has none) and their indentation.
        /// </summary>
        private static (int Start, int End, string Indent) StepsRange(FeatureFileLines file, StepsContainer container)
        {
            var steps = container.Steps.ToList();
            if (steps.Any())
                return (steps[0].Location.Line - 1, EndOfStep(file, steps[^1]) + 1, file.Indent(steps[0].Location.Line - 1));
            var end = container.Location.Line + (string.IsNullOrWhiteSpace(container.Description) ? 0 : container.Description.Trim('\r', '\n').Split('\n').Length);
            return (end, end, file.Indent(container.Location.Line - 1) + "  ");
        }

        /// <summary>The index of an element's first line, its tags included.</summary>
        private static int FirstLineIndex(IHasLocation element) =>
            ((element as IHasTags)?.Tags.Select(t => t.Location.Line).Append(element.Location.Line).Min() ?? element.Location.Line) - 1;

        /// <summary>
        /// Returns the 0-based index of a step's last line.
        /// </summary>
        private static int EndOfStep(FeatureFileLines file, Step step)
        {
            if (step.DataTable != null)
                return step.DataTable.Rows.Last().Location.Line - 1;
            if (step.DocString == null)
                return step.Location.Line - 1;
            // The doc string's 1-based opening line, read as a 0-based index, is the line after
            // the opening delimiter. The scan looks for the closing delimiter and stops at the
            // last line when none is found.
            var end = step.DocString.Location.Line;
            while (end < file.Lines.Count - 1 && !file.Content(end).TrimStart().StartsWith(step.DocString.Delimiter))
                end++;
            return end;
        }

        /// <summary>
        /// Location is 1-based in both line and column.
        /// </summary>
        private static void ReplaceInLine(FeatureFileLines file, Location location, int length, string text) =>
            file.Lines[location.Line - 1] = file.Lines[location.Line - 1].Remove(location.Column - 1, length).Insert(location.Column - 1, text);

        private static IEnumerable<string> FormatSteps(IEnumerable<LocalTestCaseStep> steps, string indent)
        {
            foreach (var step in steps)
            {
                yield return indent + step.Keyword + " " + step.Text;
                if (step.DocString != null)
                {
                    // Backticks are used when the content contains triple quotes, so the content
                    // cannot close the doc string early.
                    var delimiter = step.DocString.Contains("\"\"\"") ? "```" : "\"\"\"";
                    yield return indent + "  " + delimiter;
                    foreach (var line in step.DocString.Split('\n').Select(l => l.TrimEnd('\r')))
                        yield return line.Length == 0 ? "" : indent + "  " + line;
                    yield return indent + "  " + delimiter;
                }
                if (step.DataTable != null)
                    foreach (var row in FormatTable(step.DataTable, indent + "  "))
                        yield return row;
            }
        }

        /// <summary>
        /// Blocks are separated by one blank line, with none before the first block. The header,
        /// when present, becomes the first table row.
        /// </summary>
        private static IEnumerable<string> FormatExamples(IEnumerable<LocalTestCaseExamples> examples, string indent, string keyword)
        {
            var first = true;
            foreach (var example in examples)
            {
                if (!first)
                    yield return "";
                first = false;
                if (example.Tags.Any())
                    yield return indent + string.Join(" ", example.Tags.Select(t => "@" + t.TrimStart('@')));
                yield return indent + keyword + ":" + (string.IsNullOrEmpty(example.Name) ? "" : " " + example.Name);
                foreach (var row in FormatTable(example.Header.Any() ? example.Rows.Prepend(example.Header).ToList() : example.Rows, indent + "  "))
                    yield return row;
            }
        }

        private static IEnumerable<string> FormatTable(List<List<string>> rows, string indent)
        {
            // Backslashes are escaped first so that the backslashes added for '|' and newlines are
            // not escaped again.
            var cells = rows.Select(r => r.Select(c => c.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n")).ToList()).ToList();
            // The column count comes from the longest row, and 0 for no rows. Each width is the
            // longest cell in that column.
            var widths = Enumerable.Range(0, cells.Max(r => (int?)r.Count) ?? 0)
                .Select(i => cells.Max(r => i < r.Count ? r[i].Length : 0)).ToList();
            // Short rows are padded with empty cells: rows ["a","bb"] and ["ccc"] give "| a   | bb
            // |" and "| ccc |    |".
            return cells.Select(r => indent + "| " + string.Join(" | ", widths.Select((w, i) => (i < r.Count ? r[i] : "").PadRight(w))) + " |");
        }
    }
}
