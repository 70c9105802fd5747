/*
 * Stands in for the Zephyr Scale app of a Jira server (/rest/atm/1.0/...), which cannot be had here:
 * the calls the tool makes for Zephyr Scale test cases (name, labels, steps, examples parameters
 * and properties), test cycles (with their run settings), test results (status, comment,
 * environment, execution time) and test cycle attachments, answered from in-memory state of its own.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JiraServer;

public class ZephyrTestCase
{
    public required string Key { get; init; }
    public required JiraProject Project { get; init; }
    public string Name { get; set; } = "";
    public JsonArray Labels { get; set; } = new();
    public JsonArray Steps { get; set; } = new();
    public JsonObject? Parameters { get; set; }
    public Dictionary<string, JsonNode?> Properties { get; } = new();
    public DateTimeOffset CreatedOn { get; init; }
    public DateTimeOffset UpdatedOn { get; set; }
}

public record ZephyrTestResult(string Id, string TestCaseKey, string Status, string? Environment, string? Comment, long? ExecutionTime);

public record ZephyrAttachment(string Id, string FileName, byte[] Content);

public class ZephyrTestCycle
{
    public required string Key { get; init; }
    public required JiraProject Project { get; init; }
    public required string Name { get; init; }
    /// <summary>description, iteration, version and folder, as given.</summary>
    public Dictionary<string, string?> Settings { get; } = new();
    public List<ZephyrTestResult> Results { get; } = new();
    public List<ZephyrAttachment> Attachments { get; } = new();
}

public class ZephyrScaleState
{
    /// <summary>
    /// This stub uses a fixed list, matched case-insensitively, whereas in Zephyr Scale result
    /// statuses are configured per project and these five are its defaults.
    /// </summary>
    public static readonly string[] Statuses = ["Pass", "Fail", "Not Executed", "In Progress", "Blocked"];
    public static readonly string[] CycleSettings = ["description", "iteration", "version", "folder"];

    public List<ZephyrTestCase> TestCases { get; } = new();
    public List<ZephyrTestCycle> TestCycles { get; } = new();
    private int _nextId = 1;

    public ZephyrTestCase? FindTestCase(string key) => TestCases.FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    public ZephyrTestCycle? FindTestCycle(string key) => TestCycles.FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    public string NextId() => (_nextId++).ToString();
}

public static class ZephyrScaleEndpoints
{
    private const string StateKey = "ZephyrScaleState";

    public static ZephyrScaleState GetState(WebApplication app) => (ZephyrScaleState)((IApplicationBuilder)app).Properties[StateKey]!;

    private static IResult Error(string message, int statusCode = 400) =>
        Results.Json(new JsonObject { ["errorMessages"] = new JsonArray(message) }, statusCode: statusCode);

    public static void Map(WebApplication app)
    {
        var jira = app.Services.GetRequiredService<JiraState>();
        var state = new ZephyrScaleState();
        ((IApplicationBuilder)app).Properties[StateKey] = state;
        var api = app.MapGroup("/rest/atm/1.0");

        api.MapPost("/testcase", (JsonObject body) =>
        {
            lock (jira.Lock)
            {
                var project = jira.FindProject((string?)body["projectKey"] ?? "");
                if (project == null)
                    return Error($"Project '{body["projectKey"]}' was not found.");
                if (string.IsNullOrWhiteSpace((string?)body["name"]))
                    return Error("The test case name is required.");
                var now = jira.NextTimestamp();
                var testCase = new ZephyrTestCase
                {
                    Key = $"{project.Key}-T{state.TestCases.Count(t => t.Project == project) + 1}", Project = project, CreatedOn = now, UpdatedOn = now
                };
                SetTestCase(testCase, body);
                state.TestCases.Add(testCase);
                return Results.Json(new JsonObject { ["id"] = state.NextId(), ["key"] = testCase.Key }, statusCode: 201);
            }
        });

        api.MapGet("/testcase/{key}", (string key) =>
        {
            lock (jira.Lock)
                return state.FindTestCase(key) is { } testCase ? Results.Json(TestCaseJson(testCase)) : Error($"Test case '{key}' was not found.", 404);
        });

        api.MapPut("/testcase/{key}", (string key, JsonObject body) =>
        {
            lock (jira.Lock)
            {
                var testCase = state.FindTestCase(key);
                if (testCase == null)
                    return Error($"Test case '{key}' was not found.", 404);
                if (body.ContainsKey("name") && string.IsNullOrWhiteSpace((string?)body["name"]))
                    return Error("The test case name is required.");
                SetTestCase(testCase, body);
                testCase.UpdatedOn = jira.NextTimestamp();
                return Results.Json(new JsonObject { ["key"] = testCase.Key, ["updatedOn"] = JiraState.FormatTimestamp(testCase.UpdatedOn) });
            }
        });

        // Properties, like Jira entity properties, do not change the test case's 'updatedOn'.
        api.MapPut("/testcase/{key}/property/{name}", async (string key, string name, HttpRequest request) =>
        {
            var value = await JsonNode.ParseAsync(request.Body);
            lock (jira.Lock)
            {
                var testCase = state.FindTestCase(key);
                if (testCase == null)
                    return Error($"Test case '{key}' was not found.", 404);
                testCase.Properties[name] = value;
                return Results.Ok();
            }
        });

        // The query form the client sends: projectKey = "KEY".
        api.MapGet("/testcase/search", (string? query, int? startAt, int? maxResults) =>
        {
            var match = Regex.Match(query ?? "", @"^\s*projectKey\s*=\s*""?(?<key>[^""\s]+)""?\s*$");
            if (!match.Success)
                return Error($"The query '{query}' is not supported.");
            lock (jira.Lock)
                return Results.Json(new JsonArray(state.TestCases.Where(t => t.Project.Key.Equals(match.Groups["key"].Value, StringComparison.OrdinalIgnoreCase))
                    .Skip(startAt ?? 0).Take(Math.Min(maxResults ?? 200, 1000)).Select(t => (JsonNode)TestCaseJson(t)).ToArray()));
        });

        api.MapPost("/testrun", (JsonObject body) =>
        {
            lock (jira.Lock)
            {
                var project = jira.FindProject((string?)body["projectKey"] ?? "");
                if (project == null)
                    return Error($"Project '{body["projectKey"]}' was not found.");
                var name = (string?)body["name"];
                if (string.IsNullOrWhiteSpace(name))
                    return Error("The test cycle name is required.");
                // Any other field gets a 400 in this stub, whereas Zephyr Scale also accepts
                // fields such as planned dates and an items list of results when a test cycle is
                // created.
                var unknown = body.Select(p => p.Key).Except(["projectKey", "name", .. ZephyrScaleState.CycleSettings]).FirstOrDefault();
                if (unknown != null)
                    return Error($"Unknown test cycle field '{unknown}'.");
                if ((string?)body["folder"] is { } folder && !folder.StartsWith('/'))
                    return Error("The folder must be a path starting with '/'.");
                var cycle = new ZephyrTestCycle { Key = $"{project.Key}-C{state.TestCycles.Count(c => c.Project == project) + 1}", Project = project, Name = name };
                foreach (var setting in ZephyrScaleState.CycleSettings)
                    cycle.Settings[setting] = (string?)body[setting];
                state.TestCycles.Add(cycle);
                return Results.Json(new JsonObject { ["id"] = state.NextId(), ["key"] = cycle.Key }, statusCode: 201);
            }
        });

        api.MapGet("/testrun/{key}", (string key) =>
        {
            lock (jira.Lock)
            {
                var cycle = state.FindTestCycle(key);
                if (cycle == null)
                    return Error($"Test cycle '{key}' was not found.", 404);
                var json = new JsonObject { ["key"] = cycle.Key, ["projectKey"] = cycle.Project.Key, ["name"] = cycle.Name };
                foreach (var (setting, value) in cycle.Settings)
                    json[setting] = value;
                json["items"] = new JsonArray(cycle.Results.Select(r => (JsonNode)new JsonObject
                {
                    ["id"] = r.Id, ["testCaseKey"] = r.TestCaseKey, ["status"] = r.Status, ["environment"] = r.Environment,
                    ["comment"] = r.Comment, ["executionTime"] = r.ExecutionTime
                }).ToArray());
                json["attachments"] = new JsonArray(cycle.Attachments.Select(a => (JsonNode)new JsonObject
                {
                    ["id"] = a.Id, ["filename"] = a.FileName, ["filesize"] = a.Content.Length
                }).ToArray());
                return Results.Json(json);
            }
        });

        api.MapPost("/testrun/{key}/testresults", (string key, JsonArray body) =>
        {
            lock (jira.Lock)
            {
                var cycle = state.FindTestCycle(key);
                if (cycle == null)
                    return Error($"Test cycle '{key}' was not found.", 404);
                var results = new List<ZephyrTestResult>();
                foreach (var item in body.OfType<JsonObject>())
                {
                    var testCase = state.FindTestCase((string?)item["testCaseKey"] ?? "");
                    if (testCase == null || testCase.Project != cycle.Project)
                        return Error($"Test case '{item["testCaseKey"]}' was not found in project '{cycle.Project.Key}'.");
                    var status = ZephyrScaleState.Statuses.FirstOrDefault(s => s.Equals((string?)item["status"], StringComparison.OrdinalIgnoreCase));
                    if (status == null)
                        return Error($"Unknown status '{item["status"]}'. Valid statuses: {string.Join(", ", ZephyrScaleState.Statuses)}.");
                    results.Add(new ZephyrTestResult(state.NextId(), testCase.Key, status, (string?)item["environment"], (string?)item["comment"], (long?)item["executionTime"]));
                }
                cycle.Results.AddRange(results);
                return Results.Json(new JsonArray(results.Select(r => (JsonNode)new JsonObject { ["id"] = r.Id }).ToArray()), statusCode: 201);
            }
        });

        // The file comes as {"filename": ..., "content": base64}.
        api.MapPost("/testrun/{key}/attachments", (string key, JsonObject body) =>
        {
            // Zephyr Scale takes the file as multipart form data, whereas this stub reads only the
            // JSON form described above.
            byte[] content;
            try { content = Convert.FromBase64String((string?)body["content"] ?? ""); }
            catch (FormatException) { return Error("The attachment content must be base64."); }
            if (string.IsNullOrWhiteSpace((string?)body["filename"]))
                return Error("The attachment file name is required.");
            lock (jira.Lock)
            {
                var cycle = state.FindTestCycle(key);
                if (cycle == null)
                    return Error($"Test cycle '{key}' was not found.", 404);
                var attachment = new ZephyrAttachment(state.NextId(), (string)body["filename"]!, content);
                cycle.Attachments.Add(attachment);
                return Results.Json(new JsonObject { ["id"] = attachment.Id }, statusCode: 201);
            }
        });
    }

    private static void SetTestCase(ZephyrTestCase testCase, JsonObject body)
    {
        if (body.ContainsKey("name"))
            testCase.Name = (string)body["name"]!;
        if (body["labels"] is JsonArray labels)
            testCase.Labels = (JsonArray)labels.DeepClone();
        if (body["testScript"]?["steps"] is JsonArray steps)
            testCase.Steps = (JsonArray)steps.DeepClone();
        if (body.ContainsKey("parameters"))
            testCase.Parameters = body["parameters"]?.DeepClone() as JsonObject;
    }

    /// <summary>
    /// This stub reports every test case with a STEP_BY_STEP script, even one with no steps, and
    /// SetTestCase keeps only testScript.steps, whereas Zephyr Scale also has plain-text and BDD
    /// scripts.
    /// </summary>
    private static JsonObject TestCaseJson(ZephyrTestCase testCase) => new()
    {
        ["key"] = testCase.Key, ["projectKey"] = testCase.Project.Key, ["name"] = testCase.Name,
        ["labels"] = testCase.Labels.DeepClone(),
        ["testScript"] = new JsonObject { ["type"] = "STEP_BY_STEP", ["steps"] = testCase.Steps.DeepClone() },
        ["parameters"] = testCase.Parameters?.DeepClone(),
        ["properties"] = new JsonObject(testCase.Properties.Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))),
        ["createdOn"] = JiraState.FormatTimestamp(testCase.CreatedOn), ["updatedOn"] = JiraState.FormatTimestamp(testCase.UpdatedOn)
    };
}
