/*
 * Keeps settings, employee changes and LAN sharing for the store, with SQLite as the first copy of
 * every change. Employee and outlet-setting writes follow one path. Each change is saved locally
 * and mirrored into the UI collections through OnUi. It is then sent to the API when online, or
 * queued with Enqueue. An ApiException marks the store offline and queues the same request, so
 * nothing is lost. Boolean toggles are stored as "1"/"0" KV entries. Pinned categories and dot
 * colours live in in-memory collections that are written back as JSON on every change and rebuilt
 * by the Load methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using Velopack;

namespace evvoVik.Data;

/// <summary>Offline-first app store: SQLite cache, sync queue, typed API bridge.</summary>
public sealed partial class PosStore
{
    // ----- Employee writes -------------------------------------------------

    public async Task CreateEmployeeAsync(EmployeeModel draft, string pin)
    {
        // The employee is written to SQLite before any network call. The local id returned here is
        // the one AdoptEmployeeId later swaps for the server id.
        int localId = SqliteStore.Current.InsertEmployee(draft, pin);
        var body = new CreateEmployeePayload
        {
            Name = draft.Name,
            Role = draft.Role,
            Pin = pin,
            CaptainCode = draft.CaptainCode
        };
        // The draft object itself becomes the UI row, so its id, active flag and dates are filled
        // in before it is added to Employees.
        draft.Id = localId;
        draft.Active = true;
        // A blank CreatedAt defaults to today's local date in yyyy-MM-dd form, and a blank
        // JoinedOn then copies that same value.
        if (string.IsNullOrWhiteSpace(draft.CreatedAt))
            draft.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd");
        if (string.IsNullOrWhiteSpace(draft.JoinedOn))
            draft.JoinedOn = draft.CreatedAt;
        OnUi(() => Employees.Add(draft));
        // When offline, the create payload is only queued for later replay and no server call is
        // made.
        if (!IsOnline)
        {
            Enqueue("POST", "/employees", body);
            return;
        }
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            // A new Guid string in N format (32 hex digits, no dashes) goes with this request.
            JsonId created = await EmployeesBridge.CreateAsync(body, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
            // Only a positive server id replaces the local one. Otherwise the row keeps its local
            // id.
            if (created.Id > 0)
                SqliteStore.Current.AdoptEmployeeId(localId, created.Id);
            // Clears any pending queued create for this employee, looked up by its name.
            SqliteStore.Current.DropPendingEmployeeCreate(draft.Name);
            await RefreshAsync(false, false).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            // Any API failure marks the store offline and falls back to the same queued POST, so
            // the create is retried later instead of dropped.
            SetOnline(false);
            Enqueue("POST", "/employees", body);
        }
    }

    public async Task UpdateEmployeeAsync(EmployeeModel emp, string? pin = null)
    {
        // The same body is used for the direct call and for the queued PATCH, which is keyed by
        // emp.Id.
        var body = new { name = emp.Name, role = emp.Role, active = emp.Active, pin };
        try
        {
            // The direct server path needs all three conditions: WaitForCloud set, the store
            // online, and a positive id. In every other case the local save plus queued PATCH
            // below runs.
            if (WaitForCloud && IsOnline && emp.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await EmployeesBridge.UpdateAsync(emp.Id, body).ConfigureAwait(false);
                // On the direct path the local copy is updated only after the server accepts the
                // change.
                SqliteStore.Current.UpdateEmployee(emp, pin);
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }
        // Reached when the direct path was skipped or threw ApiException. The change is saved
        // locally and queued as a PATCH.
        SqliteStore.Current.UpdateEmployee(emp, pin);
        Enqueue("PATCH", $"/employees/{emp.Id}", body);
    }

    public async Task DeleteEmployeeAsync(EmployeeModel emp)
    {
        // Role is compared after trimming and lower-casing, so " Owner " becomes "owner" and the
        // delete is refused.
        string role = (emp.Role ?? "").Trim().ToLowerInvariant();
        if (role == "owner" || role == "master_developer")
            throw new InvalidOperationException(Loc.T("delete_employee_blocked"));

        // Local removal happens first and does not depend on the server, so the row leaves the UI
        // even if the remote delete later fails and is queued.
        SqliteStore.Current.DeleteEmployee(emp.Id);
        SqliteStore.Current.DropPendingEmployeeCreate(emp.Name);
        OnUi(() =>
        {
            var row = Employees.FirstOrDefault(e => e.Id == emp.Id);
            if (row != null) Employees.Remove(row);
            RaiseChanged();
        });
        // For an id of zero or less the work ends with the local removal; nothing is sent or
        // queued.
        if (emp.Id <= 0) return;
        try
        {
            if (!IsOnline)
            {
                Enqueue("DELETE", $"/employees/{emp.Id}", new { });
                return;
            }
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await EmployeesBridge.DeleteAsync(emp.Id).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            SetOnline(false);
            Enqueue("DELETE", $"/employees/{emp.Id}", new { });
        }
    }

    public string BillCashierName(OrderDto order) => "biller";

    /// <summary>
    /// Falls back to defaults sized for the current thermal width in three cases: nothing is
    /// stored, the JSON deserializes to null, or reading or parsing throws.
    /// </summary>
    public void LoadRoll()
    {
        try
        {
            string json = SqliteStore.Current.GetKv("printer_roll");
            if (string.IsNullOrWhiteSpace(json))
            {
                Roll = PrinterRollSettings.ForWidth(Print.ThermalWidth);
            }
            else
            {
                PrinterRollSettings? roll = JsonSerializer.Deserialize<PrinterRollSettings>(json, Json);
                if (roll == null)
                {
                    Roll = PrinterRollSettings.ForWidth(Print.ThermalWidth);
                    return;
                }
                // Stored values go through Clamp before use, so out-of-range saved numbers are
                // corrected on load.
                roll.Clamp();
                Roll = roll;
            }
        }
        catch { Roll = PrinterRollSettings.ForWidth(Print.ThermalWidth); }
    }

    public void SaveRoll(PrinterRollSettings roll)
    {
        // Clamped before both the in-memory value and the stored JSON are set, so a later LoadRoll
        // reads back the same values.
        roll.Clamp();
        Roll = roll;
        SqliteStore.Current.SetKv("printer_roll", JsonSerializer.Serialize(roll, Json));
    }

    public async Task SavePrintSettingsAsync()
    {
        // A blank printer or KOT printer name falls back to the last stored name, so saving with
        // an empty field keeps the earlier choice instead of clearing it.
        string printer = (Print.PrinterName ?? "").Trim();
        string kot = (Print.KotPrinterName ?? "").Trim();
        if (printer.Length == 0) printer = (SqliteStore.Current.GetKv("printer_name") ?? "").Trim();
        if (kot.Length == 0) kot = (SqliteStore.Current.GetKv("kot_printer_name") ?? "").Trim();
        Print.PrinterName = printer;
        Print.KotPrinterName = kot;
        RememberPrinterNames(printer, kot);
        var dto = new OutletSettingsDto
        {
            OutletId = AppSettings.OutletId,
            OutletName = Print.OutletName,
            OutletPhone = Print.OutletPhone,
            PrintType = Print.PrintType,
            PageSize = Print.PageSize,
            Orientation = Print.Orientation,
            ThermalWidth = Print.ThermalWidth,
            PrinterName = printer,
            KotPrinterName = kot
        };
        // Settings are saved locally first. The cloud step below only adds a server push or a
        // queued PATCH.
        SqliteStore.Current.SaveSettings(dto);
        AppSettings.OutletName = dto.OutletName;
        AppSettings.OutletPhone = dto.OutletPhone;
        try
        {
            // In local access mode the server call is skipped, and the PATCH is queued even while
            // online.
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await SettingsBridge.SaveAsync(dto).ConfigureAwait(false);
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }
        Enqueue("PATCH", "/settings", dto);
    }

    public void SaveConnectionSettings(string apiBase, string outletCode, string pin)
    {
        // The API base is normalized before it is stored, and the outlet code is trimmed.
        AppSettings.ApiBase = AppSettings.NormalizeCloudApiBase(apiBase);
        AppSettings.OutletCode = outletCode.Trim();
        AppSettings.Pin = pin;
        SqliteStore.Current.SaveConnection(AppSettings.ApiBase, AppSettings.OutletCode, AppSettings.Pin);
        // Starts a refresh with the new connection without awaiting it, so this method returns
        // before the refresh finishes.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Read from the KV store on every access; "local" in any letter case counts as local-only.
    /// </summary>
    public bool LocalOnly =>
        string.Equals(SqliteStore.Current.GetKv("access_mode"), "local",
            StringComparison.OrdinalIgnoreCase);

    public bool PrivateMode { get; private set; }

    public bool DirectOrderView { get; private set; }

    /// <summary>Full-width running ticket for kitchen tablets (LAN client mirror only).</summary>
    public bool KitchenDisplay { get; private set; }

    public bool WaitingEnabled { get; private set; }

    /// <summary>Blocks deleting completed, unbilled orders (all logins).</summary>
    public bool DeleteLock { get; private set; }

    /// <summary>Bill print / screen: token number instead of order number.</summary>
    public bool PickupToken { get; private set; }

    public bool InvoiceBold { get; private set; }

    /// <summary>Allow editing quantities on the customer bill (outlet setting).</summary>
    public bool BillEditEnabled { get; private set; }

    /// <summary>
    /// Each toggle follows the same steps. It does nothing when the value is unchanged, then sets
    /// the property, stores "1" or "0", and signals a change. Delete lock, pickup token and invoice
    /// bold skip the change signal.
    /// </summary>
    public void SetKotEnabled(bool enabled)
    {
        if (KotEnabled == enabled)
            return;
        KotEnabled = enabled;
        SqliteStore.Current.SetKv("kot_enabled", enabled ? "1" : "0");
        RaiseChangedSoon();
    }

    public void SetKitchenDisplay(bool enabled)
    {
        if (KitchenDisplay == enabled)
            return;
        KitchenDisplay = enabled;
        SqliteStore.Current.SetKv("kitchen_display", enabled ? "1" : "0");
        RaiseChangedSoon();
        // Sends the current tables to relay clients. A publish failure is ignored because the
        // setting is already stored.
        try { RelayClient.Current.PublishEvent("tables.updated", LocalTables()); }
        catch { }
    }

    public void SetDeleteLock(bool enabled)
    {
        if (DeleteLock == enabled)
            return;
        DeleteLock = enabled;
        SqliteStore.Current.SetKv("delete_lock", enabled ? "1" : "0");
    }

    public void SetPickupToken(bool enabled)
    {
        if (PickupToken == enabled)
            return;
        PickupToken = enabled;
        SqliteStore.Current.SetKv("pickup_token", enabled ? "1" : "0");
    }

    public string PickupTokenNumber(int orderId) => PickupTokens.Number(orderId, PickupToken);

    public void SetInvoiceBold(bool enabled)
    {
        if (InvoiceBold == enabled)
            return;
        InvoiceBold = enabled;
        SqliteStore.Current.SetKv("invoice_bold", enabled ? "1" : "0");
    }

    /// <summary>Verify login password (local cache or server) before holding Alt to delete an order.</summary>
    public async Task<bool> ConfirmOwnerPasswordAsync(string? password)
    {
        // A null or empty password fails without any lookup.
        password ??= "";
        if (password.Length == 0)
            return false;
        // The local cache is checked first, so a known password needs no network call.
        if (SqliteStore.Current.OwnerPasswordMatches(password))
            return true;
        // Without a stored owner email the server check cannot run, so the result is false.
        string email = (SqliteStore.Current.GetKv("owner_email") ?? "").Trim();
        if (email.Length == 0)
            return false;
        // The token is captured here and put back in finally, so the session token is the same
        // afterwards whether the login succeeds or throws.
        string? previous = ApiClient.Current.Token;
        try
        {
            // Success means this call returned without throwing; the response body is not read.
            await ApiClient.Current.PostAsync<JsonElement>("/auth/login", new
            {
                login = email,
                email,
                password = password,
                role = "owner"
            }).ConfigureAwait(false);
            // A password the server accepted is cached, so the next check passes locally.
            SqliteStore.Current.RememberOwnerPassword(password);
            return true;
        }
        catch { return false; }
        finally { ApiClient.Current.Token = previous; }
    }

    public void SetWaitingEnabled(bool enabled)
    {
        if (WaitingEnabled == enabled) return;
        WaitingEnabled = enabled;
        SqliteStore.Current.SetKv("waiting_enabled", enabled ? "1" : "0");
        RaiseChangedSoon();
    }

    public bool IsCategoryPinned(string? id)
    {
        // "all" is never treated as pinned, and id matching ignores case.
        return !string.IsNullOrWhiteSpace(id)
               && !string.Equals(id, "all", StringComparison.OrdinalIgnoreCase)
               && _pinnedCategoryIds.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
    }

    public bool TogglePinnedCategory(string? id)
    {
        id = (id ?? "").Trim();
        if (id.Length == 0 || string.Equals(id, "all", StringComparison.OrdinalIgnoreCase))
            return false;
        // An id already in the list is removed. A new id is inserted at the front, so the most
        // recently pinned category comes first.
        int index = _pinnedCategoryIds.FindIndex(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            _pinnedCategoryIds.RemoveAt(index);
        else
            _pinnedCategoryIds.Insert(0, id);
        SqliteStore.Current.SetKv("pinned_menu_categories", JsonSerializer.Serialize(_pinnedCategoryIds, Json));
        RaiseChangedSoon();
        // Returns true when the id is now pinned, and false when it was just unpinned or was
        // rejected above.
        return IsCategoryPinned(id);
    }

    /// <summary>
    /// Builds the order as the "all" entry, then pinned categories in pin order, then the rest in
    /// their original order. Pins with no matching category are dropped. Example: categories all,
    /// A, B, C with pins [C, X] give all, C, A, B.
    /// </summary>
    public IReadOnlyList<MenuCategory> BillingCategoryNav()
    {
        var pinned = _pinnedCategoryIds
            .Select(id => Categories.FirstOrDefault(c => c.Id != "all" && string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Where(c => c != null)
            .Cast<MenuCategory>()
            .ToList();
        // The case-insensitive set keeps pinned categories from appearing again in the tail.
        var pinnedIds = pinned.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Categories.Where(c => c.Id == "all")
            .Concat(pinned)
            .Concat(Categories.Where(c => c.Id != "all" && !pinnedIds.Contains(c.Id)))
            .ToList();
    }

    /// <summary>
    /// Rebuilds the list from the stored JSON. Blanks, "all" and case-insensitive duplicates are
    /// dropped, with the first occurrence kept. Unreadable JSON leaves the list empty.
    /// </summary>
    private void LoadPinnedCategories()
    {
        _pinnedCategoryIds = new();
        string json = SqliteStore.Current.GetKv("pinned_menu_categories");
        if (string.IsNullOrWhiteSpace(json))
            return;
        try
        {
            var ids = JsonSerializer.Deserialize<List<string>>(json, Json);
            if (ids == null)
                return;
            foreach (string id in ids)
            {
                string key = (id ?? "").Trim();
                if (key.Length == 0 || key == "all")
                    continue;
                if (!_pinnedCategoryIds.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)))
                    _pinnedCategoryIds.Add(key);
            }
        }
        catch { }
    }

    /// <summary>Dot colour for a category id (red, green, pink, or empty).</summary>
    public string CategoryDot(string? id)
    {
        id = (id ?? "").Trim();
        // A blank id or one with no entry gives an empty string.
        return id.Length == 0 ? "" : _categoryDots.GetValueOrDefault(id) ?? "";
    }

    public void AssignCategoryDot(string? id, string? color)
    {
        id = (id ?? "").Trim();
        color = (color ?? "").Trim().ToLowerInvariant();
        if (id.Length == 0 || string.Equals(id, "all", StringComparison.OrdinalIgnoreCase))
            return;
        // Only red, green and pink are accepted. Any other colour returns without changing
        // anything.
        if (color != "red" && color != "green" && color != "pink")
            return;
        // Assigning the colour a category already has removes it, so the same choice twice toggles
        // the dot off. For example, red on a red category clears its dot.
        if (string.Equals(CategoryDot(id), color, StringComparison.Ordinal))
            _categoryDots.Remove(id);
        else
            _categoryDots[id] = color;
        SqliteStore.Current.SetKv("category_dot_colors", JsonSerializer.Serialize(_categoryDots, Json));
        // Copies the updated map onto every category's Dot, so the in-memory categories match what
        // was just stored.
        PaintCategoryDots();
        RaiseChangedSoon();
    }

    private void LoadCategoryDots()
    {
        _categoryDots.Clear();
        string json = SqliteStore.Current.GetKv("category_dot_colors");
        if (string.IsNullOrWhiteSpace(json))
            return;
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json, Json);
            if (map == null)
                return;
            // Entries are kept only when they have a non-blank id other than "all" and one of the
            // three colours; anything else in the stored map is skipped.
            foreach ((string key, string? dot) in map)
            {
                string id = (key ?? "").Trim();
                string color = (dot ?? "").Trim().ToLowerInvariant();
                if (id.Length == 0 || id == "all"
                    || (color != "red" && color != "green" && color != "pink"))
                    continue;
                _categoryDots[id] = color;
            }
        }
        catch { }
    }

    private void PaintCategoryDots()
    {
        foreach (MenuCategory category in Categories)
            category.Dot = CategoryDot(category.Id);
    }

    public void SetTableSeats(FloorTable table, int seats)
    {
        // Seat counts below 1 are raised to 1, so 0 or -3 both become 1.
        if (seats < 1)
            seats = 1;
        if (table.Seats == seats)
            return;
        // The seat change and the floor commit both run inside OnUi.
        OnUi(() =>
        {
            table.Seats = seats;
            CommitFloor();
        });
    }

    public void SetDirectOrderView(bool enabled)
    {
        if (DirectOrderView == enabled)
            return;
        DirectOrderView = enabled;
        SqliteStore.Current.SetKv("view_direct", enabled ? "1" : "0");
        RaiseChangedSoon();
        // The view mode is pushed to the server without awaiting. Its failures are swallowed, so
        // the local setting stands either way.
        _ = PushViewModeAsync();
    }

    private async Task PushViewModeAsync()
    {
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await SettingsBridge.SaveAsync(new { viewMode = DirectOrderView ? "direct" : "floor" }).ConfigureAwait(false);
        }
        catch { }
    }

    public void SetPrivateMode(bool enabled)
    {
        // Private mode cannot be turned off in local access mode; a request to disable it is
        // forced to true.
        if (!enabled && LocalOnly) enabled = true;
        PrivateMode = enabled;
        SqliteStore.Current.SetKv("private_mode", enabled ? "1" : "0");
        _ = PushPrivateModeAsync();
        // AnnounceOnline runs only when private mode ends up off.
        if (!enabled) AnnounceOnline();
        RaiseChangedSoon();
        // LanShare restarts last, after the new mode is stored.
        LanShare.Restart();
    }

    /// <summary>
    /// Desired main computer when Private Mode turns on. Default (key absent) = on, so the
    /// designated billing PC is main. Turn off only in the ONE computer that should be the
    /// secondary/client (e.g. the kitchen tablet, which should never serve others).
    /// </summary>
    public bool LanMainComputer =>
        !string.Equals(SqliteStore.Current.GetKv("lan_main"), "0", StringComparison.Ordinal);

    public void SetLanMainComputer(bool main)
    {
        // LanMainComputer treats any value except "0", including a missing key, as main. Storing
        // "0" is therefore the only way to make this machine secondary.
        SqliteStore.Current.SetKv("lan_main", main ? "1" : "0");
        LanShare.Restart();
        RaiseChangedSoon();
    }

    /// <summary>
    /// Gathers what a main computer shares: the orders for the ids RecentOrderIds(120) returns (ids
    /// that fail to load are skipped), tables, menu, stock, employees and view mode. The result is
    /// tagged with the sync revision and outlet code.
    /// </summary>
    public LanSnapshotDto LanSnapshot()
    {
        SqliteStore db = SqliteStore.Current;
        var orders = new List<OrderDto>();
        foreach (int id in db.RecentOrderIds(120))
        {
            OrderDto? o = db.LoadOrder(id);
            if (o != null) orders.Add(o);
        }
        return new LanSnapshotDto
        {
            Revision = db.GetSyncRevision(),
            Code = ResolvedOutletCode(),
            Sections = db.LoadTables().Sections,
            Menu = db.LoadMenu(),
            Orders = orders,
            Stock = db.LoadStock(),
            Employees = db.LoadEmployees(),
            ViewMode = DirectOrderView ? "direct" : "floor"
        };
    }

    public void ApplyLanSnapshot(LanSnapshotDto snap)
    {
        // Only a secondary machine in private mode applies snapshots. A main computer, or any
        // machine outside private mode, ignores them.
        if (!PrivateMode || LanMainComputer) return;
        // Snapshots whose outlet code differs, ignoring case, are dropped.
        if (!string.Equals(snap.Code, ResolvedOutletCode(), StringComparison.OrdinalIgnoreCase)) return;
        SqliteStore db = SqliteStore.Current;
        // Empty sections, menu, stock or employee lists leave the local data as it is instead of
        // wiping it.
        if (snap.Sections.Count > 0) db.SaveTablesPreservingOpenOrders(new TablesResponse { Sections = snap.Sections });
        if (snap.Menu.Categories.Count > 0 || snap.Menu.Items.Count > 0) db.SaveMenu(snap.Menu);
        foreach (OrderDto o in snap.Orders)
            if (o.Id != 0) db.SaveOrderIfStronger(o);
        if (snap.Stock.Count > 0) db.SaveStock(snap.Stock);
        if (snap.Employees.Count > 0) db.SaveEmployees(snap.Employees);
        // A view mode other than "direct" or "floor" leaves the current setting unchanged.
        if (snap.ViewMode == "direct" || snap.ViewMode == "floor")
            SetDirectOrderView(snap.ViewMode == "direct");
        // The UI collections are refilled from the database, not from the snapshot, so they show
        // what was actually saved.
        OnUi(() =>
        {
            ApplyTables(db.LoadTables());
            ApplyMenu(db.LoadMenu());
            ApplyStock(db.LoadStock());
            ApplyEmployees(db.LoadEmployees());
            ApplyHistory(db.LoadHistory());
            FillIncomingFromDb();
            RaiseChanged();
        });
    }

    public OrderDto ImportLanOrder(CreateOrderPayload body, string? idempotency)
    {
        RequireClaimedRestaurant();
        // A repeated idempotency key returns the order already stored for it, so a resent LAN
        // request does not create a second order. If that stored order cannot be loaded, a new one
        // is created.
        if (!string.IsNullOrWhiteSpace(idempotency))
        {
            int? existing = SqliteStore.Current.FindIdempotency(idempotency);
            if (existing.HasValue)
            {
                OrderDto? prior = SqliteStore.Current.LoadOrder(existing.Value);
                if (prior != null) return prior;
            }
        }
        // An order with no lines is rejected before a local id or order number is taken.
        if (body.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("add_items_first"));

        // Blank fields get defaults: running status, dine_in type, pos channel, the next order
        // number and the current stamp. A TableId of zero or less becomes null.
        var order = new OrderDto
        {
            Id = SqliteStore.Current.NextLocalId("orders"),
            TableNo = body.TableNo,
            TableId = body.TableId is > 0 ? body.TableId : null,
            Status = string.IsNullOrWhiteSpace(body.Status) ? "running" : body.Status,
            Type = string.IsNullOrWhiteSpace(body.Type) ? "dine_in" : body.Type,
            Channel = string.IsNullOrWhiteSpace(body.Channel) ? "pos" : body.Channel,
            OrderNo = string.IsNullOrWhiteSpace(body.OrderNo)
                ? SqliteStore.Current.NextOrderNo()
                : body.OrderNo.Trim(),
            OpenedAt = string.IsNullOrWhiteSpace(body.OpenedAt) ? OrderClock.NowStamp() : body.OpenedAt,
            Total = body.Total,
            Items = body.Items.Select(line => new OrderLineDto
            {
                ItemId = line.ItemId,
                VariantId = line.VariantId,
                Name = line.Name ?? "",
                VariantName = line.VariantName,
                Price = line.Price ?? 0,
                Qty = line.Qty,
                Note = line.Note ?? ""
            }).ToList()
        };
        Recalc(order);
        // The generated order number and opening time are written back into the body, so the
        // queued POST carries the same values as the local order.
        if (string.IsNullOrWhiteSpace(body.OrderNo)) body.OrderNo = order.OrderNo;
        if (string.IsNullOrWhiteSpace(body.OpenedAt)) body.OpenedAt = order.OpenedAt;
        var bodyJson = JsonSerializer.Serialize(body, Json);
        // Without a caller key, a new Guid is used for the queued entry.
        string idem = string.IsNullOrWhiteSpace(idempotency) ? Guid.NewGuid().ToString("N") : idempotency;
        SqliteStore.Current.SaveOrderAndEnqueue(order, "POST", "/orders", bodyJson, idem);
        // Reloaded so the caller gets the stored form; if the load returns null, the in-memory
        // order is returned instead.
        OrderDto saved = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        OnUi(() =>
        {
            ApplyHistory(SqliteStore.Current.LoadHistory());
            RaiseChanged();
        });
        return saved;
    }
    private async Task PushPrivateModeAsync()
    {
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await ApiClient.Current.PostAsync<JsonElement>("/private-mode",
                new { enabled = PrivateMode }).ConfigureAwait(false);
        }
        catch { }
    }

    private void PublishPrivateOrders()
    {
        if (!PrivateMode) return;
        // Maps every history row to snake_case fields for relay clients, with created_at set to
        // opened_at. Errors from the publish are ignored.
        var srv = QueryHistory(null, null, null, null).Select(row => new
        {
            id = row.Id,
            order_no = row.OrderNo,
            status = row.Status,
            type = row.Type,
            channel = row.Channel,
            total = row.Total,
            table_no = row.TableNo,
            opened_at = row.OpenedAt,
            created_at = row.OpenedAt,
            payment_method = row.PaymentMethod
        }).ToList();
        try { RelayClient.Current.PublishEvent("orders.updated", new { orders = srv }); } catch { }
    }

    public void SetCloudSyncEnabled(bool enabled)
    {
        // Ignored in local access mode. Disabling marks the store offline, and enabling starts a
        // refresh without awaiting it.
        if (LocalOnly) return;
        CloudSyncEnabled = enabled;
        SqliteStore.Current.SetKv("cloud_sync", enabled ? "1" : "0");
        if (!enabled)
            SetOnline(false);
        else
            _ = RefreshAsync();
        RaiseChangedSoon();
    }

    public void SaveOnlineChannels()
    {
        // The local save comes first. Then the relay event is sent, with the accepting flag under
        // two keys, and then the server push. A quiet refresh follows only when orders are being
        // accepted.
        SaveOnlineChannelsLocal();
        RelayClient.Current.PublishEvent("online.enabled", new { accepting = OnlineChannels.Accepting, accepting_orders = OnlineChannels.Accepting });
        _ = PushOnlineModeAsync();
        if (OnlineChannels.Accepting)
            _ = RefreshAsync(quietSync: true);
    }

    public void SaveOnlineChannelsLocal()
    {
        // Serialized without the shared Json options, as a four-field object.
        string json = JsonSerializer.Serialize(
            new { accepting = OnlineChannels.Accepting, zomato = OnlineChannels.Zomato, swiggy = OnlineChannels.Swiggy, evvovik = OnlineChannels.Evvovik });
        SqliteStore.Current.SetKv("online_channels", json);
    }

    private async Task PushOnlineModeAsync()
    {
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await ApiClient.Current.PostAsync<JsonElement>("/online-mode",
                new { enabled = OnlineChannels.Accepting }).ConfigureAwait(false);
        }
        catch { /* offline */ }
    }

    // ----- History queries -------------------------------------------------

    public List<OrderHistoryRow> QueryHistory(string? status = null, string? from = null, string? to = null, string? q = null)
    {
        // Rows come from SQLite, filtered by the four optional arguments, and each is mapped
        // through ToHistory.
        return SqliteStore.Current.LoadHistory(status, from, to, q).Select(ToHistory).ToList();
    }
}
