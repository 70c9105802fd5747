/*
 * Stands in for a Jira server, which cannot be had here: a small ASP.NET Core program that keeps
 * projects, issue types, fields, issues, issue links and issue properties in memory and answers the
 * Jira REST v2 calls the tool makes. Start it with
 *   dotnet run --project stubs/JiraServer -- --urls http://127.0.0.1:5080 [--projects PRJ,OTHER] [--user admin] [--token admin-token] [--pat TOKEN]
 * (or the environment variables JIRA_PROJECTS, JIRA_USER, JIRA_TOKEN, JIRA_PAT).
 */
namespace JiraServer;

public static class Program
{
    public static void Main(string[] args) => JiraServerApp.Build(args).Run();
}
