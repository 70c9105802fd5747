/*
 * Resolves the remote configuration and the credentials: the options and the configuration file
 * first, then the user config's knownRemotes entry of the project URL, then the interactive prompt
 * ('--user ?' forces it). The init wizard and the Jira connector factory both use it.
 */
using System.Text.RegularExpressions;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    public class CheckConfigurationTask
    {
        private const string ForcePromptUser = "?";
        private readonly SpecSyncConfiguration _configuration;
        private readonly IPasswordHelper _passwordHelper;
        private readonly IConsole? _console;

        /// <summary>Without a console (as in the init wizard, which asks itself) nothing is prompted.</summary>
        public CheckConfigurationTask(ISyncSettings syncSettings, SpecSyncConfiguration configuration, IPasswordHelper passwordHelper, IConsole? console = null)
        {
            _configuration = configuration;
            _passwordHelper = passwordHelper;
            _console = console;
        }

        /// <summary>
        /// Sets the project URL (if given) and fills a missing user, or the missing password of the
        /// same user, from the matching known remote. '--user ?' clears the user and password instead.
        /// </summary>
        public void ResolveRemoteConfiguration(string? projectUrl)
        {
            var remote = _configuration.Remote;
            if (projectUrl != null)
                remote.ProjectUrl = projectUrl;
            if (remote.User == ForcePromptUser)
            {
                remote.User = null;
                remote.Password = null;
                return;
            }

            _configuration.ApplyKnownRemoteCredentials();
        }

        /// <summary>
        /// Resolves the configuration, checks that the project is set and asks for what is still
        /// missing (the user, then the password unless the user is a personal access token).
        /// </summary>
        public void ResolveRemoteSettings(string? projectUrl)
        {
            ResolveRemoteConfiguration(projectUrl);
            var remote = _configuration.Remote;
            if (remote.ProjectUrl == null)
                throw new SpecSyncConfigurationException("The Jira project is not configured. Set 'remote/serverUrl' and 'remote/project' (or 'remote/projectUrl') in the configuration file.");

            bool missing = remote.User == null || (remote.Password == null && !GetIsPATAuthentication(_configuration));
            if (_console == null || !missing || !_console.UserInteractive)
                return;
            remote.User ??= _console.ReadValue("Jira user name or user email address");
            if (remote.Password == null && !GetIsPATAuthentication(_configuration))
                remote.Password = _passwordHelper.ReadPassword($"API token or password for user '{remote.User}'");
        }

        /// <summary>
        /// A user value without a password that looks like a token (32 or more base64 characters, no
        /// '@') is a personal access token, sent as a bearer token.
        /// </summary>
        public bool GetIsPATAuthentication(SpecSyncConfiguration configuration) =>
            configuration.Remote.Password == null && configuration.Remote.User != null &&
            Regex.IsMatch(configuration.Remote.User, "^[A-Za-z0-9+/_-]{32,}={0,2}$");
    }
}
