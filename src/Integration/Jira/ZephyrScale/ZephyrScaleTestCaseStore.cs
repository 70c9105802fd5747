/*
 * The Zephyr Scale TCM solution: test cases are the Zephyr Scale test cases of the project (name,
 * labels, steps, and the examples as test parameters), and test results are published to Zephyr
 * Scale test cycles, through the app's REST API (/rest/atm/1.0) on the Jira server. The sync hash
 * is kept in a test case property with the 'updatedOn' time it was stored at.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using SpecSync.Projects;
using SpecSync.PublishTestResults;

namespace SpecSync.Integration.Jira.ZephyrScale
{
    public class ZephyrScaleTestCaseStore : ITestCaseStore, ITestRunStore
    {
        public const string ApiPath = "rest/atm/1.0/";
        private const string SyncHashProperty = "syncHash";
        private static readonly string[] TestRunSettingNames = ["name", "description", "iteration", "version", "folder"];
        private static readonly string[] TestResultSettingNames = ["comment", "environment"];

        private readonly HttpClient _httpClient;
        private readonly string _projectKey;

        /// <param name="httpClient">Authenticated, with the Jira server address as its base address.</param>
        public ZephyrScaleTestCaseStore(HttpClient httpClient, string projectKey)
        {
            _httpClient = httpClient;
            _projectKey = projectKey;
        }

        public RemoteTestCase? Get(string key)
        {
            var json = Send(HttpMethod.Get, "testcase/" + Uri.EscapeDataString(key), null, allowNotFound: true);
            return json == null ? null : ToRemoteTestCase((JsonObject)json);
        }

        public IReadOnlyList<RemoteTestCase> GetAll()
        {
            const int pageSize = 200;
            var testCases = new List<RemoteTestCase>();
            var query = Uri.EscapeDataString($"projectKey = \"{_projectKey}\"");
            while (true)
            {
                var page = (JsonArray)Send(HttpMethod.Get, $"testcase/search?query={query}&startAt={testCases.Count}&maxResults={pageSize}", null)!;
                testCases.AddRange(page.Select(t => ToRemoteTestCase((JsonObject)t!)));
                if (page.Count < pageSize)
                    return testCases;
            }
        }

        public string Create(LocalTestCase testCase, string syncHash)
        {
            var body = ToTestCaseJson(testCase);
            body["projectKey"] = _projectKey;
            var key = (string)Send(HttpMethod.Post, "testcase", body)!["key"]!;
            SetSyncHash(key, syncHash);
            return key;
        }

        public void Update(string key, LocalTestCase testCase, string syncHash)
        {
            var updatedOn = (string?)Send(HttpMethod.Put, "testcase/" + Uri.EscapeDataString(key), ToTestCaseJson(testCase))!["updatedOn"];
            StoreSyncHash(key, syncHash, updatedOn);
        }

        public void SetSyncHash(string key, string syncHash)
        {
            var testCase = Send(HttpMethod.Get, "testcase/" + Uri.EscapeDataString(key), null)!;
            StoreSyncHash(key, syncHash, (string?)testCase["updatedOn"]);
        }

        public IReadOnlyList<(string Source, string Clone)> GetClonePairs(int? cloneOpId) =>
            throw new SpecSyncException("Re-linking cloned test cases is not available for Zephyr Scale test cases.");

        public string CreateTestRun(IReadOnlyDictionary<string, string> runSettings)
        {
            var body = new JsonObject { ["projectKey"] = _projectKey };
            foreach (var (name, value) in runSettings)
            {
                // the '--runComment' option (run setting 'comment') is the test cycle's description
                var setting = name.Equals("comment", StringComparison.OrdinalIgnoreCase) ? "description" : name.ToLowerInvariant();
                if (!TestRunSettingNames.Contains(setting))
                    throw new SpecSyncException($"Unknown test run setting '{name}'. For Zephyr Scale test cycles you can specify '{string.Join("', '", TestRunSettingNames)}'.");
                if (setting != "description" || !body.ContainsKey(setting))
                    body[setting] = value;
            }
            return (string)Send(HttpMethod.Post, "testrun", body)!["key"]!;
        }

        public void AddResults(string runKey, IReadOnlyList<RemoteTestResult> results, IReadOnlyDictionary<string, string> resultSettings)
        {
            var unknown = resultSettings.Keys.FirstOrDefault(k => !TestResultSettingNames.Contains(k, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                throw new SpecSyncException($"Unknown test result setting '{unknown}'. For Zephyr Scale test results you can specify '{string.Join("', '", TestResultSettingNames)}'.");
            var comment = resultSettings.GetValueOrDefault("comment");
            var body = new JsonArray(results.Select(r => (JsonNode)new JsonObject
            {
                ["testCaseKey"] = r.TestCaseKey,
                ["status"] = r.Outcome switch { TestOutcome.Passed => "Pass", TestOutcome.Failed => "Fail", _ => "Not Executed" },
                ["executionTime"] = (long)r.Duration.TotalMilliseconds,
                ["environment"] = resultSettings.GetValueOrDefault("environment"),
                ["comment"] = comment == null || r.ErrorMessage == null ? comment ?? r.ErrorMessage : comment + "\n" + r.ErrorMessage
            }).ToArray());
            Send(HttpMethod.Post, $"testrun/{Uri.EscapeDataString(runKey)}/testresults", body);
        }

        public void AttachFile(string runKey, string fileName, byte[] content)
        {
            Send(HttpMethod.Post, $"testrun/{Uri.EscapeDataString(runKey)}/attachments",
                new JsonObject { ["filename"] = fileName, ["content"] = Convert.ToBase64String(content) });
        }

        private void StoreSyncHash(string key, string syncHash, string? updatedOn) =>
            Send(HttpMethod.Put, $"testcase/{Uri.EscapeDataString(key)}/property/{SyncHashProperty}",
                new JsonObject { ["hash"] = syncHash, ["synced"] = updatedOn });

        private JsonNode? Send(HttpMethod method, string path, JsonNode? body, bool allowNotFound = false) =>
            Send(new HttpRequestMessage(method, ApiPath + path)
            {
                Content = body == null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            }, allowNotFound);

        private JsonNode? Send(HttpRequestMessage request, bool allowNotFound)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response;
            string content;
            try
            {
                response = _httpClient.Send(request);
                content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                throw new SpecSyncException($"Unable to reach the Zephyr Scale API of the Jira server: {ex.Message}", ex);
            }
            if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                try { message = string.Join(" ", JsonNode.Parse(content)?["errorMessages"]?.AsArray().Select(m => (string?)m) ?? []); }
                catch (System.Text.Json.JsonException) { }
                throw new SpecSyncException($"Zephyr Scale request '{request.Method} {request.RequestUri}' failed ({(int)response.StatusCode} {response.ReasonPhrase}): {(string.IsNullOrWhiteSpace(message) ? content : message)}");
            }
            return content.Length == 0 ? null : JsonNode.Parse(content);
        }

        private static JsonObject ToTestCaseJson(LocalTestCase testCase)
        {
            var examples = testCase.Examples.Where(e => e.Header.Count > 0).ToList();
            var header = examples.SelectMany(e => e.Header).Distinct().ToList();
            return new JsonObject
            {
                ["name"] = testCase.Name,
                ["labels"] = new JsonArray(testCase.Tags.Select(t => (JsonNode)t.Replace(' ', '_')).ToArray()),
                ["testScript"] = new JsonObject
                {
                    ["type"] = "STEP_BY_STEP",
                    ["steps"] = new JsonArray(testCase.Steps.Select(s => (JsonNode)new JsonObject
                    {
                        ["description"] = s.Keyword + " " + s.Text,
                        ["testData"] = s.DocString ?? (s.DataTable == null ? null : string.Join("\n", s.DataTable.Select(r => "| " + string.Join(" | ", r) + " |")))
                    }).ToArray())
                },
                ["parameters"] = examples.Count == 0 ? null : new JsonObject
                {
                    ["variables"] = new JsonArray(header.Select(h => (JsonNode)new JsonObject { ["name"] = h }).ToArray()),
                    ["entries"] = new JsonArray(examples.SelectMany(e => e.Rows.Select(row =>
                        (JsonNode)new JsonObject(e.Header.Zip(row, (h, v) => KeyValuePair.Create(h, (JsonNode?)v))))).ToArray())
                }
            };
        }

        private static RemoteTestCase ToRemoteTestCase(JsonObject json)
        {
            var parameters = json["parameters"] as JsonObject;
            var header = parameters?["variables"]?.AsArray().Select(v => (string)v!["name"]!).ToList() ?? new List<string>();
            var syncHash = json["properties"]?[SyncHashProperty];
            return new RemoteTestCase
            {
                Key = (string)json["key"]!,
                Name = (string?)json["name"] ?? "",
                Labels = json["labels"]?.AsArray().Select(l => (string)l!).ToList() ?? new List<string>(),
                Steps = json["testScript"]?["steps"]?.AsArray().Select(s => ToStep((JsonObject)s!)).ToList() ?? new List<LocalTestCaseStep>(),
                Examples = parameters == null ? new List<LocalTestCaseExamples>() :
                [
                    new LocalTestCaseExamples
                    {
                        Header = header,
                        Rows = parameters["entries"]?.AsArray().Select(e => header.Select(h => (string?)e![h] ?? "").ToList()).ToList() ?? new List<List<string>>()
                    }
                ],
                SyncHash = (string?)syncHash?["hash"],
                Updated = ParseTimestamp((string?)json["updatedOn"]) ?? default,
                LastSynced = ParseTimestamp((string?)syncHash?["synced"])
            };
        }

        private static LocalTestCaseStep ToStep(JsonObject step)
        {
            var description = ((string?)step["description"] ?? "").Trim();
            int space = description.IndexOf(' ');
            var testData = (string?)step["testData"];
            var table = testData?.TrimStart().StartsWith('|') == true
                ? testData.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList()).ToList()
                : null;
            return new LocalTestCaseStep
            {
                Keyword = space < 0 ? "*" : description.Substring(0, space),
                Text = space < 0 ? description : description.Substring(space + 1),
                DocString = table == null ? testData : null,
                DataTable = table
            };
        }

        private static DateTimeOffset? ParseTimestamp(string? value) =>
            DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                ? result : null;
    }
}
