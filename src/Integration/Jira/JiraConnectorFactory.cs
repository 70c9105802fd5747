/*
 * Opens the connection to the Jira project of the configuration: resolves the server, the project
 * and the credentials (CheckConfigurationTask), then checks the login (/myself) and the project
 * (/project/{key}). The test case store follows jira/tcmSolution.
 */
using SpecSync.Configuration;
using SpecSync.Shared;
using SpecSync.Synchronization;
using SpecSync.Tasks;
using SpecSync.Tracing;

namespace SpecSync.Integration.Jira
{
    public class JiraConnectorFactory : IRemoteConnectionFactory
    {
        private readonly ISyncSettings _syncSettings;
        private readonly IPasswordHelper _passwordHelper;
        private readonly IConsole _console;
        private readonly ISpecSyncTracer _tracer;

        public JiraConnectorFactory(ISyncSettings syncSettings, IPasswordHelper passwordHelper, IConsole console, ISpecSyncTracer tracer)
        {
            _syncSettings = syncSettings;
            _passwordHelper = passwordHelper;
            _console = console;
            _tracer = tracer;
        }

        public IRemoteConnection OpenRemoteConnection()
        {
            var configuration = _syncSettings.Configuration;
            var task = new CheckConfigurationTask(_syncSettings, configuration, _passwordHelper, _console);
            task.ResolveRemoteSettings(null);

            var remote = configuration.Remote;
            string? serverUrl = remote.ServerUrl, projectKey = remote.Project;
            if (serverUrl == null || projectKey == null)
                SharedSpecSyncServices.ParseTfsProjectUrl(remote.ProjectUrl!, out serverUrl, out projectKey);
            if (projectKey == null || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                throw new SpecSyncConfigurationException($"The project URL '{remote.ProjectUrl}' is not a Jira server URL followed by a project key, e.g. 'https://jira.example.org/PRJ'.");
            if (remote.User == null)
                throw new SpecSyncException($"No credentials given for {remote.ProjectUrl}. Specify them with --user and --password, in the configuration file or in the user configuration's knownRemotes.");

            var client = new JiraRestClient(serverUrl!, remote.User, remote.Password, task.GetIsPATAuthentication(configuration), remote.IgnoreCertificateErrorsForThumbprint);
            try
            {
                _tracer.LogVerbose($"Connecting to Jira server {client.ServerUrl} as {remote.User}");
                client.Get("myself");
                var project = client.Get("project/" + Uri.EscapeDataString(projectKey), nullIfNotFound: true)
                    ?? throw new SpecSyncException($"The Jira project '{projectKey}' does not exist on {client.ServerUrl} or user '{remote.User}' has no access to it.");
                return new JiraConnection(client, (string)project["key"]!, client.ServerUrl + "/" + (string)project["key"]!,
                    configuration.Jira ?? new JiraConfiguration());
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }

    public class JiraConnection : IRemoteConnection
    {
        private readonly JiraConfiguration _jiraConfiguration;
        private ITestCaseStore? _testCases;

        public JiraConnection(JiraRestClient client, string projectKey, string projectUrl, JiraConfiguration jiraConfiguration)
        {
            Client = client;
            ProjectKey = projectKey;
            ProjectUrl = projectUrl;
            _jiraConfiguration = jiraConfiguration;
        }

        public JiraRestClient Client { get; }
        public string ProjectUrl { get; }
        public string ProjectKey { get; }

        /// <summary>Set up at the first use, so that a connection check does not depend on the test case settings.</summary>
        public ITestCaseStore TestCases => _testCases ??= _jiraConfiguration.TcmSolution switch
        {
            JiraTcmSolution.JiraTcmCustomization => new JiraTcmTestCaseStore(Client, ProjectKey, _jiraConfiguration),
            var solution => throw new SpecSyncConfigurationException($"The TCM solution '{solution}' (jira/tcmSolution) is not supported; use '{JiraTcmSolution.JiraTcmCustomization}'.")
        };

        public void Dispose() => Client.Dispose();
    }
}
