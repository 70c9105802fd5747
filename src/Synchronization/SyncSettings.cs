/*
 * The settings of one engine run: the product and the layered configuration.
 */
using SpecSync.Configuration;

namespace SpecSync.Synchronization
{
    public interface ISyncSettings
    {
        SpecSyncProduct Product { get; }
        SpecSyncConfiguration Configuration { get; }
    }

    public interface ISpecSyncSettings : ISyncSettings
    {
    }

    public class SyncSettings : ISpecSyncSettings
    {
        public SpecSyncProduct Product { get; set; }
        public SpecSyncConfiguration Configuration { get; set; } = new();
    }

    /// <summary>
    /// The engine's BoDi container, named after what it was built for.
    /// </summary>
    public class SpecSyncObjectContainer : BoDi.ObjectContainer
    {
        public SpecSyncObjectContainer(string name) : base(null)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
