/*
 * Loads the plugins listed in the configuration when the engine starts a command: each package is
 * resolved through INuGetPluginResolver, its assemblies are loaded into a load context of their
 * own, and every ISpecSyncPlugin class in them is given the engine's container to add services
 * (for example a test result loader).
 */
using System.Runtime.Loader;
using BoDi;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Plugins
{
    public interface ISpecSyncPlugin
    {
        void Initialize(IObjectContainer container);
    }

    public class PluginLoader
    {
        private readonly IObjectContainer _container;
        private readonly INuGetPluginResolver _resolver;
        private readonly ISpecSyncSettings _settings;
        private readonly ISpecSyncTracer _tracer;

        public PluginLoader(IObjectContainer container, INuGetPluginResolver resolver, ISpecSyncSettings settings, ISpecSyncTracer tracer)
        {
            _container = container;
            _resolver = resolver;
            _settings = settings;
            _tracer = tracer;
        }

        /// <summary>
        /// Returns false when a plugin could not be loaded; the error names its package.
        /// </summary>
        public bool LoadPlugins()
        {
            var loaded = true;
            foreach (var plugin in _settings.Configuration.Plugins)
            {
                var packageName = $"{plugin.PackageName} {plugin.PackageVersion}";
                try
                {
                    var loadContext = new AssemblyLoadContext(packageName);
                    var pluginTypes = _resolver.ResolvePluginAssemblies(plugin).GetAwaiter().GetResult()
                        .Select(loadContext.LoadFromAssemblyPath).ToArray()
                        .SelectMany(assembly => assembly.GetExportedTypes())
                        .Where(type => type.IsClass && !type.IsAbstract && typeof(ISpecSyncPlugin).IsAssignableFrom(type))
                        .ToArray();
                    if (pluginTypes.Length == 0)
                        throw new SpecSyncException($"No class implements {nameof(ISpecSyncPlugin)}.");
                    foreach (var pluginType in pluginTypes)
                    {
                        ((ISpecSyncPlugin)Activator.CreateInstance(pluginType)!).Initialize(_container);
                        _tracer.LogVerbose($"Plugin {pluginType.FullName} loaded from package '{packageName}'.");
                    }
                }
                catch (Exception ex)
                {
                    _tracer.TraceError($"The plugin package '{packageName}' cannot be loaded: {ex.Message}");
                    loaded = false;
                }
            }
            return loaded;
        }
    }
}
