using System.Text.Json;
using System.Text.Json.Serialization;

namespace evvoVik.LocalApi;

// Bodies of the LAN API. Their fields are snake_case, under the names the HTTP side reads
// (LocalApiHost.ReadEnvelope, LanOperations' payload fields), so /relay and the cloud relay
// read the same names.

/// <summary>One LAN request or event: what to do, for whom, and its payload.</summary>
public sealed class LanEnvelope
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("operation")] public string? Operation { get; set; }
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("idempotency_key")] public string? IdempotencyKey { get; set; }
    [JsonPropertyName("payload")] public JsonElement? Payload { get; set; }
}

/// <summary>The menu rows a device already holds, by id.</summary>
public sealed class MenuSyncPayload
{
    [JsonPropertyName("category_ids")] public List<int> CategoryIds { get; set; } = new();
    [JsonPropertyName("item_ids")] public List<int> ItemIds { get; set; } = new();
}

/// <summary>The menu rows a device took in, and the deletions it applied.</summary>
public sealed class MenuAckPayload
{
    [JsonPropertyName("category_ids")] public List<int> CategoryIds { get; set; } = new();
    [JsonPropertyName("item_ids")] public List<int> ItemIds { get; set; } = new();
    [JsonPropertyName("delete_categories")] public List<int> DeleteCategories { get; set; } = new();
    [JsonPropertyName("delete_items")] public List<int> DeleteItems { get; set; } = new();
}

public sealed class OwnerLoginPayload
{
    [JsonPropertyName("outlet_code")] public string? OutletCode { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
    [JsonPropertyName("cloud_token")] public string? CloudToken { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
}

public sealed class PairPayload
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("employee_id")] public int? EmployeeId { get; set; }
}

public sealed class PinLoginPayload
{
    [JsonPropertyName("pin")] public string Pin { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
}

public sealed class StaffLoginPayload
{
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
}
