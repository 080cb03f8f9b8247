/*
 * Keeps a WebSocket connection to the realtime service in a background loop. Each pass connects,
 * sends "appClientHello" then "joinGameFeed", and reads whole text frames until the socket closes
 * or fails; a dropped connection waits a backoff doubling from 2 to 60 seconds and connects again,
 * and a successful connect resets it to 2. Frames are JSON { evt, dt }: pings get a pong and
 * everything else is raised through MessageReceived. StartAsync and StopAsync share _cts and
 * _loop, and only cancellation ends the loop.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRIDATIA.Api;

/// <summary>
/// Minimal Valrefen client: connects, identifies as the companion app, joins the
/// game feed, and answers pings. Auto-reconnects with capped backoff,
/// forever, from a background task until StopAsync.
/// </summary>
public sealed class ValrefenRealtimeClient : IRealtimeClient
{
    /// <summary>
    /// WhenWritingNull drops the username field from the hello when the provider returns null,
    /// rather than sending null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IxneLorApiOptions _options;
    /// <summary>
    /// Called on every connect, so a changed username is sent on the next reconnect.
    /// </summary>
    private readonly Func<string?> _usernameProvider;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private ClientWebSocket? _socket;

    public ValrefenRealtimeClient(IxneLorApiOptions options, Func<string?> usernameProvider)
    {
        _options = options;
        _usernameProvider = usernameProvider;
    }

    public bool IsConnected { get; private set; }

    public event Action<bool>? ConnectionChanged;
    public event Action<RealtimeMessage>? MessageReceived;

    public Task StartAsync(CancellationToken ct = default)
    {
        // Start is a no-op while a loop exists; the loop runs on its own token source, so
        // cancelling ct does not stop it, and only StopAsync does.
        if (_loop is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        // Waiting for the loop before disposing _cts keeps the token alive while the loop still
        // uses it.
        try { if (_loop is not null) await _loop; } catch { /* cancelled */ }
        _cts.Dispose();
        _cts = null;
        _loop = null;
        SetConnected(false);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Delays run 2, 4, 8, 16, 32, then 60 seconds for every later failure.
        var backoff = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _socket = new ClientWebSocket();
                _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                await _socket.ConnectAsync(new Uri(_options.RealtimeUrl), ct);

                SetConnected(true);
                backoff = TimeSpan.FromSeconds(2);

                // Identify + join, then drain frames until the socket dies.
                await SendAsync("appClientHello", new
                {
                    app = _options.AppSlug,
                    version = _options.AppVersion,
                    username = _usernameProvider(),
                }, ct);
                await SendAsync("joinGameFeed", new { }, ct);

                // Returns when the server closes the socket, which the loop treats like a drop:
                // wait for the backoff, then reconnect.
                await ReceiveLoopAsync(ct);
            }
            catch (OperationCanceledException) { return; }
            catch { /* connection failed or dropped → retry */ }
            finally
            {
                SetConnected(false);
                _socket?.Dispose();
                _socket = null;
            }

            try
            {
                await Task.Delay(backoff, ct);
            }
            catch (OperationCanceledException) { return; }
            // Doubling is capped: after 32 seconds, 64 becomes 60.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Messages larger than 16 KiB arrive over several reads and are put back together in
        // message until EndOfMessage.
        var buffer = new byte[16 * 1024];
        var message = new StringBuilder();
        // One decoder across reads keeps a UTF-8 character split between two reads intact.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the largest number of characters one full buffer can decode to, so GetChars
        // never overruns.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        while (_socket is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
        {
            var result = await _socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return;

            message.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
            if (!result.EndOfMessage) continue;

            var frame = message.ToString();
            message.Clear();

            try
            {
                using var doc = JsonDocument.Parse(frame);
                // A frame without "evt" throws here and is dropped by the catch; a missing "dt"
                // leaves a default JsonElement of kind Undefined.
                var evt = doc.RootElement.GetProperty("evt").GetString() ?? "";
                // Clone is needed because the element would become invalid once doc is disposed at
                // the end of this block.
                var dt = doc.RootElement.TryGetProperty("dt", out var d) ? d.Clone() : default;

                // Pings are answered here and never reach MessageReceived.
                if (evt == "ping") { await SendAsync("pong", new { }, ct); continue; }
                MessageReceived?.Invoke(new RealtimeMessage(evt, dt));
            }
            catch { /* malformed frame - ignore */ }
        }
    }

    private async Task SendAsync(string evt, object dt, CancellationToken ct)
    {
        // Sends are silently skipped when the socket isn't open, so a send after a drop doesn't
        // throw.
        if (_socket is not { State: WebSocketState.Open }) return;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { evt, dt }, Json);
        await _socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    /// <summary>
    /// Raises ConnectionChanged only on an actual change, so the repeated false from the finally
    /// block and StopAsync fires once.
    /// </summary>
    private void SetConnected(bool value)
    {
        if (IsConnected == value) return;
        IsConnected = value;
        ConnectionChanged?.Invoke(value);
    }
}
