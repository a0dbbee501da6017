namespace evvoVik.Data;

/// A restaurant that has data: its folder Path, its store Code and its Name.
/// Code is how a restaurant is told apart — the same name could exist at
/// three sites, the code cannot.
public sealed record BackupRestaurant(string Path, string Code, string Name);
