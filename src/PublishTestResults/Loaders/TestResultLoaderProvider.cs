/*
 * The test result loaders: each reads one file format into a LocalTestRun and tells from a file's
 * extension and content whether it can read it. The provider lists them in the order in which
 * automatic detection tries them.
 */
using System.Xml;
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders
{
    public interface ITestResultLoader
    {
        /// <summary>
        /// 'Name: description'; the name is what '--testResultFormat' takes.
        /// </summary>
        string ServiceDescription { get; }
        bool CanLoad(string filePath, string content);
        LocalTestRun Load(string content);
    }

    public class TestResultLoaderProvider
    {
        /// <summary>
        /// Virtual, so that a plugin can register a provider that adds its own loaders.
        /// </summary>
        public virtual IEnumerable<ITestResultLoader> GetLoaders() =>
            [new TrxTestResultLoader(), new JUnitXmlTestResultLoader(), new NUnitXmlTestResultLoader(), new CucumberJsonTestResultLoader()];
    }

    internal static class LoaderHelper
    {
        public static bool HasExtension(string filePath, string extension) =>
            Path.GetExtension(filePath).Equals(extension, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The local name of the root element, or null when the content is not XML.
        /// </summary>
        public static string? GetXmlRootName(string content)
        {
            try
            {
                using var reader = XmlReader.Create(new StringReader(content), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
                return reader.MoveToContent() == XmlNodeType.Element ? reader.LocalName : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the arguments of a data-driven test from its name, e.g. 'AddTwoNumbers(1,2)'
        /// gives 'AddTwoNumbers' and the row '1,2'.
        /// </summary>
        public static (string Name, string? Row) SplitArguments(string testName)
        {
            int start = testName.IndexOf('(');
            if (start <= 0 || !testName.EndsWith(')'))
                return (testName, null);
            return (testName.Substring(0, start).Trim(), testName.Substring(start + 1, testName.Length - start - 2));
        }

        public static TestOutcome ParseOutcome(string? outcome) => outcome?.ToLowerInvariant() switch
        {
            "passed" or "success" => TestOutcome.Passed,
            "failed" or "failure" or "error" or "timeout" or "aborted" => TestOutcome.Failed,
            _ => TestOutcome.NotExecuted
        };

        public static TimeSpan ParseSeconds(string? seconds) =>
            double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? TimeSpan.FromSeconds(value) : TimeSpan.Zero;
    }
}
