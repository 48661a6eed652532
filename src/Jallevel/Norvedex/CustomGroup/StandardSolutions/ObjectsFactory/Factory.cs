using System.Reflection;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.ObjectsFactory;

/// <summary>
/// Creates objects of type <typeparamref name="T"/> by the name of their type, from an assembly
/// file in the factory's directory or from this library.
/// </summary>
public class Factory<T> where T : class
{
    private readonly string? _directory;

    public Factory(string? directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// Looks for the type in <paramref name="assemblyFileName"/> under the factory's directory when
    /// that file exists, then in this library. Returns null when neither has it.
    /// </summary>
    public T? GetObject(string typeName, string assemblyFileName)
    {
        var path = string.IsNullOrWhiteSpace(_directory) ? null : Path.GetFullPath(Path.Combine(_directory, assemblyFileName));
        var assemblies = path != null && File.Exists(path)
            ? new[] { LoadedExecutorAssemblies.Load(path), typeof(Factory<T>).Assembly }
            : new[] { typeof(Factory<T>).Assembly };
        var type = assemblies.SelectMany(x => x.GetTypes())
            .FirstOrDefault(x => x.Name == typeName && !x.IsAbstract && typeof(T).IsAssignableFrom(x));
        return type == null ? null : (T?)Activator.CreateInstance(type, true);
    }
}

/// <summary>
/// Executor assemblies loaded so far. Each file is loaded once per process into its own
/// <see cref="ExecutorLoadContext"/>, which is never freed, so the queue's executors and the
/// readers meet the same assembly.
/// </summary>
internal static class LoadedExecutorAssemblies
{
    private static readonly Dictionary<string, Assembly> Assemblies = new();

    internal static Assembly Load(string path)
    {
        lock (Assemblies)
        {
            if (!Assemblies.TryGetValue(path, out var assembly))
            {
                assembly = new ExecutorLoadContext(Path.GetFileNameWithoutExtension(path), path).LoadFromAssemblyPath(path);
                Assemblies.Add(path, assembly);
            }

            return assembly;
        }
    }
}
