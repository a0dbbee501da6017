namespace evvoVik.Models;

/// <summary>
/// Top-bar "MENU" search ki suggestion entry.
/// Kind "item" ek menu item hai; Kind "category" ek category hai.
/// </summary>
public class SuggestItem
{
    /// <summary>
    /// Default kind is "item"; IsCategory matches "category" exactly, case-sensitively.
    /// </summary>
    public string Kind { get; init; } = "item";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string RightText { get; init; } = "";
    public string Icon { get; init; } = "";
    public bool IsCategory => Kind == "category";
}
