/*
 * Holds and interprets the arguments of the publish-test-results verb. Every string option
 * defaults to a bracketed placeholder, and each getter returns null while that placeholder (and,
 * for most, blank text) remains, so callers can fall back to the config file or to automatic
 * detection. Build and release details are read from pipeline environment variables when not
 * given. GetReleaseId and GetBuildId decide whether a build is associated, and GetBuildFlavor,
 * GetBuildPlatform and GetPipelineReference build on GetBuildId. GetBuildId, GetBuildFlavor and
 * GetBuildPlatform overwrite their option properties with detected values, so later calls see the
 * detected text instead of the placeholder.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpecSync.AzureDevOps.Configuration;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("publish-test-results", HelpText = "Publish local test results to Azure DevOps server.")]
    public class PublishTestResultsOptions : ConnectOptions
    {
        /// <summary>
        /// Each placeholder serves both as help text and as the marker a getter compares against to
        /// see that the option was not given.
        /// </summary>
        public const string USE_FROM_CONFIG_FILE = "[use from config file]";
        public const string USE_FROM_CONFIG_FILE_OR_DETECT = "[use from config file or detect automatically]";
        public const string GET_FROM_TEST_RESULT_FILE = "[get from test result file]";
        public const string NOT_SPECIFIED = "[not specified]";
        public const string DETECT_FROM_CURRENT_BUILD = "[detect from current build]";
        public const string SCAN_ALL_PLANS = "[all test plans are scanned through]";
        public const string ONLY_RESULT_ATTACHED = "[only test result file attached]";

        [Option(shortName: 'c', longName: "testConfiguration", Required = false, Default = USE_FROM_CONFIG_FILE,
            HelpText = "The Azure DevOps test configuration name or ID to publish the results for. For specifying an ID, use '#1234' format.")]
        public string TestConfiguration { get; set; }

        [Option(shortName: 'f', longName: "testResultFileFormat", Required = false, Default = USE_FROM_CONFIG_FILE_OR_DETECT,
            HelpText = "The file format of the file to publish (use '?' to list possible formats).")]
        public string TestResultFileFormat { get; set; }

        /// <summary>
        /// Parsed by SplitFileSpecifier, so spaces and quotes around each entry are stripped and
        /// every path is made absolute.
        /// </summary>
        [Option(shortName: 'r', longName: "testResultFile", Required = false, Default = USE_FROM_CONFIG_FILE,
            HelpText = "The file path of the test result (.trx, .xml or .json) file to publish. " +
                       "Multiple files can be specified, separated by a semicolon (e.g. 'result1.trx;result2.trx').")]
        public string TestResultFile { get; set; }

        [Option(longName: "runName", Required = false, Default = GET_FROM_TEST_RESULT_FILE,
            HelpText = "The name of the test run to be created.")]
        public string RunName { get; set; }

        [Option(longName: "runComment", Required = false, Default = NOT_SPECIFIED,
            HelpText = "The comment field of the test run to be created.")]
        public string RunComment { get; set; }

        [Option(longName: "testResultComment", Required = false, Default = NOT_SPECIFIED,
            HelpText = "The comment added to the individual test results within the created test run.")]
        public string TestResultComment { get; set; }

        [Option(longName: "buildId", Required = false, Default = DETECT_FROM_CURRENT_BUILD,
            HelpText = "The build ID (e.g. '345') of the build the test result was created for.")]
        public string BuildId { get; set; }

        [Option(longName: "buildNumber", Required = false, Default = DETECT_FROM_CURRENT_BUILD,
            HelpText = "The build number (e.g. '20200119.1') of the build the test result was created for. Should be specified when build ID is not known.")]
        public string BuildNumber { get; set; }

        [Option(longName: "buildFlavor", Required = false, Default = DETECT_FROM_CURRENT_BUILD,
            HelpText = "The build flavor (e.g. 'Debug') of the build the test result was created for. Can only be specified if either '--buildNumber' or '--buildId' is specified.")]
        public string BuildFlavor { get; set; }

        [Option(longName: "buildPlatform", Required = false, Default = DETECT_FROM_CURRENT_BUILD,
            HelpText = "The build flavor (e.g. 'x86') of the build the test result was created for. Can only be specified if either '--buildNumber' or '--buildId' is specified.")]
        public string BuildPlatform { get; set; }

        /// <summary>
        /// When set, both GetReleaseId and GetBuildId return null. GetBuildFlavor and
        /// GetBuildPlatform then skip environment detection, although explicitly given values are
        /// still returned.
        /// </summary>
        [Option(longName: "disablePipelineAssociation", Required = false, Default = false,
            HelpText = "If specified, the published test results will not be associated to the build or release pipeline. " +
                       "This is useful if the Azure DevOps project of the build is different to the project of the Test Cases. " +
                       "See https://links.example/specsync-pipeline-not-found for details.")]
        public bool DisablePipelineAssociation { get; set; }

        [Option(longName: "testSuite", Required = false, Default = USE_FROM_CONFIG_FILE,
            HelpText = "A test suite name or ID to publish the test results to. For specifying an ID, use '#1234' format. (e.g. 'My Suite' or '#1234')")]
        public string TestSuite { get; set; }

        /// <summary>
        /// Read only by GetTestSuite, and only when a suite is given; a leading '#' is accepted
        /// there.
        /// </summary>
        [Option(longName: "testPlanId", Required = false, Default = SCAN_ALL_PLANS,
            HelpText = "The ID of the test plan to search the test suite in. (e.g. '123')")]
        public string TestPlanId { get; set; }

        [Option(longName: "attachedFiles", Required = false, Default = ONLY_RESULT_ATTACHED,
            HelpText = "Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')")]
        public string AttachedFiles { get; set; }

        /// <summary>
        /// Sample command lines that the CommandLine library renders in the help usage section.
        /// Each object sets only the options that differ from their defaults.
        /// </summary>
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Publish TRX test result to Azure DevOps for a test configuration name", new PublishTestResultsOptions
                {
                    TestConfiguration = "Windows 10", TestResultFile = "test-results.trx"
                });

                yield return new Example("Publish TRX test result to Azure DevOps for a test configuration ID", new PublishTestResultsOptions
                {
                    TestConfiguration = "#41",
                    TestResultFile = "test-results.trx"
                });

                yield return new Example("Publish Cucumber Java JUnit XML test result", new PublishTestResultsOptions
                {
                    TestConfiguration = "Windows 10",
                    TestResultFile = "test-results.xml",
                    TestResultFileFormat = "CucumberJavaJUnitXml"
                });
            }
        }

        /// <summary>
        /// '#41' becomes Id 41. '#abc' fails to parse and is kept whole as the Name '#abc', as is
        /// any text without the hash.
        /// </summary>
        public TestConfigurationConfiguration GetTestConfiguration()
        {
            if (TestConfiguration == USE_FROM_CONFIG_FILE)
                return null; //use config, because it is not specified in options

            if (TestConfiguration.StartsWith("#") && int.TryParse(TestConfiguration.Substring(1), out var id))
                return new TestConfigurationConfiguration { Id = id };

            return new TestConfigurationConfiguration { Name = TestConfiguration };
        }

        /// <summary>
        /// Null lets the config file decide. Otherwise 'a.trx; "b.trx"' yields two absolute paths,
        /// and a value holding only separators yields an empty list rather than null.
        /// </summary>
        public List<string> GetTestResultFiles()
        {
            if (TestResultFile == USE_FROM_CONFIG_FILE)
                return null; //use config, because it is not specified in options

            return SplitFileSpecifier(TestResultFile).ToList();
        }

        /// <summary>
        /// Blank text counts as not given, so the format falls back to config or detection. Any
        /// other value, including '?', is returned as typed.
        /// </summary>
        public string GetTestResultFileFormat()
        {
            if (TestResultFileFormat == USE_FROM_CONFIG_FILE_OR_DETECT || string.IsNullOrWhiteSpace(TestResultFileFormat))
                return null; //use config, because it is not specified in options or auto-detect wanted

            return TestResultFileFormat;
        }

        /// <summary>
        /// Unlike the file and configuration getters, this and the following text getters also
        /// treat whitespace-only input as not given, and they trim what they return.
        /// </summary>
        public string GetRunName()
        {
            if (RunName == GET_FROM_TEST_RESULT_FILE || string.IsNullOrWhiteSpace(RunName))
                return null; //use name from test result file

            return RunName.Trim();
        }

        public string GetRunComment()
        {
            if (RunComment == NOT_SPECIFIED || string.IsNullOrWhiteSpace(RunComment))
                return null; //no comment

            return RunComment.Trim();
        }

        public string GetTestResultComment()
        {
            if (TestResultComment == NOT_SPECIFIED || string.IsNullOrWhiteSpace(TestResultComment))
                return null; //no comment

            return TestResultComment.Trim();
        }

        public string GetBuildNumber()
        {
            if (BuildNumber == DETECT_FROM_CURRENT_BUILD || string.IsNullOrWhiteSpace(BuildNumber))
                return null; //detect from environment

            return BuildNumber.Trim();
        }

        /// <summary>
        /// Reads RELEASE_RELEASEID. A missing, blank or non-numeric value yields null, as does
        /// DisablePipelineAssociation.
        /// </summary>
        public int? GetReleaseId()
        {
            if (DisablePipelineAssociation)
                return null; //forcing discovery

            var releaseIdString = GetStringEnvironmentVariable("RELEASE_RELEASEID");
            if (releaseIdString == null)
                return null;

            if (!int.TryParse(releaseIdString, out var releaseId))
            {
                return null;
            }

            return releaseId;
        }

        /// <summary>
        /// Resolution order: a disabled association gives null. With the placeholder, BUILD_BUILDID
        /// is read, but null is returned if it is missing, if a release ID is present, or if it is
        /// not numeric (with an optional warning). An explicit blank value such as '--buildId " "'
        /// yields null silently, while explicit non-numeric text throws.
        /// </summary>
        public int? GetBuildId(bool showWarning = true)
        {
            if (DisablePipelineAssociation)
                return null; //forcing discovery

            if (BuildId == DETECT_FROM_CURRENT_BUILD)
            {
                var buildIdString = GetStringEnvironmentVariable("BUILD_BUILDID");
                if (buildIdString == null)
                    return null;

                // When a release ID is detected, no build ID is taken from the environment.
                if (GetReleaseId() != null)
                    return null;

                if (!int.TryParse(buildIdString, out _))
                {
                    if (showWarning)
                        Console.WriteLine($"Warning: The content of the BUILD_BUILDID environment variable ('{buildIdString}') is not an Azure DevOps build ID. To associate the created Test Run with a build, try specifying the --buildId or the --buildNumber " +
                                          $"parameter explicitly. See https://links.example/specsync-build for details. To hide this warning, use '--buildId \" \"'.");
                    return null;
                }

                // Overwriting the placeholder sends later calls down the explicit path below, so
                // they return the same ID without reading the environment again.
                BuildId = buildIdString;
            }

            if (string.IsNullOrWhiteSpace(BuildId))
                return null;

            if (!int.TryParse(BuildId, out var buildId))
                throw new SpecSyncConfigurationException($"Invalid build ID '{BuildId}'. Build ID must be a number. Consider specifying '--buildNumber' instead.");

            return buildId;
        }

        public string GetBuildFlavor()
        {
            if (BuildFlavor == DETECT_FROM_CURRENT_BUILD)
            {
                // A flavor is detected only when a build ID resolves. Warnings are off so that a
                // non-numeric BUILD_BUILDID, which leaves the placeholder in place, does not print
                // its warning a second time.
                if (GetBuildId(showWarning: false) == null)
                    return null;

                // A missing BUILDCONFIGURATION stores null, which the blank check below turns into
                // a null result.
                BuildFlavor = GetStringEnvironmentVariable("BUILDCONFIGURATION");
            }

            if (string.IsNullOrWhiteSpace(BuildFlavor))
                return null;

            return BuildFlavor.Trim();
        }

        public string GetBuildPlatform()
        {
            if (BuildPlatform == DETECT_FROM_CURRENT_BUILD)
            {
                // Mirrors GetBuildFlavor, reading BUILDPLATFORM only when a build ID resolves.
                if (GetBuildId(showWarning: false) == null)
                    return null;

                BuildPlatform = GetStringEnvironmentVariable("BUILDPLATFORM");
            }

            if (string.IsNullOrWhiteSpace(BuildPlatform))
                return null;

            return BuildPlatform.Trim();
        }

        /// <summary>
        /// Initializer order matters: GetBuildId runs first with warnings enabled and may store the
        /// detected ID before the flavor and platform getters call it again silently.
        /// </summary>
        public BuildPipelineReferenceConfiguration GetPipelineReference()
        {
            var reference = new BuildPipelineReferenceConfiguration
            {
                BuildId = GetBuildId(),
                BuildNumber = GetBuildNumber(),
                BuildFlavor = GetBuildFlavor(),
                BuildPlatform = GetBuildPlatform()
            };

            // Job, stage, phase and requester details are read only for an enabled reference.
            // Attempt values that are not integers become null.
            if (reference.IsEnabled())
            {
                reference.JobName = GetStringEnvironmentVariable("SYSTEM_JOBNAME");
                reference.JobAttempt = GetIntEnvironmentVariable("SYSTEM_JOBATTEMPT");
                reference.StageName = GetStringEnvironmentVariable("SYSTEM_STAGENAME");
                reference.StageAttempt = GetIntEnvironmentVariable("SYSTEM_STAGEATTEMPT");
                reference.PhaseName = GetStringEnvironmentVariable("SYSTEM_PHASENAME");
                reference.PhaseAttempt = GetIntEnvironmentVariable("SYSTEM_PHASEATTEMPT");
                reference.RequestedForId = GetStringEnvironmentVariable("BUILD_REQUESTEDFORID");
            }

            return reference;
        }

        /// <summary>
        /// With no usable release ID, an empty reference object is returned rather than null.
        /// </summary>
        public ReleasePipelineReferenceConfiguration GetReleasePipelineReference()
        {
            var releaseId = GetReleaseId();
            if (releaseId == null)
                return new ReleasePipelineReferenceConfiguration();

            return new ReleasePipelineReferenceConfiguration
            {
                ReleaseUri = GetStringEnvironmentVariable("RELEASE_RELEASEURI"),
                ReleaseEnvironmentUri = GetStringEnvironmentVariable("RELEASE_ENVIRONMENTURI"),
                RequestedForId = GetStringEnvironmentVariable("RELEASE_REQUESTEDFORID"),
            };
        }

        /// <summary>
        /// Unset or blank variables read as null and other values are trimmed, so callers need only
        /// a null check.
        /// </summary>
        private string GetStringEnvironmentVariable(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);

            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private int? GetIntEnvironmentVariable(string name)
        {
            var value = GetStringEnvironmentVariable(name);
            if (value == null || !int.TryParse(value, out var valueInt))
                return null;

            return valueInt;
        }

        /// <summary>
        /// The suite is read as '#id' or as a name, like GetTestConfiguration. A plan ID of '#12'
        /// or '12' becomes 12, and any other text throws, whereas the suite text itself never does.
        /// </summary>
        public TestSuiteConfiguration GetTestSuite()
        {
            if (TestSuite == USE_FROM_CONFIG_FILE)
                return null; //use config, because it is not specified in options

            var configuration = new TestSuiteConfiguration();

            if (TestSuite.StartsWith("#") && int.TryParse(TestSuite.Substring(1), out var id))
                configuration.Id = id;
            else
                configuration.Name = TestSuite;

            if (TestPlanId != SCAN_ALL_PLANS)
            {
                var testPlanIdStrippedHash = TestPlanId.TrimStart('#');
                if(!int.TryParse(testPlanIdStrippedHash, out var testPlanId))
                    throw new SpecSyncConfigurationException($"Invalid Test Plan ID '{TestPlanId}'.");

                configuration.TestPlanId = testPlanId;
            }

            return configuration;
        }

        /// <summary>
        /// Returns null when the option is left at its default; otherwise it returns the split
        /// absolute paths, which may be an empty array.
        /// </summary>
        public string[] GetAttachedFiles()
        {
            if (AttachedFiles == ONLY_RESULT_ATTACHED)
                return null; //use config, because it is not specified in options

            return SplitFileSpecifier(AttachedFiles);
        }

        /// <summary>
        /// Example: " 'x.png' ;;err.log" splits into " 'x.png' ", "" and "err.log". Trimming spaces
        /// and quotes leaves x.png and err.log, the empty entry is dropped, and both are resolved
        /// against the current directory.
        /// </summary>
        private string[] SplitFileSpecifier(string specifier)
        {
            return specifier
                .Split(';')
                .Select(f => f.Trim(' ', '\'', '"'))
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(Path.GetFullPath)
                .ToArray();
        }
    }
}
