using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using evvoVik.Data;
using evvoVik.LocalApi;

namespace evvoVik.Connectivity;

/// <summary>
/// The outbound WebSocket to the relay (SqliteStore.RelayUrl, signed in with RelayToken), which
/// carries waiters' requests and other devices' events when they are not on this LAN. It
/// reconnects with back-off while started; requests in the LAN envelope shape are answered through
/// LanOperations, as LanRelaySession does for LAN peers, and events go to PosStore.
/// </summary>
public sealed class RelayClient
{
    public static RelayClient Current { get; } = new();

    /// <summary>Runs on every connect, to publish what a newly joined relay should know.</summary>
    public static Action? OnConnected { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private static readonly HashSet<string> ControlTypes = new(StringComparer.OrdinalIgnoreCase) { "ping", "pong", "hello", "presence" };

    private readonly object _gate = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private CancellationTokenSource? _cts;
    private ClientWebSocket? _socket;
    private string _status = "off";

    public bool IsEnabled
    {
        get { lock (_gate) return _cts != null; }
    }

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public string Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>Starts the connect loop; a second call while it runs does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            _status = "connecting";
            var ct = _cts.Token;
            _ = Task.Run(() => RunAsync(ct));
        }
    }

    /// <summary>Closes the socket and ends the loop.</summary>
    public void Stop()
    {
        CancellationTokenSource cts;
        ClientWebSocket? socket;
        lock (_gate)
        {
            if (_cts == null) return;
            cts = _cts;
            _cts = null;
            socket = _socket;
            _socket = null;
            _status = "off";
        }
        // The close frame goes out before the loop is cancelled: cancelling a pending receive
        // aborts the socket without a close.
        if (socket != null)
        {
            try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(TimeSpan.FromSeconds(2)); }
            catch { /* already gone */ }
        }
        cts.Cancel();
    }

    /// <summary>Sends an event to every device on the LAN relay, and to the cloud relay while connected.</summary>
    public void PublishEvent(string name, object payload)
    {
        var message = new
        {
            type = "event",
            operation = name,
            device_id = SqliteStore.Current.ServerDeviceId,
            payload
        };
        LanRelaySession.Broadcast(message);
        if (IsConnected) _ = SendSafeAsync(message);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            var url = SqliteStore.Current.RelayUrl;
            var token = SqliteStore.Current.RelayToken;
            if (url == null || token == null)
            {
                SetStatus("no relay", ct);
            }
            else
            {
                var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                try
                {
                    SetStatus("connecting", ct);
                    await socket.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
                    lock (_gate)
                    {
                        if (!IsCurrent(ct)) break;
                        _socket = socket;
                        _status = "connected";
                    }
                    delay = TimeSpan.FromSeconds(1);
                    try { OnConnected?.Invoke(); } catch (Exception ex) { AppGuard.Write(ex); }
                    await ReceiveAsync(socket, ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Unreachable or dropped: tried again after the back-off below.
                }
                catch (Exception)
                {
                    break;
                }
                finally
                {
                    lock (_gate)
                        if (_socket == socket) _socket = null;
                    socket.Dispose();
                }
                SetStatus("offline", ct);
            }
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
        }
    }

    private void SetStatus(string status, CancellationToken ct)
    {
        lock (_gate)
            if (IsCurrent(ct)) _status = status;
    }

    /// <summary>Whether the loop of this token is still the started one (caller holds _gate).</summary>
    private bool IsCurrent(CancellationToken ct) => _cts != null && _cts.Token == ct;

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            await HandleAsync(Encoding.UTF8.GetString(ms.ToArray())).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(string json)
    {
        LanEnvelope env;
        try { env = JsonSerializer.Deserialize<LanEnvelope>(json, Json) ?? new LanEnvelope(); }
        catch (JsonException) { return; }

        var type = (env.Type ?? env.Operation ?? "").Trim().ToLowerInvariant();
        if (type == "event")
        {
            try { PosStore.Current.ApplyRemoteEvent(env.Operation ?? "", env.Payload, env.DeviceId ?? ""); }
            catch (Exception ex) { AppGuard.Write(ex); }
            return;
        }
        if (type == "ping")
        {
            await SendSafeAsync(new { type = "pong", requestId = env.RequestId }).ConfigureAwait(false);
            return;
        }
        if (type.Length == 0 || ControlTypes.Contains(type)) return;

        object response;
        try
        {
            response = LanOperations.Dispatch(env.Operation ?? env.Type ?? "", env.Payload, env.IdempotencyKey, env.RequestId, env.DeviceId);
        }
        catch (Exception ex)
        {
            response = LanOperations.Fail(env.RequestId ?? "", ex.Message);
        }
        await SendSafeAsync(response).ConfigureAwait(false);
    }

    private async Task SendSafeAsync(object message)
    {
        var socket = _socket;
        if (socket == null) return;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));
        await _send.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* the receive loop notices a dropped socket */ }
        finally
        {
            _send.Release();
        }
    }
}
