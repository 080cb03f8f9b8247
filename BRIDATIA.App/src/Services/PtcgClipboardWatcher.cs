using BRIDATIA.App.Platform;
using BRIDATIA.Games.PokemonTcg;

namespace BRIDATIA.App.Services;

/// <summary>
/// Pokémon TCG Live's consent text promises that the companion watches the clipboard while the
/// game runs: while sharing is on and the game is running, the clipboard is read every two seconds
/// and text that changed is handed to <see cref="PtcgSyncService.OfferClipboardText"/>, which keeps
/// only the game's deck lists and battle logs.
/// </summary>
public sealed class PtcgClipboardWatcher(PtcgSyncService service) : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private Timer? _timer;
    private string? _last;
    private int _busy;

    public void Start() => _timer ??= new Timer(_ => _ = PollAsync(), null, Interval, Interval);

    public async Task PollAsync()
    {
        if (!service.SharingEnabled || !PtcgLocator.IsRunning()) return;
        // A read still waiting on the clipboard makes the next tick skip rather than pile up.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var text = await PlatformServices.Clipboard.GetTextAsync();
            if (string.IsNullOrEmpty(text) || text == _last) return;
            _last = text;
            service.OfferClipboardText(text);
        }
        catch { /* the clipboard can be busy; the next tick tries again */ }
        finally { Volatile.Write(ref _busy, 0); }
    }

    public void Dispose() => _timer?.Dispose();
}
