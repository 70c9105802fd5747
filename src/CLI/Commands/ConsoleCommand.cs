/*
 * Base for every command: declares the options shared by all commands, registers them in
 * AddCommandOptions and provides readers for the handler and derived commands. It holds a
 * per-command force-exit-code override that the handler sets after a failure; the override takes
 * precedence over the --forceExitCode flag. CheckOptions reports use of the deprecated
 * diagnostic-category alias as a warning.
 */
using System.CommandLine;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.CLI.Commands
{
    public abstract class ConsoleCommand : Command
    {
        /// <summary>
        /// Null until SetGlobalForceExitCode is called; from then on, GetForceExitCode returns this
        /// value instead of reading the flag.
        /// </summary>
        private bool? _globalForceExitCode = null;

        public FlagOption Verbose = new("--verbose", "If specified, diagnostic information will be added to the output.", "-v");

        public FlagOption ZeroExitCodeForWarnings = new(
            "--zeroExitCodeForWarnings",
            "If specified, the command line tool will terminate with 0 exit code even in case of warnings.");

        public FlagOption ForceExitCode = new(
            "--forceExitCode",
            "If specified, the command line tool will terminate with non zero exit code for errors and warnings when executed on Azure DevOps pipeline.");

        public FlagOption TreatWarningsAsErrors = new("--treatWarningsAsErrors", "If specified, the warnings will be treated as errors.");

        /// <summary>
        /// Hidden from help; '--diagCategories' still parses as an alias but triggers a warning in
        /// CheckOptions.
        /// </summary>
        public DelimitedOption DiagCategories = new(
            "--diag",
            ',',
            "Enable special diagnostic categories to be logged.",
            "DIAG_CATEGORY",
            defaultValueDescriptor: "no category",
            isHidden: true,
            deprecatedAliases: ["--diagCategories"]);

        public FlagOption LaunchDebugger = new(
            "--debug",
            "If specified, the command line tool will start with the debugger attached.",
            isHidden: true);

        protected ConsoleCommand(string name, string description) : base(name, description)
        {
        }

        /// <summary>
        /// Derived commands add their own options and then call this, so these shared options are
        /// registered too.
        /// </summary>
        public virtual void AddCommandOptions(IFileSystem fileSystem)
        {
            this.Add(this.Verbose);
            this.Add(this.ZeroExitCodeForWarnings);
            this.Add(this.ForceExitCode);
            this.Add(this.TreatWarningsAsErrors);
            this.Add(this.DiagCategories);
            this.Add(this.LaunchDebugger);
        }

        /// <summary>
        /// Plain bool: false when neither --verbose nor -v was given.
        /// </summary>
        public bool GetVerbose(CliContext context) => this.Verbose.GetValue(context);

        public bool? GetForceExitCode(CliContext context) => this._globalForceExitCode ?? this.ForceExitCode.GetValueOrNull(context);

        public bool? GetZeroExitCodeForWarnings(CliContext context) => ZeroExitCodeForWarnings.GetValueOrNull(context);

        public bool? GetTreatWarningsAsErrors(CliContext context) => TreatWarningsAsErrors.GetValueOrNull(context);

        public List<string>? GetDiagCategories(CliContext context) => DiagCategories.GetValueOrDefaultList(context);

        public void SetGlobalForceExitCode(bool value)
        {
            this._globalForceExitCode = value;
        }

        /// <summary>
        /// Overrides call the base so this warning is kept. For example, '--diagCategories x' adds
        /// one DeprecatedDiagnosticCategoriesAlias warning naming '--diagCategories'.
        /// </summary>
        public virtual void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
        {
            if (this.DiagCategories.IsDeprecatedAliasSpecified(context, out var optionText))
            {
                warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedDiagnosticCategoriesAlias,
                    $"The '{optionText}' setting has been deprecated and will be removed in v6. Please use '--diag' instead."));
            }
        }
    }
}
