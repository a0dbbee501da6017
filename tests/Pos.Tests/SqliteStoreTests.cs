using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Data;
using Xunit;

namespace evvoVik.Tests;

public class SqliteStoreTests
{
    private static SqliteStore Store => TempDataRoot.Store;

    private static OrderDto NewOrder(int table, params OrderLineDto[] lines)
    {
        var order = new OrderDto
        {
            Id = Store.NextLocalId("orders"),
            OrderNo = Store.NextOrderNo(),
            Status = "running",
            Type = "dine_in",
            TableNo = table,
            OpenedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        order.Items.AddRange(lines.Length > 0 ? lines : new[]
        {
            new OrderLineDto { ItemId = 11, Name = "Tea", Qty = 2, Price = 20m },
            new OrderLineDto { ItemId = 12, Name = "Cake", Qty = 1, Price = 90m, Note = "no nuts" },
        });
        order.Subtotal = order.Total = order.Items.Sum(l => l.Price * l.Qty);
        Store.SaveOrder(order);
        return order;
    }

    [Fact]
    public void OrderWithLines_SavedAndLoadedBack()
    {
        var order = NewOrder(4);

        var back = Store.LoadOrder(order.Id);
        Assert.NotNull(back);
        Assert.Equal(order.OrderNo, back!.OrderNo);
        Assert.Equal(2, back.Items.Count);
        Assert.Contains(back.Items, l => l.Name == "Cake" && l.Qty == 1 && l.Note == "no nuts");
        Assert.Equal(order.Id, Store.LoadOpenOrder(0, 4)?.Id);
    }

    [Fact]
    public void OutboxRow_QueuedThenAcknowledged()
    {
        var key = Guid.NewGuid().ToString("N");
        Store.Enqueue("POST", "/orders", "{\"a\":1}", key);

        var row = Assert.Single(Store.PeekOutbox(), r => r.Idempotency == key);
        Assert.Equal("POST", row.Method);
        Assert.Equal("/orders", row.Path);
        Assert.Equal("{\"a\":1}", row.Body);

        Store.AckOutbox(row.Id);
        Assert.DoesNotContain(Store.PeekOutbox(), r => r.Idempotency == key);
    }

    // Paying a bill drops that bill's queued replays only: bill 1's create holds a "2" in its date.
    [Fact]
    public void PayingOneBill_KeepsAnotherBillsQueuedCreate()
    {
        string Create(string no) => JsonSerializer.Serialize(
            new CreateOrderPayload { OrderNo = no, Type = "dine_in", OpenedAt = "2026-12-02 12:20:00" });
        var (one, two) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        Store.Enqueue("POST", "/orders", Create("1"), one);
        Store.Enqueue("POST", "/orders", Create("2"), two);

        Store.DropPendingOrderReplay(-902, "2");

        var queued = Store.PeekOutbox().Select(r => r.Idempotency).ToList();
        Assert.Contains(one, queued);
        Assert.DoesNotContain(two, queued);
    }

    [Fact]
    public void KotTicket_DispatchQueuedAndAcknowledged()
    {
        var order = NewOrder(3);
        var ticket = Store.SaveKotTicket(order.Id, "[{\"name\":\"Tea\",\"qty\":2}]");
        Assert.True(ticket > 0);
        Assert.Contains(ticket, Store.KotTicketNumbers(order.Id));

        Store.EnqueueKotDispatch(order.Id, ticket, "[{\"name\":\"Tea\",\"qty\":2}]", "kitchen");
        var queued = Assert.Single(Store.ListQueuedKot(), k => k.OrderId == order.Id);
        Assert.Equal(ticket, queued.TicketNo);

        var acked = Store.AckKotDispatch(queued.Id);
        Assert.Equal(order.Id, acked?.OrderId);
        Assert.DoesNotContain(Store.ListQueuedKot(), k => k.Id == queued.Id);

        // A printer list that cannot be stored leaves the kitchen printers as they were.
        Store.ReplaceKotPrinters(new[] { new KotPrinterDto { Id = 1, Name = "Kitchen" }, new KotPrinterDto { Id = 2, Name = "Bar" } });
        Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => Store.ReplaceKotPrinters(new[]
            { new KotPrinterDto { Name = "Tandoor" }, new KotPrinterDto { Id = 1, Name = "Kitchen" } }));
        Assert.Equal(new[] { "Kitchen", "Bar" }, Store.LoadKotPrinters().Select(p => p.Name));
    }

