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

    /// <summary>
    /// The browser: an xdg-open first on PATH that writes down the URL it is given, in the
    /// returned folder's "url" file. Disposing puts PATH back.
    /// </summary>
    public static IDisposable RecordOpenedUrls(out string urlFile)
    {
        var bin = NewDir();
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > {bin}/url.tmp && mv {bin}/url.tmp {bin}/url\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        urlFile = Path.Combine(bin, "url");
        return new RestorePath(path);
    }

    private sealed class RestorePath(string? path) : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("PATH", path);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
