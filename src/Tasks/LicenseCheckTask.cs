/*
 * The 'info' command: reports the configuration file used (or that defaults stand in), the
 * project URL, the TCM solution and the licence status. It only reports; the result does not
 * depend on the licence.
 */
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Licensing;
using SpecSync.Tracing;

namespace SpecSync.Tasks
{
    /// <summary>
    /// Writes each fact as one trace line and then reads and verifies the licence;
    /// LicenseReader.Read supplies both the licence and a source text that every licence line
    /// quotes. Nothing here changes the configuration or the file system, and each path ends in
    /// Success, so a missing or invalid licence shows only in the highlight of its line.
    /// </summary>
    public class LicenseCheckTask
    {
        private readonly SpecSyncConfiguration _configuration;
        private readonly ISpecSyncTracer _tracer;
        private readonly IFileSystem _fileSystem;

        public LicenseCheckTask(SpecSyncConfiguration configuration, ISpecSyncTracer tracer, IFileSystem fileSystem)
        {
            _configuration = configuration;
            _tracer = tracer;
            _fileSystem = fileSystem;
        }

        public CommandResult Execute()
        {
            _tracer.Log(_configuration.ConfigFilePath != null
                ? $"Configuration file: {_configuration.ConfigFilePath}"
                : "Configuration file: none found, default settings are used");
            _tracer.Log($"Project URL: {_configuration.Remote.ProjectUrl ?? "not configured"}");
            // When no Jira section is configured, the TcmSolution default of a new
            // JiraConfiguration is reported.
            _tracer.Log($"TCM solution: {(_configuration.Jira ?? new JiraConfiguration()).TcmSolution}");

            var (source, license) = LicenseReader.Read(_configuration, _fileSystem);
            if (license == null)
            {
                // A null licence with no configured LicensePath means none was found; with a path
                // set, it means that file is missing.
                _tracer.Log(_configuration.ToolSettings.LicensePath == null
                    ? $"License: none found ({source})"
                    : $"License: not valid, the license file '{source}' was not found", TraceHighlight.Attention);
                return CommandResult.Success;
            }

            var verification = LicenseVerifier.Verify(license);
            _tracer.Log(verification.IsValid
                    ? $"License: valid ({source})"
                    : $"License: not valid ({source}): {verification.Message}",
                verification.IsValid ? TraceHighlight.Valid : TraceHighlight.Failure);
            return CommandResult.Success;
        }
    }
}
