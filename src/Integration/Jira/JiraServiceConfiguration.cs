/*
 * Registers the Jira services: the connector factory behind IRemoteConnectionFactory.
 */
using BoDi;

namespace SpecSync.Integration.Jira
{
    public static class JiraServiceConfiguration
    {
        public static void RegisterServices(IObjectContainer container)
        {
            container.RegisterTypeAs<JiraConnectorFactory, IRemoteConnectionFactory>();
        }
    }
}
