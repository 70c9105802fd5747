/*
 * Resolves plugin packages: a listed package is taken from its package source (a local folder or a
 * feed) and extracted into the NuGet global packages folder. The signer thumbprint of a package is
 * asked from GetAuthorSignatureThumbprint, which a subclass with signature checking overrides (see
 * CliHandler), and traced. The assemblies of the lib folder nearest to the tool's framework are
 * returned for loading.
 */
using System.Reflection;
using System.Runtime.Versioning;
using NuGet.Common;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Plugins
{
    public interface INuGetPluginResolver
    {
        Task<string[]> ResolvePluginAssemblies(PluginConfiguration plugin);
    }

    /// <summary>
    /// A plugin listed in the configuration: the package name and version and the package source,
    /// a feed URL or a local folder (relative to the configuration file's folder).
    /// </summary>
    public class PluginConfiguration
    {
        public string? PackageName { get; set; }
        public string? PackageVersion { get; set; }
        public string? PackageSource { get; set; }
    }

    public class NuGetPluginResolver : INuGetPluginResolver
    {
        protected readonly ISpecSyncTracer _tracer;
        protected readonly string _packagesFolder;
        protected readonly ILogger _packageLogger = NullLogger.Instance;
        private readonly ISpecSyncSettings _settings;
        private readonly IFileSystem _fileSystem;

        public NuGetPluginResolver(ISpecSyncTracer tracer, ISpecSyncSettings settings, IConsole console, IFileSystem fileSystem)
        {
            _tracer = tracer;
            _settings = settings;
            _fileSystem = fileSystem;
            _packagesFolder = NuGet.Configuration.SettingsUtility.GetGlobalPackagesFolder(
                NuGet.Configuration.Settings.LoadDefaultSettings(settings.Configuration.BaseFolder ?? fileSystem.Directory.GetCurrentDirectory()));
        }

        /// <summary>
        /// A package already extracted into the packages folder is not fetched again.
        /// </summary>
        public async Task<string[]> ResolvePluginAssemblies(PluginConfiguration plugin)
        {
            var version = NuGetVersion.Parse(plugin.PackageVersion);
            var source = GetPackageSource(plugin.PackageSource);
            var pathResolver = new VersionFolderPathResolver(_packagesFolder);
            var installFolder = pathResolver.GetInstallPath(plugin.PackageName, version);
            var packageFilePath = pathResolver.GetPackageFilePath(plugin.PackageName, version);
            if (!_fileSystem.File.Exists(packageFilePath))
                await DownloadAndExtract(plugin.PackageName, version, source, installFolder, packageFilePath);

            using var packageReader = new PackageArchiveReader(_fileSystem.File.OpenRead(packageFilePath));
            var thumbprint = await GetAuthorSignatureThumbprint(packageReader);
            var signatureStatus = thumbprint != null ? $"signed by the author certificate {thumbprint}"
                : await packageReader.IsSignedAsync(CancellationToken.None) ? "signed, but without a validated author signature" : "unsigned";
            _tracer.LogVerbose($"The plugin package '{plugin.PackageName} {version}' is {signatureStatus}.");
            _tracer.LogDiag("Plugin", $"Package '{plugin.PackageName} {version}' from '{source}' in '{installFolder}', author thumbprint: {thumbprint ?? "none"}");

            var framework = NuGetFramework.Parse(typeof(NuGetPluginResolver).Assembly.GetCustomAttribute<TargetFrameworkAttribute>()!.FrameworkName);
            var libGroup = NuGetFrameworkUtility.GetNearest(packageReader.GetLibItems(), framework)
                ?? throw new SpecSyncException($"The package has no assemblies for {framework.GetShortFolderName()}.");
            return libGroup.Items.Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .Select(item => Path.Combine(installFolder, item)).ToArray();
        }

        private async Task DownloadAndExtract(string packageName, NuGetVersion version, string source, string installFolder, string packageFilePath)
        {
            var findPackageResource = await Repository.Factory.GetCoreV3(source).GetResourceAsync<FindPackageByIdResource>();
            using var cacheContext = new SourceCacheContext();
            using var packageStream = new MemoryStream();
            if (!await findPackageResource.CopyNupkgToStreamAsync(packageName, version, packageStream, cacheContext, _packageLogger, CancellationToken.None))
                throw new SpecSyncException($"The package was not found in '{source}'.");

            packageStream.Position = 0;
            using (var packageReader = new PackageArchiveReader(packageStream, leaveStreamOpen: true))
                packageReader.CopyFiles(installFolder, packageReader.GetFiles(), ExtractFile, _packageLogger, CancellationToken.None);
            _fileSystem.File.WriteAllBytes(packageFilePath, packageStream.ToArray());
        }

        private string ExtractFile(string sourceFile, string targetPath, Stream fileStream)
        {
            _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            using var targetStream = _fileSystem.File.Create(targetPath);
            fileStream.CopyTo(targetStream);
            return targetPath;
        }

        /// <summary>
        /// A feed URL is used as it is, a folder path relative to the configuration file's folder.
        /// </summary>
        private string GetPackageSource(string? packageSource)
        {
            if (packageSource == null)
                throw new SpecSyncException("No package source is given.");
            return Uri.TryCreate(packageSource, UriKind.Absolute, out var uri) && !uri.IsFile
                ? packageSource
                : Path.GetFullPath(packageSource, _settings.Configuration.ConfigurationBaseFolder ?? _fileSystem.Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Without a signature check no signer is known.
        /// </summary>
        protected virtual Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader) =>
            Task.FromResult<string?>(null);
    }
}
