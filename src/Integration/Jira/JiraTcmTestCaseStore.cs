/*
 * The test cases of the JiraTcmCustomization solution: issues of the test case issue type
 * (jira/testCaseIssueType/name) in the project, with the scenario name as summary, the tags as labels
 * and the steps as readable text (JiraStepsText) in the custom steps field (jira/customStepsField).
 * The sync hash and the time it was stored go into an issue property, which leaves 'updated' as it is.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SpecSync.Configuration;
using SpecSync.Projects;

namespace SpecSync.Integration.Jira
{
    public class JiraTcmTestCaseStore : ITestCaseStore
    {
        public const string SyncPropertyKey = "specsync-sync";
        private const int PageSize = 100;
        private readonly JiraRestClient _client;
        private readonly string _projectKey;
        private readonly string _issueTypeName;
        private readonly string _stepsFieldId;

        public JiraTcmTestCaseStore(JiraRestClient client, string projectKey, JiraConfiguration configuration)
        {
            _client = client;
            _projectKey = projectKey;
            var issueTypeName = configuration.TestCaseIssueType.Name ?? "Test Case";
            var project = client.Get("project/" + Uri.EscapeDataString(projectKey))!;
            _issueTypeName = (project["issueTypes"] as JsonArray ?? new JsonArray()).Select(t => (string?)t?["name"])
                .FirstOrDefault(n => string.Equals(n, issueTypeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new SpecSyncConfigurationException($"The test case issue type '{issueTypeName}' (jira/testCaseIssueType/name) does not exist in the Jira project '{projectKey}'.");
            var fieldName = configuration.CustomStepsField.Field.Name ?? "Test Case Steps";
            _stepsFieldId = (client.Get("field") as JsonArray ?? new JsonArray())
                .Where(f => string.Equals((string?)f?["name"], fieldName, StringComparison.OrdinalIgnoreCase) || (string?)f?["id"] == fieldName)
                .Select(f => (string?)f!["id"]).FirstOrDefault()
                ?? throw new SpecSyncConfigurationException($"The steps field '{fieldName}' (jira/customStepsField/field/name) does not exist on the Jira server.");
        }

        private string FieldList => $"summary,labels,updated,issuetype,{_stepsFieldId}";

        public RemoteTestCase? Get(string key)
        {
            var issue = _client.Get($"issue/{Uri.EscapeDataString(key)}?fields={FieldList}&properties={SyncPropertyKey}", nullIfNotFound: true);
            return issue == null ? null : ToTestCase(issue);
        }

        public IReadOnlyList<RemoteTestCase> GetAll() => Search(FieldList).Select(ToTestCase).ToList();

        private IEnumerable<JsonNode> Search(string fields)
        {
            var jql = Uri.EscapeDataString($"project = \"{_projectKey}\" AND issuetype = \"{_issueTypeName}\" ORDER BY key ASC");
            for (int startAt = 0, total = 1; startAt < total;)
            {
                var page = _client.Get($"search?jql={jql}&startAt={startAt}&maxResults={PageSize}&fields={fields}&properties={SyncPropertyKey}")!;
                total = (int?)page["total"] ?? 0;
                var issues = (page["issues"] as JsonArray ?? new JsonArray()).Select(i => i!).ToList();
                foreach (var issue in issues)
                    yield return issue;
                if (issues.Count == 0)
                    break;
                startAt += issues.Count;
            }
        }

        private RemoteTestCase ToTestCase(JsonNode issue)
        {
            var fields = issue["fields"]!;
            var steps = JiraStepsText.Parse((string?)fields[_stepsFieldId]);
            var sync = issue["properties"]?[SyncPropertyKey];
            return new RemoteTestCase
            {
                Key = (string)issue["key"]!,
                Name = (string?)fields["summary"] ?? "",
                Labels = (fields["labels"] as JsonArray ?? new JsonArray()).Select(l => (string)l!).ToList(),
                BackgroundSteps = steps.BackgroundSteps,
                Steps = steps.Steps,
                Examples = steps.Examples,
                SyncHash = (string?)sync?["syncHash"],
                Updated = ParseTimestamp((string?)fields["updated"]) ?? DateTimeOffset.MinValue,
                LastSynced = ParseTimestamp((string?)sync?["lastSynced"])
            };
        }

        /// <summary>Jira's timestamps, e.g. '2024-05-01T10:20:30.123+0000'.</summary>
        internal static DateTimeOffset? ParseTimestamp(string? value) =>
            value == null ? null : DateTimeOffset.Parse(Regex.Replace(value, @"([+-]\d\d)(\d\d)$", "$1:$2"), CultureInfo.InvariantCulture);

        private JsonObject GetFields(LocalTestCase testCase) => new()
        {
            ["summary"] = testCase.Name,
            ["labels"] = new JsonArray(testCase.Tags.Select(t => (JsonNode)t).ToArray()),
            [_stepsFieldId] = JiraStepsText.Format(testCase.BackgroundSteps, testCase.Steps, testCase.Examples)
        };

        public string Create(LocalTestCase testCase, string syncHash)
        {
            var fields = GetFields(testCase);
            fields["project"] = new JsonObject { ["key"] = _projectKey };
            fields["issuetype"] = new JsonObject { ["name"] = _issueTypeName };
            var key = (string)_client.Post("issue", new JsonObject { ["fields"] = fields })!["key"]!;
            SetSyncHash(key, syncHash);
            return key;
        }

        public void Update(string key, LocalTestCase testCase, string syncHash)
        {
            _client.Put("issue/" + Uri.EscapeDataString(key), new JsonObject { ["fields"] = GetFields(testCase) });
            SetSyncHash(key, syncHash);
        }

        /// <summary>
        /// The sync time stored is the issue's own 'updated' value, so a later change on the server
        /// is later than it whatever the local clock says.
        /// </summary>
        public void SetSyncHash(string key, string syncHash)
        {
            var issue = _client.Get($"issue/{Uri.EscapeDataString(key)}?fields=updated")!;
            _client.Put($"issue/{Uri.EscapeDataString(key)}/properties/{SyncPropertyKey}",
                new JsonObject { ["syncHash"] = syncHash, ["lastSynced"] = (string?)issue["fields"]!["updated"] });
        }

        /// <summary>
        /// The 'Cloners' links between the project's test cases ('X clones Y': Y is the source).
        /// Jira has no clone operations, so all of them are returned whatever cloneOpId is.
        /// </summary>
        public IReadOnlyList<(string Source, string Clone)> GetClonePairs(int? cloneOpId)
        {
            var pairs = new List<(string Source, string Clone)>();
            foreach (var issue in Search("issuelinks"))
            {
                var key = (string)issue["key"]!;
                foreach (var link in issue["fields"]?["issuelinks"] as JsonArray ?? new JsonArray())
                {
                    // only a test case of this project that clones another issue is a clone
                    if (!string.Equals((string?)link?["type"]?["name"], "Cloners", StringComparison.OrdinalIgnoreCase)
                        || link!["outwardIssue"] is not { } source)
                        continue;
                    var pair = ((string)source["key"]!, key);
                    if (!pairs.Contains(pair))
                        pairs.Add(pair);
                }
            }
            return pairs;
        }
    }
}
