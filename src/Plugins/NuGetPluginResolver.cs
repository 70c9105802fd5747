/*
 * Resolves plugin packages from the local NuGet packages folder. The signer thumbprint of a
 * package is asked from GetAuthorSignatureThumbprint, which a subclass with signature checking
 * overrides (see CliHandler).
 */
using NuGet.Common;
using NuGet.Packaging;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Plugins
{
    public interface INuGetPluginResolver
    {
        Task<string?> GetPackageSignerThumbprint(string packageFilePath);
    }

    public class NuGetPluginResolver : INuGetPluginResolver
    {
        protected readonly ISpecSyncTracer _tracer;
        protected readonly string _packagesFolder;
        protected readonly ILogger _packageLogger = NullLogger.Instance;
        private readonly IFileSystem _fileSystem;

        public NuGetPluginResolver(ISpecSyncTracer tracer, ISpecSyncSettings settings, IConsole console, IFileSystem fileSystem)
        {
            _tracer = tracer;
            _fileSystem = fileSystem;
            _packagesFolder = NuGet.Configuration.SettingsUtility.GetGlobalPackagesFolder(
                NuGet.Configuration.Settings.LoadDefaultSettings(settings.Configuration.BaseFolder ?? fileSystem.Directory.GetCurrentDirectory()));
        }

        public async Task<string?> GetPackageSignerThumbprint(string packageFilePath)
        {
            using var packageReader = new PackageArchiveReader(_fileSystem.File.OpenRead(packageFilePath));
            return await GetAuthorSignatureThumbprint(packageReader);
        }

        /// <summary>
        /// Without a signature check no signer is known.
        /// </summary>
        protected virtual Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader) =>
            Task.FromResult<string?>(null);
    }
}
