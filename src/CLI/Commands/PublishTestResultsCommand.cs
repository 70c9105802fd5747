/*
 * Defines the command that publishes local test result files, with options for the result files
 * and their format, extra attachments, run and result names and comments, and free-form run and
 * result settings. AddCommandOptions attaches format completion, registers these options and then
 * lets the base class add its own. After parsing, callers read each value through the Get methods
 * using the parsed CliContext. GetCustomConfigSettings turns the settings options into
 * configuration override entries. CheckOptions adds a warning for each deprecated alias the user
 * typed.
 */
using System.CommandLine;
using System.CommandLine.Completions;
using SpecSync.CLI.Commands;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Tasks.PublishTestResults;
using SpecSync.Utils;

namespace SpecSync.CLI.Commands;

public class PublishTestResultsCommand : LocalTestCaseProcessingCommand
{
    /// <summary>
    /// Interpolated into the TestRunSettings description below, so editing it changes only the help
    /// text; GetCustomConfigSettings forwards any setting name regardless.
    /// </summary>
    private const string TEST_RUN_OPTIONS = "For Zephyr Scale Test Cycles you can specify 'name', 'description', 'iteration', 'version' and 'folder'.";
    private const string TEST_RUN_OPTIONS_EXAMPLE = "iteration=Iteration 1";

    private const string TEST_RESULT_OPTIONS = "For Zephyr Scale test results you can specify 'comment' and 'environment'.";
    private const string TEST_RESULT_OPTIONS_EXAMPLE = "environment=Chrome";

    /// <summary>
    /// Semicolon-delimited, so one occurrence can name several result files, e.g. 'a.trx;b.xml';
    /// the old '--testResultFile' alias still parses but makes CheckOptions add a warning.
    /// </summary>
    public readonly DelimitedOption TestResult = new("--testResult", ';',
                "The file path of the test result (.trx, .xml or .json) file to publish.", "TEST_RESULT_FILE",
                "-r", defaultValueDescriptor: "use from config file", deprecatedAliases: ["--testResultFile"]);

    public readonly ConsoleOption<string> TestResultFormat = new("--testResultFormat",
                "The file format of the file to publish (use '?' to list possible formats).", "FORMAT", "-f",
                "use from config file or detect automatically", deprecatedAliases: ["--testResultFileFormat"]);

    public readonly DelimitedOption AttachedFile = new("--attachFile", ';',
                "Semicolon separated list of file paths that should be attached to the test run additionally. (e.g. 'error1.png;error2.log')", "FILE",
                defaultValueDescriptor: "only the test result file is attached", deprecatedAliases: ["--attachedFiles"]);

    public readonly ConsoleOption<string> RunName = new("--runName",
                "The name of the test run to be created. Can also be used as '--testRunSetting \"name=value\"'.", "RUN_NAME",
                defaultValueDescriptor: "get from test result file");

    public readonly ConsoleOption<string> RunComment = new("--runComment",
                "The comment or description field of the test run to be created. Can also be used as '--testRunSetting \"comment=value\"'.", "COMMENT",
                defaultValueDescriptor: "get from test result file");

    public readonly ConsoleOption<string> TestResultComment = new("--testResultComment",
                "The comment added to the individual test results within the created test run. Can also be used as '--testResultSetting \"comment=value\"'.", "COMMENT",
                defaultValueDescriptor: "not specified");

    /// <summary>
    /// Each 'setting=value' entry is not validated here; GetCustomConfigSettings forwards it
    /// unchanged under the test run settings configuration path.
    /// </summary>
    public readonly DelimitedOption TestRunSettings = new("--testRunSetting",
                ';',
                description: $"Can be used to specify additional settings for the test run to be created. {TEST_RUN_OPTIONS} This option can be used multiple times using the 'setting=value' format, e.g. --testRunSetting \"{TEST_RUN_OPTIONS_EXAMPLE}\".",
                "SETTING");

    public readonly DelimitedOption TestResultSettings = new("--testResultSetting",
                ';',
                description: $"Can be used to specify additional settings for the individual test results. {TEST_RESULT_OPTIONS} This option can be used multiple times using the 'setting=value' format, e.g. --testResultSetting \"{TEST_RESULT_OPTIONS_EXAMPLE}\".",
                "SETTING");

    public PublishTestResultsCommand()
        : base("publish-test-results", "Publish local test results to Azure DevOps server.")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        // Supplies the format names offered during shell completion for --testResultFormat.
        TestResultFormat.CompletionSources.Add(GetTestResultFormatCompletions);

