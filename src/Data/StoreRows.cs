namespace evvoVik.Data;

/// <summary>One queued cloud call of the outbox table.</summary>
public sealed class OutboxRow
{
    public int Id { get; set; }
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Body { get; set; }
    public string Idempotency { get; set; } = "";
    public string Status { get; set; } = "PENDING";
    public int AttemptCount { get; set; }
}

/// <summary>A device signed in over the LAN, and the sessions its sign-in replaced.</summary>
public sealed class PairResult
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Token { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> Dropped { get; set; } = new();
}

/// <summary>A captain whose orders the history shows apart from the rest.</summary>
public sealed class SeparateCaptain
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>One book of the owner's reports: its columns and rows as text.</summary>
public sealed class OwnerBookSheet
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Note { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
}

/// <summary>One entry of the owner's change log: what was deleted or edited, and the amounts.</summary>
public sealed class OwnerDataRow
{
    public int Id { get; set; }
    public string Action { get; set; } = "";
    public string Area { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string At { get; set; } = "";
    public decimal? OriginalAmount { get; set; }
    public decimal? EditedAmount { get; set; }
}
