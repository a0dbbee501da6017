/*
 * Plain data classes that System.Text.Json fills from, and writes to, snake_case JSON through the
 * JsonPropertyName attributes. They cover login and connect, the app catalog, tables, waitlist,
 * menu, orders, heartbeat and sandbox payloads. Most list properties start as empty lists, so a
 * body that leaves out the key still gives an empty collection rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace evvoVik.Bridge;

// ─── Auth ───
public class LoginResponse
{
    /// <summary>
    /// If "token" is absent, Token stays an empty string, while RelayToken, User and Outlet stay
    /// null.
    /// </summary>
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("relay_token")] public string? RelayToken { get; set; }
    [JsonPropertyName("user")] public ApiUser? User { get; set; }
    [JsonPropertyName("outlet")] public OutletDto? Outlet { get; set; }
}

/// <summary>
/// Adds no members, so a connect body binds exactly the same keys as a login body.
/// </summary>
public class ConnectResponse : LoginResponse { }

// ─── Apps directory ───
public class AppCatalogResponse
{
    [JsonPropertyName("apps")] public List<AppCatalogItem> Apps { get; set; } = new();
}

// ─── Tables ───
public class TablesResponse
{
    [JsonPropertyName("sections")] public List<TableSectionDto> Sections { get; set; } = new();
    [JsonPropertyName("kitchen_display")] public bool KitchenDisplay { get; set; }
}

// ─── Waitlist ───
public class WaitlistResponse
{
    [JsonPropertyName("entries")] public List<WaitlistEntryDto> Entries { get; set; } = new();
}

// ─── Menu ───
public class MenuResponse
{
    /// <summary>
    /// Unlike Categories and Items, Menus has no initializer, so a body without "menus" leaves it
    /// null; callers must check for null before using it.
    /// </summary>
    [JsonPropertyName("menus")] public List<MenuGroupDto>? Menus { get; set; }
    [JsonPropertyName("categories")] public List<MenuCategoryDto> Categories { get; set; } = new();
    [JsonPropertyName("items")] public List<MenuItemDto> Items { get; set; } = new();
}

// ─── Orders ───
public class OrderDto
{
    [JsonPropertyName("id")] public int Id { get; set; }

    [JsonPropertyName("order_no")] public string OrderNo { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    /// <summary>
    /// These defaults apply only when the key is missing; an order body without "channel" or "type"
    /// reads as "pos" and "dine_in".
    /// </summary>
    [JsonPropertyName("channel")] public string Channel { get; set; } = "pos";
    [JsonPropertyName("type")] public string Type { get; set; } = "dine_in";
    /// <summary>
    /// Both are nullable, so an order with no table reads as null instead of 0.
    /// </summary>
    [JsonPropertyName("table_id")] public int? TableId { get; set; }
    [JsonPropertyName("table_no")] public int? TableNo { get; set; }
    [JsonPropertyName("outlet_name")] public string OutletName { get; set; } = "";
    [JsonPropertyName("outlet_phone")] public string OutletPhone { get; set; } = "";

    [JsonPropertyName("items")] public List<OrderLineDto> Items { get; set; } = new();
    /// <summary>
    /// The money and percentage fields are decimal, so JSON numbers such as 12.5 bind exactly,
    /// without binary floating-point rounding.
    /// </summary>
    [JsonPropertyName("subtotal")] public decimal Subtotal { get; set; }
    [JsonPropertyName("discount_pct")] public decimal DiscountPct { get; set; }
    [JsonPropertyName("tax_pct")] public decimal TaxPct { get; set; }
    [JsonPropertyName("delivery_charge")] public decimal DeliveryCharge { get; set; }
    [JsonPropertyName("total")] public decimal Total { get; set; }
    [JsonPropertyName("discount_amt")] public decimal DiscountAmt { get; set; }
    [JsonPropertyName("tax_amt")] public decimal TaxAmt { get; set; }
    [JsonPropertyName("round_off")] public decimal RoundOff { get; set; }

    [JsonPropertyName("opened_at")] public string? OpenedAt { get; set; }
    [JsonPropertyName("printed_at")] public string? PrintedAt { get; set; }
    [JsonPropertyName("elapsed")] public string? Elapsed { get; set; }
    [JsonPropertyName("waiter_name")] public string? WaiterName { get; set; }
    [JsonPropertyName("captain_code")] public string? CaptainCode { get; set; }
    /// <summary>
    /// KotNumbers is nullable with no initializer, so it can be null, whereas Payments below always
    /// starts as an empty list.
    /// </summary>
    [JsonPropertyName("kot_numbers")] public List<int>? KotNumbers { get; set; }
    [JsonPropertyName("collected_by")] public string? CollectedBy { get; set; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; set; }
    [JsonPropertyName("payments")] public List<OrderPaymentDto> Payments { get; set; } = new();
    [JsonPropertyName("reject_reason")] public string? RejectReason { get; set; }

    /// Internal-only customer snapshot; not sent in JSON.
    [JsonIgnore] public string? BillCustomerName { get; set; }
    [JsonIgnore] public string? BillCustomerPhone { get; set; }
    [JsonIgnore] public string? BillCustomerAddress { get; set; }
    /// <summary>
    /// BillRoundOff is ignored by the serializer and is separate from RoundOff, which binds to
    /// "round_off"; setting one does not change the other.
    /// </summary>
    [JsonIgnore] public decimal BillRoundOff { get; set; }

    // C#-only fields, not serialized
    [JsonIgnore] public string? CustomerName { get; set; }
    [JsonIgnore] public string? CustomerPhone { get; set; }
    [JsonIgnore] public int OfferId { get; set; }
    [JsonIgnore] public string? SectionName { get; set; }
}

public class OnlinePendingResponse
{
    [JsonPropertyName("orders")] public List<OrderDto> Orders { get; set; } = new();
}

public class GuestWaitlistInboxResponse
{
    [JsonPropertyName("entries")]
    public List<GuestWaitlistItemDto> Entries { get; set; } = new();
}

// ─── Heartbeat ───
public class HeartbeatResponse
{
    [JsonPropertyName("device")] public HeartbeatDeviceDto? Device { get; set; }
    [JsonPropertyName("pos_online")] public bool PosOnline { get; set; }
    /// <summary>
    /// When the key is absent, SandboxPending stays 0 and PosOnline stays false.
    /// </summary>
    [JsonPropertyName("sandbox_pending")] public int SandboxPending { get; set; }
}

public class SandboxListResponse
{
    [JsonPropertyName("items")] public List<SandboxItemDto> Items { get; set; } = new();
}
