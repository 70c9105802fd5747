/*
 * Yields the author certificate thumbprint of a NuGet plugin package only when its signature
 * verifies. GetAuthorSignatureThumbprint returns null for unsigned packages, for packages whose
 * verification fails (logging the issues and raising a warning) and for valid signatures that are
 * not author signatures. VerifySignature checks package integrity, the client allow list and
 * certificate trust and validity, using the client trust policy taken from the NuGet settings
 * loaded for the packages folder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Signing;
using SpecSync.Plugins;
using SpecSync.Tracing;

namespace SpecSync.CLI
{
    public class NuGetPluginResolverWithSignatureCheck : NuGetPluginResolver
    {
        public NuGetPluginResolverWithSignatureCheck(ISpecSyncTracer tracer, ISyncSettings syncSettings, IConsole console) : base(tracer, syncSettings, console)
        {
        }

        protected override async Task<string> GetAuthorSignatureThumbprint(PackageReaderBase packageReader)
        {
            var signature = await packageReader.GetPrimarySignatureAsync(default);
            if (signature == null)
                return null;

            var verificationResult = await VerifySignature(packageReader);

            var issues = verificationResult.Results.SelectMany(p => p.Issues).ToArray();
            // Issues are logged when the Plugin diag category is on, and always when verification
            // failed; failures go to the verbose log, passing results only to diag output.
            if (_tracer.IsDiagCategoryEnabled("Plugin") || !verificationResult.IsValid)
            {
                foreach (var issue in issues)
                {
                    var message = $"{issue.Level}: {issue.Message} ({issue.Code})";
                    if (!verificationResult.IsValid)
                        _tracer.LogVerbose(message);
                    else
                        _tracer.LogDiag("Plugin", message);
                }
            }
            
            if (!verificationResult.IsValid) 
            {
                // Only Error-level messages go into the warning text, since the full issue list
                // was already logged above.
                _tracer.TraceWarning(WarningCode.PluginPackageSignatureInvalid, "The NuGet package signature cannot be validated. Errors: " + string.Join(", ", issues.Where(i => i.Level == LogLevel.Error).Select(i => i.Message)));
                return null;
            }

            _tracer.LogVerbose($"The NuGet package has a valid {signature.Type} signature, issued by {signature.SignerInfo.Certificate?.Subject}.");

            // Other signature types such as repository signatures pass verification yet still give
            // null, so only author signatures yield a thumbprint.
            return signature.Type == SignatureType.Author ? signature.SignerInfo.Certificate?.Thumbprint : null;
        }

        private async Task<VerifySignaturesResult> VerifySignature(PackageReaderBase packageReader)
        {
            // NuGet settings, and with them the client trust policy, are read with the plugin
            // packages folder as root.
            var settings = Settings.LoadDefaultSettings(_packagesFolder, null, null);
            ClientPolicyContext clientPolicyContext = ClientPolicyContext.GetClientPolicy(settings, _packageLogger);

            // Allow-list entries marked AllowUntrustedRoot let the trust provider accept those
            // signers even when their root certificate is not trusted; this is null when there is
            // no allow list.
            var trustedSignerAllowUntrustedRootList = clientPolicyContext.AllowList?
                .Where(c => c.AllowUntrustedRoot)
                .Select(c => new KeyValuePair<string, HashAlgorithmName>(c.Fingerprint, c.FingerprintAlgorithm));
                
            var verificationProviders = new List<ISignatureVerificationProvider>()
            {
                new IntegrityVerificationProvider(),
                new AllowListVerificationProvider(clientPolicyContext.AllowList, clientPolicyContext.Policy == SignatureValidationMode.Require, "The client allow list is empty", "There is no matching client certificate"),
                new SignatureTrustAndValidityVerificationProvider(trustedSignerAllowUntrustedRootList)
            };

            var verifier = new PackageSignatureVerifier(verificationProviders);
            // The same default policy as the NuGet verify command is used for all checks.
            var verifierSettings = SignedPackageVerifierSettings.GetVerifyCommandDefaultPolicy(null);

            return await verifier.VerifySignaturesAsync(packageReader, verifierSettings, CancellationToken.None);
        }
    }
}
