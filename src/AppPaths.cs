/*
 * Resolves the data folder in priority order: a folder named in location.txt under the per-user
 * folder, then a data folder beside the executable when portable.txt exists there, then the
 * per-user folder itself. The pointer file is reread on every call. Reading it also creates the
 * per-user folder, because its path comes from MachineFolder.
 */
using System.IO;

namespace evvoVik;

/// <summary>Locates the data root folder.</summary>
public static class AppPaths
{
    /// <summary>Folder holding the (current) database: rewritten location, then portable, then the machine folder.</summary>
    public static string DataRoot()
    {
        var pointed = ReadPointedRoot();
        // Only an existing directory is returned; ReadPointedRoot yields null otherwise.
        if (!string.IsNullOrWhiteSpace(pointed)) return pointed;

        var beside = Path.Combine(AppContext.BaseDirectory, "portable.txt");
        if (File.Exists(beside))
        {
            var root = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(root);
            return root;
        }
        return MachineFolder();
    }

    /// <summary>Per-user folder under local application data.</summary>
    public static string MachineFolder()
    {
        // Directory.CreateDirectory does nothing when the folder already exists, so this is
        // harmless to repeat on each call.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvovik");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>%LocalAppData%\Evvovik\location.txt — optional relocated data folder.</summary>
    public static string LocationPointerPath() => Path.Combine(MachineFolder(), "location.txt");

    private static string? ReadPointedRoot()
    {
        var ptr = LocationPointerPath();
        if (!File.Exists(ptr)) return null;
        string raw;
        // A read failure counts as no pointer and falls through to the portable and per-user
        // choices.
        try { raw = File.ReadAllText(ptr).Trim(); }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // A relative path resolves against the current working directory. A malformed path, or
            // one that is not an existing folder, gives null, and the folder is not created.
            var p = Path.GetFullPath(raw);
            return Directory.Exists(p) ? p : null;
        }
        catch
        {
            return null;
        }
    }
}
