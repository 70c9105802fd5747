/*
 * Options for the init verb, which starts a new configuration rather than loading an existing one.
 * As with the connection options, each string option defaults to a bracketed placeholder. The Get
 * methods return null for that placeholder, so the init step receives null when a value was not
 * given.
 */
using CommandLine;
using ConsoleUtils;

namespace SpecSync.CLI.Options
{
    [Verb("init", HelpText = "Initializes SpecSync configuration")]
    public class InitOptions : ConsoleOptions
    {
        /// <summary>
        /// These placeholders belong to this class only. INTERACTIVE_PROMPT here has a different
        /// text from the one in the connection options, so each value is compared only against the
        /// constants of its own class.
        /// </summary>
        private const string INTERACTIVE_PROMPT = "[interactive prompt]";
        private const string SPECSYNC_JSON = "['specsync.json' file in the current folder]";
        private const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

        [Option('p', "projectUrl", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The project URL of the Azure DevOps project.")]
        public string ProjectUrl { get; set; }

        [Option('c', "config", Required = false, Default = SPECSYNC_JSON, HelpText = "The full path or the folder of the configuration file being created.")]
        public string ConfigFilePath { get; set; }

        [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS, HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/specsync-cert-error for details.")]
        public string IgnoreCertificateErrorsForThumbprint { get; set; }

        public string GetConfigFilePath()
        {
            return ConfigFilePath == SPECSYNC_JSON ? null : ConfigFilePath;
        }

        public string GetProjectUrl()
        {
            return ProjectUrl == INTERACTIVE_PROMPT ? null : ProjectUrl;
        }
        
        public string GetIgnoreCertificateErrorsForThumbprint()
        {
            // Unlike the other getters in this class, the thumbprint is trimmed before it is
            // returned.
            return IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS ? null : IgnoreCertificateErrorsForThumbprint?.Trim();
        }
    }
}
