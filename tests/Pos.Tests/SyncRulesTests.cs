using System.Text;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace evvoVik.Tests;

public class SyncRulesTests
{
    private static SqliteStore Store => TempDataRoot.Store;

    private static int QueuedRowId(string key) => Store.PeekOutbox().Single(r => r.Idempotency == key).Id;

    [Fact]
    public async Task OutboxDrain_AcksDeliveredAndConflicts_KeepsRowsOn5xx()
    {
        _ = Store;
        var seen = new List<string>();
        await using var cloud = await LoopbackCloud.StartAsync(ctx =>
        {
            lock (seen) seen.Add(ctx.Request.Method + " " + ctx.Request.Path);
            ctx.Response.StatusCode = ctx.Request.Path.Value!.EndsWith("/2") ? 409
                : ctx.Request.Path.Value.EndsWith("/3") ? 503 : 200;
            return ctx.Response.WriteAsync("{}");
        });
        var apiBase = AppSettings.ApiBase;
        AppSettings.ApiBase = cloud.BaseUrl;
        try
        {
            foreach (var row in Store.PeekOutbox()) Store.AckOutbox(row.Id);
            var keys = new[] { "drain-1-" + Guid.NewGuid(), "drain-2-" + Guid.NewGuid(), "drain-3-" + Guid.NewGuid() };
            Store.Enqueue("PATCH", "/menu/items/1", "{\"name\":\"Tea\"}", keys[0]);
            Store.Enqueue("DELETE", "/menu/items/2", null, keys[1]);
            Store.Enqueue("PATCH", "/menu/items/3", "{}", keys[2]);

            await (Task)Private.Call(typeof(PosStore), PosStore.Current, "DrainOutboxAsync")!;

            Assert.Equal(new[] { "PATCH /api/menu/items/1", "DELETE /api/menu/items/2", "PATCH /api/menu/items/3" }, seen);
            var left = Assert.Single(Store.PeekOutbox());
            Assert.Equal((keys[2], 1), (left.Idempotency, left.AttemptCount));
        }
        finally
        {
            AppSettings.ApiBase = apiBase;
            foreach (var row in Store.PeekOutbox()) Store.AckOutbox(row.Id);
        }
    }

    [Fact]
    public void ClientErrors_RetryOrderRowsAlways_OtherRowsAndRejectedOrdersUpToSevenAttempts()
    {
        bool Retry(string path, int attempts, int status) => (bool)Private.Call(typeof(PosStore), null, "ShouldRetryClientError",
            new OutboxRow { Method = "POST", Path = path, AttemptCount = attempts }, new ApiException("bad", status))!;

        Assert.True(Retry("/orders", 50, 403));
        Assert.True(Retry("/orders/12/pay", 50, 403));
        Assert.True(Retry("/menu/items/4", 6, 422));
        Assert.False(Retry("/menu/items/4", 7, 422));
        // An order the cloud rejects as invalid is dead-lettered too, so it cannot block the queue.
        Assert.True(Retry("/orders", 6, 422));
        Assert.False(Retry("/orders", 7, 422));
        Assert.False(Retry("/orders/12/pay", 7, 400));
    }

    [Fact]
    public void OnlineIngest_StoresAnOrderOnce_AndLeavesOthersParked()
    {
        _ = Store;
        var order = new OrderDto { Id = 9001, OrderNo = "WEB-" + Guid.NewGuid().ToString("N")[..6], Channel = "online" };
        Assert.False(OnlineOrderIngest.TryEnqueue(order));             // no lines: parked
        order.Items.Add(new OrderLineDto { ItemId = 1, Name = "Tea", Qty = 1, Price = 20m });

        // Already stored under its key: acknowledged again, nothing added.
        var local = new OrderDto { Id = Store.NextLocalId("orders"), OrderNo = order.OrderNo, Status = "running", Items = { order.Items[0] } };
        Store.SaveOrder(local);
        Store.RememberIdempotency("online:" + order.OrderNo, local.Id);
        Assert.True(OnlineOrderIngest.TryEnqueue(order));
        Assert.Single(Store.LoadHistory(null, null, null, order.OrderNo));

        // Waiter orders are confirmed from the captain app and never stored here.
        Assert.True(OnlineOrderIngest.TryEnqueue(new OrderDto { Channel = "waiter", Items = { order.Items[0] } }));
        PosStore.Current.OnlineChannels.Accepting = false;
        try { Assert.False(OnlineOrderIngest.TryEnqueue(new OrderDto { OrderNo = "WEB-X", Channel = "zomato", Items = { order.Items[0] } })); }
        finally { PosStore.Current.OnlineChannels.Accepting = true; }
    }

