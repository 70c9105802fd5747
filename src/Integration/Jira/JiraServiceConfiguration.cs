/*
 * Placeholder: registers the Jira services, filled by the push issue.
 */
using BoDi;

namespace SpecSync.Integration.Jira
{
    public static class JiraServiceConfiguration
    {
        public static void RegisterServices(IObjectContainer container)
        {
        }
    }
}
