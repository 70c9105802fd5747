/*
 * Helpers shared by the wizard and the connectors.
 */
namespace SpecSync.Shared
{
    public static class SharedSpecSyncServices
    {
        /// <summary>
        /// Splits a project URL into the server URL and its last path segment, e.g.
        /// 'http://jira:8080/PRJ/' gives 'http://jira:8080' and 'PRJ'.
        /// </summary>
        public static void ParseTfsProjectUrl(string projectUrl, out string? serverUrl, out string? projectName)
        {
            var trimmed = projectUrl.TrimEnd('/');
            var lastSlash = trimmed.LastIndexOf('/');
            if (lastSlash < 0 || trimmed.Substring(0, lastSlash).EndsWith("/"))
            {
                serverUrl = trimmed;
                projectName = null;
                return;
            }
            serverUrl = trimmed.Substring(0, lastSlash);
            projectName = trimmed.Substring(lastSlash + 1);
        }
    }
}
