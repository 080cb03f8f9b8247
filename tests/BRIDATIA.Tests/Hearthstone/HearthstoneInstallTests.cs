using System.Diagnostics;
using BRIDATIA.Core;
using BRIDATIA.Core.Models;
using BRIDATIA.Games.Hearthstone;
using Xunit;
using static BRIDATIA.Tests.Hearthstone.HsTestKit;

namespace BRIDATIA.Tests.Hearthstone;

/// <summary>Tests that point WINEPREFIX at a fake prefix; they share one collection so none run at once.</summary>
[Collection(BRIDATIA.Tests.Games.GamesCollection.Name)]
public class HearthstoneInstallTests
{
    // Job 1: the missing zones are appended to log.config in the prefix; what is there stays.
    [Fact]
    public void LogConfigGetsTheZonesAndKeepsWhatIsThere()
    {
        using var prefix = new FakePrefix();
        var config = Path.Combine(prefix.Profile, "AppData", "Local", "Blizzard", "Hearthstone", "log.config");
        Assert.Equal(config, HearthstoneInstall.LogConfigPath);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "[Power]\nLogLevel=1\nVerbose=false\n\n[Achievements]\nLogLevel=1\n");

        Assert.False(LogConfigInstaller.IsInstalled());
        Assert.True(LogConfigInstaller.Install());
        var text = File.ReadAllText(config);
        Assert.StartsWith("[Power]\nLogLevel=1\nVerbose=false\n\n[Achievements]\nLogLevel=1", text);
        Assert.Single(text.Split('\n'), l => l == "[Power]");
        Assert.Contains("[Decks]", text);
        Assert.True(LogConfigInstaller.IsInstalled());
        Assert.False(LogConfigInstaller.Install());
    }

    // Job 2: the game's Logs folder, the newest session's Power.log and the running game are found
    // under the prefix.
    [Fact]
    public void FindsLogsAndTheRunningGame()
    {
        using var prefix = new FakePrefix();
        SessionFile(prefix.Logs, "2026_01_01_10_00_00", "Power.log");
        var newest = SessionFile(prefix.Logs, "2026_01_02_10_00_00", "Power.log");
        Directory.CreateDirectory(Path.Combine(prefix.Logs, "Hearthstone_2026_01_03_10_00_00"));   // no Power.log yet

        Assert.Contains(prefix.Logs, HearthstoneInstall.CandidateLogDirs());
        Assert.Equal(newest, HearthstoneInstall.FindPowerLog(null));
        Assert.Null(HearthstoneInstall.FindLog("Decks.log", null));

        var exe = Path.Combine(prefix.Game, "Hearthstone.exe");
        File.WriteAllText(exe, "");
        // Games running elsewhere on the machine are found too, so only this prefix's is looked at.
        Assert.DoesNotContain(exe, WinePrefixes.RunningExePaths("Hearthstone.exe"));
        // A process carrying the game's Windows path as Wine starts it, in this prefix.
        var info = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "sleep 30; :", @"C:\Program Files (x86)\Hearthstone\Hearthstone.exe" } };
        using var game = Process.Start(info)!;
        try { Assert.True(HearthstoneInstall.IsRunning()); Assert.Contains(exe, WinePrefixes.RunningExePaths("Hearthstone.exe")); }
        finally { game.Kill(); game.WaitForExit(); }
    }

    // Job 3 and a run of the module: lines appended to the Power.log under the prefix give a
    // finished, unsigned match with its facts.
    [Fact]
    public async Task ModuleTracksAMatchAppendedToPowerLog()
    {
        using var prefix = new FakePrefix();
        var power = SessionFile(prefix.Logs, "2026_01_01_10_00_00", "Power.log");
        var module = new HearthstoneModule(Cards(out _), NullMemoryReader.Instance);
        Match? match = null;
        module.Matches.MatchCompleted += (_, e) => match = e.Match;
        await module.InitializeAsync();
        try
        {
            await Task.Delay(1000);   // the tailer starts at the file's end
            File.AppendAllLines(power, Game("10:01:00.0000000", "10:20:00.0000000", Won));
            Assert.True(await WaitUntil(() => match is not null));
        }
        finally { await module.ShutdownAsync(); }

        Assert.Equal((MatchOutcome.Win, GameMode.Ranked, DeckFormat.Standard, MatchSource.Client),
            (match!.Outcome, match.Mode, match.Format, match.Source));
        Assert.Equal(("mage", "warrior", "Me", "Opp"), (match.Player.ClassId, match.Opponent.ClassId, match.Player.Name, match.Opponent.Name));
        Assert.True(match.WentFirst);
        Assert.Equal(7, match.Turns);
        Assert.Null(match.Attestation);
    }
}
