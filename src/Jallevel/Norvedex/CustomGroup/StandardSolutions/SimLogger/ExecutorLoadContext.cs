/*
 * Loads an executor assembly and its dependencies in a separate, non-collectible context,
 * resolving names through the executor's dependency manifest; Resolving runs only after default
 * probing fails, and a null or zero result lets the runtime continue its own search.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;

internal class ExecutorLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    public ExecutorLoadContext(string name, string executorPath) : base(name, false)
    {
        _resolver = new AssemblyDependencyResolver(executorPath);
        Resolving += OnResolving;
    }

    private Assembly? OnResolving(AssemblyLoadContext loadContext, AssemblyName assemblyName)
    {
        var resolvedPath = _resolver.ResolveAssemblyToPath(assemblyName);
        return resolvedPath == null ? null : LoadFromAssemblyPath(resolvedPath);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return libraryPath == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(libraryPath);
    }
}
