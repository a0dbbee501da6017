namespace evvoVik.Data;

// One data file in the Files tab: the default renritra.db or a file created
// and used from this place.
public sealed class DataFileEntry
{
    // The full path — what the restart field loads.
    public string Path { get; init; } = "";
    // Whether the now running build uses it.
    public bool Running { get; init; }
    // Marks the default renritra.db.
    public bool IsDefault { get; init; }
}
