using System;
using System.Threading;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Core.Sync;

/// <summary>
/// Game presence for one provider, implemented once and configured with the
/// provider's two questions: installed, and running.
/// </summary>
/// <remarks>The questions run on a 5-second timer and must be cheap. If either
/// throws, the previous state is kept; <see cref="PresenceChanged"/> fires only
/// when the answer changes.</remarks>
public sealed class DataSyncPresence : IGamePresenceSource, IDisposable
{
    private readonly GameId _game;
    private readonly Func<bool> _installed;
    private readonly Func<bool> _running;
    private Timer? _timer;
    /// <summary>
    /// Starts as default(GamePresence). No event fires until the first computed state differs from
    /// it.
    /// </summary>
    private GamePresence _current;

    /// <param name="game">The game this presence tracks.</param>
    /// <param name="installed">True when the game is on this machine.</param>
    /// <param name="running">True while the game is running right now.</param>
    public DataSyncPresence(GameId game, Func<bool> installed, Func<bool> running)
    {
        _game = game;
        _installed = installed;
        _running = running;
    }

    /// <summary>This game's current presence.</summary>
    public GamePresence Current => _current;

    /// <inheritdoc />
    public event EventHandler<PresenceChangedEventArgs>? PresenceChanged;

    /// <summary>
    /// Starts the 5-second timer. Called once by the app after constructing
    /// this source, so unit tests can construct one without a timer ever
    /// running.
    /// </summary>
    public void Start()
    {
        // Calling Start again is a no-op while the timer exists.
        if (_timer is not null) return;
        // With due time zero, the first check runs at once on a thread-pool thread, and
        // PresenceChanged is raised on that thread.
        _timer = new Timer(_ => Recompute(), null,
            TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    private void Recompute()
    {
        GamePresence presence;
        try
        {
            // Running wins: installed is asked only when the game is not running.
            presence = _running() ? GamePresence.Running
                : _installed() ? GamePresence.Installed : GamePresence.NotInstalled;
        }
        catch
        {
            return; // data unreadable this second; keep the previous state
        }
        if (presence == _current) return;
        _current = presence;
        PresenceChanged?.Invoke(this, new PresenceChangedEventArgs(_game, presence));
    }

    /// <summary>Stops the timer.</summary>
    public void Dispose()
    {
        _timer?.Dispose();
        // Cleared so that a later Start creates a fresh timer.
        _timer = null;
    }
}
