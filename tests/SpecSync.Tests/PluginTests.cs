using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BoDi;
using NuGet.Packaging;
using NuGet.Packaging.Signing;
using NuGet.Versioning;
using SpecSync.Plugins;
using SpecSync.Tracing;

namespace SpecSync.Tests;

/// <summary>
/// The plugin class of the test package, which holds this test assembly.
/// </summary>
public class TestPlugin : ISpecSyncPlugin
{
    public void Initialize(IObjectContainer container) =>
        container.Resolve<ISpecSyncTracer>().Log("Test plugin initialized");
}

public class PluginTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public PluginTests()
    {
        // The NuGet settings of the configuration folder put the packages folder into the test folder.
        _folder.Write("nuget.config", """<configuration><config><add key="globalPackagesFolder" value="packages" /></config></configuration>""");
        _folder.Write("specsync.json", """{ "plugins": [ { "packageName": "TestPlugin", "packageVersion": "1.0.0", "packageSource": "source" } ] }""");
    }

    public void Dispose() => _folder.Dispose();

    private string Pack(string assemblyPath)
    {
        var builder = new PackageBuilder { Id = "TestPlugin", Version = NuGetVersion.Parse("1.0.0"), Description = "Test plugin" };
        builder.Authors.Add("tests");
        builder.Files.Add(new PhysicalPackageFile { SourcePath = assemblyPath, TargetPath = "lib/net10.0/" + Path.GetFileName(assemblyPath) });
        var packagePath = Path.Combine(_folder.Path, "source", "TestPlugin.1.0.0.nupkg");
        Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
        using (var stream = File.Create(packagePath))
            builder.Save(stream);
        return packagePath;
    }

    [Theory]
    [InlineData("--verbose", "The plugin package 'TestPlugin 1.0.0' is unsigned.")]
    [InlineData("--diag Plugin", "[Plugin] Package 'TestPlugin 1.0.0' from '")]
    public void Info_loads_an_unsigned_plugin_package(string options, string expected)
    {
        Pack(typeof(TestPlugin).Assembly.Location);

        var run = CliRun.Run(_folder.Path, new[] { "info" }.Concat(options.Split(' ')).ToArray());

        Assert.Contains(expected, run.Output);
        Assert.Contains("Test plugin initialized", run.Output);
        Assert.Contains("Plugin SpecSync.Tests.TestPlugin loaded from package 'TestPlugin 1.0.0'.", run.Output);
        Assert.True(File.Exists(Path.Combine(_folder.Path, "packages", "testplugin", "1.0.0", "lib", "net10.0", "SpecSync.Tests.dll")));
    }

    [Fact]
    public async Task Self_signed_plugin_package_gives_the_signature_warning()
    {
        var packagePath = Pack(typeof(TestPlugin).Assembly.Location);
        using var key = RSA.Create(2048);
        var certificateRequest = new CertificateRequest("CN=Test plugin author", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
        using var certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using (var options = SigningOptions.CreateFromFilePaths(packagePath, packagePath + ".signed", true, new X509SignatureProvider(null), NuGet.Common.NullLogger.Instance))
        using (var signRequest = new AuthorSignPackageRequest(certificate, NuGet.Common.HashAlgorithmName.SHA256))
            await SigningUtility.SignAsync(options, signRequest, CancellationToken.None);
        File.Move(packagePath + ".signed", packagePath, true);

        var run = CliRun.Run(_folder.Path, "info", "--verbose");

        Assert.Contains("WARNING: The NuGet package signature cannot be validated. Errors: ", run.Output);
        Assert.Contains("The plugin package 'TestPlugin 1.0.0' is signed, but without a validated author signature.", run.Output);
        Assert.Contains("Test plugin initialized", run.Output);
    }

    [Fact]
    public void Missing_or_broken_plugin_package_is_an_error_naming_it()
    {
        var missing = CliRun.Run(_folder.Path, "info");
        Pack(_folder.Write("Broken.dll", "not an assembly"));
        var broken = CliRun.Run(_folder.Path, "info");

        Assert.Equal((int)CommandResult.Error, missing.ExitCode);
        Assert.Contains("ERROR: The plugin package 'TestPlugin 1.0.0' cannot be loaded: The package was not found in '" +
                        Path.Combine(_folder.Path, "source") + "'.", missing.Output);
        Assert.Equal((int)CommandResult.Error, broken.ExitCode);
        Assert.Contains("ERROR: The plugin package 'TestPlugin 1.0.0' cannot be loaded: ", broken.Output);
        Assert.DoesNotContain("Not available yet", missing.All + broken.All);
    }
}
