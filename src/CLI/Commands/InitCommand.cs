/*
 * Declares the 'init' command. It derives directly from the shared base, not from the connecting
 * commands, so it has no user, password or dry-run options. Instead it adds project URL, config
 * file path and certificate thumbprint options with readers for them. Each reader returns null
 * when its option was omitted.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands
{
    public class InitCommand : ConsoleCommand
    {
        public InitCommand() : base("init", "Initializes SpecSync configuration")
        {
        }

        public ConsoleOption<string?> ProjectUrl =
            new("--projectUrl", "The project URL of the Azure DevOps project.", "PROJECT_URL", "-p",
                defaultValueDescriptor: "interactive prompt");

        /// <summary>
        /// The value is returned as typed: GetConfigFilePath does not expand it to a full path.
        /// </summary>
        public PathOption ConfigFilePath = new("--config",
            "The full path or the folder of the configuration file being created.", "CONFIG_FILE", "-c",
            defaultValueDescriptor: "'specsync.json' file in the current folder");

        public ConsoleOption<string?> IgnoreCertificateErrorsForThumbprint =
            new("--ignoreCertificateErrorsForThumbprint",
                "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting.",
                "THUMBPRINT",
                defaultValueDescriptor: "SSL is verified by the OS", seeAlsoLink: "https://docs.example/specsync-cert-error");

        /// <summary>
        /// Adds this command's options, then the shared ones from the base.
        /// </summary>
        public override void AddCommandOptions(IFileSystem fileSystem)
        {
            this.Add(this.ProjectUrl);
            this.Add(this.ConfigFilePath);
            this.Add(this.IgnoreCertificateErrorsForThumbprint);

            base.AddCommandOptions(fileSystem);
        }

        public string? GetProjectUrl(CliContext context) => this.ProjectUrl.GetValueOrDefault(context);

        public string? GetConfigFilePath(CliContext context) => this.ConfigFilePath.GetValueOrDefault(context);

        public string? GetIgnoreCertificateErrorsForThumbprint(CliContext context) =>
            this.IgnoreCertificateErrorsForThumbprint.GetValueOrDefault(context);
    }
}
