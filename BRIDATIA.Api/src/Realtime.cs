/*
 * Keeps one WebSocket connection to the realtime endpoint alive on a background loop that
 * StartAsync begins and StopAsync ends. Each connection sends a hello with app slug, version and
 * username, joins the game feed, then reads frames until the socket closes or fails. It then waits
 * and reconnects, with delays doubling from 2 up to 60 seconds. Incoming frames are JSON objects
 * with an evt name and optional dt data. Ping is answered with pong, and every other event is
 * raised through MessageReceived, while IsConnected and ConnectionChanged follow each connect and
 * disconnect.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BRIDATIA.Api
{
    /// <summary>One realtime message: event name and its data.</summary>
    public sealed record RealtimeMessage(string EventName, JsonElement Data);

    /// <summary>
    /// WebSocket keepalive + event stream. Reconnects forever with exponential backoff;
    /// <see cref="MessageReceived"/> carries all parsed frames.
    /// </summary>
    public sealed class ValrefenRealtimeClient : IRealtimeClient
    {
        /// <summary>
        /// Null members are left out of outgoing frames.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly IxneLorApiOptions _options;
        private readonly Func<string?> _usernameProvider;
        /// <summary>
        /// StartAsync sets _cts and _loop together and StopAsync clears them. _socket holds only
        /// the live connection and is null between attempts.
        /// </summary>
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

        /// <summary>Every parsed data message.</summary>
        public event Action<RealtimeMessage>? MessageReceived;

        public Task StartAsync(CancellationToken ct = default)
        {
            // A second StartAsync while a loop exists does nothing. The caller's ct is not used,
            // because the loop runs on its own token source.
            if (_loop is not null) return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_cts.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (_cts is null) return;
            _cts.Cancel();
            try
            {
                // Waiting for the loop lets its finally dispose the socket before the fields are
                // reset. Exceptions coming out of the loop are swallowed.
                if (_loop is not null) await _loop;
            }
            catch { /* expected on cancel */ }
            _cts.Dispose();
            _cts = null;
            _loop = null;
            // This raises ConnectionChanged(false) only if the loop's finally has not already done
            // so.
            SetConnected(false);
        }

        // ------------------------------------------------------------------ loop

        private async Task RunAsync(CancellationToken ct)
        {
            var backoff = TimeSpan.FromSeconds(2);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    _socket = new ClientWebSocket();
                    _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                    await _socket.ConnectAsync(new Uri(_options.RealtimeUrl), ct);
                    SetConnected(true);
                    // A successful connect resets the delay, so the next drop waits only 2
                    // seconds.
                    backoff = TimeSpan.FromSeconds(2);

                    await SendAsync("appClientHello", new
                    {
                        currentApp = _options.AppSlug,
                        version = _options.AppVersion,
                        username = _usernameProvider(),      // logged-in username; null if not signed in
                    }, ct);
                    await SendAsync("joinGameFeed", new { }, ct);

                    // This returns normally on a Close frame or a socket that is no longer open.
                    // The finally and the delay still run, so even a clean close is followed by a
                    // reconnect.
                    await ReceiveLoopAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop for good instead of retrying.
                    break;
                }
                catch
                {
                    // fall through to backoff + retry
                }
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
                catch (OperationCanceledException)
                {
                    break;
                }
                // Consecutive failures wait 2, 4, 8, 16, 32, 60, 60… seconds, capped at 60.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
            }
        }

        /// <summary>
        /// Reads frames until the socket closes, answers heartbeats and dispatches every
        /// other message via <see cref="MessageReceived"/>.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            var buffer = new byte[16 * 1024];
            var message = new StringBuilder();
            // The stateful decoder keeps a multi-byte UTF-8 character that is split across two
            // reads intact, and it flushes on EndOfMessage.
            var decoder = Encoding.UTF8.GetDecoder();
            // The array is sized for the most chars that 16 KiB of UTF-8 can decode to, so one
            // read always fits.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            while (!ct.IsCancellationRequested && _socket is { State: WebSocketState.Open })
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close) break;

                var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                message.Append(chars, 0, charCount);
                // Fragments build up in message until the final one of the message arrives.
                if (!result.EndOfMessage) continue;

                var payload = message.ToString();
                message.Clear();

                try
                {
                    // A payload that is not JSON or lacks evt throws here and is skipped, and
                    // reading goes on.
                    using var doc = JsonDocument.Parse(payload);
                    var root = doc.RootElement;
                    var evt = root.GetProperty("evt").GetString() ?? "";
                    // Clone detaches dt from doc, which is disposed at the end of the block. A
                    // missing dt gives a default JsonElement whose ValueKind is Undefined.
                    var dt = root.TryGetProperty("dt", out var d) ? d.Clone() : default;

                    // heartbeat → ack
                    if (evt == "ping")
                    {
                        await SendAsync("pong", new { }, ct);
                        continue;
                    }

                    // An exception thrown by a MessageReceived handler lands in the catch below
                    // and is dropped like a bad frame.
                    MessageReceived?.Invoke(new RealtimeMessage(evt, dt));
                }
                catch
                {
                    // bad frame — ignore
                }
            }
        }

        private async Task SendAsync(string evt, object dt, CancellationToken ct)
        {
            // Sending on a socket that is not open is skipped without error.
            if (_socket is not { State: WebSocketState.Open }) return;
            // Every outgoing frame has the shape { evt, dt }, matching what the receive loop
            // parses.
            var frame = JsonSerializer.SerializeToUtf8Bytes(new { evt, dt }, Json);
            await _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, endOfMessage: true, ct);
        }

        private void SetConnected(bool value)
        {
            // Only real changes fire the event, so the repeated false from the finally and from
            // StopAsync is raised once.
            if (IsConnected == value) return;
            IsConnected = value;
            ConnectionChanged?.Invoke(value);
        }
    }
}
