using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Polling presence probe. Looks for the running process
/// (or a detected install as a fallback).
/// </summary>
public sealed class HearthstonePresence : IGamePresenceSource, IDisposable
{
    private Timer?        _timer;
    private bool          _inGame;
    private GamePresence  _current = GamePresence.NotInstalled;
    private readonly Lock _gate = new();

    public GamePresence Current => _current;
    public event EventHandler<PresenceChangedEventArgs>? PresenceChanged;

    public void Start()
    {
        // Calling Start again does nothing. The timer fires at once, then every 3 seconds.
        if( _timer is not null ) return;
        _timer = new Timer(_ => Recompute(), null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    /// <summary>Called by the match tracker when a game starts/ends.</summary>
    public void SetInGame(bool inGame)
    {
        _inGame = inGame;
        Recompute();
    }

    /// <summary>
    /// Runs on timer threads and on callers of SetInGame. A match only counts while the process is
    /// running, and an existing log folder marks the game as found.
    /// </summary>
    private void Recompute()
    {
        // One at a time: a timer tick and SetInGame must not overwrite each other's newer state.
        using var scope = _gate.EnterScope();
        var running = HearthstoneInstall.IsRunning();
        var found   = running || HearthstoneInstall.CandidateLogDirs().Any(Directory.Exists);

        var next = _inGame && running ? GamePresence.InMatch
                 : running            ? GamePresence.Running
                 : found              ? GamePresence.Installed
                 :                      GamePresence.NotInstalled;

        // The event fires only on real changes.
        if( next == _current ) return;
        _current = next;
        PresenceChanged?.Invoke(this, new PresenceChangedEventArgs(GameId.Hearthstone, next));
    }

    public void Dispose() => _timer?.Dispose();
}
