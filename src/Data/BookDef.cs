using System.Collections.Generic;

namespace evvoVik.Data;

/// <summary>One field of a book entry.</summary>
public sealed class BookColumn
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public double Width { get; init; } = 120;
    /// <summary>
    /// Computed columns are not entered by the user.
    /// </summary>
    public bool Computed { get; init; }
}

/// <summary>One recorded row of a book.</summary>
public sealed class BookEntry
{
    public int Id { get; init; }
    public string Section { get; init; } = "";          // which book
    public string EntryDate { get; init; } = "";        // when it happened
    public string Category { get; init; } = "";
    /// <summary>
    /// Keyed by BookColumn.Key.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } = new();
}
