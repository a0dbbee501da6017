/*
 * Serves the point-of-sale's local reads and a few local writes directly from SqliteStore: the
 * active menu with saved favorites, category dots, pins and diet tags stamped on, plus order
 * history, top sellers, sales, chart data, device profiles, review points and bill or kitchen
 * printing. Request handlers take an optional JSON payload and read it through ReadInt,
 * ReadString, ReadFlag and ReadText, which return 0, null, false or "" for missing or unusable
 * fields so that callers can apply defaults. The print paths load the order, reject paid,
 * cancelled or empty orders, recalculate it, and print through OnUi. They then set the status to
 * printed, save the order with a queued sync call, and publish relay events.
 */
using System.Linq;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using evvoVik.Print;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    public MenuResponse LocalMenu()
    {
        var menu = SqliteStore.Current.LoadMenu();
        // Inactive items are dropped before stamping, so favorites and diet tags are applied only
        // to items the caller will receive.
        menu.Items = menu.Items.Where(item => item.Active).ToList();
        // The two stamp steps write different fields (Fav, Dot and Pin versus Diet), so their
        // order does not change the result.
        StampBillingMenu(menu);
        StampMenuDiet(menu);
        return menu;
    }

    /// <summary>
    /// Stamp the saved favorites, category colors and pinned categories onto the
    /// menu items/categories.
    /// </summary>
    private void StampBillingMenu(MenuResponse menu)
    {
        // Favorites: menu item ids.
        var favSet = ReadFavoriteIds();
        // A favorite id only ever sets Fav to true; an item already marked Fav is never cleared
        // here.
        foreach (var item in menu.Items)
            if (favSet.Contains(item.Id)) item.Fav = true;

        // Category colors, by name.
        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var colorsJson = SqliteStore.Current.GetKv("category_dot_colors");
        if (!string.IsNullOrWhiteSpace(colorsJson))
        {
            try
            {
                // A JSON error is swallowed by the catch below, and the dictionary then stays
                // empty, so no category gets a dot.
                var c = JsonSerializer.Deserialize<Dictionary<string, string>>(colorsJson, Json);
                if (c is not null)
                    foreach (var kv in c)
                    {
                        var name = (kv.Key ?? "").Trim();
                        var color = (kv.Value ?? "").Trim().ToLowerInvariant();
                        // Only red, green and pink survive, after trimming and lowercasing. For
                        // example, {" Starters ":"RED"} becomes Starters→red, and "blue" is
                        // dropped. Because the dictionary ignores case, keys "starters" and
                        // "Starters" collapse into one, and the later entry wins.
                        if (name.Length == 0 || (color != "red" && color != "green" && color != "pink")) continue;
                        colors[name] = color;
                    }
            }
            catch { /* corrupt setting: ignore and fall back to defaults */ }
        }

        var pinned = new List<string>();      // pinned_menu_categories, in relative order
        var pinJson = SqliteStore.Current.GetKv("pinned_menu_categories");
        if (!string.IsNullOrWhiteSpace(pinJson))
        {
            try
            {
                var p = JsonSerializer.Deserialize<List<string>>(pinJson, Json);
                if (p is not null)
                    foreach (var x in p)
                    {
                        var name = (x ?? "").Trim();
                        // "all" is never pinned, and later case-insensitive duplicates are skipped
                        // so each name keeps its first position: ["Drinks","all","drinks","Mains"]
                        // yields ["Drinks","Mains"].
                        if (name.Length == 0 || string.Equals(name, "all", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!pinned.Any(y => string.Equals(y, name, StringComparison.OrdinalIgnoreCase)))
                            pinned.Add(name);
                    }
            }
            catch { /* corrupt setting: ignore */ }
        }

        foreach (var cat in menu.Categories)
        {
            // Colors are looked up by the category's Id, compared case-insensitively; a category
            // without a match keeps its existing Dot.
            if (colors.TryGetValue(cat.Id ?? "", out var dot)) cat.Dot = dot;
            // Every category's Pin is overwritten with its index in the pinned list, or -1 from
            // FindIndex when it is not pinned; with ["Drinks","Mains"], Mains gets 1.
            cat.Pin = pinned.FindIndex(id => string.Equals(id, cat.Id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Stamp the menu-managed diet tags (<c>menu_diet</c> setting: item name → veg /
    /// nonveg / egg) onto matching menu items. Items without an entry keep their diet.
    /// </summary>
    private static void StampMenuDiet(MenuResponse menu)
    {
        var dietJson = SqliteStore.Current.GetKv("menu_diet");
        if (string.IsNullOrWhiteSpace(dietJson)) return;
        Dictionary<string, string>? diet;
        try { diet = JsonSerializer.Deserialize<Dictionary<string, string>>(dietJson, Json); }
        catch { return; /* corrupt setting: ignore */ }
        // A missing, blank, corrupt, null or empty setting leaves every item's diet untouched.
        if (diet is null || diet.Count == 0) return;

        // Only veg / nonveg / egg survive.
        var norm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in diet)
        {
            var name = (kv.Key ?? "").Trim();
            var tag = (kv.Value ?? "").Trim().ToLowerInvariant();
            // A tag such as " Egg " becomes "egg" and is kept; any other tag or a blank name is
            // skipped.
            if (name.Length == 0 || tag is not ("veg" or "nonveg" or "egg")) continue;
            norm[name] = tag;
        }

        // Keys were trimmed but item names are not, so an item name with surrounding spaces will
        // not match; the match itself ignores case.
        foreach (var item in menu.Items)
            if (norm.TryGetValue(item.Name ?? "", out var d)) item.Diet = d;
    }

    public object LocalHistory(JsonElement? payload)
    {
        // Two modes are chosen by "page": a positive page returns a paged payload, and anything
        // else returns a plain recent list wrapped as { data }.
        var status = ReadString(payload, "status");
        var from = ReadString(payload, "from");
        var to = ReadString(payload, "to");
        var q = ReadString(payload, "q");
        var page = ReadInt(payload, "page");
        // Plain recent-orders request (no page).
        if (page <= 0)
        {
            // Limit defaults to 200 and is capped at 1000, so 0 becomes 200 and 5000 becomes 1000;
            // the offset is always 0 in this mode.
            var limit = ReadInt(payload, "limit");
            if (limit <= 0) limit = 200;
            if (limit > 1000) limit = 1000;
            var types = ReadString(payload, "types");
            var includeOpen = ReadFlag(payload, "include_open");
            return new { data = SqliteStore.Current.LoadHistory(status, from, to, q, limit, 0, types, includeOpen) };
        }
        // The paged mode defaults to today's local date for both ends, and "to" falls back to
        // "from" so that a single date means one day.
        if (string.IsNullOrWhiteSpace(from)) from = DateTime.Now.ToString("yyyy-MM-dd");
        if (string.IsNullOrWhiteSpace(to)) to = from;
        var perPage = ReadInt(payload, "per_page");
        // Per-page defaults to 15 for a missing, zero or negative value.
        if (perPage < 1) perPage = 15;
        return SqliteStore.Current.HistoryPagePayload(status, from, to, q, page, perPage);
    }
    public object LocalTopItems(JsonElement? payload) {
        var from = ReadString(payload, "from");
        var to = ReadString(payload, "to");
        var limit = ReadInt(payload, "limit");
        // A missing limit gives 8; a missing category_id reaches the store as 0.
        if (limit <= 0) limit = 8;
        var categoryId = ReadInt(payload, "category_id");
        return new { items = SqliteStore.Current.LoadTopItems(from, to, limit, categoryId) };
    }
    public object LocalTopCategories(JsonElement? payload) {
        var from = ReadString(payload, "from");
        var to = ReadString(payload, "to");
        var limit = ReadInt(payload, "limit");
        // Defaults to the top 20 categories when no positive limit is sent.
        if (limit <= 0) limit = 20;
        return new { categories = SqliteStore.Current.LoadTopCategories(from, to, limit) };
    }
    public object LocalSales(JsonElement? payload) {
        var from = ReadString(payload, "from");
        var to = ReadString(payload, "to");
        // With no dates, the summary covers today only; with only "from", it covers that one day.
        if (string.IsNullOrWhiteSpace(from)) from = DateTime.Now.ToString("yyyy-MM-dd");
        if (string.IsNullOrWhiteSpace(to)) to = from;
        return SqliteStore.Current.LoadSalesSummary(from, to);
    }
    public object LocalChart(JsonElement? payload) {
        var from = ReadString(payload, "from");
        var to = ReadString(payload, "to");
        // ReadString yields null for a missing or blank mode, so "week" applies in both cases.
        var mode = ReadString(payload, "mode") ?? "week";
        if (string.IsNullOrWhiteSpace(from)) from = DateTime.Now.ToString("yyyy-MM-dd");
        if (string.IsNullOrWhiteSpace(to)) to = from;
        return SqliteStore.Current.LoadChartSeries(from, to, mode);
    }

    /// <summary>Owner control of the phone-ordering master switch.
    /// Payload: {"online_enabled": true|false}.</summary>
    public object ApplyOnlineEnabled(JsonElement? payload)
    {
        // Anything other than JSON true or the number 1, under "online_enabled" or its alias
        // "accepting", leaves this false. A missing payload or field therefore switches ordering
        // off.
        var enabled = false;
        if (payload is JsonElement p && p.ValueKind == JsonValueKind.Object)
            if (p.TryGetProperty("online_enabled", out var v) ||
                p.TryGetProperty("accepting", out v))
                enabled = v.ValueKind == JsonValueKind.True ||
                          (v.ValueKind == JsonValueKind.Number && v.GetInt32() == 1);
        // The flag is set in memory, then persisted, and the response echoes the value that was
        // applied.
        OnlineChannels.Accepting = enabled;
        SaveOnlineChannelsLocal();
        return new { online_enabled = enabled };
    }

    /// <summary>
    /// Collects unique positive table numbers from a "tables" array of {no,id}; an id that is
    /// missing or not an integer becomes 0. For example, [{no:3,id:7},{no:3,id:9},{no:0}] gives
    /// [(3,7)], because the first entry for a number wins.
    /// </summary>
    private static List<(int No, int Id)> ReadBookTables(JsonElement? payload)
    {
        var list = new List<(int No, int Id)>();
        if (payload is JsonElement p && p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty("tables", out var t) && t.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in t.EnumerateArray())
            {
                var no = 0;
                var id = 0;
                if (el.ValueKind == JsonValueKind.Object)
                {
                    if (el.TryGetProperty("no", out var n) && n.TryGetInt32(out var nv)) no = nv;
                    if (el.TryGetProperty("id", out var i) && i.TryGetInt32(out var iv)) id = iv;
                }
                if (no > 0 && list.All(x => x.No != no)) list.Add((no, id));
            }
        }
        // With no usable array entries, it falls back to the single table_no and table_id fields;
        // the result is empty when table_no is not positive.
        if (list.Count == 0)
        {
            var no = ReadInt(payload, "table_no");
            if (no > 0) list.Add((no, ReadInt(payload, "table_id")));
        }
        return list;
    }
    /// <summary>
    /// Accepts integer numbers and numeric strings: 12 and "12" both give 12, while 12.5, true, a
    /// missing field or a non-object payload give 0. Callers therefore treat 0 as absent.
    /// </summary>
    private static int ReadInt(JsonElement? payload, string name)
    {
        if (payload is not JsonElement value || value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var prop)) return 0;
        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var number)) return number;
        return prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out number) ? number : 0;
    }
    private static string? ReadString(JsonElement? payload, string name)
    {
        // Non-string values, including numbers, and blank strings give null; non-blank text is
        // returned untrimmed.
        if (payload is not JsonElement value || value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String) return null;
        var text = prop.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
    // Boolean request flags arrive as JSON booleans or the string flag "true".
    private static bool ReadFlag(JsonElement? payload, string name)
    {
        // Unlike ReadInt and ReadString, the property name is matched ignoring case, and the first
        // matching property decides the result.
        if (payload is not JsonElement value || value.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var prop in value.EnumerateObject())
        {
            if (!prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;
            return prop.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => string.Equals(
                    prop.Value.GetString(), "true", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
        return false;
    }
    /// <summary>
    /// The order is returned with its stored rejection note, read from the key "dmenu_reject:" plus
    /// the order id.
    /// </summary>
    public OrderDto? GetLocalOrder(int id) { var o = SqliteStore.Current.LoadOrder(id); if (o is not null) o.RejectReason = SqliteStore.Current.GetKv("dmenu_reject:" + o.Id); return o; }
    public List<OrderDto> LocalLiveOrders()
    {
        var list = new List<OrderDto>();
        // Ids whose order cannot be loaded are skipped, so the list may be shorter than the id
        // list.
        foreach (var id in SqliteStore.Current.ListLiveOrderIds()) { var o = SqliteStore.Current.LoadOrder(id); if (o is not null) list.Add(o); }
        return list;
    }

    public object AwardLocalReviewPoint(JsonElement? payload)
    {
        var tableNo = ReadInt(payload, "table_no");
        var orderId = ReadInt(payload, "order_id");
        // "id" is accepted as an alias when order_id is missing or not positive.
        if (orderId <= 0) orderId = ReadInt(payload, "id");
        string? billNo = ReadText(payload, "bill_no", "bill_number");
        string? orderNo = ReadText(payload, "order_no");
        string? publicCode = ReadText(payload, "public_code");
        // A captain code is kept only if exactly four digits remain after stripping other
        // characters; otherwise it is "".
        var captainCode = Digits4(ReadText(payload, "captain_code"));
        var waiterName = ReadText(payload, "waiter_name");

        OrderDto? order = null;
        // Resolution tries, in order, the order id, the table's open order, the bill number, the
        // order number, then the first live order on the table. Each step runs only while no order
        // has been found.
        if (orderId > 0)
            order = GetLocalOrder(orderId);

        // Fallback: find the open order by table number when the
        // order id is unknown.
        if (order is null && tableNo > 0)
            order = GetLocalOpenOrder(0, tableNo);

        if (order is null && !string.IsNullOrWhiteSpace(billNo))
        {
            var resolvedId = SqliteStore.Current.FindOrderIdByBill(billNo);
            if (resolvedId.HasValue)
                order = GetLocalOrder(resolvedId.Value);
        }

        if (order is null && !string.IsNullOrWhiteSpace(orderNo))
        {
            var resolvedId = SqliteStore.Current.FindOrderIdByNo(orderNo);
            if (resolvedId.HasValue)
                order = GetLocalOrder(resolvedId.Value);
        }

        if (order is null && tableNo > 0)
        {
            foreach (var live in LocalLiveOrders())
            {
                if (live.TableNo == tableNo)
                {
                    order = live;
                    break;
                }
            }
        }

        // Blank or non-positive request fields are filled from the resolved order, while values
        // from the request take precedence.
        if (order is not null)
        {
            if (string.IsNullOrWhiteSpace(captainCode))
                captainCode = Digits4(order.CaptainCode);
            if (string.IsNullOrWhiteSpace(waiterName))
                waiterName = (order.WaiterName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(orderNo))
                orderNo = order.OrderNo ?? "";
            if (orderId <= 0)
                orderId = order.Id;
            if (tableNo <= 0)
                tableNo = order.TableNo ?? 0;
        }

        // The dedupe key prefers the order number, then the id, then the bill, then the table plus
        // today's local date. For example, " ab12 " gives "no:AB12", and table 5 alone gives
        // "t:5:" followed by yyyy-MM-dd; with nothing known, the key is "".
        var sourceKey = !string.IsNullOrWhiteSpace(orderNo)
            ? "no:" + orderNo.Trim().ToUpperInvariant()
            : orderId > 0
                ? "id:" + orderId
                : !string.IsNullOrWhiteSpace(billNo)
                    ? "bill:" + billNo.Trim().ToUpperInvariant()
                    : tableNo > 0
                        ? "t:" + tableNo + ":" + DateTime.Now.ToString("yyyy-MM-dd")
                        : "";

        return SqliteStore.Current.AwardReviewPoint(
            captainCode,
            waiterName,
            sourceKey,
            tableNo,
            billNo,
            publicCode);
    }

    /// <summary>
    /// Tries each name in turn and returns the first trimmed string or non-zero integer as text.
    /// For example, with bill_no absent and bill_number 1042, it returns "1042"; with none found,
    /// it returns "", never null.
    /// </summary>
    private static string? ReadText(JsonElement? payload, params string[] names)
    {
        foreach (var name in names)
        {
            var text = ReadString(payload, name);
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            var number = ReadInt(payload, name);
            if (number != 0) return number.ToString();
        }
        return "";
    }

    private static string Digits4(string? raw)
    {
        // "12-34" becomes "1234", while "123" or "12345" become "".
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 4 ? digits : "";
    }
    public OrderDto? GetLocalOpenOrder(int tableId, int tableNo, int? orderId = null) {
        // Explicit order-open path must prefer the orderId itself when it is
        // still open and has lines.
        OrderDto? explicitOrder = null;
        // Any non-zero id is tried, including negative ones; an explicit order counts only if it
        // is running, printed, pending or on hold and has lines.
        if (orderId is not null and not 0)
        {
            explicitOrder = SqliteStore.Current.LoadOrder(orderId.Value);
            if (explicitOrder is not null &&
                explicitOrder.Status is "running" or "printed" or "pending" or "hold")
            {
                if (explicitOrder.Items.Count > 0)
                    return explicitOrder;
            }
        }

        // The table's open order is preferred, and its pending order is used only when no open
        // order exists.
        var tableOrder = SqliteStore.Current.LoadOpenOrder(tableId, tableNo) ?? SqliteStore.Current.LoadPendingOrder(tableId, tableNo);
        // An empty table order does not replace the explicitly requested order.
        if (tableOrder is not null && (explicitOrder is null || tableOrder.Items.Count > 0))
            return tableOrder;
        // This is reached when there is no table order, or when the table order is empty and an
        // explicit order was loaded. In that case, the explicit order is returned even if it is
        // closed or has no lines.
        return explicitOrder ?? tableOrder;
    }
    /// <summary>
    /// The paired-device count includes only devices currently reported online.
    /// </summary>
    public object LocalSync() => new { revision = SqliteStore.Current.GetSyncRevision(), pairedDevices = SqliteStore.Current.ListPairedDevices().Count(d => d.Online) };
    public IReadOnlyList<PairedDevice> LocalPairedDevices() => SqliteStore.Current.ListPairedDevices();
    public object OpenQrDeviceProfile(int employeeId, string deviceId)
    {
        // An unknown employee id still yields a profile: the name falls back to the device id, the
        // waiter name and captain code become "", and online is always reported true.
        var emp = SqliteStore.Current.LoadEmployees().FirstOrDefault(e => e.Id == employeeId);
        return new { deviceId, name = emp?.Name ?? deviceId, online = true, lastSeenUtc = DateTime.UtcNow.ToString("o"), employeeId, waiterName = emp?.Name ?? "", captainCode = emp?.CaptainCode ?? "", canPay = SqliteStore.Current.EmployeePay(employeeId), canEditOrder = SqliteStore.Current.EmployeeEditOrder(employeeId), canParcel = SqliteStore.Current.EmployeeParcel(employeeId), canCaptainPrinter = SqliteStore.Current.EmployeeCaptainPrinter(employeeId), canCaptainKot = SqliteStore.Current.EmployeeCaptainKot(employeeId), separateData = SqliteStore.Current.EmployeeSeparateData(employeeId), restaurantName = AppSettings.OutletName, restaurantCode = AppSettings.OutletCode, syncedUtc = DateTime.UtcNow.ToString("o") };
    }
    public object LocalDeviceProfile(string deviceId)
    {
        // The device is matched by id ignoring case, and a blank id matches none. Without a match,
        // the profile still answers, with online reported as true.
        var device = SqliteStore.Current.ListPairedDevices().FirstOrDefault(d => !string.IsNullOrWhiteSpace(deviceId) && string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        return new { deviceId = device?.DeviceId ?? deviceId, name = device?.Name ?? deviceId, online = device?.Online ?? true, lastSeenUtc = device?.LastSeenUtc?.ToString("o"), employeeId = device?.EmployeeId, waiterName = SqliteStore.Current.WaiterNameForDevice(deviceId ?? "") ?? "", captainCode = SqliteStore.Current.CaptainCodeForDevice(deviceId) ?? "", canPay = SqliteStore.Current.EmployeeCanPay(deviceId), canEditOrder = SqliteStore.Current.EmployeeCanEditOrder(deviceId), canParcel = SqliteStore.Current.EmployeeCanParcel(deviceId), canCaptainPrinter = SqliteStore.Current.EmployeeCanCaptainPrinter(deviceId), canCaptainKot = SqliteStore.Current.EmployeeCanCaptainKot(deviceId), separateData = device?.EmployeeId is int employeeId && employeeId != 0 ? SqliteStore.Current.EmployeeSeparateData(employeeId) : false, restaurantName = AppSettings.OutletName, restaurantCode = AppSettings.OutletCode, syncedUtc = DateTime.UtcNow.ToString("o") };
    }
    /// <summary>Print an order's bill then mark the order printed.</summary>
    public OrderDto PrintLocalBill(int orderId, bool withKot = false)
    {
        // The order must be printable: it must exist, not be paid or cancelled, and have at least
        // one line; each failure throws a localized error.
        RequireClaimedRestaurant();
        var order = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_print"));
        if (order.Status is "paid" or "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_print"));
        if (order.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("no_items_on_order"));
        // Duplicates are merged before the tax fallback and Recalc so that the totals and the
        // printout use the merged lines.
        CollapseDuplicateItems(order.Items);
        if (order.TaxPct <= 0) order.TaxPct = OpenBillTaxPct(order);
        Recalc(order);
        Exception? kotError = null;
        Exception? error = null;
        // A kitchen ticket is printed only when the caller asks for one and KOT is enabled.
        var printKot = withKot && KotEnabled;
        // Both errors are captured inside the callback instead of thrown, so a failed kitchen
        // ticket does not stop the bill from printing.
        OnUi(() =>
        {
            if (printKot)
            {
                try
                {
                    // Kitchen-bound lines are sent first; if there are none, the whole order goes
                    // to the KOT.
                    var kotLines = order.Items.Where(SendsToKitchen).ToList();
                    if (kotLines.Count == 0)
                        kotLines = order.Items.ToList();
                    PrintKotByCategory(order, kotLines, 0);
                }
                catch (Exception ex)
                {
                    kotError = ex;
                }
            }
            try
            {
                PrintService.PrintOrderSilent(order);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // A bill print failure is rethrown before the status changes, so the order stays
        // unprinted.
        if (error is not null)
        {
            AppNotify.Failed(Loc.T("notice_print_failed"), error.Message);
            throw error;
        }
        // The status is set and FreezePrinted runs before the save, so the stored row and the
        // queued print call reflect the printed state; a fresh GUID is created for each call.
        order.Status = "printed";
        FreezePrinted(order);
        SqliteStore.Current.SaveOrderAndEnqueue(order, "POST", $"/orders/{orderId}/print", JsonSerializer.Serialize(new { }, Json), Guid.NewGuid().ToString("N"), null);
        SyncTableUi(order);
        // The KOT notice appears only when a kitchen ticket was requested and succeeded; the bill
        // notice always follows.
        if (printKot && kotError is null)
            AppNotify.Printed(order, true);
        AppNotify.Printed(order, false);
        // The order is reloaded from the store so that the published event carries the saved
        // state, falling back to the in-memory order.
        var state = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        RelayClient.Current.PublishEvent("order.printed", new { orderId = state.Id, status = state.Status, order = state });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        // A kitchen ticket failure is thrown only after the bill was saved and published, so the
        // caller gets an exception even though the order is already marked printed.
        if (kotError is not null)
        {
            AppNotify.Failed(Loc.T("notice_kot_failed"), kotError.Message);
            throw kotError;
        }
        return state;
    }

    /// <summary>Tax percentage for an open bill, from its lines and the
    /// discounted subtotal.</summary>
    private static decimal OpenBillTaxPct(OrderDto order)
    {
        // For example, lines of 2×100 and 1×50 give a subtotal of 250; a 10% discount gives 25.00,
        // so the rate is computed on 225.
        var sub = order.Items.Sum(line => line.Price * line.Qty);
        var disc = Math.Round(sub * order.DiscountPct / 100m, 2, MidpointRounding.AwayFromZero);
        if (disc < 0) disc = 0;
        // The discount is clamped to the range 0 to subtotal, so the taxable amount is never
        // negative.
        if (disc > sub) disc = sub;
        var cart = order.Items.Select(line =>
            new CartLine { Name = line.Name ?? "", Price = line.Price, Qty = line.Qty });
        // Returns 0 when tax is switched off, whatever the lines are.
        return BillRates.TaxOn ? BillRates.Rate(cart, sub - disc) : 0m;
    }

    /// <summary>Mark an open bill printed without a device printout.</summary>
    public OrderDto NoteCaptainBill(int orderId)
    {
        RequireClaimedRestaurant();
        var order = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_print"));
        if (order.Status is "paid" or "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_print"));
        if (order.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("no_items_on_order"));
        // Follows the same path as PrintLocalBill, except that duplicate lines are not collapsed
        // and no printer is involved.
        if (order.TaxPct <= 0) order.TaxPct = OpenBillTaxPct(order);
        Recalc(order);
        order.Status = "printed";
        FreezePrinted(order);
        SqliteStore.Current.SaveOrderAndEnqueue(order, "POST", $"/orders/{orderId}/print", JsonSerializer.Serialize(new { }, Json), Guid.NewGuid().ToString("N"), null);
        SyncTableUi(order);
        AppNotify.Printed(order, false);
        var state = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        RelayClient.Current.PublishEvent("order.printed", new { orderId = state.Id, status = state.Status, order = state });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        return state;
    }

    public void PrintKitchenTicket(int orderId)
    {
        // Returns silently when KOT is disabled or the order id is 0; other failures throw.
        if (!KotEnabled || orderId == 0) return;
        var order = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_print"));
        if (order.Status is "paid" or "cancelled") throw new InvalidOperationException(Loc.T("no_open_print"));
        // Prefer held kitchen lines, then kitchen lines, then the whole order.
        var lines = order.Items.Where(IsKitchenHeld).ToList();
        if (lines.Count == 0) lines = order.Items.Where(SendsToKitchen).ToList();
        if (lines.Count == 0) lines = order.Items.ToList();
        if (lines.Count == 0) throw new InvalidOperationException(Loc.T("no_items_on_order"));
        // A blank result from SendKotTicket means no device printed the ticket, which is raised as
        // an error.
        if (string.IsNullOrWhiteSpace(SendKotTicket(order, lines, true, true, 0, true)))
            throw new InvalidOperationException(Loc.T("print_no_device"));
    }
}
