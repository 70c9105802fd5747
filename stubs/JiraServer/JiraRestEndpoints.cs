/*
 * Stands in for a Jira server's REST v2 API (/rest/api/2/...): the calls the tool makes, with
 * Jira's paths and JSON shapes, answered from the in-memory JiraState.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JiraServer;

public static class JiraRestEndpoints
{
    public static JsonObject Error(string message, JsonObject? errors = null) =>
        new() { ["errorMessages"] = new JsonArray(message == "" ? [] : [message]), ["errors"] = errors ?? new JsonObject() };

    private static IResult NotFound(string message) => Results.Json(Error(message), statusCode: 404);
    private static IResult BadRequest(string message, JsonObject? errors = null) => Results.Json(Error(message, errors), statusCode: 400);

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/rest/api/2");
        var state = app.Services.GetRequiredService<JiraState>();
        var options = app.Services.GetRequiredService<JiraServerOptions>();

        // This stub answers with the configured user whatever credentials the request carries, and
        // with a made-up email address; Jira returns the profile of the user who is authenticated.
        api.MapGet("/myself", (HttpRequest request) => Results.Json(new JsonObject
        {
            ["self"] = Base(request) + "/rest/api/2/user?username=" + options.User, ["key"] = options.User, ["name"] = options.User,
            ["emailAddress"] = options.User + "@example.org", ["displayName"] = options.User, ["active"] = true
        }));

        api.MapGet("/project/{key}", (string key, HttpRequest request) =>
        {
            lock (state.Lock)
            {
                var project = state.FindProject(key);
                if (project == null)
                    return NotFound($"No project could be found with key '{key}'.");
                return Results.Json(new JsonObject
                {
                    ["self"] = Base(request) + "/rest/api/2/project/" + project.Id, ["id"] = project.Id, ["key"] = project.Key, ["name"] = project.Name,
                    ["issueTypes"] = new JsonArray(state.IssueTypes.Select(t => (JsonNode)IssueTypeJson(t, request)).ToArray())
                });
            }
        });

        api.MapGet("/field", () => Results.Json(new JsonArray(state.Fields.Select(f => (JsonNode)new JsonObject
        {
            ["id"] = f.Id, ["name"] = f.Name, ["custom"] = f.Custom, ["navigable"] = true, ["searchable"] = true,
            ["schema"] = f.Custom
                ? new JsonObject { ["type"] = f.SchemaType, ["custom"] = f.CustomType, ["customId"] = int.Parse(f.Id["customfield_".Length..]) }
                : new JsonObject { ["type"] = f.SchemaType, ["system"] = f.Id, ["items"] = f.Items }
        }).ToArray())));

        api.MapPost("/issue", (JsonObject body, HttpRequest request) =>
        {
            lock (state.Lock)
            {
                var fields = body["fields"] as JsonObject ?? new JsonObject();
                var project = fields["project"] is JsonObject p ? state.FindProject((string?)p["key"] ?? (string?)p["id"] ?? "") : null;
                var issueType = fields["issuetype"] is JsonObject t
                    ? state.IssueTypes.FirstOrDefault(it => it.Id == (string?)t["id"] || it.Name.Equals((string?)t["name"], StringComparison.OrdinalIgnoreCase))
                    : null;
                var errors = new JsonObject();
                if (project == null) errors["project"] = "valid project is required";
                if (issueType == null) errors["issuetype"] = "valid issue type is required";
                if (string.IsNullOrWhiteSpace((string?)fields["summary"])) errors["summary"] = "You must specify a summary of the issue.";
                CheckFields(fields, errors, "project", "issuetype");
                if (errors.Count > 0)
                    return BadRequest("", errors);
                var issue = state.AddIssue(project!, issueType!);
                SetFields(issue, fields);
                return Results.Json(new JsonObject { ["id"] = issue.Id, ["key"] = issue.Key, ["self"] = Base(request) + "/rest/api/2/issue/" + issue.Id }, statusCode: 201);
            }
        });

        api.MapGet("/issue/{key}", (string key, string? fields, string? properties, HttpRequest request) =>
        {
            lock (state.Lock)
            {
                var issue = state.FindIssue(key);
                return issue == null ? IssueNotFound() : Results.Json(IssueJson(state, issue, fields, properties, request));
            }
        });

        api.MapPut("/issue/{key}", (string key, JsonObject body) =>
        {
            lock (state.Lock)
            {
                var issue = state.FindIssue(key);
                if (issue == null)
                    return IssueNotFound();
                var fields = body["fields"] as JsonObject ?? new JsonObject();
                var errors = new JsonObject();
                if (fields.ContainsKey("summary") && string.IsNullOrWhiteSpace((string?)fields["summary"])) errors["summary"] = "You must specify a summary of the issue.";
                CheckFields(fields, errors);
                if (errors.Count > 0)
                    return BadRequest("", errors);
                SetFields(issue, fields);
                issue.Updated = state.NextTimestamp();
                return Results.NoContent();
            }
        });

        // Entity properties do not change the issue's 'updated' timestamp, as in Jira.
        api.MapPut("/issue/{key}/properties/{property}", async (string key, string property, HttpRequest request) =>
        {
            var value = await JsonNode.ParseAsync(request.Body);
            lock (state.Lock)
            {
                var issue = state.FindIssue(key);
                if (issue == null)
                    return IssueNotFound();
                var existed = issue.Properties.ContainsKey(property);
                issue.Properties[property] = value;
                return existed ? Results.Ok() : Results.StatusCode(201);
            }
        });

        api.MapGet("/search", (string? jql, int? startAt, int? maxResults, string? fields, string? properties, HttpRequest request) =>
        {
            lock (state.Lock)
            {
                var filter = ParseJql(state, jql ?? "", out var error);
                if (filter == null)
                    return BadRequest(error!);
                var matches = state.Issues.Where(filter).OrderBy(i => i.Project.Key).ThenBy(i => int.Parse(i.Key[(i.Key.LastIndexOf('-') + 1)..])).ToList();
                int start = startAt ?? 0, max = Math.Min(maxResults ?? 50, 1000);
                return Results.Json(new JsonObject
                {
                    ["startAt"] = start, ["maxResults"] = max, ["total"] = matches.Count,
                    ["issues"] = new JsonArray(matches.Skip(start).Take(max).Select(i => (JsonNode)IssueJson(state, i, fields, properties, request)).ToArray())
                });
            }
        });

        api.MapPost("/issueLink", (JsonObject body) =>
        {
            lock (state.Lock)
            {
                var type = state.LinkTypes.FirstOrDefault(t => t.Name.Equals((string?)body["type"]?["name"], StringComparison.OrdinalIgnoreCase) || t.Id == (string?)body["type"]?["id"]);
                var from = state.FindIssue((string?)body["inwardIssue"]?["key"] ?? (string?)body["inwardIssue"]?["id"] ?? "");
                var to = state.FindIssue((string?)body["outwardIssue"]?["key"] ?? (string?)body["outwardIssue"]?["id"] ?? "");
                if (type == null)
                    return NotFound("No issue link type with name or id given.");
                if (from == null || to == null)
                    return IssueNotFound();
                state.AddLink(type, from, to);
                return Results.StatusCode(201);
            }
        });
    }

    private static IResult IssueNotFound() => NotFound("Issue Does Not Exist");

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static JsonObject IssueTypeJson(JiraIssueType type, HttpRequest request) =>
        new() { ["self"] = Base(request) + "/rest/api/2/issuetype/" + type.Id, ["id"] = type.Id, ["name"] = type.Name, ["subtask"] = false };

    private static void CheckFields(JsonObject fields, JsonObject errors, params string[] alsoAllowed)
    {
        foreach (var (name, value) in fields)
        {
            if (!JiraState.EditableFields.Contains(name) && !alsoAllowed.Contains(name))
                errors[name] = $"Field '{name}' cannot be set. It is not on the appropriate screen, or unknown.";
            else if (name == "labels" && (value is not JsonArray labels || labels.Any(l => l is not JsonValue || ((string?)l ?? " ").Any(char.IsWhiteSpace))))
                errors[name] = "The labels must be an array of strings without spaces.";
        }
    }

    private static void SetFields(JiraIssue issue, JsonObject fields)
    {
        foreach (var name in JiraState.EditableFields.Where(fields.ContainsKey))
            issue.Fields[name] = fields[name]?.DeepClone();
    }

    private static JsonObject IssueJson(JiraState state, JiraIssue issue, string? fields, string? properties, HttpRequest request)
    {
        var wanted = (fields ?? "*all").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // This stub takes '*navigable' as '*all' and does not understand '-field' exclusions, so a
        // wanted name like '-summary' simply matches no field; Jira leaves out non-navigable
        // fields for '*navigable' and honours the exclusions.
        bool all = wanted.Contains("*all") || wanted.Contains("*navigable");
        var values = new JsonObject();
        foreach (var field in state.Fields.Where(f => all || wanted.Contains(f.Id)))
        {
            values[field.Id] = field.Id switch
            {
                "issuetype" => IssueTypeJson(issue.IssueType, request),
                "project" => new JsonObject { ["id"] = issue.Project.Id, ["key"] = issue.Project.Key, ["name"] = issue.Project.Name },
                "created" => JiraState.FormatTimestamp(issue.Created),
                "updated" => JiraState.FormatTimestamp(issue.Updated),
                "labels" => issue.Fields["labels"]?.DeepClone() ?? new JsonArray(),
                "issuelinks" => new JsonArray(state.Links.Where(l => l.From == issue || l.To == issue).Select(l => (JsonNode)LinkJson(l, issue, request)).ToArray()),
                _ => issue.Fields[field.Id]?.DeepClone()
            };
        }
        var result = new JsonObject { ["id"] = issue.Id, ["self"] = Base(request) + "/rest/api/2/issue/" + issue.Id, ["key"] = issue.Key, ["fields"] = values };
        // Only listed property keys that exist are returned; Jira also accepts '*all' for every
        // property, which in this stub gives an empty object unless a property is literally named
        // so.
        if (properties != null)
            result["properties"] = new JsonObject(properties.Split(',', StringSplitOptions.TrimEntries)
                .Where(issue.Properties.ContainsKey).Select(p => KeyValuePair.Create(p, issue.Properties[p]?.DeepClone())));
        return result;
    }

    /// <summary>The issue's side of a link: an outward link names the other issue as 'outwardIssue', an inward one as 'inwardIssue'.</summary>
    private static JsonObject LinkJson(JiraIssueLink link, JiraIssue issue, HttpRequest request)
    {
        var other = link.From == issue ? link.To : link.From;
        return new JsonObject
        {
            ["id"] = link.Id,
            ["type"] = new JsonObject { ["id"] = link.Type.Id, ["name"] = link.Type.Name, ["inward"] = link.Type.Inward, ["outward"] = link.Type.Outward },
            [link.From == issue ? "outwardIssue" : "inwardIssue"] = new JsonObject
            {
                ["id"] = other.Id, ["key"] = other.Key, ["self"] = Base(request) + "/rest/api/2/issue/" + other.Id
            }
        };
    }

    /// <summary>
    /// The JQL form the client sends: clauses 'field = value' (project, issuetype, key) joined by
    /// AND, optionally followed by 'ORDER BY key [ASC]'.
    /// </summary>
    private static Func<JiraIssue, bool>? ParseJql(JiraState state, string jql, out string? error)
    {
        error = null;
        // This stub accepts only equality clauses on project, issuetype and key joined by AND,
        // with an optional ascending ORDER BY key. Any other JQL that Jira would run gets a 400
        // here.
        var match = Regex.Match(jql, @"^\s*(?<clause>(?<field>\w+)\s*=\s*(?<value>""[^""]*""|[^\s""]+))(\s+AND\s+(?<clause>(?<field>\w+)\s*=\s*(?<value>""[^""]*""|[^\s""]+)))*\s*(ORDER\s+BY\s+key(\s+ASC)?\s*)?$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            error = $"Error in the JQL Query: '{jql}' is not supported by this server.";
            return null;
        }
        Func<JiraIssue, bool> filter = _ => true;
        for (int i = 0; i < match.Groups["field"].Captures.Count; i++)
        {
            var field = match.Groups["field"].Captures[i].Value.ToLowerInvariant();
            var value = match.Groups["value"].Captures[i].Value.Trim('"');
            Func<JiraIssue, bool>? clause = field switch
            {
                "project" => state.FindProject(value) is { } p ? issue => issue.Project == p : null,
                "issuetype" => issue => issue.IssueType.Name.Equals(value, StringComparison.OrdinalIgnoreCase) || issue.IssueType.Id == value,
                "key" => issue => issue.Key.Equals(value, StringComparison.OrdinalIgnoreCase),
                _ => null
            };
            if (clause == null)
            {
                error = field == "project"
                    ? $"The value '{value}' does not exist for the field 'project'."
                    : $"Field '{field}' does not exist or you do not have permission to view it.";
                return null;
            }
            var previous = filter;
            filter = issue => previous(issue) && clause(issue);
        }
        return filter;
    }
}
