/*
 * Base for commands that connect to the test case server. It adds credential,
 * certificate-thumbprint and dry-run options on top of its base class's options and exposes
 * readers for them. Each reader returns null when its option was omitted, so callers can fall back
 * to other sources.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands
{
    public abstract class ConnectCommand : SpecSyncCommand
    {
        /// <summary>
        /// Help documents '?' as forcing an interactive prompt; GetUser returns the value
        /// unchanged, '?' included.
        /// </summary>
        public ConsoleOption<string?> UserName =
            new("--user", "The Azure DevOps user name or '?' to force interactive prompt.", "USER_NAME",
                defaultValueDescriptor: "use from config file or interactive prompt");

        public ConsoleOption<string?> Password =
            new("--password", "The password for the Azure DevOps user.", "PASSWORD",
                defaultValueDescriptor: "use from config file or interactive prompt");

        public ConsoleOption<string?> IgnoreCertificateErrorsForThumbprint =
            new("--ignoreCertificateErrorsForThumbprint",
                "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting.",
                "T",
                defaultValueDescriptor: "SSL is verified by the OS", seeAlsoLink: "https://docs.example/specsync-cert-error");

        public FlagOption DryRun = new(
            "--dryRun",
            "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).");

        /// <summary>
        /// The description passes through GetDescription, which applies its tracker-name
        /// replacement.
        /// </summary>
        protected ConnectCommand(string name, string description) : base(name, ConsoleCommandExtensions.GetDescription(description))
        {
        }

        /// <summary>
        /// Adds this class's options, then calls the base, which adds the options shared by every
        /// command.
        /// </summary>
        public override void AddCommandOptions(IFileSystem fileSystem)
        {
            this.Add(this.UserName);
            this.Add(this.Password);
            this.Add(this.IgnoreCertificateErrorsForThumbprint);
            this.Add(this.DryRun);

            base.AddCommandOptions(fileSystem);
        }

        public string? GetUser(CliContext context) => this.UserName.GetValueOrDefault(context);

        public string? GetPassword(CliContext context) => this.Password.GetValueOrDefault(context);

        public string? GetIgnoreCertificateErrorsForThumbprint(CliContext context) =>
            this.IgnoreCertificateErrorsForThumbprint.GetValueOrDefault(context);

        /// <summary>
        /// Null when --dryRun was omitted, true when it was given.
        /// </summary>
        public bool? GetDryRun(CliContext context) => this.DryRun.GetValueOrNull(context);
    }
}
