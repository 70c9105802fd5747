/*
 * Declares the connection options shared by the verbs that derive from it: user, password, a
 * server certificate thumbprint and a dry-run switch. Each string option defaults to a bracketed
 * placeholder text. Its Get method turns that placeholder back into null, so the caller can fall
 * back to the configuration file value with the ?? operator.
 */
using CommandLine;

namespace SpecSync.CLI.Options
{
    public abstract class ConnectOptions : SpecSyncOptions
    {
        /// <summary>
        /// Placeholder default for user and password. A value typed on the command line that equals
        /// this exact text is treated the same as leaving the option out.
        /// </summary>
        private const string INTERACTIVE_PROMPT = "[use from config file or interactive prompt]";
        private const string TO_BE_ENTERED = INTERACTIVE_PROMPT;
        private const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

        [Option("user", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The Azure DevOps user name or '?' to force interactive prompt.")]
        public string UserName { get; set; }

        [Option("password", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The password for the Azure DevOps user.")]
        public string Password { get; set; }

        [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS, HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/specsync-cert-error for details.")]
        public string IgnoreCertificateErrorsForThumbprint { get; set; }

        [Option("dryRun", Required = false, Default = false, HelpText = "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).")]
        public bool DryRun { get; set; }

        public string GetUser()
        {
            return UserName == INTERACTIVE_PROMPT ? null : UserName;
        }

        public string GetPassword()
        {
            return Password == INTERACTIVE_PROMPT ? null : Password;
        }

        public string GetIgnoreCertificateErrorsForThumbprint()
        {
            // The placeholder maps to null. Any given thumbprint is trimmed of surrounding
            // whitespace, so ' AB12 ' becomes 'AB12'.
            return IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS ? null : IgnoreCertificateErrorsForThumbprint?.Trim();
        }
    }
}
