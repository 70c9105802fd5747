/*
 * Runs an interactive console wizard that asks for a project URL, optional credentials and, for
 * Jira, test case settings, then writes a new JSON configuration file. Init wraps InitInternal and
 * turns a false result or a cancellation exception into a "Cancelled." message. InitInternal
 * passes one ConfigInitSettings object through every step, and each step reads or fills in its
 * answers. The optional connection check builds a throwaway configuration and opens a remote
 * connection through a dependency container assembled for that check alone. Nothing is written
 * until the user has seen the rendered file and confirmed it; the main file is saved before the
 * user-config file.
 */
using BoDi;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Integration;
using SpecSync.Shared;
using SpecSync.Synchronization;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tasks;
using SpecSync.Tracing;
using SpecSync.Utils;
using System;
using System.IO;
using System.Text.RegularExpressions;

#nullable enable
namespace SpecSync.CLI
{
    public class ConfigInitializer
    {
        /// <summary>
        /// Holds the answers from one wizard run; InitInternal creates it and the later steps read
        /// from and write to it.
        /// </summary>
        private class ConfigInitSettings
        {
            public SpecSyncProduct Product { get; }
            public string? ProjectUrl { get; set; }
            public string? UserName { get; set; }
            public bool IsPat { get; set; }
            /// <summary>
            /// Always false, so GetConfigFileContent never writes remote/user into the project
            /// file; a user name typed here reaches disk only through AddCredentialsToUserConfig.
            /// </summary>
            public bool SaveUserName => false;
            public string? ConfigFilePath { get; set; }
            /// <summary>
            /// Set by CheckConnect when a user was already known after loading the user-config
            /// file; when true, InitInternal does not offer to save credentials.
            /// </summary>
            public bool CredentialsResolvedFromUserConfig { get; set; }
            public bool SaveCredentialsToUserConfig { get; set; }
            /// <summary>
            /// Only asked and written for Jira; for other products it keeps its default value.
            /// </summary>
            public JiraTcmSolution JiraTcmSolution { get; set; }
            public string? JiraTestCaseIssueTypeName { get; set; }
            public string? JiraCustomStepsFieldName { get; set; }
            
            public ConfigInitSettings(SpecSyncProduct product)
            {
                Product = product;
            }
        }
        private readonly IPasswordHelper _passwordHelper;
        private readonly IConsole _console;
        private readonly SpecSyncProduct _product;
        /// <summary>
        /// Registers product-specific services in the container built by CreateConnectorFactory;
        /// IRemoteConnectionFactory is resolved from that container right after this callback runs.
        /// </summary>
        private readonly Action<IObjectContainer, SpecSyncProduct> _configureContainerForProduct;
        // the --ignoreCertificateErrorsForThumbprint of the init command, for the connection check
        public string? IgnoreCertificateErrorsForThumbprint { get; init; }

        public ConfigInitializer(IConsole console, SpecSyncProduct product, Action<IObjectContainer, SpecSyncProduct> configureContainerForProduct)
        {
            _console = console;
            _product = product;
            _configureContainerForProduct = configureContainerForProduct;
            _passwordHelper = new ConsolePasswordHelper(_console);
        }

        /// <summary>
        /// Returns nothing. A false result from InitInternal and the two caught exception types all
        /// end in the same "Cancelled." message, while any other exception propagates to the
        /// caller.
        /// </summary>
        public void Init(InitializeConfigContext options)
        {
            bool cancelled;
            try
            {
                cancelled = !InitInternal(options);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                _console.WriteLine("The init command requires interactive client. Make sure you do not redirect standard input and output for this operation. When using SpecSync from Docker, please specify the '-it' option for 'docker run'.");
                cancelled = true;
            }
            catch (UserInputCancelledException)
            {
                cancelled = true;
            }

            if (cancelled)
                _console.WriteLine("Cancelled.", TraceHighlight.Attention);
        }

