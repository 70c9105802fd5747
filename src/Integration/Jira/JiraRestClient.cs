/*
 * The Jira REST v2 calls (/rest/api/2/...) with Basic authentication (user + API token or password)
 * or a bearer personal access token. Failures become SpecSyncExceptions with a clear message:
 * unreachable server, untrusted certificate (unless its thumbprint is configured as trusted),
 * refused login and error answers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json.Nodes;

namespace SpecSync.Integration.Jira
{
    /// <summary>
    /// Wraps one HttpClient whose certificate callback and default authorization header are fixed
    /// at construction, so every Get, Post, Put and Send call shares the same login and trusted
    /// thumbprint.
    /// </summary>
    public class JiraRestClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _userLabel;
        /// <summary>
        /// Set by the certificate callback when it rejects a certificate. Send's catch filter reads
        /// it to tell a certificate failure from other connection errors and to show the rejection
        /// reason.
        /// </summary>
        private string? _certificateError;

        public JiraRestClient(string serverUrl, string? user, string? password, bool isPat, string? trustedThumbprint)
        {
            // Trailing slashes are trimmed so appending "/rest/api/2/" gives a single slash, even
            // when the configured URL ends in '/'.
            ServerUrl = serverUrl.TrimEnd('/');
            // Normalized once so it compares equal to GetCertHashString's uppercase hex:
            // separators such as spaces or colons are dropped and letters are uppercased, e.g.
            // "ab:cd" becomes "ABCD". Blank input means no thumbprint is trusted.
            var thumbprint = NormalizeThumbprint(trustedThumbprint);
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                {
                    // A certificate passes when platform validation found no error, or when its
                    // hash equals the configured thumbprint, whatever the errors were.
                    if (errors == System.Net.Security.SslPolicyErrors.None ||
                        (thumbprint != null && certificate != null && certificate.GetCertHashString() == thumbprint))
                        return true;
                    _certificateError = $"{errors}, thumbprint {certificate?.GetCertHashString()}";
                    return false;
                }
            };
            // The base address ends with '/', so relative paths such as "issue/KEY" resolve under
            // /rest/api/2/, and "../../atm/1.0/..." resolves to /rest/atm/1.0/.
            _httpClient = new HttpClient(handler) { BaseAddress = new Uri(ServerUrl + "/rest/api/2/") };
            _userLabel = isPat ? "the personal access token" : $"user '{user}'";
            // With a personal access token, the value passed as user is sent as the bearer token
            // and password is not used. Otherwise the Basic header carries the Base64 of the UTF-8
            // "user:password".
            _httpClient.DefaultRequestHeaders.Authorization = isPat
                ? new AuthenticationHeaderValue("Bearer", user)
                : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }

        public string ServerUrl { get; }

        private static string? NormalizeThumbprint(string? thumbprint) =>
            string.IsNullOrWhiteSpace(thumbprint) ? null : new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        public JsonNode? Get(string path, bool nullIfNotFound = false) => Send(HttpMethod.Get, path, null, nullIfNotFound);

        public JsonNode? Post(string path, JsonNode body) => Send(HttpMethod.Post, path, body);

        public JsonNode? Put(string path, JsonNode body) => Send(HttpMethod.Put, path, body);

        /// <summary>
        /// Sends synchronously and turns transport failures and non-success answers into
        /// SpecSyncExceptions. It returns the parsed JSON body, or null for an empty body or, when
        /// nullIfNotFound is set, for a 404.
        /// </summary>
        public JsonNode? Send(HttpMethod method, string path, JsonNode? body, bool nullIfNotFound = false)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                response = _httpClient.Send(request);
            }
            catch (HttpRequestException ex) when (_certificateError != null || ex.InnerException is AuthenticationException)
            {
                // Reached when the callback recorded a rejection or the handshake failed with an
                // AuthenticationException. When the callback left no text, the exception message
                // is shown instead.
                throw new SpecSyncException($"The certificate of the Jira server {ServerUrl} is not trusted ({_certificateError ?? ex.Message}). " +
                    "Install a trusted certificate, or if you trust this one, pass its thumbprint with --ignoreCertificateErrorsForThumbprint (remote/ignoreCertificateErrorsForThumbprint).", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new SpecSyncException($"Unable to connect to the Jira server {ServerUrl}: {ex.Message}", ex);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its timeout as a TaskCanceledException.
                throw new SpecSyncException($"The Jira server {ServerUrl} did not answer in time.", ex);
            }

            using (response)
            {
                // The body is read before the status checks so that error answers can add their
                // messages to the exception.
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Without nullIfNotFound, a 404 falls through to the general failure message
                // below.
                if (response.StatusCode == HttpStatusCode.NotFound && nullIfNotFound)
                    return null;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new SpecSyncException($"The Jira server {ServerUrl} refused the login of {_userLabel} (401 Unauthorized). Check the user name and the API token or password.");
                if (!response.IsSuccessStatusCode)
                    throw new SpecSyncException($"The Jira request {method} {path} failed: {(int)response.StatusCode} {response.ReasonPhrase}{GetErrorMessages(content)}");
                // An empty answer, e.g. 204 No Content, yields null rather than a parse error.
                return string.IsNullOrWhiteSpace(content) ? null : JsonNode.Parse(content);
            }
        }

        /// <summary>Jira's error answer: {"errorMessages": [...], "errors": {"field": "message"}}.</summary>
        private static string GetErrorMessages(string content)
        {
            try
            {
                var error = JsonNode.Parse(content);
                // Example: {"errorMessages":["Issue does not
                // exist"],"errors":{"summary":"required"}} becomes ": Issue does not exist;
                // summary: required". Null or empty entries are dropped.
                var messages = (error?["errorMessages"] as JsonArray ?? new JsonArray()).Select(m => (string?)m)
                    .Concat((error?["errors"] as JsonObject ?? new JsonObject()).Select(e => $"{e.Key}: {(string?)e.Value}"))
                    .Where(m => !string.IsNullOrEmpty(m)).ToList();
                return messages.Count > 0 ? ": " + string.Join("; ", messages) : "";
            }
            catch (System.Text.Json.JsonException)
            {
                // A body that isn't JSON, such as an HTML error page or an empty body, adds
                // nothing to the message.
                return "";
            }
        }

        public void Dispose() => _httpClient.Dispose();
    }
}
