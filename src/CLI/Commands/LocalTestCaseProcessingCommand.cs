/*
 * Base for connecting commands that work on a subset of local test cases. It adds a condition
 * filter and a source-file pattern filter, with readers that return null when omitted. It also
 * extends option checking with a warning for the deprecated filter alias.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.CLI.Commands
{
    public abstract class LocalTestCaseProcessingCommand : ConnectCommand
    {
        /// <summary>
        /// '--tagFilter' still parses as an alias of --filter, and CheckOptions warns when it is
        /// used.
        /// </summary>
        public ConsoleOption<string?> Filter = new(
            "--filter",
            "A local test case condition of local test cases that should be included in the current operation (e.g. '@current_sprint and @done' or '$name = \"My scenario\"').",
            "CONDITION",
            defaultValueDescriptor: "not filtered",
            seeAlsoLink: "https://docs.example/specsync-conditions",
            deprecatedAliases: ["--tagFilter"]);

        public ConsoleOption<string?> SourceFileFilter = new(
            "--sourceFileFilter",
            "An expression of source file patterns that should be included in the current operation (e.g. 'Folder1/**/*.feature').",
            "CONDITION",
            defaultValueDescriptor: "not filtered by source file");

        protected LocalTestCaseProcessingCommand(string name, string description) : base(name, description)
        {
        }

        public override void AddCommandOptions(IFileSystem fileSystem)
        {
            this.Add(this.Filter);
            this.Add(this.SourceFileFilter);

            base.AddCommandOptions(fileSystem);
        }

        public string? GetFilter(CliContext context) => this.Filter.GetValueOrDefault(context);

        public string? GetSourceFileFilter(CliContext context) => this.SourceFileFilter.GetValueOrDefault(context);

        public override void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
        {
            base.CheckOptions(warnings, context);
            
            if (this.Filter.IsDeprecatedAliasSpecified(context, out var optionText))
                warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.DeprecatedTagFilterAlias,
                    $"The '{optionText}' setting has been deprecated and will be removed in v6. Please use '--filter' instead."));
        }
    }
}