    [Fact]
    public void Payment_AndSplitPayment()
    {
        var paid = NewOrder(table: 5);
        Store.AddPayment(paid.Id, "upi", 130m);
        Assert.Equal("paid", Store.LoadOrder(paid.Id)!.Status);
        Assert.Equal(130m, Assert.Single(Store.LoadOrderPayments(paid.Id)).Amount);

        var split = NewOrder(table: 6);
        Store.ReplaceSplitPayments(split.Id, 50m, 60m, 20m, markPaid: true);
        Assert.Equal((50m, 60m, 20m), Store.SplitPaymentAmounts(split.Id));
        Assert.Equal("paid", Store.LoadOrder(split.Id)!.Status);
        // A second split replaces the first.
        Store.ReplaceSplitPayments(split.Id, 130m, 0m, 0m, markPaid: true);
        Assert.Equal((130m, 0m, 0m), Store.SplitPaymentAmounts(split.Id));
    }

    // Cancelling reaches only an open bill: a cancelled one comes back as it is, and a paid one is
    // refused, with no cancel queued for either.
    [Fact]
    public void Cancel_LeavesASettledOrderAsItIs()
    {
        var cancelled = NewOrder(table: 8);
        Store.CancelOrderAndEnqueue(cancelled.Id, $"/orders/{cancelled.Id}/cancel", "{}", Guid.NewGuid().ToString("N"));
        var queued = Store.PeekOutbox().Count;
        Assert.Equal("cancelled", PosStore.Current.CancelLocalOrder(cancelled.Id).Status);

        var paid = NewOrder(table: 9);
        Store.AddPayment(paid.Id, "cash", 130m);
        Assert.Throws<InvalidOperationException>(() => PosStore.Current.CancelLocalOrder(paid.Id));
        Assert.Equal("paid", Store.LoadOrder(paid.Id)!.Status);
        Assert.Equal(queued, Store.PeekOutbox().Count);
    }

