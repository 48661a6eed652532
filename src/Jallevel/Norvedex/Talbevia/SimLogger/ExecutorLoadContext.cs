/*
 * Loads a plug-in executor assembly in its own non-collectible load context and resolves that
 * assembly's managed and native dependencies through an AssemblyDependencyResolver built from the
 * assembly's path. Managed lookups go through the Resolving event, and native ones through the
 * LoadUnmanagedDll override.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Jallevel.Norvedex.Talbevia.SimLogger
{
    class ExecutorLoadContext : AssemblyLoadContext
    {
        private AssemblyDependencyResolver _resolver;

        public ExecutorLoadContext(string name, string executorPath) : base(name, isCollectible: false)
        {
            _resolver = new AssemblyDependencyResolver(executorPath);
            Resolving += OnResolving;
        }

        /// <summary>
        /// Resolving is raised only after the normal lookup has failed, so an assembly the default
        /// context already supplies comes from there. Returning null leaves the load failing.
        /// </summary>
        protected Assembly? OnResolving(AssemblyLoadContext loadContext, AssemblyName assemblyName)
        {
            // при распрямленной версии сборки всяко поиск зависимостей не в бинарнике, поэтому требуется это.
            // По умолчанию выполняется поиск с помощью встроенного _resolver 
            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            if (path != null)
            {
                return LoadFromAssemblyPath(path);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
        {
            string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (path != null)
            {
                return LoadUnmanagedDllFromPath(path);
            }

            // Zero hands the name back to the runtime's default native library search.
            return IntPtr.Zero;
        }
    }
}
