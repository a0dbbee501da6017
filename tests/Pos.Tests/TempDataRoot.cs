using System.Runtime.CompilerServices;
using evvoVik.Data;
using Xunit;

// One store serves the whole program, so the tests that reach it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evvoVik.Tests;

/// <summary>
/// Points the program's data root at a fresh temporary folder before any test touches the store
/// (on Linux the per-user folder is read from XDG_DATA_HOME), and opens the store there with a
/// claimed test restaurant.
/// </summary>
internal static class TempDataRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = NewFolder("pos-tests");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
    }

    public static string NewFolder(string prefix)
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static readonly Lazy<SqliteStore> Opened = new(() =>
    {
        var store = SqliteStore.Current;
        store.UseRestaurant("TST01", "Test Kitchen");
        // What sign-in records about the restaurant.
        store.SetKv("outlet_code", "TST01");
        store.SetKv("outlet_name", "Test Kitchen");
        return store;
    });

    /// <summary>The store, on the temporary root, with the test restaurant claimed.</summary>
    public static SqliteStore Store => Opened.Value;
}
