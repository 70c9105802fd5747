/*
 * Placeholder: resolves the remote configuration and credentials, filled by the push issue.
 */
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.Synchronization;

namespace SpecSync.Tasks
{
    public class CheckConfigurationTask
    {
        public CheckConfigurationTask(ISyncSettings syncSettings, SpecSyncConfiguration configuration, IPasswordHelper passwordHelper)
        {
        }

        public void ResolveRemoteConfiguration(string? projectUrl) => throw new NotSupportedException();

        public void ResolveRemoteSettings(string? projectUrl) => throw new NotSupportedException();

        public bool GetIsPATAuthentication(SpecSyncConfiguration configuration) => throw new NotSupportedException();
    }
}
