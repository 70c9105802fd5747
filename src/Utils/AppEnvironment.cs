/*
 * Facts about the running tool and its host: product name, version and copyright from the
 * assembly attributes, the runtime identifier, and build-server detection from the environment.
 */
using System.Reflection;

namespace SpecSync.Utils
{
    public static class AppEnvironment
    {
        private static readonly Assembly ProductAssembly = typeof(AppEnvironment).Assembly;

        public static string ProductName => "SpecSync for Jira";

        /// <summary>
        /// The informational version without its source-revision suffix, e.g. '1.0.0'.
        /// </summary>
        public static string ProductVersion =>
            (ProductAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
             ?? ProductAssembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];

        public static string ProductCopyright =>
            ProductAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        public static string? DotNetRuntimeIdentifier { get; set; }

        public static string GetProductSummary() =>
            $"{ProductName} v{ProductVersion}" + (DotNetRuntimeIdentifier == null ? "" : $" ({DotNetRuntimeIdentifier})");

        /// <summary>
        /// Azure Pipelines agents set TF_BUILD to 'True'.
        /// </summary>
        public static bool IsAzureDevOpsBuildServer =>
            string.Equals(Environment.GetEnvironmentVariable("TF_BUILD"), "True", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A build server is told about failures through its own log commands, so the exit code
        /// stays 0 there unless forced.
        /// </summary>
        public static bool UseBuildServerControl => IsAzureDevOpsBuildServer;
    }
}
