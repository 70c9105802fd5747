/*
 * Stands in for a Jira server's data: the in-memory projects, issue types, fields, issues (with
 * their entity properties) and issue links. Every REST answer is computed from this state.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace JiraServer;

public record JiraProject(string Id, string Key, string Name);

public record JiraIssueType(string Id, string Name);

public record JiraField(string Id, string Name, bool Custom, string SchemaType, string? Items = null, string? CustomType = null);

public record JiraLinkType(string Id, string Name, string Inward, string Outward);

/// <summary>A link from one issue (outward description, e.g. "clones") to another.</summary>
public record JiraIssueLink(string Id, JiraLinkType Type, JiraIssue From, JiraIssue To);

public class JiraIssue
{
    public required string Id { get; init; }
    public required string Key { get; init; }
    public required JiraProject Project { get; init; }
    public required JiraIssueType IssueType { get; init; }
    public JsonObject Fields { get; } = new();
    public Dictionary<string, JsonNode?> Properties { get; } = new();
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; set; }
}

public class JiraState
{
    /// <summary>
    /// The id is fixed in this stub, whereas in Jira a custom field's id is assigned by the
    /// instance when the field is created.
    /// </summary>
    public const string StepsFieldId = "customfield_10001";

    public JiraState(IEnumerable<string> projectKeys)
    {
        Projects = projectKeys.Select((key, i) => new JiraProject((10000 + i).ToString(), key, key + " project")).ToList();
    }

    public object Lock { get; } = new();
    public List<JiraProject> Projects { get; }
    public List<JiraIssueType> IssueTypes { get; } = [new("10100", "Test Case"), new("10101", "Bug")];
    public List<JiraLinkType> LinkTypes { get; } = [new("10200", "Cloners", "is cloned by", "clones")];

    public List<JiraField> Fields { get; } =
    [
        new("summary", "Summary", false, "string"),
        new("description", "Description", false, "string"),
        new("labels", "Labels", false, "array", "string"),
        new("issuetype", "Issue Type", false, "issuetype"),
        new("project", "Project", false, "project"),
        new("created", "Created", false, "datetime"),
        new("updated", "Updated", false, "datetime"),
        new("issuelinks", "Linked Issues", false, "array", "issuelinks"),
        new(StepsFieldId, "Test Case Steps", true, "string", null, "com.atlassian.jira.plugin.system.customfieldtypes:textarea")
    ];

    /// <summary>The fields a client may set on create or edit.</summary>
    public static readonly string[] EditableFields = ["summary", "description", "labels", StepsFieldId];

    public List<JiraIssue> Issues { get; } = new();
    public List<JiraIssueLink> Links { get; } = new();
    private int _nextIssueId = 10001;
    private int _nextLinkId = 10001;
    private DateTimeOffset _lastTimestamp;

    public JiraProject? FindProject(string keyOrId) =>
        Projects.FirstOrDefault(p => p.Key.Equals(keyOrId, StringComparison.OrdinalIgnoreCase) || p.Id == keyOrId);

    public JiraIssue? FindIssue(string keyOrId) =>
        Issues.FirstOrDefault(i => i.Key.Equals(keyOrId, StringComparison.OrdinalIgnoreCase) || i.Id == keyOrId);

    public JiraIssue AddIssue(JiraProject project, JiraIssueType issueType)
    {
        var now = NextTimestamp();
        // The key number is the count of the project's issues in the list plus one, whereas Jira
        // keeps a per-project counter that never reuses a number.
        var issue = new JiraIssue
        {
            Id = (_nextIssueId++).ToString(),
            Key = $"{project.Key}-{Issues.Count(i => i.Project == project) + 1}",
            Project = project, IssueType = issueType, Created = now, Updated = now
        };
        Issues.Add(issue);
        return issue;
    }

    public JiraIssueLink AddLink(JiraLinkType type, JiraIssue from, JiraIssue to)
    {
        var link = new JiraIssueLink((_nextLinkId++).ToString(), type, from, to);
        Links.Add(link);
        from.Updated = to.Updated = NextTimestamp();
        return link;
    }

    /// <summary>Millisecond timestamps (as Jira has them) that never repeat, so every change is later than the one before.</summary>
    public DateTimeOffset NextTimestamp()
    {
        var now = DateTimeOffset.UtcNow;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
        _lastTimestamp = now > _lastTimestamp ? now : _lastTimestamp.AddMilliseconds(1);
        return _lastTimestamp;
    }

    public static string FormatTimestamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "+0000";
}
