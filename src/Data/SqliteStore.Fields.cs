using System.Text.Json;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

/// <summary>
/// SQLite persistence for the POS process. The store is split across several partial files by domain.
/// </summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// Every public method in this store holds this lock for its whole database call.
    /// </summary>
    private readonly object _gate = new();

    public static readonly SqliteStore Current = new();

    /// <summary>
    /// Case-insensitive names let stored JSON such as items_json bind to the DTOs whatever casing
    /// it uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
