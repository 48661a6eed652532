/*
 * A named assembly load context resolves managed and native dependencies for one executor
 * assembly, using the dependency information found beside the path it is given. Managed assemblies
 * are resolved in a Resolving event handler. Native libraries are resolved in the LoadUnmanagedDll
 * override.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace RalbeRa.Standard.SimLogger
{
    internal class ExecutorLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public ExecutorLoadContext(string name, string executorPath) : base(name)
        {
            _resolver = new AssemblyDependencyResolver(executorPath);
            // Resolving is raised only after the runtime's earlier lookups fail to find an
            // assembly, so this handler serves as the fallback.
            this.Resolving += OnResolving;
        }

        private Assembly? OnResolving(AssemblyLoadContext loadContext, AssemblyName assemblyName)
        {
            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);

            if (assemblyPath == null)
            {
                // Returning null lets any other Resolving handlers try before the load fails.
                return null;
            }

            return LoadFromAssemblyPath(assemblyPath);
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);

            if (libraryPath == null)
            {
                // Returning IntPtr.Zero hands the native library lookup back to the runtime's
                // default probing.
                return IntPtr.Zero;
            }

            return LoadUnmanagedDllFromPath(libraryPath);
        }
    }
}
