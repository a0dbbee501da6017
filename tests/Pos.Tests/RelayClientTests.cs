/*
 * Stands up a LoopbackCloud as the relay. Each WebSocket it accepts becomes a Peer written to a
 * channel, and the handler then waits on the peer's Done, so the socket stays open until the test
 * completes it. InitializeAsync points the store's relay URL and token at this server and sets an
 * OnConnected hook that counts connections and publishes one menu.updated event, so each
 * connection begins with that event. DisposeAsync stops the client, clears the hook and URL, and
 * releases any peer still in the channel before stopping the server.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using evvoVik.Connectivity;
using Xunit;

namespace evvoVik.Tests;

public class RelayClientTests : IAsyncLifetime
{
    /// <summary>
    /// Auth is the upgrade request's Authorization header; completing Done lets the server handler
    /// return and end that connection.
    /// </summary>
    private sealed record Peer(WebSocket Socket, string Auth, TaskCompletionSource Done);

    private readonly Channel<Peer> _peers = Channel.CreateUnbounded<Peer>();
    private LoopbackCloud _relay = null!;
    /// <summary>
    /// Counts OnConnected runs; the reconnect test expects 2.
    /// </summary>
    private int _connects;

    public async Task InitializeAsync()
    {
        _relay = await LoopbackCloud.StartAsync(async ctx =>
        {
            var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var peer = new Peer(socket, ctx.Request.Headers.Authorization.ToString(), new TaskCompletionSource());
            await _peers.Writer.WriteAsync(peer);
            await peer.Done.Task;
        });
        var store = TempDataRoot.Store;
        // The relay URL is the server base with the ws scheme and /relay; the handler accepts any
        // path.
        store.SetRelayUrl(_relay.BaseUrl.Replace("http://", "ws://") + "/relay");
        store.SetRelayToken("relay-token-1");
        RelayClient.OnConnected = () =>
        {
            Interlocked.Increment(ref _connects);
            RelayClient.Current.PublishEvent("menu.updated", new { items = 3 });
        };
    }

    public async Task DisposeAsync()
    {
        RelayClient.Current.Stop();
        RelayClient.OnConnected = null;
        TempDataRoot.Store.SetRelayUrl("");
        while (_peers.Reader.TryRead(out var p)) p.Done.TrySetResult();
        await _relay.DisposeAsync();
    }

    private async Task<Peer> NextPeerAsync()
    {
        // A ten-second limit makes a missing connection fail the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _peers.Reader.ReadAsync(cts.Token);
    }

    internal static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Parses what a single receive returns, up to 64 KB, as one JSON message.
        var buffer = new byte[64 * 1024];
        var result = await socket.ReceiveAsync(buffer, cts.Token);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
    }

    [Fact]
    public async Task Connects_WithToken_PublishesEvents_AndAnswersRequests()
    {
        _ = TempDataRoot.Store;
        RelayClient.Current.Start();
        var peer = await NextPeerAsync();
        // The stored relay token arrives as a bearer token.
        Assert.Equal("Bearer relay-token-1", peer.Auth);

        // OnConnected ran and its event arrived as JSON.
        var evt = await ReceiveAsync(peer.Socket);
        Assert.Equal(("event", "menu.updated", 3), (evt.GetProperty("type").GetString(),
            evt.GetProperty("operation").GetString(), evt.GetProperty("payload").GetProperty("items").GetInt32()));
        Assert.True(RelayClient.Current.IsConnected);
        Assert.Equal("connected", RelayClient.Current.Status);

        // A request arriving over the relay is answered with its request_id as id, ok true and
        // tables.list data holding sections.
        var request = """{"type":"request","operation":"tables.list","request_id":"r-7"}""";
        await peer.Socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, CancellationToken.None);
        var reply = await ReceiveAsync(peer.Socket);
        Assert.Equal("r-7", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.True(reply.GetProperty("data").TryGetProperty("sections", out _));

        // Even with no type field, an unknown operation is answered, with ok false and its id.
        var unknown = """{"operation":"no.such.thing","request_id":"r-8"}""";
        await peer.Socket.SendAsync(Encoding.UTF8.GetBytes(unknown), WebSocketMessageType.Text, true, CancellationToken.None);
        var failed = await ReceiveAsync(peer.Socket);
        Assert.Equal(("r-8", false), (failed.GetProperty("id").GetString(), failed.GetProperty("ok").GetBoolean()));
        // Lets the server handler finish so the connection can close.
        peer.Done.TrySetResult();
    }

    [Fact]
    public async Task Stop_ClosesTheSocket_AndStartReconnects()
    {
        _ = TempDataRoot.Store;
        RelayClient.Current.Start();
        var first = await NextPeerAsync();
        // Takes the OnConnected event off the first connection.
        await ReceiveAsync(first.Socket);

        RelayClient.Current.Stop();
        Assert.False(RelayClient.Current.IsConnected);
        // After Stop the client reports not connected and "off", and the server side then receives
        // a Close frame.
        Assert.Equal("off", RelayClient.Current.Status);
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            var closed = await first.Socket.ReceiveAsync(new byte[16], cts.Token);
            Assert.Equal(WebSocketMessageType.Close, closed.MessageType);
        }
        first.Done.TrySetResult();

        RelayClient.Current.Start();
        var second = await NextPeerAsync();
        await ReceiveAsync(second.Socket);
        // Starting again after Stop opens a new connection and runs OnConnected a second time.
        Assert.Equal(2, _connects);
        second.Done.TrySetResult();
    }
}
