/*
 * Runs the real LocalApiHost on a free loopback port for each test and talks to it over HttpClient
 * and ClientWebSocket, with some checks going straight to the store and LanOperations. Covered are
 * the open health check, refusal of a missing or unknown device token, pairing with the store's
 * code, staff changes refused to a paired device, and the /relay socket answering requests and
 * carrying published events. DisposeAsync stops the host so the next test can start it again.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.LocalApi;
using Xunit;

namespace evvoVik.Tests;

public class LocalApiHostTests : IAsyncLifetime
{
    private readonly HttpClient _http = new();
    private string _base = "";

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped and that number
        // stored as lan_port, where the host then listens.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        TempDataRoot.Store.SetKv("lan_port", port.ToString());
        await LocalApiHost.Current.StartAsync();
        // On failure the assertion shows the host's LastError.
        Assert.True(LocalApiHost.Current.IsListening, LocalApiHost.Current.LastError);
        // The HTTP base is used as is, and the relay test turns it into the WebSocket address.
        _base = $"http://127.0.0.1:{port}/api/v1";
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await LocalApiHost.Current.StopAsync();
    }

    [Fact]
    public async Task Health_Answers_AndATableReadWithoutTokenIsRefused()
    {
        var health = JsonDocument.Parse(await _http.GetStringAsync(_base + "/health")).RootElement;
        Assert.True(health.GetProperty("ok").GetBoolean());
        // Health needs no token and names the temporary store's outlet, TST01.
        Assert.Equal("TST01", health.GetProperty("data").GetProperty("outlet").GetString());

        // Without an X-Device-Token header /tables is 401, and a made-up token with the bb_ prefix
        // is 401 as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync(_base + "/tables")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, _base + "/tables");
        wrong.Headers.Add("X-Device-Token", "bb_not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(wrong)).StatusCode);
    }

    // Pairing over HTTP also tells the screens a captain was seen, which needs WPF; here the
    // pairing and the token check run in the store, and the reads go through LanOperations.
    [Fact]
    public void Device_PairsWithTheCode_AndItsTokenIdentifiesIt()
    {
        var store = TempDataRoot.Store;
        var (code, _) = store.GetPairingCode();
        // A wrong code, the real one with a 9 added, throws rather than pairing.
        Assert.Throws<InvalidOperationException>(() => store.PairDevice(code + "9", "Phone", "phone-x"));

        var pair = store.PairDevice(code, "Waiter phone", "phone-1");
        // The token maps back to the device id given at pairing; a token never issued gives null.
        Assert.Equal("phone-1", store.AuthenticateAndTouch(pair.Token));
        Assert.Null(store.AuthenticateAndTouch("bb_" + Guid.NewGuid().ToString("N")));

        // Dispatch returns an envelope with ok and data; tables.list data has sections and
        // menu.list data has items.
        var tables = JsonSerializer.SerializeToElement(LanOperations.Dispatch("tables.list", null, null, "r1", pair.DeviceId));
        Assert.True(tables.GetProperty("ok").GetBoolean());
        Assert.True(tables.GetProperty("data").TryGetProperty("sections", out _));
        var menu = JsonSerializer.SerializeToElement(LanOperations.Dispatch("menu.list", null, null, "r2", pair.DeviceId));
        Assert.True(menu.GetProperty("data").TryGetProperty("items", out _));

        // Staff are the owner's: a waiter's phone changes none.
        var staff = JsonSerializer.SerializeToElement(new { name = "Ravi", role = "captain", pin = "4321" });
        // employees.save from a paired device throws UnauthorizedAccessException, and Ravi is not
        // stored.
        Assert.Throws<UnauthorizedAccessException>(() => LanOperations.Dispatch("employees.save", staff, null, "r3", pair.DeviceId));
        Assert.DoesNotContain(store.LoadEmployees(), e => e.Name == "Ravi");
    }

    // A paired device on /relay sends the HTTP side's snake_case envelope, and hears every event
    // the program publishes while the cloud relay is not connected.
    [Fact]
    public async Task Relay_AnswersTheSnakeCaseEnvelope_AndCarriesPublishedEvents()
    {
        var store = TempDataRoot.Store;
        // Item1 of GetPairingCode is the current code.
        var pair = store.PairDevice(store.GetPairingCode().Item1, "Waiter tablet", "tab-1");
        // The token check tells the screens a captain was seen through the WPF dispatcher; held off here.
        Private.Set(typeof(PosStore), PosStore.Current, "_lastPresenceRaise", DateTime.MaxValue);
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("X-Device-Token", pair.Token);
        // The socket address swaps http for ws and /api/v1 for /relay on the same port; the device
        // token goes on the handshake as a header.
        await socket.ConnectAsync(new Uri(_base.Replace("http://", "ws://").Replace("/api/v1", "/relay")), CancellationToken.None);
        // The first message after connecting has type hello.
        Assert.Equal("hello", (await RelayClientTests.ReceiveAsync(socket)).GetProperty("type").GetString());

        var staff = new HttpRequestMessage(HttpMethod.Post, _base + "/employees")
        {
            Content = new StringContent("""{"payload":{"name":"Meena","role":"captain"}}""", Encoding.UTF8, "application/json"),
        };
        staff.Headers.Add("X-Device-Token", pair.Token);
        // Over HTTP the staff save with a device token is answered 400, not 401, and Meena is not
        // stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.SendAsync(staff)).StatusCode);
        Assert.DoesNotContain(store.LoadEmployees(), e => e.Name == "Meena");

        // The request uses the snake_case names request_id and device_id.
        var request = """{"type":"request","operation":"tables.list","request_id":"r-9","device_id":"tab-1"}""";
        await socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, CancellationToken.None);
        var reply = await RelayClientTests.ReceiveAsync(socket);
        // The reply returns the request_id as id.
        Assert.Equal(("r-9", true), (reply.GetProperty("id").GetString(), reply.GetProperty("ok").GetBoolean()));

        Assert.False(RelayClient.Current.IsConnected);
        RelayClient.Current.PublishEvent("menu.updated", new { items = 2 });
        var evt = await RelayClientTests.ReceiveAsync(socket);
        // The event names the store's ServerDeviceId as its device_id and carries the payload as
        // given.
        Assert.Equal(("event", "menu.updated", store.ServerDeviceId, 2), (evt.GetProperty("type").GetString(),
            evt.GetProperty("operation").GetString(), evt.GetProperty("device_id").GetString(),
            evt.GetProperty("payload").GetProperty("items").GetInt32()));
    }
}
