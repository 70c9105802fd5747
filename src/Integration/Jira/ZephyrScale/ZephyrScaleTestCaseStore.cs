/*
 * The Zephyr Scale TCM solution: test cases are the Zephyr Scale test cases of the project (name,
 * labels, steps, and the examples as test parameters), and test results are published to Zephyr
 * Scale test cycles, through the app's REST API (/rest/atm/1.0) on the Jira server. A step is one
 * step of the steps text (JiraStepsText), a background step marked 'Background: '. The sync hash
 * is kept in a test case property with the 'updatedOn' time it was stored at.
 */
using System.Text.Json.Nodes;
using SpecSync.Projects;
using SpecSync.PublishTestResults;

namespace SpecSync.Integration.Jira.ZephyrScale
{
    /// <summary>
    /// Implements both the test case store and the test run store. Every request goes through Send,
    /// which prefixes ApiPath to reach the Zephyr Scale API through the shared Jira client.
    /// </summary>
    public class ZephyrScaleTestCaseStore : ITestCaseStore, ITestRunStore
    {
        /// <summary>Relative to the Jira REST API address (/rest/api/2/).</summary>
        public const string ApiPath = "../../atm/1.0/";
        /// <summary>
        /// Key of the test case property that stores an object with "hash" and "synced" (the test
        /// case's updatedOn at the time it was stored).
        /// </summary>
        private const string SyncHashProperty = "syncHash";
        /// <summary>
        /// Background steps share one step list with the scenario steps and are told apart only by
        /// this prefix on their description.
        /// </summary>
        private const string BackgroundPrefix = "Background: ";
        /// <summary>
        /// Run setting names are lowercased before this check. Result setting names are compared
        /// without regard to case.
        /// </summary>
        private static readonly string[] TestRunSettingNames = ["name", "description", "iteration", "version", "folder"];
        private static readonly string[] TestResultSettingNames = ["comment", "environment"];

        private readonly JiraRestClient _client;
        private readonly string _projectKey;

        public ZephyrScaleTestCaseStore(JiraRestClient client, string projectKey)
        {
            _client = client;
            _projectKey = projectKey;
        }

        public RemoteTestCase? Get(string key)
        {
            // A 404 yields null instead of an exception.
            var json = Send(HttpMethod.Get, "testcase/" + Uri.EscapeDataString(key), null, allowNotFound: true);
            return json == null ? null : ToRemoteTestCase((JsonObject)json);
        }

        public IReadOnlyList<RemoteTestCase> GetAll()
        {
            // Paging uses the number of test cases already read as startAt and stops at the first
            // page shorter than pageSize. Example: 450 cases are read at startAt 0, 200 and 400,
            // and the last page of 50 ends the loop. Exactly 400 cases costs one more, empty,
            // request.
            const int pageSize = 200;
            var testCases = new List<RemoteTestCase>();
            // The project key is quoted inside the query, then the whole query is URL-encoded.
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
            // The sync hash is stored after creation. SetSyncHash reads the test case back to get
            // its updatedOn.
            var key = (string)Send(HttpMethod.Post, "testcase", body)!["key"]!;
            SetSyncHash(key, syncHash);
            return key;
        }

        public void Update(string key, LocalTestCase testCase, string syncHash)
        {
            // The updatedOn of the PUT answer is stored as the sync time, which saves a separate
            // read. If the answer has no updatedOn, "synced" is stored as null.
            var updatedOn = (string?)Send(HttpMethod.Put, "testcase/" + Uri.EscapeDataString(key), ToTestCaseJson(testCase))!["updatedOn"];
            StoreSyncHash(key, syncHash, updatedOn);
        }

        public void SetSyncHash(string key, string syncHash)
        {
            var testCase = Send(HttpMethod.Get, "testcase/" + Uri.EscapeDataString(key), null)!;
            StoreSyncHash(key, syncHash, (string?)testCase["updatedOn"]);
        }

        /// <summary>
        /// Always throws, whatever cloneOpId is.
        /// </summary>
        public IReadOnlyList<(string Source, string Clone)> GetClonePairs(int? cloneOpId) =>
            throw new SpecSyncException("Re-linking cloned test cases is not available for Zephyr Scale test cases.");

