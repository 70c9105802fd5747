/*
 * STAND-IN for the maker's licence service, which cannot be had here: it cannot tell a valid
 * licence from an invalid one, so it refuses every licence, saying why.
 */
namespace SpecSync.Licensing
{
    public class LicenseVerificationResult
    {
        public LicenseVerificationResult(bool isValid, string message)
        {
            IsValid = isValid;
            Message = message;
        }

        public bool IsValid { get; }
        public string Message { get; }
    }

    public static class LicenseVerifier
    {
        public static LicenseVerificationResult Verify(string license) =>
            new(false, string.IsNullOrWhiteSpace(license)
                ? "the license is empty"
                : "the license cannot be verified, because the license service is not available");
    }
}
