using System.Reflection;
using Finkit.ManicTime.Client;

namespace PluginTests;

/// <summary>A data folder of its own for each test, and a loader on it.</summary>
public static class TestData
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static PluginLoader Load(string dataDir, params string[] assemblyNames)
    {
        var loader = new PluginLoader(dataDir);
        loader.Load(assemblyNames.Select(Assembly.Load).ToArray());
        return loader;
    }
}
