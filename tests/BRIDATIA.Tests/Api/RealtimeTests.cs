using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BRIDATIA.Api;
using Xunit;

namespace BRIDATIA.Tests.Api;

public class RealtimeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static async Task<(HttpListenerContext, WebSocket)> AcceptAsync(HttpListener server)
    {
        var ctx = await server.GetContextAsync().WaitAsync(Wait);
        return (ctx, (await ctx.AcceptWebSocketAsync(null)).WebSocket);
    }

    private static async Task<JsonElement> ReadAsync(WebSocket ws)
    {
        var buffer = new byte[4096];
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(Wait);
        return JsonDocument.Parse(buffer.AsMemory(0, r.Count)).RootElement.Clone();
    }

    [Fact]
    public async Task Client_says_hello_joins_answers_ping_delivers_messages_and_reconnects()
    {
        var port = LocalPort.Free();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();

        var options = new IxneLorApiOptions { AppSlug = "companion-test" }.WithOrigin($"http://127.0.0.1:{port}");
        var client = new ValrefenRealtimeClient(options, () => "Ann");
        var messages = new BlockingCollection<RealtimeMessage>();
        var states = new ConcurrentQueue<bool>();
        client.MessageReceived += messages.Add;
        client.ConnectionChanged += states.Enqueue;
        await client.StartAsync();
        try
        {
            var (ctx, ws) = await AcceptAsync(server);
            var hello = await ReadAsync(ws);
            Assert.Equal("appClientHello", hello.GetProperty("evt").GetString());
            Assert.Equal("companion-test", hello.GetProperty("dt").GetProperty("currentApp").GetString());
            Assert.Equal("Ann", hello.GetProperty("dt").GetProperty("username").GetString());
            Assert.Equal("joinGameFeed", (await ReadAsync(ws)).GetProperty("evt").GetString());

            await ws.SendAsync("""{"evt":"ping"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
            Assert.Equal("pong", (await ReadAsync(ws)).GetProperty("evt").GetString());

            // One frame in two parts, split inside the two bytes of "é".
            var frame = Encoding.UTF8.GetBytes("""{"evt":"gameFeedEntry","dt":{"player":"Zoé"}}""");
            var cut = Array.IndexOf(frame, (byte)0xC3) + 1;
            await ws.SendAsync(frame.AsMemory(0, cut), WebSocketMessageType.Text, false, default);
            await ws.SendAsync(frame.AsMemory(cut), WebSocketMessageType.Text, true, default);
            Assert.True(messages.TryTake(out var msg, Wait));
            Assert.Equal("gameFeedEntry", msg!.EventName);
            Assert.Equal("Zoé", msg.Data.GetProperty("player").GetString());

            // The server drops the connection: the client comes back and says hello again.
            ctx.Response.Abort();
            var (_, again) = await AcceptAsync(server);
            Assert.Equal("appClientHello", (await ReadAsync(again)).GetProperty("evt").GetString());
            Assert.Equal(new[] { true, false, true }, states.ToArray());
        }
        finally
        {
            await client.StopAsync();
        }
        Assert.False(client.IsConnected);
    }
}
