/*
 * Routes named requests from LAN clients to the POS and SQLite stores. Clients include captain
 * phones, owner devices, and kitchen or pickup stations. Dispatch maps an operation name to a
 * handler and wraps each result in an Ok envelope; handlers report failure by throwing. The login
 * paths (OwnerLogin, Pair, PinLogin, StaffLogin) issue device tokens through the store. Devices a
 * login displaces are told over the relay that their session ended. StationCall checks a station
 * PIN and an allowlist of operations, then reuses Dispatch, while small payload readers pull
 * loosely typed fields with alternate names and defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.LocalApi;

/// <summary>Operations the POS PC server exposes to captains.</summary>
public static class LanOperations
{
    /// <summary>
    /// Used only by Read&lt;T&gt; to deserialize payloads. Property names match without regard to
    /// case, and the camelCase policy sets the names expected for payload properties that carry no
    /// explicit name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The id echoes the caller's request id so a reply can be matched to its request; data may be
    /// null.
    /// </summary>
    public static object Ok(string requestId, object? data) => new { id = requestId, ok = true, data };
    /// <summary>
    /// Failure counterpart of Ok: carries an error message instead of data, under the same id.
    /// </summary>
    public static object Fail(string requestId, string error) => new { id = requestId, ok = false, error };

    /// <summary>
    /// Every arm that returns wraps its handler result in Ok. Handler errors and unknown operations
    /// escape as exceptions, so the caller decides how to report them. deviceId is the calling
    /// device; owner checks and order attribution use it.
    /// </summary>
    public static object Dispatch(string operation, JsonElement? payload, string? idempotency, string? requestId, string? deviceId = null)
    {
        // A null operation becomes an empty string, which the first arm treats as a health check.
        // Matching ignores case and surrounding spaces, so " Order.Create " runs order.create,
        // though an unknown-operation message quotes the raw text.
        var op = (operation ?? "").Trim().ToLowerInvariant();
        // Within this switch, only owner.data, books.list and employees.save check the caller's
        // device. Ids read with TryReadInt become 0 when absent, and that 0 reaches the store
        // method. menu.category.delete accepts either id or category_id.
        return op switch
        {
            "health" or "" => Ok(requestId, PosStore.Current.LocalHealth()),
            "tables.list" => Ok(requestId, PosStore.Current.LocalTables()),
            "tables.layout" => Ok(requestId, PosStore.Current.ApplyCloudLayout(payload)),
            "menu.list" => Ok(requestId, PosStore.Current.LocalMenu()),
            "menu.sync" => Ok(requestId, MenuSync(payload)),
            "menu.ack" => Ok(requestId, MenuAck(payload)),
            "order.create" => Ok(requestId, PosStore.Current.CreateLocalOrder(Read<CreateOrderPayload>(payload), idempotency, deviceId)),
            "order.add_items" => Ok(requestId, AddItems(payload, idempotency, deviceId)),
            "order.edit_items" => Ok(requestId, EditItems(payload, idempotency, deviceId)),
            "order.running_edit" => Ok(requestId, RunningEdit(payload, deviceId)),
            "order.drop_line" => Ok(requestId, DropLine(payload, deviceId)),
            "order.get" => Ok(requestId, GetOrder(payload)),
            "order.open" => Ok(requestId, OpenOrder(payload)),
            "order.kot" => Ok(requestId, Kot(payload)),
            "order.kot_mark" => Ok(requestId, NoteCaptainKot(payload)),
            "order.print" => Ok(requestId, PrintBill(payload)),
            "order.print_mark" => Ok(requestId, NoteCaptainBill(payload)),
            "order.pay" => Ok(requestId, Pay(payload, idempotency, deviceId)),
            "order.cancel" => Ok(requestId, Cancel(payload, idempotency)),
            "order.move" => Ok(requestId, MoveOrder(payload)),
            "devices.list" => Ok(requestId, PosStore.Current.LocalPairedDevices()),
            "sync" => Ok(requestId, PosStore.Current.LocalSync()),
            "kot.pending" => Ok(requestId, PosStore.Current.ListPendingKot()),
            "kitchen.tickets" => Ok(requestId, new { items = PosStore.Current.LoadKitchenTickets() }),
            "kot.ack" => Ok(requestId, AckKot(payload)),
            "kitchen.done" => Ok(requestId, DoneKitchen(payload)),
            "kitchen.item_done" => Ok(requestId, DoneKitchenItem(payload)),
            "kitchen.print" => Ok(requestId, PrintKitchen(payload)),
            "kitchen.cancel" => Ok(requestId, CancelKitchen(payload)),
            "online.ingest" => Ok(requestId, IngestOnline(payload, idempotency)),
            "devices.pair" => Ok(requestId, Pair(payload)),
            "devices.pin-login" => Ok(requestId, PinLogin(payload)),
            "device.logout" => Ok(requestId, LogoutDevice(deviceId)),
            "orders.history" => Ok(requestId, PosStore.Current.LocalHistory(payload)),
            "orders.sales" => Ok(requestId, PosStore.Current.LocalSales(payload)),
            "orders.chart" => Ok(requestId, PosStore.Current.LocalChart(payload)),
            "orders.top_items" => Ok(requestId, PosStore.Current.LocalTopItems(payload)),
            "orders.top_categories" => Ok(requestId, PosStore.Current.LocalTopCategories(payload)),
            "orders.live" => Ok(requestId, new { orders = PosStore.Current.LocalLiveOrders() }),
            "review.point" => Ok(requestId, PosStore.Current.AwardLocalReviewPoint(payload)),
            "device.me" => Ok(requestId, DeviceMe(payload, deviceId)),
            "offers.list" => Ok(requestId, PosStore.Current.ListCaptainOffers()),
            "followers.list" => Ok(requestId, new { items = SqliteStore.Current.ListFollowerTracks() }),
            "followers.add" => Ok(requestId, AddFollowers(payload)),
            "employees.list" => Ok(requestId, new { items = SqliteStore.Current.LoadEmployees() }),
            "owner.data" => Ok(requestId, OwnerData(payload, deviceId)),
            "books.list" => Ok(requestId, OwnerBooks(payload, deviceId)),
            "menu.save" => Ok(requestId, SaveMenuItem(payload, TryReadInt(payload, "id") ?? 0)),
            "menu.category" => Ok(requestId,
                PosStore.Current.ApplyBrowserMenuCategory(payload)),
            "menu.menu" => Ok(requestId,
                PosStore.Current.ApplyBrowserMenuGroup(payload)),
            "menu.item.delete" => Ok(requestId,
                PosStore.Current.DeleteBrowserMenuItem(TryReadInt(payload, "id") ?? 0)),
            "menu.category.delete" => Ok(requestId,
                PosStore.Current.DeleteBrowserMenuCategory(TryReadInt(payload, "id", "category_id") ?? 0)),
            "menu.menu.delete" => Ok(requestId,
                PosStore.Current.DeleteBrowserMenuGroup(TryReadInt(payload, "id") ?? 0)),
            "menu.import" => Ok(requestId,
                PosStore.Current.ApplyBrowserMenuImport(payload)),
            "employees.save" => Ok(requestId, OwnerSaveEmployee(payload, deviceId)),
            "online.enabled" => Ok(requestId,
                PosStore.Current.ApplyOnlineEnabled(payload)),
            "waitlist.list" => Ok(requestId, PosStore.Current.LocalWaitlist()),
            "waitlist.create" => Ok(requestId, PosStore.Current.CreateWaitlist(payload)),
            "waitlist.update" => Ok(requestId, PosStore.Current.UpdateWaitlist(payload)),
            "waitlist.dine" => Ok(requestId, PosStore.Current.SeatWaitlist(payload)),
            "waitlist.cancel" => Ok(requestId, PosStore.Current.CancelWaitlist(payload)),
            "waitlist.book" => Ok(requestId, PosStore.Current.BookWaitlist(payload)),
            "waitlist.release" => Ok(requestId, PosStore.Current.ReleaseWaitlist(payload)),
            "waitlist.restore" => Ok(requestId, PosStore.Current.RestoreWaitlist(payload)),
            "waitlist.clear_bookings" => Ok(requestId, PosStore.Current.ClearGuestBookings(payload)),
            "waitlist.clear" => Ok(requestId, PosStore.Current.ClearWaitlistRows(payload)),
            _ => throw new InvalidOperationException("Unknown operation: " + operation)
        };
    }

    /// <summary>
    /// Refuses any device the store does not mark as owner before reading. Missing from, to or
    /// ledger fields reach the store as empty strings through Text.
    /// </summary>
    static object OwnerBooks(JsonElement? payload, string? deviceId)
    {
        if (!SqliteStore.Current.DeviceIsOwner(deviceId))
            throw new UnauthorizedAccessException("Only the owner can open this data.");
        return SqliteStore.Current.OwnerBooks(Text(payload, "from"), Text(payload, "to"), Text(payload, "ledger"));
    }

    /// <summary>
    /// Checks ownership first, then saves. An absent id becomes 0, which SaveEmployee treats as a
    /// new employee.
    /// </summary>
    static object OwnerSaveEmployee(JsonElement? payload, string? deviceId)
    {
        RequireStaffOwner(deviceId);
        return SaveEmployee(payload, TryReadInt(payload, "id") ?? 0);
    }

    /// <summary>Staff, with their logins, are changed from the owner's device only.</summary>
    public static void RequireStaffOwner(string? deviceId)
    {
        // Throws UnauthorizedAccessException whenever DeviceIsOwner returns false for the given
        // device.
        if (!SqliteStore.Current.DeviceIsOwner(deviceId))
            throw new UnauthorizedAccessException("Only the owner can change staff.");
    }

    /// <summary>
    /// Same owner gate as OwnerBooks. The five filter fields go to the store as strings, empty when
    /// absent, and the rows are returned under an items property.
    /// </summary>
    static object OwnerData(JsonElement? payload, string? deviceId)
    {
        if (!SqliteStore.Current.DeviceIsOwner(deviceId))
            throw new UnauthorizedAccessException("Only the owner can open this data.");
        return new
        {
            items = SqliteStore.Current.LoadOwnerData(
                Text(payload, "action"),
                Text(payload, "area"),
                Text(payload, "from"),
                Text(payload, "to"),
                Text(payload, "q"))
        };
    }

    /// <summary>
    /// Passes the category and item id lists from the payload to MenuDelta. A missing payload reads
    /// as a fresh MenuSyncPayload.
    /// </summary>
    static object MenuSync(JsonElement? payload)
    {
        var body = Read<MenuSyncPayload>(payload);
        return SqliteStore.Current.MenuDelta(body.CategoryIds, body.ItemIds);
    }

    /// <summary>
    /// Passes the two id lists and the two delete lists from the payload straight to AckMenuSync,
    /// in that order.
    /// </summary>
    static object MenuAck(JsonElement? payload)
    {
        var body = Read<MenuAckPayload>(payload);
        return SqliteStore.Current.AckMenuSync(
            body.CategoryIds,
            body.ItemIds,
            body.DeleteCategories,
            body.DeleteItems);
    }

    /// <summary>
    /// Checks, in order, that this POS has an outlet, that the caller typed the same outlet code,
    /// and that the caller proves the password. Only then does it issue an owner device. A failure
    /// at any step throws before a device is issued.
    /// </summary>
    public static async Task<object> OwnerLogin(JsonElement? payload)
    {
        var body = Read<OwnerLoginPayload>(payload);
        // OutletCode wins over Code. Normalizing drops punctuation and spaces and uppercases, so
        // "ab-12 3" becomes "AB123".
        var typed = NormalizeCode(body.OutletCode ?? body.Code);
        var open = NormalizeCode(PosStore.Current.ResolvedOutletCode());
        // An empty resolved code means no restaurant is open on this POS yet.
        if (open.Length == 0)
            throw new InvalidOperationException("Open the restaurant on this POS first.");
        // A missing typed code counts as a mismatch. Both sides are already normalized, so the
        // comparison is between uppercase letters and digits.
        if (typed.Length == 0 || !string.Equals(typed, open, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This POS is signed in to a different restaurant.");

        // Password is preferred, then Pin. An empty value never matches, because SecretEquals
        // returns false for empty input.
        var pw = body.Password ?? body.Pin ?? "";
        var pinOk = SecretEquals(pw, AppSettings.Pin);
        // The && short-circuit means the cloud request is made only when the local PIN did not
        // match.
        var cloudOk = !pinOk && await CloudTokenMatchesOutlet(body.CloudToken, open).ConfigureAwait(false);
        if (!pinOk && !cloudOk)
            throw new InvalidOperationException("Invalid restaurant password for this POS.");

        // Name and device id come from the payload. The reply repeats the checked outlet code
        // rather than resolving it again.
        var pair = SqliteStore.Current.IssueOwnerDevice(body.Name, body.DeviceId);
        return new
        {
            deviceId = pair.DeviceId,
            name = pair.Name,
            deviceToken = pair.Token,
            ownerAccess = 1,
            outletCode = open,
            outletName = AppSettings.OutletName,
            waitlistEnabled = PosStore.Current.CloudSyncEnabled,
            onlineEnabled = PosStore.Current.CloudSyncEnabled,
            apiBase = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase)
        };
    }

    /// <summary>
    /// Kitchen and pickup stations run a single operation with the 5-digit PIN generated on the main POS.
    /// </summary>
    public static object StationCall(JsonElement root)
    {
        // Stations cannot act until a restaurant has been claimed on this POS.
        if (!SqliteStore.Current.HasClaimedRestaurant)
            throw new InvalidOperationException("Open the restaurant on this POS first.");

        // Only digits are kept, so "12 345" and "12345" are the same PIN.
        var pin = Digits(ReadString(root, "pin"));
        var claimed = (ReadString(root, "role") ?? "").Trim().ToLowerInvariant();
        // These aliases fold older role names into the two station kinds the PIN lookup knows.
        if (claimed is "general" or "kot") claimed = "kitchen";
        if (claimed == "parcel") claimed = "pickup";

        // Each station kind has its own stored PIN. An unknown role throws here, before any PIN
        // comparison.
        var pinKey = claimed switch
        {
            "kitchen" => "general_pin",
            "pickup" => "pickup_pin",
            _ => throw new UnauthorizedAccessException("Unknown station.")
        };
        var expected = Digits(SqliteStore.Current.GetKv(pinKey));
        // The stored value must reduce to exactly five digits; anything else means the station PIN
        // was never set up.
        if (expected.Length != 5)
            throw new UnauthorizedAccessException("Generate this station PIN on the main POS first.");
        // The length check comes first. With both sides five ASCII digits, FixedTimeEquals
        // compares equal-length byte arrays.
        if (pin.Length != 5 || !CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(expected)))
            throw new UnauthorizedAccessException("Wrong PIN.");

        // Normalized the same way Dispatch does, so the allowlist sees the name Dispatch will
        // match.
        var operation = (ReadString(root, "operation") ?? "").Trim().ToLowerInvariant();
        if (!StationOpAllowed(claimed, operation))
            throw new UnauthorizedAccessException("This station cannot run that action.");

        JsonElement? payload = null;
        // A JSON null or missing payload becomes null. Clone gives the payload a life independent
        // of the document that owns root.
        if (root.TryGetProperty("payload", out var p) && p.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            payload = p.Clone();
        // The idempotency key, request id and device id are taken from snake_case fields of the
        // request body as sent.
        return Dispatch(
            operation,
            payload,
            ReadString(root, "idempotency_key"),
            ReadString(root, "request_id"),
            ReadString(root, "device_id"));
    }

    /// <summary>
    /// Anything not listed for a role is refused, including an empty operation, even though
    /// Dispatch would treat an empty name as health.
    /// </summary>
    static bool StationOpAllowed(string role, string operation) => role switch
    {
        "kitchen" => operation is "kitchen.tickets" or "kitchen.done" or "kitchen.item_done" or "kitchen.print"
                               or "kitchen.cancel" or "kot.pending" or "kot.ack" or "health",
        "pickup" => operation is "menu.list" or "order.get" or "order.pay" or "order.kot" or "device.me"
                              or "order.create" or "order.add_items" or "order.print" or "orders.history" or "health",
        _ => false
    };

    /// <summary>
    /// Returns "" for null or empty input; otherwise returns the input's digits in order.
    /// </summary>
    static string Digits(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Resolves the device, preferring one mapped from a token in the payload. A device linked to
    /// an employee gets its local profile. Otherwise, if the store has a pairing employee, a QR
    /// profile is built for that employee. Otherwise the plain local profile is returned.
    /// </summary>
    static object DeviceMe(JsonElement? payload, string? deviceId)
    {
        var profileDevice = ProfileDevice(payload, deviceId);
        if (DeviceHasWorker(profileDevice))
            return PosStore.Current.LocalDeviceProfile(profileDevice);

        var cloudEmployee = SqliteStore.Current.GetPairingEmployee();
        if (cloudEmployee is { } empId)
            return PosStore.Current.OpenQrDeviceProfile(empId, profileDevice);

        return PosStore.Current.LocalDeviceProfile(profileDevice);
    }

    /// <summary>
    /// True only when a paired device has the same id, ignoring case, and an employee id that is
    /// neither null nor 0.
    /// </summary>
    static bool DeviceHasWorker(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;
        return SqliteStore.Current.ListPairedDevices()
            .Any(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                && d.EmployeeId is not (null or 0));
    }

    /// <summary>
    /// Tries device_token, then deviceToken. The first token that maps to a stored device id
    /// decides the result; otherwise the passed device id is used.
    /// </summary>
    static string? ProfileDevice(JsonElement? payload, string? deviceId)
    {
        if (payload is { ValueKind: JsonValueKind.Object } root)
        {
            foreach (var key in new[] { "device_token", "deviceToken" })
            {
                var token = ReadString(root, key);
                if (string.IsNullOrWhiteSpace(token)) continue;
                var mapped = SqliteStore.Current.FindDeviceIdByToken(token);
                if (!string.IsNullOrWhiteSpace(mapped)) return mapped;
            }
        }
        return deviceId;
    }

    /// <summary>
    /// Returns null for a missing field or a non-object root. Non-string values come back as raw
    /// JSON text, so 42 becomes "42".
    /// </summary>
    static string? ReadString(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// Throws without a device id, unlike SignOutWorkerDevice. The device is deleted before
    /// session.ended is published, so a publish failure still leaves it logged out.
    /// </summary>
    static object LogoutDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new InvalidOperationException("This phone is not signed in.");
        SqliteStore.Current.DeleteDevice(deviceId);
        EndReplacedSessions(new[] { deviceId });
        return new { ok = true };
    }

    /// <summary>Removes a worker's paired device and ends its session.</summary>
    public static void SignOutWorkerDevice(string? deviceId)
    {
        // A blank id is ignored silently; otherwise this deletes the device and then announces the
        // ended session.
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        SqliteStore.Current.DeleteDevice(deviceId);
        EndReplacedSessions(new[] { deviceId });
    }

    /// <summary>
    /// Publishes one session.ended event per non-blank id. Publish errors are swallowed so that a
    /// relay problem never undoes the login or logout that called this.
    /// </summary>
    static void EndReplacedSessions(IEnumerable<string> deviceIds)
    {
        foreach (var id in deviceIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;
            try
            {
                RelayClient.Current.PublishEvent("session.ended", new { deviceId = id });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pairs by code, optionally tying the device to an employee id. Devices the pairing displaced
    /// (pair.Dropped) are told their session ended before the reply is built.
    /// </summary>
    public static object Pair(JsonElement? payload)
    {
        if (!SqliteStore.Current.HasClaimedRestaurant)
            throw new InvalidOperationException("Open the restaurant on this POS first.");
        var body = Read<PairPayload>(payload);
        var pair = SqliteStore.Current.PairDevice(body.Code, body.Name, body.DeviceId, body.EmployeeId);
        EndReplacedSessions(pair.Dropped);
        PosStore.Current.NoteCaptainSeen();
        PosStore.Current.EnsureLiveMenuForCaptainsAsync();
        // Pair, PinLogin and StaffLogin build this same reply shape. Role falls back to captain
        // when blank, and waiterName and captainCode fall back to empty strings.
        return new
        {
            deviceId = pair.DeviceId,
            name = pair.Name,
            deviceToken = pair.Token,
            ownerAccess = 1,
            outletCode = PosStore.Current.ResolvedOutletCode(),
            outletName = AppSettings.OutletName,
            waitlistEnabled = PosStore.Current.CloudSyncEnabled,
            onlineEnabled = PosStore.Current.CloudSyncEnabled,
            apiBase = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase),
            role = string.IsNullOrWhiteSpace(pair.Role) ? "captain" : pair.Role,
            waiterName = SqliteStore.Current.WaiterNameForDevice(pair.DeviceId) ?? "",
            captainCode = SqliteStore.Current.CaptainCodeForDevice(pair.DeviceId) ?? ""
        };
    }

    /// <summary>
    /// Same flow and reply as Pair, but the store authenticates by PIN.
    /// </summary>
    public static object PinLogin(JsonElement? payload)
    {
        if (!SqliteStore.Current.HasClaimedRestaurant)
            throw new InvalidOperationException("Open the restaurant on this POS first.");
        var body = Read<PinLoginPayload>(payload);
        var pair = SqliteStore.Current.LoginByPin(body.Pin, body.Name, body.DeviceId);
        EndReplacedSessions(pair.Dropped);
        PosStore.Current.NoteCaptainSeen();
        PosStore.Current.EnsureLiveMenuForCaptainsAsync();
        return new
        {
            deviceId = pair.DeviceId,
            name = pair.Name,
            deviceToken = pair.Token,
            ownerAccess = 1,
            outletCode = PosStore.Current.ResolvedOutletCode(),
            outletName = AppSettings.OutletName,
            waitlistEnabled = PosStore.Current.CloudSyncEnabled,
            onlineEnabled = PosStore.Current.CloudSyncEnabled,
            apiBase = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase),
            role = string.IsNullOrWhiteSpace(pair.Role) ? "captain" : pair.Role,
            waiterName = SqliteStore.Current.WaiterNameForDevice(pair.DeviceId) ?? "",
            captainCode = SqliteStore.Current.CaptainCodeForDevice(pair.DeviceId) ?? ""
        };
    }

    /// <summary>
    /// Same flow and reply as Pair, but the store checks a username and password.
    /// </summary>
    public static object StaffLogin(JsonElement? payload)
    {
        if (!SqliteStore.Current.HasClaimedRestaurant)
            throw new InvalidOperationException("Open the restaurant on this POS first.");
        var body = Read<StaffLoginPayload>(payload);
        var pair = SqliteStore.Current.LoginStaff(body.Username, body.Password, body.Name, body.DeviceId);
        EndReplacedSessions(pair.Dropped);
        PosStore.Current.NoteCaptainSeen();
        PosStore.Current.EnsureLiveMenuForCaptainsAsync();
        return new
        {
            deviceId = pair.DeviceId,
            name = pair.Name,
            deviceToken = pair.Token,
            ownerAccess = 1,
            outletCode = PosStore.Current.ResolvedOutletCode(),
            outletName = AppSettings.OutletName,
            waitlistEnabled = PosStore.Current.CloudSyncEnabled,
            onlineEnabled = PosStore.Current.CloudSyncEnabled,
            apiBase = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase),
            role = string.IsNullOrWhiteSpace(pair.Role) ? "captain" : pair.Role,
            waiterName = SqliteStore.Current.WaiterNameForDevice(pair.DeviceId) ?? "",
            captainCode = SqliteStore.Current.CaptainCodeForDevice(pair.DeviceId) ?? ""
        };
    }

    /// <summary>
    /// order_id must be present and nonzero. The items are deserialized from the same object, so
    /// the id and the lines travel together in one payload.
    /// </summary>
    static OrderDto AddItems(JsonElement? payload, string? idempotency, string? deviceId = null)
    {
        var orderId = ReadInt(payload, "order_id");
        var body = Read<AddItemsPayload>(payload);
        return PosStore.Current.AddLocalItems(orderId, body, idempotency, deviceId);
    }

    /// <summary>
    /// Same payload shape as AddItems, but no idempotency key is passed to the store.
    /// </summary>
    static OrderDto RunningEdit(JsonElement? payload, string? deviceId)
    {
        var orderId = ReadInt(payload, "order_id");
        var body = Read<AddItemsPayload>(payload);
        return PosStore.Current.ApplyRunningEdit(orderId, body, deviceId);
    }

    /// <summary>
    /// Same reading as AddItems. The store's edit path receives the idempotency key and device.
    /// </summary>
    static OrderDto EditItems(JsonElement? payload, string? idempotency, string? deviceId = null)
    {
        var orderId = ReadInt(payload, "order_id");
        var body = Read<AddItemsPayload>(payload);
        return PosStore.Current.EditLocalItems(orderId, body, idempotency, deviceId);
    }

    /// <summary>
    /// Both order_id and line_id must be nonzero. captain_code and waiter_name are optional and
    /// stay null when absent.
    /// </summary>
    static OrderDto DropLine(JsonElement? payload, string? deviceId)
    {
        var orderId = ReadInt(payload, "order_id");
        var lineId = ReadInt(payload, "line_id");
        string? code = null;
        string? waiter = null;
        if (payload is { ValueKind: JsonValueKind.Object } p)
        {
            code = ReadString(p, "captain_code");
            waiter = ReadString(p, "waiter_name");
        }
        return PosStore.Current.DropLocalLine(orderId, lineId, deviceId, code, waiter);
    }

    /// <summary>
    /// id is tried before order_id. A missing order becomes an InvalidOperationException rather
    /// than a null result.
    /// </summary>
    static OrderDto GetOrder(JsonElement? payload)
    {
        var id = ReadInt(payload, "id", "order_id");
        return PosStore.Current.GetLocalOrder(id) ?? throw new InvalidOperationException("Order not found.");
    }

    /// <summary>
    /// Looks up by table id or table number, each 0 when absent; the third lookup argument is
    /// always null here.
    /// </summary>
    static OrderDto OpenOrder(JsonElement? payload)
    {
        var tableId = TryReadInt(payload, "table_id") ?? 0;
        var tableNo = TryReadInt(payload, "table_no") ?? 0;
        return PosStore.Current.GetLocalOpenOrder(tableId, tableNo, null) ?? throw new InvalidOperationException(Loc.T("no_open_print"));
    }

    /// <summary>
    /// count and table_no default to 0, and table_label stays null unless the payload is an object
    /// that has it.
    /// </summary>
    static object AddFollowers(JsonElement? payload)
    {
        var count = TryReadInt(payload, "count") ?? 0;
        var tableNo = TryReadInt(payload, "table_no") ?? 0;
        var label = payload is { ValueKind: JsonValueKind.Object } j ? ReadString(j, "table_label") : null;
        SqliteStore.Current.AddFollowerTrack(count, tableNo, label);
        return new { ok = true };
    }

    /// <summary>
    /// order_id is preferred over id. with_kot is true only for JSON true or the text "true".
    /// </summary>
    static OrderDto PrintBill(JsonElement? payload)
    {
        var id = ReadInt(payload, "order_id", "id");
        return PosStore.Current.PrintLocalBill(id, Bool(payload, "with_kot"));
    }

    /// <summary>
    /// Reads the order id the same way as PrintBill and passes it to the store's captain bill note.
    /// </summary>
    static OrderDto NoteCaptainBill(JsonElement? payload)
    {
        var id = ReadInt(payload, "order_id", "id");
        return PosStore.Current.NoteCaptainBill(id);
    }

    /// <summary>
    /// Reads the order id the same way as PrintBill and passes it to the store's captain KOT note.
    /// </summary>
    static OrderDto NoteCaptainKot(JsonElement? payload)
    {
        var id = ReadInt(payload, "order_id", "id");
        return PosStore.Current.NoteCaptainKot(id);
    }

    /// <summary>
    /// Falls back to the table's open order when no nonzero id is given. For example,
    /// {"table_no":5} prints the KOT of table 5's open order, and OpenOrder throws if that table
    /// has none.
    /// </summary>
    static object Kot(JsonElement? payload)
    {
        var id = TryReadInt(payload, "order_id", "id");
        // TryReadInt returns an explicit 0 as a value, so 0 is checked along with null.
        if (id is null or 0)
        {
            var byTable = OpenOrder(payload);
            id = byTable.Id;
        }
        // id is non-null here, because either the read or the table lookup set it.
        return PosStore.Current.PrintLocalKot(id.Value);
    }

    /// <summary>
    /// order_id is preferred over id, and the payment details are read from the same object.
    /// </summary>
    static OrderDto Pay(JsonElement? payload, string? idempotency, string? deviceId = null)
    {
        var id = ReadInt(payload, "order_id", "id");
        var body = Read<PayPayload>(payload);
        return PosStore.Current.PayLocalOrder(id, body, idempotency, deviceId);
    }

    /// <summary>
    /// order_id is preferred over id. The idempotency key goes to the store unchanged.
    /// </summary>
    static OrderDto Cancel(JsonElement? payload, string? idempotency)
    {
        var id = ReadInt(payload, "order_id", "id");
        return PosStore.Current.CancelLocalOrder(id, idempotency);
    }

    /// <summary>
    /// Each side may be given by table id or table number; absent values reach the store as 0.
    /// </summary>
    static OrderDto MoveOrder(JsonElement? payload)
    {
        var fromTableId = TryReadInt(payload, "from_table_id") ?? 0;
        var fromTableNo = TryReadInt(payload, "from_table_no") ?? 0;
        var toTableId = TryReadInt(payload, "to_table_id") ?? 0;
        var toTableNo = TryReadInt(payload, "to_table_no") ?? 0;
        return PosStore.Current.MoveLocalOrder(fromTableId, fromTableNo, toTableId, toTableNo);
    }

    /// <summary>
    /// id is tried before ticket_id, and it must be nonzero.
    /// </summary>
    static object AckKot(JsonElement? payload)
    {
        var id = ReadInt(payload, "id", "ticket_id");
        return PosStore.Current.AckKotDispatch(id);
    }

    /// <summary>
    /// With only a dispatch id, this acknowledges that dispatch; {"dispatch_id":7} calls
    /// AckKotDispatch(7). With an order id, it completes the ticket (the dispatch id may be 0) and
    /// alerts the kitchen. With neither, it throws.
    /// </summary>
    static object DoneKitchen(JsonElement? payload)
    {
        var orderId = TryReadInt(payload, "order_id") ?? 0;
        var dispatchId = TryReadInt(payload, "dispatch_id") ?? 0;
        if (orderId <= 0 && dispatchId <= 0)
            throw new InvalidOperationException("Kitchen ticket not found.");
        if (orderId <= 0)
            return PosStore.Current.AckKotDispatch(dispatchId);
        PosStore.Current.CompleteKitchenTicket(orderId, dispatchId);
        TellKitchen(orderId, "KOT done");
        return new { state = "done", order_id = orderId };
    }

    /// <summary>
    /// Both ids must be nonzero; the reply echoes them back.
    /// </summary>
    static object DoneKitchenItem(JsonElement? payload)
    {
        var orderId = ReadInt(payload, "order_id");
        var itemId = ReadInt(payload, "item_id");
        PosStore.Current.ServeKitchenItem(orderId, itemId);
        return new { state = "done", order_id = orderId, item_id = itemId };
    }

    /// <summary>
    /// The kitchen alert is raised after the reprint, and the reply carries whatever the reprint
    /// returned.
    /// </summary>
    static object PrintKitchen(JsonElement? payload)
    {
        var orderId = ReadInt(payload, "order_id", "id");
        var printed = PosStore.Current.ReprintKitchenTicket(orderId);
        TellKitchen(orderId, "KOT printed");
        return new { state = "printed", order_id = orderId, printed };
    }

    /// <summary>
    /// Loads the order only for a positive id. The alert body reads "Order " plus the order number,
    /// or is empty when the order or its number is missing.
    /// </summary>
    static void TellKitchen(int orderId, string title)
    {
        var order = orderId > 0 ? SqliteStore.Current.LoadOrder(orderId) : null;
        var body = order is not null && !string.IsNullOrWhiteSpace(order.OrderNo)
            ? "Order " + order.OrderNo
            : "";
        AppNotify.Kitchen(title, body);
    }

    /// <summary>
    /// Cancels through the same store call as order.cancel, without an idempotency key.
    /// </summary>
    static object CancelKitchen(JsonElement? payload)
    {
        var orderId = ReadInt(payload, "order_id", "id");
        return PosStore.Current.CancelLocalOrder(orderId, null);
    }

    /// <summary>
    /// A payload without items is handled as a plain local order creation. Otherwise the order goes
    /// to the online queue, and a refusal from the queue becomes an error.
    /// </summary>
    static object IngestOnline(JsonElement? payload, string? idempotency)
    {
        var body = Read<OrderDto>(payload);
        if (body.Items.Count == 0)
            return PosStore.Current.CreateLocalOrder(Read<CreateOrderPayload>(payload), idempotency, null);
        if (!OnlineOrderIngest.TryEnqueue(body))
            throw new InvalidOperationException(Loc.T("online_channel_off"));
        // The reply is the last entry of Incoming, or the deserialized body when Incoming is
        // empty.
        return PosStore.Current.Incoming.LastOrDefault() ?? body;
    }

    /// <summary>
    /// Forwards the raw payload and id; the store decides between create and update.
    /// </summary>
    public static object SaveMenuItem(JsonElement? payload, int id)
    {
        return PosStore.Current.ApplyBrowserMenuItem(payload, id);
    }

    /// <summary>
    /// An id of 0 or less inserts; a positive id updates. Either way, the full employee list is
    /// published afterwards so connected devices refresh.
    /// </summary>
    public static object SaveEmployee(JsonElement? payload, int id)
    {
        var name = Text(payload, "name").Trim();
        var role = Text(payload, "role").Trim().ToLowerInvariant();
        var pin = Text(payload, "pin").Trim();
        // active is true when absent. Any value other than JSON false counts as true, so the text
        // "false" or the number 0 still means active.
        var active = payload is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("active", out var a)
            ? a.ValueKind != JsonValueKind.False
            : true;
        // A name is required; role defaults to captain when blank.
        if (name.Length == 0) throw new InvalidOperationException("Employee name is required.");
        var model = new EmployeeModel { Id = id, Name = name, Role = string.IsNullOrWhiteSpace(role) ? "captain" : role, Active = active };
        if (id <= 0)
        {
            // A new employee sent as inactive is not stored; the reply is id 0 with saved false.
            if (!active) return new { id = 0, saved = false };
            id = SqliteStore.Current.InsertEmployee(model, pin);
        }
        else
        {
            // The payload carries only name, role, PIN and active, so contact details and join
            // date are copied from the stored row to keep them unchanged.
            var existing = SqliteStore.Current.LoadEmployees().FirstOrDefault(row => row.Id == id);
            if (existing is not null)
            {
                model.Phone = existing.Phone;
                model.Email = existing.Email;
                model.Address = existing.Address;
                model.Note = existing.Note;
                model.JoinedOn = existing.JoinedOn;
            }
            // A blank PIN is passed as null to the update.
            SqliteStore.Current.UpdateEmployee(model,
                string.IsNullOrWhiteSpace(pin) ? null : pin);
        }
        // A publish failure is ignored, so the save still reports success.
        try
        {
            RelayClient.Current.PublishEvent("employees.updated",
                new { items = SqliteStore.Current.LoadEmployees() });
        }
        catch
        {
        }
        // saved mirrors active, so an update that deactivates someone replies saved false even
        // though the row was updated.
        return new { id, saved = active };
    }

    /// <summary>
    /// An unknown id throws. Rows whose role is owner or master_developer, compared after trimming
    /// and ignoring case, cannot be deleted. After a delete, the remaining list is published like a
    /// save.
    /// </summary>
    public static object DeleteEmployee(int id)
    {
        var row = SqliteStore.Current.LoadEmployees().FirstOrDefault(r => r.Id == id)
            ?? throw new InvalidOperationException("Employee not found.");
        var role = (row.Role ?? "").Trim().ToLowerInvariant();
        if (role is "owner" or "master_developer")
            throw new InvalidOperationException("This account cannot be deleted.");
        SqliteStore.Current.DeleteEmployee(id);
        try
        {
            RelayClient.Current.PublishEvent("employees.updated",
                new { items = SqliteStore.Current.LoadEmployees() });
        }
        catch
        {
        }
        return new { id, deleted = true };
    }

    /// <summary>
    /// Returns "" when the field or the object is missing. Non-string values come back as raw JSON
    /// text, for example true becomes "True".
    /// </summary>
    static string Text(JsonElement? payload, string name) =>
        payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()
            : "";

    /// <summary>
    /// Returns a JSON number directly. Otherwise it parses the value's text using the current
    /// culture, and 0 stands for a missing or unparsable value.
    /// </summary>
    static decimal Decimal(JsonElement? payload, string name)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } root || !root.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var direct)) return direct;
        return decimal.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Only JSON true or the text "true" in any case yield true; a number such as 1 yields false.
    /// </summary>
    static bool Bool(JsonElement? payload, string name)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } root || !root.TryGetProperty(name, out var value)) return false;
        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.False) return false;
        return string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps letters and digits and uppercases them, so " ab-12 " becomes "AB12"; blank input gives
    /// "".
    /// </summary>
    static string NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Returns false if either side is empty. The UTF-8 lengths must match before the fixed-time
    /// byte comparison runs.
    /// </summary>
    static bool SecretEquals(string left, string right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Asks the cloud who owns the token. It returns true only when the call succeeds and the
    /// reported outlet code, normalized, equals this outlet's code. Any exception, including a
    /// timeout, yields false.
    /// </summary>
    static async Task<bool> CloudTokenMatchesOutlet(string? token, string outletCode)
    {
        if (string.IsNullOrWhiteSpace(token) || outletCode.Length == 0)
            return false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            // Trimming the trailing slash keeps a single slash before auth/me.
            var url = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase).TrimEnd('/') + "/auth/me";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            // The outlet code is sent in a header as well as being checked in the reply.
            req.Headers.TryAddWithoutValidation("X-Outlet-Code", outletCode);
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return false;
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // If outlet is present but not an object, TryGetProperty throws and the catch returns
            // false.
            if (!doc.RootElement.TryGetProperty("outlet", out var outlet)
                || !outlet.TryGetProperty("code", out var code))
                return false;
            // outletCode arrives already normalized from OwnerLogin, so both sides are compared in
            // the same form.
            return string.Equals(NormalizeCode(code.GetString()), outletCode, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing payload or JSON null yields a default instance. Malformed JSON for T raises a
    /// JsonException to the caller.
    /// </summary>
    static T Read<T>(JsonElement? payload) where T : new()
    {
        if (payload is null || payload.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return new T();
        return JsonSerializer.Deserialize<T>(payload.Value, Json) ?? new T();
    }

    /// <summary>
    /// Returns the first listed field holding an Int32, including 0. A listed field that is present
    /// but not a JSON number makes TryGetInt32 throw InvalidOperationException.
    /// </summary>
    static int? TryReadInt(JsonElement? payload, params string[] names)
    {
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var name in names)
            if (payload.Value.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed))
                return parsed;
        return null;
    }

    /// <summary>
    /// Unlike TryReadInt, a zero value is skipped. With names ("order_id","id"),
    /// {"order_id":0,"id":12} yields 12, and if no name yields a nonzero Int32 it throws.
    /// </summary>
    static int ReadInt(JsonElement? payload, params string[] names)
    {
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Missing order id.");
        foreach (var name in names)
            if (payload.Value.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed) && parsed != 0)
                return parsed;
        throw new InvalidOperationException("Missing order id.");
    }
}
