/*
 * Options for publishing test result files: which files, their format, extra attachments, the run
 * name, and free-form run and result settings. The getters turn placeholder defaults into null so
 * the configuration keeps its file values. They also split semicolon lists into arrays and turn
 * the setting options into configuration paths, which are applied as updates to the loaded
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using NuGet.Configuration;
using SpecSync.Configuration;
using SpecSync.Utils;

namespace SpecSync.CLI.Options
{
    [Verb("publish-test-results", HelpText = "Publish local test results to Azure DevOps server.")]
    public class PublishTestResultsOptions : LocalTestCaseProcessingOptions
    {
        /// <summary>
        /// Placeholder defaults. A getter returns null whenever its option still holds one of these
        /// texts.
        /// </summary>
        public const string USE_FROM_CONFIG_FILE = "[use from config file]";
        public const string USE_FROM_CONFIG_FILE_OR_DETECT = "[use from config file or detect automatically]";
        public const string GET_FROM_TEST_RESULT_FILE = "[get from test result file]";
        public const string NOT_SPECIFIED = "[not specified]";
        public const string ONLY_RESULT_ATTACHED = "[only test result file attached]";

        /// <summary>
        /// Examples shown on the help screen, each given as the option values set on a new
        /// instance.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4Jira")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Publish TRX test result to Jira", new PublishTestResultsOptions
                {
                    TestResult = "test-results.trx"
                });
                yield return new Example("Publish TRX test result to Jira with Zephyr Scale and set Test Cycle folder and result environment",
                    new PublishTestResultsOptions
                    {
                        TestResult = "test-results.trx",
                        TestRunSettings = new[] {"folder=/MyFolder"},
                        TestResultSettings = new[] {"environment=Chrome"},
                    });
                yield return new Example("Publish Cucumber Java JUnit XML test result", new PublishTestResultsOptions
                {
                    TestResult = "test-results.xml",
                    TestResultFormat = "CucumberJavaJUnitXml"
                });
            }
        }

        [Option('r', "testResultFile", Required = false, Default = USE_FROM_CONFIG_FILE, HelpText = "The file path of the test result (.trx, .xml or .json) file to publish. Multiple files can be specified, separated by a semicolon (e.g. 'result1.trx;result2.trx').")]
        public string TestResult { get; set; }

        [Option('f', "testResultFileFormat", Required = false, Default = USE_FROM_CONFIG_FILE_OR_DETECT, HelpText = "The file format of the file to publish (use '?' to list possible formats).")]
        public string TestResultFormat { get; set; }

        [Option("attachedFiles", Required = false, Default = ONLY_RESULT_ATTACHED, HelpText = "Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')")]
        public string AttachedFiles { get; set; }
        
        [Option("runName", Required = false, Default = GET_FROM_TEST_RESULT_FILE, HelpText = "The name of the test run to be created.")]
        public string RunName { get; set; }

        /// <summary>
        /// Splits the semicolon list and resolves every entry to an absolute path against the
        /// current directory, so 'a.trx;b.trx' gives two full paths. Returns null when the option
        /// was left at its placeholder.
        /// </summary>
        public List<string> GetTestResultFiles()
        {
            return TestResult == USE_FROM_CONFIG_FILE ? null : SplitSpecifier(TestResult, true).ToList();
        }

        /// <summary>
        /// Uses the same split as GetTestResultFiles, but keeps the entries as written. Each entry
        /// is paired with the current directory as its base folder, so resolution is left to
        /// whoever reads the sources.
        /// </summary>
        public List<TestResultSource> GetTestResultSources()
        {
            if (TestResult == USE_FROM_CONFIG_FILE) return null;
            var baseFolder = Directory.GetCurrentDirectory();
            return SplitSpecifier(TestResult, false)
                .Select(v => new TestResultSource { Value = v, BaseFolder = baseFolder }).ToList();
        }

        public string GetTestResultFileFormat()
        {
            // An empty or whitespace-only format counts as not given. A real value is returned
            // untrimmed.
            return TestResultFormat == USE_FROM_CONFIG_FILE_OR_DETECT || string.IsNullOrWhiteSpace(TestResultFormat) ? null : TestResultFormat;
        }

        public string GetRunName()
        {
            // The run name is trimmed, and blank input counts as not given, so the configured run
            // name stays.
            return RunName == GET_FROM_TEST_RESULT_FILE || string.IsNullOrWhiteSpace(RunName) ? null : RunName.Trim();
        }

        private string GetStringEnvironmentVariable(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return String.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private int? GetIntEnvironmentVariable(string name)
        {
            var value = GetStringEnvironmentVariable(name);
            return value == null || !int.TryParse(value, out var result) ? null : result;
        }

        public string[] GetAttachedFiles()
        {
            // Attachments are split and made absolute in the same way as the result files.
            return AttachedFiles == ONLY_RESULT_ATTACHED ? null : SplitSpecifier(AttachedFiles, true);
        }

        /// <summary>
        /// Splits on ';' and, when makeFullPath is set, maps each entry through Path.GetFullPath.
        /// That call resolves relative paths against the process's current directory.
        /// </summary>
        private string[] SplitSpecifier(string specifier, bool makeFullPath)
        {
            var splitResult = Splitter.Split(specifier, ';');
            if (makeFullPath) splitResult = splitResult.Select(Path.GetFullPath);
            return splitResult.ToArray();
        }

        /// <summary>
        /// The parser splits a value on ';', so 'folder=/A;name=B' gives two 'setting=value'
        /// entries.
        /// </summary>
        [Option("testRunSetting", Separator = ';', HelpText = "Can be used to specify additional settings for the test run to be created. For Zephyr Scale Test Cycles you can specify 'name', 'description', 'iteration', 'version' and 'folder'. This option can be used multiple times using the 'setting=value' format, e.g. --testRunSetting \"iteration=Iteration 1\".")]
        public IEnumerable<string> TestRunSettings { get; set; }

        [Option("testResultSetting", Separator = ';', HelpText = "Can be used to specify additional settings for the individual test results. For Zephyr Scale test results you can specify 'comment' and 'environment'. This option can be used multiple times using the 'setting=value' format, e.g. --testRunSetting \"environment=Chrome\".")]
        public IEnumerable<string> TestResultSettings { get; set; }

        /// <summary>
        /// Lazily turns each run setting, and then each result setting, into a configuration path.
        /// For example, 'environment=Chrome' from TestResultSettings becomes
        /// 'publishTestResults/testResultSettings/environment=Chrome'. A null collection
        /// contributes nothing.
        /// </summary>
        public IEnumerable<string> GetCustomConfigSettings()
        {
            var testRunSettings = TestRunSettings;
            if (testRunSettings != null)
            {
                foreach (var testRunSetting in testRunSettings)
                {
                    yield return "publishTestResults/testRunSettings/" + testRunSetting;
                }
            }

            var testResultSettings = TestResultSettings;
            if (testResultSettings != null)
            {
                foreach (var testResultSetting in testResultSettings)
                {
                    yield return "publishTestResults/testResultSettings/" + testResultSetting;
                }
            }
        }
    }
}
