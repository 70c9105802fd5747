/*
 * Holds the shared command-line options for commands that connect to the remote server. Each
 * string option defaults to a readable placeholder instead of null, so the Get methods can tell an
 * omitted option from a given one. An omitted option comes back as null, and callers then fall
 * back to the configuration file value with ??.
 */
using CommandLine;

#nullable enable
namespace SpecSync.AzureDevOps.CLI.Options;

public abstract class ConnectOptions : SpecSyncOptions
{
    private const string INTERACTIVE_PROMPT = "[use from config file or interactive prompt]";
    private const string TO_BE_ENTERED = "[use from config file or interactive prompt]";
    private const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

    [Option("user", Required = false, Default = TO_BE_ENTERED, HelpText = "The Azure DevOps user name.")]
    public string? UserName { get; set; }

    [Option("password", Required = false, Default = TO_BE_ENTERED, HelpText = "The password for the Azure DevOps user.")]
    public string? Password { get; set; }

    /// <summary>
    /// The placeholder default marks "not given"; any other value is returned trimmed by
    /// GetIgnoreCertificateErrorsForThumbprint.
    /// </summary>
    [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS,
            HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/cert-error for details.")]
    public string? IgnoreCertificateErrorsForThumbprint { get; set; }

    /// <summary>
    /// Only a given flag has an effect: a value of false never switches off a dry run set in the
    /// configuration file.
    /// </summary>
    [Option("dryRun", Required = false, Default = false,
            HelpText = "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).")]
    public bool DryRun { get; set; }

    /// <summary>
    /// Returns null when the option was omitted, so the configured user stays in effect.
    /// </summary>
    public string? GetUser()
        => UserName == TO_BE_ENTERED ? null : UserName;

    public string? GetPassword()
        => Password == TO_BE_ENTERED ? null : Password;

    /// <summary>
    /// The thumbprint is trimmed, so stray spaces from the command line do not take part in the
    /// value.
    /// </summary>
    public string? GetIgnoreCertificateErrorsForThumbprint()
        => IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS ? null : IgnoreCertificateErrorsForThumbprint?.Trim();
}
#nullable restore