        /// <summary>
        /// Returns false when the user declines a question or when the connection check or the save
        /// fails. The project URL is read before the connection check because CheckConnect uses
        /// settings.ProjectUrl, and the credentials question comes only after a successful
        /// connection.
        /// </summary>
        private bool InitInternal(InitializeConfigContext options)
        {
            var settings = new ConfigInitSettings(_product);
            // Without an explicit path, the file goes to the working directory: a working
            // directory of /work gives /work/specsync.json.
            settings.ConfigFilePath = options.ConfigFilePath ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");
            // The URL from the options only serves as the default answer that ReadProjectUrl
            // offers.
            settings.ProjectUrl = options.ProjectUrl;

            Welcome(settings);

            // The overwrite question comes before any other question, so declining here ends the
            // run without asking for anything else.
            if (File.Exists(settings.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Attention);
                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                    return false;
            }
            
            settings.ProjectUrl = ReadProjectUrl(settings);

            // The suggested answer follows Environment.UserInteractive, so non-interactive
            // sessions default to skipping the check.
            var checkConnect = _console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive);
            SpecSyncConfigFileWriter configFileWriter;
            if (checkConnect)
            {
                // CheckConnect has already printed the failure message.
                if (!CheckConnect(settings))
                    return false;

                _console.WriteLine("Connection was successful.", TraceHighlight.Valid, 1);

                if (!settings.CredentialsResolvedFromUserConfig)
                {
                    var credentialArgumentName = settings.IsPat ? "PAT" : "user name";
                    _console.WriteLine($"You can save the {credentialArgumentName} to a user-specific configuration file so that the credentials are not included to the project configuration. The user-config file is located at '{SpecSyncConfigurationLoader.UserConfigFilePath}'.");
                    settings.SaveCredentialsToUserConfig = _console.YesNoQuestion($"Do you want to save the {credentialArgumentName} to the user-config file", false);
                }
            }
 
            // Only Jira needs extra questions; Azure DevOps falls through with no case.
            switch (settings.Product)
            {
                case SpecSyncProduct.Jira:
                {
                    _console.WriteLine("");
                    _console.WriteLine("SpecSync synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in different ways, depending on how your Jira project is customized for Test Case Management (TCM). SpecSync supports different TCM customization styles that you need to choose from. If your TCM solution is not in the list, please contact us at support@tools.example so that we can help.", TraceHighlight.Information);
                            
                    _console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.Information);
                    _console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira projects. You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') and a custom field in the issue type to store the Test Case steps as formatted text (e.g. 'Test Case Steps'). Optionally you can also define a custom field for storing the scenario in Gherkin format as well.", TraceHighlight.Information, 1);
                    _console.WriteBulletPoint("'ZephyrScale' - Configure SpecSync to work with Jira projects using the Zephyr Scale extension app (formerly Test Management for Jira, TM4J).", TraceHighlight.Information, 1);
                    _console.WriteBulletPoint("'Xray' - Coming soon. Configure SpecSync to work with Jira projects using the Xray extension app. Contact us at support@tools.example for planned availability.", TraceHighlight.Information, 1);
                    _console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure SpecSync to work with Jira projects using the Zephyr Squad extension app (formerly Zephyr for Jira). Contact us at support@tools.example for planned availability.", TraceHighlight.Information, 1);

                    _console.WriteLine("For trying out SpecSync for Jira, you can choose 'JiraTcmCustomization' as TCM solution, 'Bug' (or any other existing issue type) as Test Case issue type and 'Description' as Steps field name. You can change these setting later in the configuration file.", TraceHighlight.Attention);

                    settings.JiraTcmSolution = _console.ChooseFromEnumQuestion("TCM Solution", defaultValue: JiraTcmSolution.JiraTcmCustomization);

                    // The issue type and steps field names are only asked for this solution and
                    // only written to the file for it.
                    if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                    {
                        settings.JiraTestCaseIssueTypeName = _console.ReadValue("Test Case issue type name", "Test Case");
                        settings.JiraCustomStepsFieldName = _console.ReadValue("Steps field name", "Test Case Steps");
                    }

                    break;
                }
            }
            
            // Builds the content in memory only; nothing is written until SaveFile runs after the
            // confirmation.
            configFileWriter = GetConfigFileContent(settings);
            