    // An operator signs in with the password and unlocks with the PIN. The stored hashes are
    // salted (the same password saved twice stores two texts), and an unsalted SHA-256 hash kept
    // from before still matches.
    [Fact]
    public void Operator_SignsInWithPasswordAndLockPin()
    {
        var rights = new Dictionary<string, string> { ["orders"] = "both" };
        Store.SaveOperator("Front desk", "desk1", "s3cret", "1234", false, rights, rights, true);
        Assert.Equal(("desk1", "TST01", true), Store.MatchOperator("DESK1", "s3cret"));
        Assert.Null(Store.MatchOperator("desk1", "s3cret!"));
        Assert.True(Store.CheckOperatorPin("desk1", "1234"));
        Assert.False(Store.CheckOperatorPin("desk1", "1235"));

        var first = Store.GetOperator("desk1").PasswordHash;
        Store.SaveOperator("Front desk", "desk1", "s3cret", "", false, rights, rights, false);
        Assert.NotEqual(first, Store.GetOperator("desk1").PasswordHash);

        Store.SetKv("owner_pass_hash", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("owner-login\nold-pass"))));
        Assert.True(Store.OwnerPasswordMatches("old-pass"));
        Store.RememberOwnerPassword("new-pass");
        Assert.True(Store.OwnerPasswordMatches("new-pass"));
        Assert.False(Store.OwnerPasswordMatches("old-pass"));
    }

    [Fact]
    public void WaitlistEntry_AddedOnceAndSeated()
    {
        var client = Guid.NewGuid().ToString("N");
        var list = Store.InsertWaitlist("9876543210", "Asha", 3, client);
        var entry = Assert.Single(list, e => e.ClientId == client);
        Assert.Equal("live", entry.Status);
        Assert.Equal(3, entry.PartySize);

        // The same client id again adds nobody.
        Assert.Single(Store.InsertWaitlist("9876543210", "Asha", 3, client), e => e.ClientId == client);

        var seated = Store.SeatWaitlistAtTables(entry.Id, new List<(int no, int tableId)> { (7, 0) });
        Assert.Equal(7, seated.Single(e => e.Id == entry.Id).TableNo);
    }

    [Fact]
    public void BookVoucher_PostedToTheLedger()
    {
        var date = DateTime.Today.ToString("yyyy-MM-dd");
        var id = Store.InsertBookEntry("purchase", date, "", new Dictionary<string, string> { ["Party"] = "Sharma Traders" });
        BookEngine.PostBill("purchase", date, "Sharma Traders", BookEngine.PurchaseAccount, BookEngine.CashAccount,
            paid: false, bill: "P-1", entryId: id, new[] { ("Rice", 10m, 500m, "KG") });

        var lines = Store.ListLedgerLines("Sharma Traders", BookEngine.Creditors, date, date);
        Assert.Contains(lines, l => l.Bill == "P-1" && l.Credit.Contains("500"));
        Assert.Contains(Store.ListLedgerAccounts(date), a => a.Name == BookEngine.PurchaseAccount);
    }

    [Fact]
    public void OrderHistory_PagedAndFiltered()
    {
        for (var i = 0; i < 3; i++)
        {
            var o = NewOrder(table: 20 + i);
            Store.AddPayment(o.Id, "cash", o.Total);
        }
        var day = DateTime.Today.ToString("yyyy-MM-dd");

        var first = Store.PageHistory("paid", day, day, null, page: 1, size: 2);
        Assert.True(first.Total >= 3);
        Assert.Equal(2, first.Orders.Count);
        Assert.All(first.Orders, o => Assert.Equal("paid", o.Status));
        var second = Store.PageHistory("paid", day, day, null, page: 2, size: 2);
        Assert.DoesNotContain(second.Orders, o => first.Orders.Any(f => f.Id == o.Id));

        var open = NewOrder(30, new OrderLineDto { ItemId = 40, Name = "Masala Dosa", Qty = 1, Price = 120m });
        var running = Store.LoadHistory("running", day, day);
        Assert.Contains(running, o => o.Id == open.Id && o.Items == "1x Masala Dosa");
        Assert.DoesNotContain(running, o => o.Status != "running");
        Assert.Contains(Store.LoadHistory(null, day, day, open.OrderNo), o => o.Id == open.Id);
    }

    [Fact]
    public void Backup_WrittenAndRestored()
    {
        var order = NewOrder(table: 9);
        var folder = TempDataRoot.NewFolder("pos-backup");
        // The close backup (BackupCloseWindow): the full copy, into the folder of the file it offers.
        Store.RememberChosenBackup(Path.Combine(folder, "chosen.db"));
        Store.WriteRestaurantBackup(Path.GetDirectoryName(Store.BackupFileOrDefault())!);
        var backup = Assert.Single(Store.ListBackups(Store.BackupFolderOrDefault()));
        Assert.Equal("TST01", backup.Code);

        // Settings → Import of another data file of the restaurant runs to its end.
        Store.ImportRestaurantRecords(backup.Path);

        // A change made after the backup is gone once the restore offer opens it live, and the store works on.
        var later = NewOrder(table: 10);
        Store.OpenDataFile(backup.Path);
        Assert.NotNull(Store.LoadOrder(order.Id));
        Assert.Null(Store.LoadOrder(later.Id));
        var kept = NewOrder(table: 11);
        Assert.NotNull(Store.LoadOrder(kept.Id));

        // A backup file chosen in the folder of the live file leaves the live file alone.
        var live = Store.DatabasePath;
        Store.WriteChosenRestaurantBackup(Path.Combine(Path.GetDirectoryName(live)!, "TST01-copy.db"));
        Assert.True(File.Exists(live));
        Assert.NotNull(Store.LoadOrder(kept.Id));
    }

    // Taking a file inside the current data folder as the new one would empty that folder, the
    // new file with it, so it is refused before anything moves.
    [Fact]
    public void DataPlace_AdoptingAFileInsideTheDataFolderIsRefused()
    {
        var inner = Path.Combine(Store.DataDirectory, "shop", "TST01.db");
        Directory.CreateDirectory(Path.GetDirectoryName(inner)!);
        File.Copy(Store.DatabasePath, inner, true);

        Assert.Throws<InvalidOperationException>(() => AppDataPlace.Adopt(inner));
        Assert.True(File.Exists(inner));
        Assert.NotNull(Store.LoadOrder(NewOrder(table: 12).Id));
    }

    // The menu screen's loose sale: the unit is kept in its canonical form; switching it off
    // clears the unit and keeps the price.
    [Fact]
    public void LooseSale_SavedOnAMenuItem()
    {
        var menu = new MenuResponse();
        menu.Categories.Add(new MenuCategoryDto { Id = "dry", DbId = 8, Name = "Dry fruits" });
        menu.Items.Add(new MenuItemDto { Id = 81, Cat = "dry", CategoryId = 8, Name = "Cashew", Price = 90m });
        Store.SaveMenu(menu);
        MenuItemDto Cashew() => Store.LoadMenu().Items.Single(i => i.Id == 81);

        Store.SaveLooseSale(81, true, "kgs", 1200m);
        Assert.Equal((true, "KG", 1200m), (Cashew().LooseOn, Cashew().LooseUnit, Cashew().LoosePrice));

        Store.SaveLooseSale(81, false, "KG", 1200m);
        Assert.Equal((false, "", 1200m), (Cashew().LooseOn, Cashew().LooseUnit, Cashew().LoosePrice));
    }

    // The menu screen's later save rebuilds the rows from the menu, as PersistMenu writes it: an
    // item's names in each language and its live-combo flag stay.
    [Fact]
    public void MenuItem_KeepsNamesAndLiveCombo_AcrossALaterSave()
    {
        MenuResponse Menu() => new()
        {
            Categories = { new MenuCategoryDto { Id = "grill", DbId = 9, Name = "Grill" } },
            Items = { new MenuItemDto { Id = 713, Cat = "grill", CategoryId = 9, Name = "Hara Kabab", Price = 180m,
                Names = new() { ["en"] = "Hara Kabab", ["hi"] = "हरा कबाब" } } },
        };
        Store.SaveMenu(Menu());
        Store.SaveLiveCombo(713, true);

        Store.SaveMenu(Menu());
        var item = Store.LoadMenu().Items.Single(i => i.Id == 713);
        Assert.Equal(("Hara Kabab", "हरा कबाब"), (item.Name, item.Names!["hi"]));
        Assert.Contains(713, Store.LoadLiveComboIds());
    }

    // What the start loads for the screens (PosStore.Initialize runs on the WPF dispatcher).
    [Fact]
    public void MenuAndFloor_SavedAndLoadedBack()
    {
        var menu = new MenuResponse();
        menu.Categories.Add(new MenuCategoryDto { Id = "drinks", DbId = 7, Name = "Beverages" });
        menu.Items.Add(new MenuItemDto { Id = 71, Cat = "drinks", CategoryId = 7, Name = "Lassi", Price = 70m,
            Variants = { new MenuVariantDto { Code = "large", Name = "Large", Price = 90m } } });
        // Switched off as the menu screen's switch does (PersistMenu sets IsActive).
        menu.Items.Add(new MenuItemDto { Id = 72, Cat = "drinks", CategoryId = 7, Name = "Soda", Price = 40m, IsActive = false });
        Store.SaveMenu(menu);
        var item = Assert.Single(Store.LoadMenu().Items, i => i.Id == 71);
        Assert.Equal(("Lassi", 70m, "drinks"), (item.Name, item.Price, item.Cat));
        Assert.Equal(90m, Assert.Single(item.Variants).Price);
        Assert.False(Assert.Single(Store.LoadMenu().Items, i => i.Id == 72).Active);

        var floor = new TablesResponse();
        var section = new TableSectionDto { Id = 1, Name = "Ground", GridCols = 4 };
        section.Tables.Add(new TableDto { Id = 1, No = 1, Seats = 4, Status = "blank" });
        section.Tables.Add(new TableDto { Id = 2, No = 2, Seats = 2, Status = "blank" });
        floor.Sections.Add(section);
        Store.SaveTables(floor);
        var back = Assert.Single(Store.LoadTables().Sections, s => s.Name == "Ground");
        Assert.Equal(new[] { 1, 2 }, back.Tables.Select(t => t.No));
    }
}
