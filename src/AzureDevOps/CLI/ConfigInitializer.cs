/*
 * Runs an interactive console wizard that asks for a project URL, can verify the connection and
 * credentials, collects Jira test-case settings when the product is Jira, and writes a new JSON
 * configuration file. Init wraps InitInternal and turns a false result or a cancellation exception
 * into one "Cancelled." message. InitInternal fills a ConfigInitSettings object step by step.
 * CheckConnect reads the user-config, prompts for missing credentials and opens a remote
 * connection through a dependency container. GetConfigFileContent turns the settings into a file
 * writer whose content is shown before SaveFile writes it, and credentials reach the user-config
 * file only after that save succeeds.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BoDi;
using SpecSync.AzureDevOps.CLI.Options;
using SpecSync.AzureDevOps.Configuration;
using SpecSync.AzureDevOps.Integration;
using SpecSync.AzureDevOps.Synchronization;
using SpecSync.AzureDevOps.Tasks;
using SpecSync.AzureDevOps.Tracing;
using SpecSync.AzureDevOps.Utils;

namespace SpecSync.AzureDevOps.CLI
{
    public class ConfigInitializer
    {
        /// <summary>
        /// Both helpers are created here rather than injected, so every prompt and password read in
        /// the wizard goes through these concrete console implementations.
        /// </summary>
        private readonly IConsole _console = new InteractiveConsole();
        private readonly IPasswordHelper _passwordHelper = new ConsolePasswordHelper();

        /// <summary>
        /// Mutable state shared across the wizard steps: CheckConnect fills the user name and
        /// credential flags, and InitInternal and GetConfigFileContent read them later.
        /// </summary>
        private class ConfigInitSettings
        {
            public string ProjectUrl { get; set; }
            public string UserName { get; set; }
            public bool IsPat { get; set; }
            public bool SaveUserName => false; // For now we do NOT save the user name to the remote settings. 
            public string ConfigFilePath { get; set; }
            public bool CredentialsResolvedFromUserConfig { get; set; }
            public bool SaveCredentialsToUserConfig { get; set; }
            /// <summary>
            /// Fixed at construction from a fresh SyncSettings, so the wizard branches on whatever
            /// product that default reports and never asks the user for it.
            /// </summary>
            public SpecSyncProduct Product { get; }
            public JiraTcmSolution JiraTcmSolution { get; set; }
            public string JiraTestCaseIssueTypeName { get; set; }
            public string JiraCustomStepsFieldName { get; set; }

            public ConfigInitSettings()
            {
                Product = new SyncSettings().Product;
            }
        }

        public void Init(InitOptions options)
        {
            bool cancelled;

            try
            {
                // InitInternal returns false when the user declines a question, the connection
                // check fails or the save fails; all of these end in the same message as the two
                // exceptions below.
                cancelled = !InitInternal(options);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                _console.WriteLine("The init command requires interactive client.");
                cancelled = true;
            }
            catch (UserInputCancelledException)
            {
                cancelled = true;
            }

            if(cancelled)
                _console.WriteLine("Cancelled.", TraceHighlight.Warning);
        }

        private bool InitInternal(InitOptions options)
        {
            // Without a path option the file goes into the current working directory; the project
            // URL option may be null and then serves only as an empty default for the prompt
            // below.
            var settings = new ConfigInitSettings
            {
                ConfigFilePath = options.GetConfigFilePath() ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json"),
                ProjectUrl = options.GetProjectUrl()
            };

            Welcome(settings);

            // Declining the overwrite ends the wizard before any other question is asked.
            if (File.Exists(settings.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Warning);
                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                    return false;
            }

            // CheckProjectUrl validates the answer, and the value from the command line, if any,
            // is offered as the default.
            settings.ProjectUrl = _console.ReadValue("Azure DevOps project URL", settings.ProjectUrl, CheckProjectUrl);

            // The default answer is yes only when the process runs in an interactive session.
            if (_console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive))
            {
                if (!CheckConnect(settings)) 
                    return false;

                _console.WriteLine("Connection was successful.", TraceHighlight.Success, bullet: true);
                // The offer to save credentials is made only when they were typed in, not when
                // they already came from the user-config.
                if (!settings.CredentialsResolvedFromUserConfig)
                {
                    var credentialKind = settings.IsPat ? "PAT" : "user name";
                    _console.WriteLine($"You can save the {credentialKind} to a user-specific configuration file so that the credentials are not included to the project configuration. The user-config file is located at '{SpecSyncConfigurationLoader.UserConfigFilePath}'.");
                    settings.SaveCredentialsToUserConfig = _console.YesNoQuestion($"Do you want to save the {credentialKind} to the user-config file", false);
                }
            }

            // Only the Jira product asks for test case management settings; for Azure DevOps the
            // file gets just the project URL.
            if(settings.Product == SpecSyncProduct.Jira)
            {
                _console.WriteLine("");
                _console.WriteLine("SpecSync synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in different ways, depending on how your Jira project is customized for Test Case Management (TCM). " +
                    "SpecSync supports different TCM customization styles that you need to choose from. If your TCM solution is not in the list, please contact us at support@vendor.example so that we can help.", TraceHighlight.Trace);
                _console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.Trace);
                _console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira projects. You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') and a custom field in " +
                    "the issue type to store the Test Case steps as formatted text (e.g. 'Test Case Steps'). Optionally you can also define a custom field for storing the scenario in Gherkin format as well.", TraceHighlight.Trace, 1, bullet: true);

                _console.WriteBulletPoint("'Xray' - Coming soon. Configure SpecSync to work with Jira projects using the Xray extension app. Contact us at support@vendor.example for planned availability.", TraceHighlight.Trace, 1, bullet: true);
                _console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure SpecSync to work with Jira projects using the Zephyr Squad extension app (formerly Zephyr for Jira). Contact us at support@vendor.example for planned availability.", TraceHighlight.Trace, 1, bullet: true);
                _console.WriteBulletPoint("'ZephyrScale' - Coming soon. Configure SpecSync to work with Jira projects using the Zephyr Scale extension app (formerly Test Management for Jira, TM4J). Contact us at support@vendor.example for planned availability.", TraceHighlight.Trace, 1, bullet: true);

                _console.WriteLine("For trying out SpecSync for Jira, you can choose 'JiraTcmCustomization' as TCM solution, 'Bug' (or any other existing issue type) as Test Case issue type and 'Description' as Steps field name. You can change these setting later in the configuration file.", TraceHighlight.Warning);
                settings.JiraTcmSolution = _console.ChooseFromEnumQuestion("TCM Solution", JiraTcmSolution.JiraTcmCustomization);
                // Only JiraTcmCustomization asks for further names; any other choice leaves them
                // null, and GetConfigFileContent writes only the solution name.
                switch(settings.JiraTcmSolution)
                {
                    case JiraTcmSolution.JiraTcmCustomization:
                        settings.JiraTestCaseIssueTypeName = _console.ReadValue("Test Case issue type name", "Test Case");
                        settings.JiraCustomStepsFieldName = _console.ReadValue("Steps field name", "Test Case Steps");
                        break;
                }
            }

            // The content is built before confirmation so the user can see exactly what will be
            // written.
            var configFileWriter = GetConfigFileContent(settings);

            _console.WriteLine("");
            _console.WriteLine($"About to write to {settings.ConfigFilePath}:");
            _console.WriteLine("");
            _console.WriteLine(configFileWriter.FileContent, TraceHighlight.Trace);

            if (settings.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine($"About to add credentials to {SpecSyncConfigurationLoader.UserConfigFilePath}");
                _console.WriteLine("");
            }

            // Nothing has been written to disk before this answer, so declining leaves both files
            // as they were.
            if (!_console.YesNoQuestion("Is this ok"))
                return false;

            // Credentials are added only after the main file was saved, so a failed save leaves
            // the user-config untouched as well.
            if (!SaveFile(configFileWriter))
                return false;

            if (settings.SaveCredentialsToUserConfig)
                AddCredentialsToUserConfig(settings);

            _console.WriteLine("Config file saved.", TraceHighlight.Success);
            return true;
        }

        /// <summary>
        /// Any exception from writing is shown as a bullet and turned into false, which Init
        /// reports as a cancellation.
        /// </summary>
        private bool SaveFile(SpecSyncConfigFileWriter configFileWriter)
        {
            try
            {
                configFileWriter.Save();
                return true;
            }
            catch (Exception exception)
            {
                _console.WriteLine(exception.Message, TraceHighlight.Error, bullet: true);
                return false;
            }
        }

        /// <summary>
        /// Writes the project URL and user name as a new known-remote entry in the per-user file,
        /// loading it first if it exists.
        /// </summary>
        private void AddCredentialsToUserConfig(ConfigInitSettings settings)
        {
            try
            {
                var userConfigFilePath = SpecSyncConfigurationLoader.UserConfigFilePath;
                var userConfigFile = SpecSyncConfigFileWriter.LoadOrCreate(userConfigFilePath);

                // The empty brackets add an entry; the next line uses the from-end index [^1] to
                // reach the last entry, so the two calls must stay in this order. With a PAT,
                // UserName holds the token, because the same prompt accepts either.
                userConfigFile.SetConfigValue("knownRemotes[]/projectUrl", settings.ProjectUrl);
                userConfigFile.SetConfigValue("knownRemotes[^1]/user", settings.UserName);

                userConfigFile.Save();
            }
            catch (Exception ex)
            {
                _console.WriteLine("Unable to add credentials to user-config file: " + ex.Message, TraceHighlight.Error);
            }
        }

        private void Welcome(ConfigInitSettings settings)
        {
            _console.WriteLine("Welcome to the SpecSync configuration wizard!", TraceHighlight.Success);
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the SpecSync configuration file with the most important settings. " +
                "You can change or extend the settings by modifying the generated configuration file. " +
                "You can review all configuration setting at https://links.example/specsync-config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            _console.WriteLine(settings.ConfigFilePath, TraceHighlight.Trace, bullet: true, bulletLevel: 1);
            _console.WriteLine("");
            _console.WriteLine("Press ^C at any time to cancel.");
        }

        /// <summary>
        /// Returns true when a remote connection could be opened with the given URL and
        /// credentials; prompts for user and password only when the user-config does not supply
        /// them.
        /// </summary>
        private bool CheckConnect(ConfigInitSettings settings)
        {
            var specSyncConfiguration = new SpecSyncConfiguration();
            var syncSettings = new SyncSettings();
            var checkTask = new CheckConfigurationTask(syncSettings, specSyncConfiguration, _passwordHelper);

            if (File.Exists(SpecSyncConfigurationLoader.UserConfigFilePath))
            {
                // Need to load the user-config before doing the rest
                var userConfigLoader = new SpecSyncConfigurationLoader();
                userConfigLoader.LoadSingle(SpecSyncConfigurationLoader.UserConfigFilePath, specSyncConfiguration);
                // The URL typed in the wizard replaces any URL loaded from the user-config before
                // ResolveRemoteConfiguration runs, so resolution works against the URL the wizard
                // will write.
                specSyncConfiguration.Remote.ProjectUrl = settings.ProjectUrl;
                checkTask.ResolveRemoteConfiguration(null);
            }
            else
            {
                specSyncConfiguration.Remote.ProjectUrl = settings.ProjectUrl;
            }

            // A non-null user after loading means the user-config already held credentials, and no
            // prompt is shown.
            settings.CredentialsResolvedFromUserConfig = specSyncConfiguration.Remote.User != null;
            if (settings.CredentialsResolvedFromUserConfig)
            {
                _console.WriteLine("Loading credentials from user-config...");
            }
            else
            {
                var userPrompt = "User name";
                switch (settings.Product)
                {
                    case SpecSyncProduct.AzureDevOps:
                        userPrompt = "Azure DevOps personal access token (PAT) or user name";
                        break;
                    case SpecSyncProduct.Jira:
                        userPrompt = "Jira user email address";
                        break;
                }

                settings.UserName = _console.ReadValue(userPrompt);
                specSyncConfiguration.Remote.User = settings.UserName;
            }

            settings.IsPat = checkTask.GetIsPATAuthentication(specSyncConfiguration);
            // A password is asked only when none is known, the credential is not a PAT and the
            // console is interactive; otherwise the connection is tried without one.
            if (specSyncConfiguration.Remote.Password == null && !settings.IsPat && _console.UserInteractive)
            {
                var passwordPrompt = "Password";
                switch (settings.Product)
                {
                    case SpecSyncProduct.Jira:
                        passwordPrompt = "API token or password";
                        break;
                }
                specSyncConfiguration.Remote.Password = _passwordHelper.ReadPassword($"{passwordPrompt} for user '{specSyncConfiguration.Remote.User}'");
            }

            // syncSettings is the instance the check task got at construction, so the connector
            // below sees whatever this call puts there.
            checkTask.ResolveRemoteSettings(null);

            try
            {
                // Only SpecSyncException is caught and reported as a failed check; other
                // exceptions leave CheckConnect.
                CreateConnector(syncSettings);
            }
            catch (SpecSyncException ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Error, bullet:true);
                return false;
            }
            return true;
        }

        private static void CreateConnector(SyncSettings syncSettings)
        {
            var factory = CreateConnectorFactory(syncSettings);
            factory.OpenRemoteConnection();
        }

        /// <summary>
        /// Builds a throwaway BoDi container holding the tracer and settings, lets the
        /// product-specific setup register its services, and resolves the connection factory from
        /// it.
        /// </summary>
        private static IRemoteConnectionFactory CreateConnectorFactory(SyncSettings syncSettings)
        {
            var specSyncTracer = new SpecSyncTracer(syncSettings, new TaskTimer(), new ConsoleTraceListener(null));
            var container = new ObjectContainer();
            container.RegisterInstanceAs(specSyncTracer);
            container.RegisterInstanceAs(syncSettings);

            Program.ConfigureContainerForProduct(container, syncSettings.Product);

            return container.Resolve<IRemoteConnectionFactory>();
        }

        private string CheckProjectUrl(string value)
        {
            // The URL needs http or https, a host without whitespace, colon, slash or question
            // mark, an optional numeric port, and one to three non-empty path segments with no
            // query string. For example, a host followed by /org/project has two segments and
            // passes, while four segments or a trailing slash fail.
            if (!Regex.IsMatch(value, "^https?:\\/\\/[^\\s:\\/?]+(\\:\\d+)?(\\/[^?\\/]+){1,3}$")) 
                return "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://links.example/specsync-projurl.";
            // Null means valid; any other return value is the message shown for a rejected value.
            return null;
        }

        /// <summary>
        /// Builds a fresh writer for the target path and fills in only the values collected by the
        /// wizard; the caller shows its FileContent and saves it later.
        /// </summary>
        private SpecSyncConfigFileWriter GetConfigFileContent(ConfigInitSettings settings)
        {
            var configFileWriter = SpecSyncConfigFileWriter.Create(settings.ConfigFilePath);

            configFileWriter.SetConfigValue("remote/projectUrl", settings.ProjectUrl);
            // The user name stays out of the project file, so credentials end up only in the
            // user-config if the user chose that.
            if(settings.SaveUserName)
                configFileWriter.SetConfigValue("remote/user", settings.UserName);

            switch(settings.Product)
            {
                case SpecSyncProduct.Jira:
                    configFileWriter.SetConfigValue("jira/tcmSolution", settings.JiraTcmSolution.ToString());
                    // The enum name itself is stored as the solution value, and only
                    // JiraTcmCustomization adds the issue type and steps field names.
                    switch(settings.JiraTcmSolution)
                    {
                        case JiraTcmSolution.JiraTcmCustomization:
                            configFileWriter.SetConfigValue("jira/testCaseIssueType/name", settings.JiraTestCaseIssueTypeName);
                            configFileWriter.SetConfigValue("jira/customStepsField/field/name", settings.JiraCustomStepsFieldName);
                            break;
                    }
                    break;
            }

            return configFileWriter;
        }
    }
}