            _console.WriteLine("");
            _console.WriteLine("About to write to " + settings.ConfigFilePath + ":");
            _console.WriteLine("");
            _console.WriteLine(configFileWriter.FileContent, TraceHighlight.Information);

            if (settings.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine("About to add credentials to " + SpecSyncConfigurationLoader.UserConfigFilePath);
                _console.WriteLine("");
            }

            // If saving the user-config file fails later, AddCredentialsToUserConfig only prints
            // the error, and the run still reports the config file as saved.
            if (!_console.YesNoQuestion("Is this ok", true))
                return false;

            if (!SaveFile(configFileWriter))
                return false;

            // Reached only when CredentialsResolvedFromUserConfig was false, so CheckConnect has
            // already set UserName.
            if (settings.SaveCredentialsToUserConfig)
                AddCredentialsToUserConfig(settings);
           
            _console.WriteLine("Config file saved.", TraceHighlight.Valid);
            return true;
        }

        /// <summary>
        /// Returns one URL string for both products. For Azure DevOps, the validated input loses
        /// any trailing slashes. For Jira, the server URL and project key are asked for separately
        /// and joined, so a server "S/" and key "K" give "S/K". GetConfigFileContent later splits
        /// this form back apart.
        /// </summary>
        private string ReadProjectUrl(ConfigInitSettings settings)
        {
            switch (settings.Product)
            {
                case SpecSyncProduct.AzureDevOps:
                {
                    string projectUrl = _console.ReadValue("Azure DevOps project URL", settings.ProjectUrl, CheckProjectUrl);
                    return projectUrl.TrimEnd('/');
                }

                case SpecSyncProduct.Jira:
                {
                    string? serverUrl = null;
                    string? projectKey = null;
                    if (settings.ProjectUrl != null)
                    {
                        // Splits a URL given up front into server and key so that they can be
                        // offered as defaults; without one, both questions start empty.
                        SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl, out serverUrl, out projectKey);
                    }

                    serverUrl = _console.ReadValue("Jira Server base URL (e.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/)", serverUrl, CheckJiraServerUrl);
                    projectKey = _console.ReadValue("Jira project key", projectKey, CheckJiraProjectKey);

                    return serverUrl.TrimEnd('/') + '/' + projectKey;
                }

                default:
                    // Any product other than the two handled above stops the wizard with this
                    // exception.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Any exception from the save is reduced to its message. Returning false makes
        /// InitInternal return false, so Init reports the run as cancelled.
        /// </summary>
        private bool SaveFile(SpecSyncConfigFileWriter configFileWriter)
        {
            try
            {
                configFileWriter.Save();
                return true;
            }
            catch (Exception ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Failure, 1);
                return false;
            }
        }

        /// <summary>
        /// Stores the project URL and user name, but no password, in the user-level file, creating
        /// that file if needed. The second path uses the [^1] index to address the last
        /// knownRemotes entry, so the two SetConfigValue calls must keep this order. Failures are
        /// printed and swallowed because the main file has already been saved.
        /// </summary>
        private void AddCredentialsToUserConfig(ConfigInitSettings settings)
        {
            try
            {
                var configFilePath = SpecSyncConfigurationLoader.UserConfigFilePath;
                var userConfigFileWriter = SpecSyncConfigFileWriter.LoadOrCreate(configFilePath, settings.Product);
                userConfigFileWriter.SetConfigValue("knownRemotes[]/projectUrl", settings.ProjectUrl!);
                userConfigFileWriter.SetConfigValue("knownRemotes[^1]/user", settings.UserName!);
                userConfigFileWriter.Save();
            }
            catch (Exception ex)
            {
                _console.WriteLine("Unable to add credentials to user-config file: " + ex.Message, TraceHighlight.Failure);
            }
        }

        private void Welcome(ConfigInitSettings settings)
        {
            _console.WriteLine("Welcome to the SpecSync configuration wizard!", TraceHighlight.Valid);
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the SpecSync configuration file with the most important settings. You can change or extend the settings by modifying the generated configuration file. You can review all configuration setting at https://docs.tools.example/config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            // The path is already set by InitInternal before Welcome runs, hence the
            // null-forgiving operator.
            _console.WriteLine(settings.ConfigFilePath!, TraceHighlight.Information, 1);
            _console.WriteLine("");
            _console.WriteLine("Press ^C at any time to cancel.");
        }

        /// <summary>
        /// Returns true when a remote connection opens. It loads an existing user-config file so
        /// that earlier credentials can be reused, asks for a user name only when none was found,
        /// and asks for a password only when none is known, the user is not a PAT and the console
        /// is interactive. A SpecSyncException is printed and yields false; other exceptions
        /// propagate to Init.
        /// </summary>
        private bool CheckConnect(ConfigInitSettings settings)
        {
            var configuration = new SpecSyncConfiguration { Product = _product };
            // Makes sure a Jira section exists even when the product is Azure DevOps or the
            // user-config file has none.
            configuration.Jira ??= new JiraConfiguration();

            var syncSettings = new SyncSettings
            {
                Product = configuration.Product,
                Configuration = configuration
            };
            var task = new CheckConfigurationTask(syncSettings, configuration, _passwordHelper);

            // load user-config from previous execution to get previous user name and password (for easier re-configuration)
            if (File.Exists(SpecSyncConfigurationLoader.UserConfigFilePath))
            {
                var configLoader = new SpecSyncConfigurationLoader();
                configLoader.LoadSingle(SpecSyncConfigurationLoader.UserConfigFilePath, configuration);
                // The URL is assigned after the user-config file is loaded, so the wizard's URL
                // replaces any URL that file set, and ResolveRemoteConfiguration then works with
                // this URL.
                configuration.Remote!.ProjectUrl = settings.ProjectUrl!;
                task.ResolveRemoteConfiguration(null);
            }
            else
            {
                configuration.Remote!.ProjectUrl = settings.ProjectUrl!;
            }

            // The user-config file counts as the source of the credentials only when it supplied a
            // user; a password alone does not count.
            settings.CredentialsResolvedFromUserConfig = configuration.Remote!.User != null;

            if (settings.CredentialsResolvedFromUserConfig)
            {
                _console.WriteLine("Loading credentials from user-config...");
            }
            else
            {
                var userArgumentName = "User name";
                switch (settings.Product)
                {
                    case SpecSyncProduct.AzureDevOps:
                        userArgumentName = "Azure DevOps personal access token (PAT) or user name";
                        break;
                    case SpecSyncProduct.Jira:
                        userArgumentName = "Jira user name or user email address";
                        break;
                }
                settings.UserName = _console.ReadValue(userArgumentName);
                configuration.Remote!.User = settings.UserName;
            }

            // Decided from the user value now in the configuration; a PAT needs no separate
            // password prompt.
            settings.IsPat = task.GetIsPATAuthentication(configuration);

            if (configuration.Remote!.Password == null && !settings.IsPat && _console.UserInteractive)
            {
                string passwordArgumentName = "Password";
                switch (settings.Product)
                {
                    case SpecSyncProduct.AzureDevOps:
                        break;
                    case SpecSyncProduct.Jira:
                        passwordArgumentName = "API token or password";
                        break;
                }
                configuration.Remote!.Password = _passwordHelper.ReadPassword($"{passwordArgumentName} for user '{configuration.Remote!.User}'");
            }

            // Applied before ResolveRemoteSettings so that the thumbprint from the init command
            // takes part in the connection attempt.
            configuration.Remote!.IgnoreCertificateErrorsForThumbprint = IgnoreCertificateErrorsForThumbprint;
            task.ResolveRemoteSettings(null);

            try
            {
                // Success means only that OpenRemoteConnection returned without throwing; the
                // returned connection is not used.
                CreateConnector(syncSettings);
                return true;
            }
            catch (SpecSyncException ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Failure, 1);
                return false;
            }
        }

        private void CreateConnector(SyncSettings syncSettings)
        {
            IRemoteConnectionFactory factory = CreateConnectorFactory(syncSettings);

            factory.OpenRemoteConnection();
        }

        /// <summary>
        /// Builds a container that lives only for this check. The shared tracer, settings, hashing,
        /// password and console services are registered first, and the product callback runs last,
        /// before IRemoteConnectionFactory is resolved.
        /// </summary>
        private IRemoteConnectionFactory CreateConnectorFactory(SyncSettings syncSettings)
        {
            var listener = new ConsoleTraceListener(null);
            var tracer = new SpecSyncTracer(syncSettings, new TaskTimer(), listener);
            var container = new SpecSyncObjectContainer("config init");
            container.RegisterInstanceAs(tracer);
            container.RegisterInstanceAs<ISpecSyncTracer>(tracer);
            container.RegisterInstanceAs<ITraceListener>(listener);
            container.RegisterInstanceAs(syncSettings);
            container.RegisterInstanceAs<ISyncSettings>(syncSettings);
            container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();
            container.RegisterTypeAs<ConsolePasswordHelper, IPasswordHelper>();
            container.RegisterTypeAs<InteractiveConsole, IConsole>();
            _configureContainerForProduct(container, syncSettings.Product);
            return container.Resolve<IRemoteConnectionFactory>();
        }

        private string? CheckProjectUrl(string value)
        {
            if (!Regex.IsMatch(value, "^https?:\\/\\/[^\\s:\\/?]+(\\:\\d+)?(\\/[^?\\/]+){1,3}\\/?$"))
                return "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://docs.tools.example/project-url.";
            return null;
        }
        private string? CheckJiraServerUrl(string value)
        {
            if (!Regex.IsMatch(value, "^https?:\\/\\/[^\\s:\\/?]+(\\:\\d+)?(\\/[^?\\/]+){0,2}\\/?$"))
                return "Invalid server URL. Please specify the Jira server base URL that you use to access the Jira. E.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/";
            return null;
        }
        /// <summary>
        /// Accepts only word characters (letters, digits, underscore), so "PRJ01" passes while
        /// "PRJ-01" and an empty value fail.
        /// </summary>
        private string? CheckJiraProjectKey(string value)
        {
            if (!Regex.IsMatch(value, "^\\w+$"))
                return "Invalid Jira project key. Please specify the Jira project key that you can see in the URL when you access the project, e.g. PRJ01";
            return null;
        }
        
        /// <summary>
        /// Creates the writer for the target path and sets only the values the wizard collected;
        /// the settings path is assigned in InitInternal before this runs.
        /// </summary>
        private SpecSyncConfigFileWriter GetConfigFileContent(ConfigInitSettings settings)
        {
            var configFileWriter = SpecSyncConfigFileWriter.Create(settings.ConfigFilePath!, product: settings.Product);

            switch (settings.Product)
            {
                case SpecSyncProduct.AzureDevOps:
                    // note: project url is trimmed in ReadProjectUrl
                    configFileWriter.SetConfigValue("remote/projectUrl", settings.ProjectUrl!);
                    break;
                case SpecSyncProduct.Jira:
                    // Splits the combined URL from ReadProjectUrl back into the server URL and
                    // project key for the two separate settings.
                    SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl!, out var serverUrl, out var projectKey);
                    configFileWriter.SetConfigValue("remote/serverUrl", serverUrl!);
                    configFileWriter.SetConfigValue("remote/project", projectKey!);

                    // The enum member name is written as the setting value, such as
                    // "JiraTcmCustomization".
                    configFileWriter.SetConfigValue("jira/tcmSolution", settings.JiraTcmSolution.ToString());

                    if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                    {
                        configFileWriter.SetConfigValue("jira/testCaseIssueType/name", settings.JiraTestCaseIssueTypeName!);
                        configFileWriter.SetConfigValue("jira/customStepsField/field/name", settings.JiraCustomStepsFieldName!);
                    }

                    break;
            }

            if (settings.SaveUserName)
                configFileWriter.SetConfigValue("remote/user", settings.UserName!);

            return configFileWriter;
        }
    }
}
