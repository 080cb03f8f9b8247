/*
 * Resolves the folder layout under the shared app-data root. The root is created once, when the
 * type initializes, and the cache and logs folders are created on every read of their properties.
 */
namespace BRIDATIA.Data;

/// <summary>Where the app keeps its local database, cache and logs.</summary>
public static class AppPaths
{
    public static string Root { get; } = BRIDATIA.Core.AppDataRoot.Path;

    public static string DatabaseFile => Path.Combine(Root, "companion.db");
    public static string CacheDir => Ensure(Path.Combine(Root, "cache"));
    public static string LogsDir => Ensure(Path.Combine(Root, "logs"));

    static AppPaths()
    {
        Ensure(Root);
    }

    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
