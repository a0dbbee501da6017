/*
 * The admin's state that a client pulls over LAN and applies in full to its store, unless the
 * revision is unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using evvoVik.Bridge;

namespace evvoVik.Connectivity;

public sealed class LanSnapshotDto
{
    /// <summary>
    /// Compared with the last applied revision, which starts at -1, so an equal value skips the
    /// whole snapshot.
    /// </summary>
    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("sections")]
    public List<TableSectionDto> Sections { get; set; } = [];

    [JsonPropertyName("menu")]
    public MenuResponse Menu { get; set; } = new();

    /// <summary>
    /// Each id here is recorded as the admin's and never pushed back.
    /// </summary>
    [JsonPropertyName("orders")]
    public List<OrderDto> Orders { get; set; } = [];

    [JsonPropertyName("stock")]
    public List<StockItemDto> Stock { get; set; } = [];

    [JsonPropertyName("employees")]
    public List<EmployeeDto> Employees { get; set; } = [];

    [JsonPropertyName("view_mode")]
    public string ViewMode { get; set; } = "floor";
}
