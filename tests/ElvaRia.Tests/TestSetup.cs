using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaRia.Tests;

internal static class TestSetup
{
    /// <summary>Keeps every test out of the user's real ApplicationData folder.</summary>
    [ModuleInitializer]
    internal static void Init() => UseFreshAppData();

    /// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a new empty folder.</summary>
    internal static string UseFreshAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "elvaria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }
}
