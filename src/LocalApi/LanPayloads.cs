using System.Text.Json;

namespace evvoVik.LocalApi;

// Bodies of the LAN API. The LAN side reads and writes camelCase JSON (see the options of
// LocalApiHost, LanOperations and LanRelaySession), so these carry no names of their own.

/// <summary>One LAN request or event: what to do, for whom, and its payload.</summary>
public sealed class LanEnvelope
{
    public string? Type { get; set; }
    public string? Operation { get; set; }
    public string? RequestId { get; set; }
    public string? DeviceId { get; set; }
    public string? IdempotencyKey { get; set; }
    public JsonElement? Payload { get; set; }
}

/// <summary>The menu rows a device already holds, by id.</summary>
public sealed class MenuSyncPayload
{
    public List<int> CategoryIds { get; set; } = new();
    public List<int> ItemIds { get; set; } = new();
}

/// <summary>The menu rows a device took in, and the deletions it applied.</summary>
public sealed class MenuAckPayload
{
    public List<int> CategoryIds { get; set; } = new();
    public List<int> ItemIds { get; set; } = new();
    public List<int> DeleteCategories { get; set; } = new();
    public List<int> DeleteItems { get; set; } = new();
}

public sealed class OwnerLoginPayload
{
    public string? OutletCode { get; set; }
    public string? Code { get; set; }
    public string? Password { get; set; }
    public string? Pin { get; set; }
    public string? CloudToken { get; set; }
    public string Name { get; set; } = "";
    public string? DeviceId { get; set; }
}

public sealed class PairPayload
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DeviceId { get; set; }
    public int? EmployeeId { get; set; }
}

public sealed class PinLoginPayload
{
    public string Pin { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DeviceId { get; set; }
}

public sealed class StaffLoginPayload
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DeviceId { get; set; }
}
