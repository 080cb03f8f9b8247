using System.Collections.Concurrent;
using System.Diagnostics;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Games.WowForever;
using Xunit;

namespace BRIDATIA.Tests.Games;

/// <summary>The game tests set process-wide variables (WINEPREFIX, BRIDATIA_SNAP_STATE_DIR), so they run one at a time, with the Hearthstone tests that set WINEPREFIX too.</summary>
[CollectionDefinition(Name)]
public sealed class GamesCollection
{
    public const string Name = "WINEPREFIX";
}

/// <summary>Settings kept in memory, for both settings surfaces the game parts take.</summary>
internal sealed class MemorySettings : IWowForeverSettings, IKeyValueSettings
{
    public ConcurrentDictionary<string, string?> Values { get; } = new();
    public Task<string?> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task SetAsync(string key, string? value) { Values[key] = value; return Task.CompletedTask; }
}

internal static class GamesTestKit
{
    /// <summary>A running process whose executable is a copy of sleep at <paramref name="exePath"/>,
    /// so process lookups by name or by path see a game client.</summary>
    public static IDisposable FakeProcess(string exePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(exePath)!);
        File.Copy("/bin/sleep", exePath, overwrite: true);
        File.SetUnixFileMode(exePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var process = Process.Start(new ProcessStartInfo(exePath, "60") { UseShellExecute = false })!;
        return new Stopper(process);
    }

    private sealed class Stopper(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