    // LAN sharing from a client PC: the admin's orders that a snapshot carried are not sent back,
    // each order this PC took reaches the admin once and takes the admin's id, even where that id
    // is held here by another order not yet sent. After a start the admin's ids are read back from
    // the store, and an order not sent before it reaches the admin before a pull can overwrite it.
    [Fact]
    public async Task LanPush_SendsThisPcsOrdersOnce_UnderTheAdminsIds()
    {
        _ = Store;
        OrderDto Order(int id, string item, string opened) => new()
        {
            Id = id, OrderNo = "L" + -id, Status = "running", TableNo = 902, OpenedAt = opened,
            Items = { new OrderLineDto { ItemId = 1, Name = item, Qty = 1, Price = 20m } },
        };
        // The admin's own order: the snapshot carries it and the client, which mirrored it in an
        // earlier run, holds it under the same id.
        var adminOrder = Order(Store.NextLocalId("orders"), "Chai", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Store.SaveOrder(adminOrder);
        Store.SetKv("lan_admin_orders", adminOrder.Id.ToString());
        Private.Call(typeof(LanShare), null, "ReadAdminOrderIds");
        var lassi = Order(Store.NextLocalId("orders"), "Lassi", "2099-01-01 10:00:00");
        Store.SaveOrder(lassi);
        var soda = Order(Store.NextLocalId("orders"), "Soda", "2099-01-01 10:05:00");
        Store.SaveOrder(soda);

        // The admin's /lan routes: one order a key, under one below its lowest id, as ImportLanOrder does.
        var adminIds = new List<int> { adminOrder.Id };
        var byKey = new Dictionary<string, int>();
        var posts = 0;
        var refuseTea = false;
        var snapshot = new LanSnapshotDto { Revision = 1, Code = "TST01", Orders = { adminOrder } };
        await using var admin = await LoopbackCloud.StartAsync(async ctx =>
        {
            if (ctx.Request.Method == "GET")
            {
                await ctx.Response.WriteAsJsonAsync(snapshot);
                return;
            }
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            if (!body.Contains("\"table_no\":902")) { ctx.Response.StatusCode = 400; return; }
            if (refuseTea && body.Contains("\"Tea\"")) { refuseTea = false; ctx.Response.StatusCode = 503; return; }
            posts++;
            var key = ctx.Request.Headers["Idempotency-Key"].ToString();
            if (!byKey.TryGetValue(key, out var id)) adminIds.Add(byKey[key] = id = adminIds.Min() - 1);
            await ctx.Response.WriteAsJsonAsync(new OrderDto { Id = id, OrderNo = "A" + -id, Status = "running" });
        });
        var host = admin.BaseUrl[..^"/api".Length];

        await (Task)Private.Call(typeof(LanShare), null, "PullAsync", host, CancellationToken.None)!;
        for (var round = 0; round < 3; round++)
            await (Task)Private.Call(typeof(LanShare), null, "PushLocalOrdersAsync", host, CancellationToken.None)!;

        Assert.Equal(2, posts);
        var held = Store.LoadLocalOnlyOrders().Where(o => o.TableNo == 902).ToDictionary(o => o.Items[0].Name, o => o.Id);
        Assert.Equal(3, held.Count);
        Assert.Equal(adminOrder.Id, held["Chai"]);
        Assert.Equal(byKey.Values.Order(), new[] { held["Lassi"], held["Soda"] }.Order());

        // The client took Tea and closed before sending it; the admin meanwhile took Masala under
        // the same id, and its snapshot no longer carries the older orders. Then the client starts,
        // and the admin refuses Tea's first push.
        var tea = Order(Store.NextLocalId("orders"), "Tea", "2099-01-01 10:10:00");
        Store.SaveOrder(tea);
        var masala = Order(adminIds.Min() - 1, "Masala", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Assert.Equal(tea.Id, masala.Id);
        adminIds.Add(masala.Id);
        snapshot = new LanSnapshotDto { Revision = 2, Code = "TST01", Orders = { masala } };
        Private.Call(typeof(LanShare), null, "ReadAdminOrderIds");
        refuseTea = true;
        for (var round = 0; round < 2; round++)
        {
            await (Task)Private.Call(typeof(LanShare), null, "PushLocalOrdersAsync", host, CancellationToken.None)!;
            await (Task)Private.Call(typeof(LanShare), null, "PullAsync", host, CancellationToken.None)!;
            Store.SaveOrderIfStronger(masala);                          // what ApplyLanSnapshot stores
        }

        Assert.Equal(3, posts);
        held = Store.LoadLocalOnlyOrders().Where(o => o.TableNo == 902).ToDictionary(o => o.Items[0].Name, o => o.Id);
        Assert.Equal(5, held.Count);
        Assert.Equal(masala.Id, held["Masala"]);
        Assert.Equal(adminIds.Min(), held["Tea"]);
    }

    [Fact]
    public void MdnsAnnouncement_NamesTheServiceAndThePort()
    {
        var packet = (byte[])Private.Call(typeof(MdnsAdvertiser), null, "BuildPacket", "bb-server", 8799, "server-1")!;
        var at = 12;
        string Name()
        {
            var parts = new List<string>();
            for (int len; (len = packet[at++]) != 0; at += len) parts.Add(Encoding.UTF8.GetString(packet, at, len));
            return string.Join(".", parts);
        }
        int U16() { var v = packet[at] << 8 | packet[at + 1]; at += 2; return v; }

        Assert.Equal(0x8400, packet[2] << 8 | packet[3]);
        Assert.True((packet[6] << 8 | packet[7]) >= 3);
        Assert.Equal("_evvovik._tcp.local", Name());
        Assert.Equal(12, U16());                                        // PTR
        at += 6 + 2;                                                    // class, TTL, length
        Assert.Equal("bb-server._evvovik._tcp.local", Name());
        Assert.Equal("bb-server._evvovik._tcp.local", Name());
        Assert.Equal(33, U16());                                        // SRV
        at += 6 + 2 + 4;                                                // class, TTL, length, priority, weight
        Assert.Equal(8799, U16());
    }
}
