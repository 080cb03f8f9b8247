namespace BRIDATIA.Api;

/// <summary>
/// Platform-aware realtime client. Each platform provides an implementation
/// tied to its native networking (HttpListener server on desktop, ClientWebSocket on WASM).
/// </summary>
public interface IRealtimeClient
{
    bool IsConnected { get; }

    /// <summary>
    /// The bool argument carries the new connection state, so handlers need not read IsConnected.
    /// </summary>
    event Action<bool>? ConnectionChanged;
    event Action<RealtimeMessage>? MessageReceived;

    /// <summary>
    /// Cancelling ct is distinct from StopAsync.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
}
