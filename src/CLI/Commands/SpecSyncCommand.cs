/*
 * Base for the commands that work from a configuration file: it adds the optional config file
 * argument and the licence, statistics, log and config-override options they share.
 * AddCommandOptions attaches completion and validation to the config argument, registers
 * everything and then hands on to ConsoleCommand. The getters read parsed values from a CliContext
 * and resolve file paths with GetFullPath. The single --license value is split into either a key
 * or a file path.
 */
using System.CommandLine;
using System.CommandLine.Completions;
using System.CommandLine.Parsing;
using SpecSync.CLI.Commands;
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;
using SpecSync.Licensing;
using SpecSync.Utils;

namespace SpecSync.CLI.Commands;

public abstract class SpecSyncCommand : ConsoleCommand
{
    /// <summary>
    /// Optional positional argument; any value that starts with '-' is rejected by the validator
    /// added in AddCommandOptions.
    /// </summary>
    public readonly Argument<string?> ConfigFilePath =
        new Argument<string?>("CONFIG_FILE")
        {
            Description = $"The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. {"MyProject.Specs\\specsync4tfs.json".CommandExampleColor()}.".GetDescription("specsync.json")
        }
        .IsOptional();

    public readonly PathOption LicenseFilePath =
        new("--license",
            "The license key or the path to the license file (can be relative to the project folder).", "LICENSE_FILE",
            defaultValueDescriptor: "use from config file or 'specsync.lic'");

    public readonly FlagOption DisableStats =
        new("--disableStats",
            $"If specified, {"SpecSync".ProductNameColor()} will not collect anonymous error diagnostics and statistics.");

    public readonly PathOption LogFile =
        new("--log",
            "If specified, the output will also be saved to a log file.", "LOG_FILE", defaultValueDescriptor: "no log file written");

    public readonly DelimitedOption ConfigOverrides =
        new("--configOverride", ';',
            "Can be used to override configuration file settings.", "CONFIG_UPDATE",
            seeAlsoLink: "https://help.example/specsync-configoverride");

    protected SpecSyncCommand(string name, string description) : base(name, description)
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        ConfigFilePath.CompletionSources.Add(context => GetConfigFileCompletions(context, fileSystem));
        ConfigFilePath.AcceptLegalFilePathsOnly();
        // Without this check, an unknown option such as '--foo' could be taken as the config file
        // argument; the check turns it into a parse error instead.
        ConfigFilePath.Validators.Add(result =>
        {
            string? userIntendedValue = result.GetValueOrDefault<string>();
            if (userIntendedValue != null && userIntendedValue.StartsWith("-"))
                result.AddError($"Unrecognized command or argument '{userIntendedValue}'.");
        });
        
        Add(ConfigFilePath);
        Add(LicenseFilePath);
        Add(DisableStats);
        Add(LogFile);
        Add(ConfigOverrides);
        base.AddCommandOptions(fileSystem);
    }

    private IEnumerable<string> GetConfigFileCompletions(CompletionContext completionContext, IFileSystem fileSystem)
    {
        if (completionContext is not TextCompletionContext)
        {
            return Array.Empty<string>();
        }

        // Only .json files in the current folder itself are offered, matched case-insensitively on
        // the typed prefix, e.g. 'my' matches 'MyProject.json'.
        return fileSystem.Directory.EnumerateFiles(fileSystem.Directory.GetCurrentDirectory(), "*.json", SearchOption.TopDirectoryOnly)
                                       .Select(SpecSync.IO.Path.GetFileName)
                                       .Where(f => f.StartsWith(completionContext.WordToComplete, StringComparison.OrdinalIgnoreCase));
    }

    public string? GetConfigFilePath(CliContext context)
    {
        string? specifiedPath = ConfigFilePath.GetValue(context);
        if (specifiedPath == null)
            return null;
        return context.FileSystem.Path.GetFullPath(specifiedPath);
    }

    public string? GetLicensePath(CliContext context)
    {
        string? path = LicenseFilePath.GetValue(context);
        // The --license option holds either a licence key or a path; this returns a full path only
        // when a value is given and it is not a key, so for any one value at most one of
        // GetLicensePath and GetLicenseKey returns non-null.
        if (LicenseFilePath.IsOmitted(context) || LicenseReader.IsLicenseKey(path))
            return null;
        return context.FileSystem.Path.GetFullPath(path);
    }

    public string? GetLicenseKey(CliContext context)
    {
        string? licenseValue = LicenseFilePath.GetValue(context);
        // Mirror of GetLicensePath: the raw value is returned unchanged, and only when it is
        // recognised as a key.
        if (LicenseFilePath.IsOmitted(context) || !LicenseReader.IsLicenseKey(licenseValue))
            return null;
        return licenseValue;
    }

    public bool? GetDisableStats(CliContext context) => DisableStats.GetValueOrNull(context);

    public string? GetLogFile(CliContext context) => LogFile.GetValueFullPathOrDefault(context);

    public string[]? GetConfigOverrides(CliContext context) => ConfigOverrides.GetValueOrDefault(context);
}