        Add(TestResult);
        Add(TestResultFormat);
        Add(AttachedFile);
        Add(RunName);
        Add(RunComment);
        Add(TestResultComment);
        Add(TestRunSettings);
        Add(TestResultSettings);
        AddDeprecatedCommandOptions();
        // The subclass options are added before the base class adds its own, so the shared options
        // come after them in registration order.
        base.AddCommandOptions(fileSystem);
    }

    private static IEnumerable<string> GetTestResultFormatCompletions(CompletionContext completionContext)
    {
        // Only text completion requests get suggestions; any other completion context receives an
        // empty list.
        if (completionContext is not TextCompletionContext)
        {
            return Array.Empty<string>();
        }

        // Each loader's ServiceDescription is cut at the first ':' and the head is normalised: an
        // all-uppercase name such as 'TRX' becomes 'trx', and any other name goes through the
        // camel-case helper.
        return LoadTestResultTask.GetAvailableLoaders(new TestResultLoaderProvider())
                                                      .Select(x => x.ServiceDescription.Split(':', 2)[0])
                                                      .Select(f => f.All(char.IsUpper) ? f.ToLowerInvariant() : f.ToCamelCase())
                                                      .ToArray();
    }

    public List<TestResultSource>? GetTestResultSources(CliContext context)
    {
        // Returning null rather than an empty list lets the caller tell an omitted --testResult
        // apart from a given one.
        if (TestResult.IsOmitted(context))
            return null;

        // The values are not resolved here; each source pairs the raw value with the current
        // directory captured at this moment, e.g. 'out/r.trx' with the working folder.
        string baseFolder = context.FileSystem.Directory.GetCurrentDirectory();
        return TestResult.GetValue(context).Select(v => new TestResultSource {Value = v, BaseFolder = baseFolder}).ToList();
    }

    public string? GetTestResultFormat(CliContext context) => TestResultFormat.GetValueOrDefault(context);

    /// <summary>
    /// Attachments are made absolute right away with GetFullPath, unlike test result sources, which
    /// carry their base folder instead.
    /// </summary>
    public string[]? GetAttachedFiles(CliContext context) => AttachedFile.GetValueOrDefault(context,
        paths => paths.Select(context.FileSystem.Path.GetFullPath).ToArray());

    public string? GetRunName(CliContext context) => RunName.GetValueOrDefault(context);

    public string? GetRunComment(CliContext context) => RunComment.GetValueOrDefault(context);

    public string? GetTestResultComment(CliContext context) => TestResultComment.GetValueOrDefault(context);

    /// <summary>
    /// This is a lazy iterator, so the options are read only when the result is enumerated. Each
    /// run setting becomes 'publishTestResults/testRunSettings/&lt;entry&gt;', e.g.
    /// 'iteration=Iteration 1' yields 'publishTestResults/testRunSettings/iteration=Iteration 1',
    /// and all run settings come before the result settings.
    /// </summary>
    public IEnumerable<string> GetCustomConfigSettings(CliContext context)
    {
        IEnumerable<string> testRunSettings = TestRunSettings.GetValue(context).Concat(GetDeprecatedRunSettings(context));
        foreach (string testRunSetting in testRunSettings)
        {
            yield return "publishTestResults/testRunSettings/" + testRunSetting;
        }

        string[] testResultSettings = TestResultSettings.GetValue(context);
        foreach (string testResultSetting in testResultSettings)
        {
            yield return "publishTestResults/testResultSettings/" + testResultSetting;
        }
    }

    private void AddDeprecatedCommandOptions()
    {
    }

    private IEnumerable<string> GetDeprecatedRunSettings(CliContext context)
    {
        yield break;
    }

    /// <summary>
    /// The base checks run first, then one warning is added for each deprecated alias used; the
    /// three checks are independent, so one call can add several warnings.
    /// </summary>
    public override void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
    {
        base.CheckOptions(warnings, context);

        // usedOptionName receives the alias the user actually typed and is reused by the later
        // checks.
        if (TestResult.IsDeprecatedAliasSpecified(context, out string usedOptionName))
            warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedTestResultFileOption,
                $"The '{usedOptionName}' setting has been deprecated and will be removed in v6. Please use '--testResult' or '-r' options instead."));
        
        if (TestResultFormat.IsDeprecatedAliasSpecified(context, out usedOptionName))
            warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedTestResultFileFormatOption,
                $"The '{usedOptionName}' setting has been deprecated and will be removed in v6. Please use '--testResultFormat' or '-f' options instead."));
        
        if (AttachedFile.IsDeprecatedAliasSpecified(context, out usedOptionName))
            warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedAttachedFilesOption,
                $"The '{usedOptionName}' setting has been deprecated and will be removed in v6. Please use '--attachFile' instead."));
    }
}
