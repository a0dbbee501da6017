/*
 * Keeps a registry of open WebSocket connections, each paired with a one-slot semaphore that
 * serialises its sends. RunAsync registers a socket, greets it, then reads whole messages,
 * reassembling fragments and capping their size, and passes each one to Handle. Handle sends
 * non-control types to LanOperations.Dispatch and answers ping with pong. Broadcast pushes a
 * payload to every registered peer without awaiting and swallows failures. When the read loop
 * ends, the finally block removes the peer and disposes its lock.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace evvoVik.LocalApi;

public static class LanRelaySession
{
    private sealed class Peer
    {
        public Peer(WebSocket socket, SemaphoreSlim send) { Socket = socket; Send = send; }

        public WebSocket Socket { get; }

        public SemaphoreSlim Send { get; }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Messages whose type is in this set are never dispatched; only "ping" gets a reply, and the
    /// rest are dropped silently.
    /// </summary>
    private static readonly HashSet<string> ControlTypes = new(StringComparer.OrdinalIgnoreCase) { "ping", "pong", "hello", "event", "presence" };

    /// <summary>
    /// Keyed by a fresh Guid per connection, so each RunAsync removes exactly its own entry when it
    /// ends.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Peer> Peers = new();

    // The largest message a device may send: the same bound Kestrel puts on an HTTP request body,
    // so the relay refuses nothing that the HTTP side would take.
    private const long MaxMessageBytes = 30_000_000;

    /// <summary>
    /// Each send is started without being awaited, so a slow peer does not hold up the others;
    /// SendSafe discards any error.
    /// </summary>
    public static void Broadcast(object payload)
    {
        foreach (var peer in Peers.Values)
            _ = SendSafe(peer, payload);
    }

    public static async Task RunAsync(WebSocket socket, CancellationToken ct)
    {
        // Shared with Broadcast through the Peer entry, so replies and broadcasts to this socket
        // never overlap; a WebSocket allows only one send at a time.
        var sendLock = new SemaphoreSlim(1, 1);
        var id = Guid.NewGuid();
        Peers[id] = new Peer(socket, sendLock);
        try
        {
            await Send(socket, sendLock, new { type = "hello", ok = true, app = "pos" }, ct).ConfigureAwait(false);
            // Reads 64 KiB at a time; a larger message arrives over several reads, which are
            // appended to ms until EndOfMessage.
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); } catch { /* ignore */ }
                        return;
                    }
                    // Checked before writing, so ms never passes the cap. For example, 29,990,000
                    // buffered bytes plus a 65,536-byte read exceeds 30,000,000, and the socket
                    // closes with MessageTooBig.
                    if (ms.Length + result.Count > MaxMessageBytes)
                    {
                        try { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big", CancellationToken.None).ConfigureAwait(false); } catch { /* ignore */ }
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Every message is decoded as UTF-8 text, whatever its frame type.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                // Awaited, so each connection handles one message at a time.
                await Handle(socket, sendLock, json, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // normal close
        }
        catch
        {
            // client disconnected
        }
        finally
        {
            Peers.TryRemove(id, out _);
            sendLock.Dispose();
        }
    }

    private static async Task SendSafe(Peer peer, object payload)
    {
        try
        {
            await Send(peer.Socket, peer.Send, payload, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
    }

    private static async Task Handle(WebSocket socket, SemaphoreSlim send, string json, CancellationToken ct)
    {
        LanEnvelope env;
        try
        {
            // Malformed JSON is ignored with no reply; a literal null becomes an empty envelope,
            // whose null type matches no branch.
            env = JsonSerializer.Deserialize<LanEnvelope>(json, Json) ?? new LanEnvelope();
        }
        catch
        {
            return;
        }

        // Type wins for classification, but Dispatch gets Operation first. For example, type
        // "order" with operation "create" is classified as "order" but dispatched as "create".
        var type = (env.Type ?? env.Operation)?.ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(type) && !ControlTypes.Contains(type))
        {
            object response;
            try
            {
                response = LanOperations.Dispatch(env.Operation ?? env.Type, env.Payload, env.IdempotencyKey, env.RequestId, env.DeviceId);
            }
            catch (Exception ex)
            {
                // Exceptions become a failure reply carrying the request id, so the client still
                // gets an answer.
                response = LanOperations.Fail(env.RequestId, ex.Message);
            }

            await Send(socket, send, response, ct).ConfigureAwait(false);
            return;
        }

        if (type == "ping")
            await Send(socket, send, new { type = "pong", requestId = env.RequestId }, ct).ConfigureAwait(false);
    }

    private static async Task Send(WebSocket socket, SemaphoreSlim send, object payload, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, Json));
        // Serialisation happens before the lock is taken, so the lock is held only for the send
        // itself.
        await send.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the lock, because the socket may have closed while this call waited.
            if (socket.State != WebSocketState.Open)
                return;
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            send.Release();
        }
    }
}
