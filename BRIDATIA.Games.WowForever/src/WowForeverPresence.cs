using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.WowForever;

/// <summary>Reports whether the located install is running - the session overlay watches this.</summary>
public sealed class WowForeverPresence(WowForeverService service) : IGamePresenceSource, IDisposable
{
	private Timer? _timer;
	private GamePresence _current;
	// The timer and the service's Changed event both recompute; one at a time keeps events in order.
	private readonly Lock _gate = new();

	public GamePresence Current => _current;

	public event EventHandler<PresenceChangedEventArgs>? PresenceChanged;

	public void Start()
	{
		service.Changed += Recompute;
		// The process list changes without the WOW paths changing (the player starting
		// the game outside BRIDATIA): poll slowly, the probe is a `ps` on macOS.
		_timer ??= new Timer(_ => Recompute(), null,
			TimeSpan.Zero, TimeSpan.FromSeconds(5));
	}

	private void Recompute()
	{
		using var scope = _gate.EnterScope();
		GamePresence next;
		try
		{
			next = service.Install is null
				? GamePresence.NotInstalled
				: service.IsGameRunning ? GamePresence.Running : GamePresence.Installed;
		}
		catch
		{
			return;
		}
		if (next == _current)
			return;
		_current = next;
		PresenceChanged?.Invoke(this, new PresenceChangedEventArgs(GameId.WowForever, next));
	}

	public void Dispose()
	{
		service.Changed -= Recompute;
		_timer?.Dispose();
		_timer = null;
	}
}