        public string CreateTestRun(IReadOnlyDictionary<string, string> runSettings, IReadOnlyDictionary<string, string> resultSettings)
        {
            // Result settings are checked here, before the cycle is created, so an unknown name
            // fails without leaving an empty cycle.
            var unknown = resultSettings.Keys.FirstOrDefault(k => !TestResultSettingNames.Contains(k, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                throw new SpecSyncException($"Unknown test result setting '{unknown}'. For Zephyr Scale test results you can specify '{string.Join("', '", TestResultSettingNames)}'.");
            var body = new JsonObject { ["projectKey"] = _projectKey };
            foreach (var (name, value) in runSettings)
            {
                // the '--runComment' option (run setting 'comment') is the test cycle's description
                var setting = name.Equals("comment", StringComparison.OrdinalIgnoreCase) ? "description" : name.ToLowerInvariant();
                if (!TestRunSettingNames.Contains(setting))
                    throw new SpecSyncException($"Unknown test run setting '{name}'. For Zephyr Scale test cycles you can specify '{string.Join("', '", TestRunSettingNames)}'.");
                // Only the first description is kept, whether it came from 'comment' or
                // 'description'. Other settings take the last value given.
                if (setting != "description" || !body.ContainsKey(setting))
                    body[setting] = value;
            }
            return (string)Send(HttpMethod.Post, "testrun", body)!["key"]!;
        }

        public void AddResults(string runKey, IReadOnlyList<RemoteTestResult> results, IReadOnlyDictionary<string, string> resultSettings)
        {
            var comment = resultSettings.GetValueOrDefault("comment");
            var body = new JsonArray(results.Select(r => (JsonNode)new JsonObject
            {
                ["testCaseKey"] = r.TestCaseKey,
                ["status"] = r.Outcome switch { TestOutcome.Passed => "Pass", TestOutcome.Failed => "Fail", _ => "Not Executed" },
                ["executionTime"] = (long)r.Duration.TotalMilliseconds,
                ["environment"] = resultSettings.GetValueOrDefault("environment"),
                ["comment"] = comment == null || r.ErrorMessage == null ? comment ?? r.ErrorMessage : comment + "\n" + r.ErrorMessage
            }).ToArray());
            // All results go in a single request.
            Send(HttpMethod.Post, $"testrun/{Uri.EscapeDataString(runKey)}/testresults", body);
        }

        public void AttachFile(string runKey, string fileName, byte[] content)
        {
            // The file is sent as Base64 text inside a JSON body.
            Send(HttpMethod.Post, $"testrun/{Uri.EscapeDataString(runKey)}/attachments",
                new JsonObject { ["filename"] = fileName, ["content"] = Convert.ToBase64String(content) });
        }

        private void StoreSyncHash(string key, string syncHash, string? updatedOn) =>
            Send(HttpMethod.Put, $"testcase/{Uri.EscapeDataString(key)}/property/{SyncHashProperty}",
                new JsonObject { ["hash"] = syncHash, ["synced"] = updatedOn });

        /// <summary>
        /// Paths are relative to the client's /rest/api/2/ base, so "testcase" becomes
        /// /rest/atm/1.0/testcase. allowNotFound maps to the client's nullIfNotFound.
        /// </summary>
        private JsonNode? Send(HttpMethod method, string path, JsonNode? body, bool allowNotFound = false) =>
            _client.Send(method, ApiPath + path, body, allowNotFound);

        private static JsonObject ToTestCaseJson(LocalTestCase testCase)
        {
            // Examples blocks without a header are left out of the parameters.
            var examples = testCase.Examples.Where(e => e.Header.Count > 0).ToList();
            // The variables are the union of all headers in first-seen order, e.g. [a, b] and [b,
            // c] give a, b, c. Each entry zips a row with its own block's header, so cells beyond
            // that header are dropped.
            var header = examples.SelectMany(e => e.Header).Distinct().ToList();
            return new JsonObject
            {
                ["name"] = testCase.Name,
                ["labels"] = new JsonArray(testCase.Tags.Select(t => (JsonNode)t).ToArray()),
                ["testScript"] = new JsonObject
                {
                    ["type"] = "STEP_BY_STEP",
                    ["steps"] = new JsonArray(testCase.BackgroundSteps.Select(s => BackgroundPrefix + FormatStep(s)).Concat(testCase.Steps.Select(FormatStep))
                        .Select(d => (JsonNode)new JsonObject { ["description"] = d }).ToArray())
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
            // Reading back, all entries form one examples block over the union header. Block names
            // and tags are not stored, and a variable missing from an entry reads as "".
            var parameters = json["parameters"] as JsonObject;
            var header = parameters?["variables"]?.AsArray().Select(v => (string)v!["name"]!).ToList() ?? new List<string>();
            var syncHash = json["properties"]?[SyncHashProperty];
            // A step without a description reads as "", which ParseStep turns into a '*' step.
            var steps = json["testScript"]?["steps"]?.AsArray().Select(s => (string?)s!["description"] ?? "").ToList() ?? new List<string>();
            return new RemoteTestCase
            {
                Key = (string)json["key"]!,
                Name = (string?)json["name"] ?? "",
                Labels = json["labels"]?.AsArray().Select(l => (string)l!).ToList() ?? new List<string>(),
                BackgroundSteps = steps.Where(d => d.StartsWith(BackgroundPrefix)).Select(d => ParseStep(d.Substring(BackgroundPrefix.Length))).ToList(),
                Steps = steps.Where(d => !d.StartsWith(BackgroundPrefix)).Select(ParseStep).ToList(),
                Examples = parameters == null ? new List<LocalTestCaseExamples>() :
                [
                    new LocalTestCaseExamples
                    {
                        // Rows use the same order as the header variables, so each cell matches
                        // its column by name.
                        Header = header,
                        Rows = parameters["entries"]?.AsArray().Select(e => header.Select(h => (string?)e![h] ?? "").ToList()).ToList() ?? new List<List<string>>()
                    }
                ],
                SyncHash = (string?)syncHash?["hash"],
                Updated = JiraTcmTestCaseStore.ParseTimestamp((string?)json["updatedOn"]) ?? default,
                LastSynced = JiraTcmTestCaseStore.ParseTimestamp((string?)syncHash?["synced"])
            };
        }

        /// <summary>One step in the readable form of the steps text, with its table or doc string.</summary>
        private static string FormatStep(LocalTestCaseStep step) => JiraStepsText.Format([], [step], []);

        /// <summary>
        /// Takes the first step parsed from a description. A description that yields no step, e.g.
        /// an empty one, becomes a '*' step.
        /// </summary>
        private static LocalTestCaseStep ParseStep(string description) =>
            JiraStepsText.Parse(description).Steps.FirstOrDefault() ?? new LocalTestCaseStep { Keyword = "*" };
    }
}
