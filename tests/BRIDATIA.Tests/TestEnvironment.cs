using System.Runtime.CompilerServices;

namespace BRIDATIA.Tests;

/// <summary>
/// Points HOME and the XDG folders at a temporary directory before any test runs, so
/// AppDataRoot (resolved once per process) and every store use throw-away folders.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bridatia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        foreach (var (name, sub) in new[] { ("HOME", "home"), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            var dir = Path.Combine(Root, sub);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
        Environment.SetEnvironmentVariable("BRIDATIA_MOCK_BACKEND", "1");
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
