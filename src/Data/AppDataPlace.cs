using System.IO;
using evvoVik;
using evvoVik.Data;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

/// <summary>Where the app keeps its data. The user can move that folder anywhere,
/// or point at a database they already have (which is how another machine shares
/// the same data).</summary>
public static class AppDataPlace
{
    /// <summary>Move the whole data folder to a new place: copy it across, make
    /// the move stick (next start reads the new folder), then tidy the old one.</summary>
    public static void MoveTo(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException(Loc.T("data_place_failed"));
        string target;
        try { target = Path.GetFullPath(folder.Trim()); }
        catch { throw new InvalidOperationException(Loc.T("data_place_failed")); }

        // Resolved before any check so the same-place and inside-folder tests compare full paths,
        // not whatever relative form the store keeps.
        var source = Path.GetFullPath(SqliteStore.Current.DataDirectory);
        // Moving into the current folder or under it would make the copy walk into its own output
        // and the cleanup delete the new data.
        if (Same(target, source) || Inside(source, target))
            throw new InvalidOperationException(Loc.T("data_place_same"));
        // The updater wipes the app folder. A data folder under it would be deleted
        // — and everything in it is the only copy there is.
        if (Inside(AppContext.BaseDirectory, target))
            throw new InvalidOperationException(Loc.T("data_place_outside"));

        // Created before the store is released, so a folder that cannot be made fails while the
        // database is still open and nothing has changed.
        Directory.CreateDirectory(target);

        // Open database files are not copied safely. Close SQLite, copy, then write
        // the pointer at the NEW folder — the next start reads that.
        SqliteStore.Current.ReleaseForMove();

        // The target may already hold files; same-named ones are overwritten, others are left in
        // place.
        CopyTree(source, target);

        // The pointer lives with the machine, never with the data — otherwise the
        // next machine to see this folder would come up in this one's place.
        var machine = Path.GetFullPath(AppPaths.MachineFolder());
        var pointer = AppPaths.LocationPointerPath();
        // Moving back to the machine's own folder needs no pointer; deleting it makes the next
        // start use that default.
        if (Same(target, machine))
        {
            if (File.Exists(pointer)) File.Delete(pointer);
        }
        else
        {
            var dir = Path.GetDirectoryName(pointer);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Written only after the copy finished, so a failed copy leaves the pointer aimed at
            // the old, still complete folder.
            File.WriteAllText(pointer, target);
        }

        // Failures here are swallowed: a locked file is left behind rather than aborting a move
        // whose data is already safe in the new place.
        TryRemoveSource(source);
        SeedInstall(source);                  // so the install is never left empty
    }

    /// <summary>True when <paramref name="file"/> sits inside <paramref name="folder"/> —
    /// the check that keeps a stray file dialog from switching the whole installation.</summary>
    public static bool ContainsFile(string folder, string file)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(file)) return false;
        // The trailing separator stops a sibling such as "C:\data2\x.db" from matching the folder
        // "C:\data".
        var dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                  + Path.DirectorySeparatorChar;
        string name;
        // A malformed path throws inside GetFullPath; it is treated as outside rather than
        // surfacing an error.
        try { name = Path.GetFullPath(file); }
        catch { return false; }
        return name.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Take whatever is at <paramref name="restaurantFile"/> as the new data
    /// folder — the door a second machine opens when the folder was set up elsewhere.</summary>
    public static void Adopt(string restaurantFile)
    {
        if (string.IsNullOrWhiteSpace(restaurantFile) || !File.Exists(restaurantFile))
            throw new InvalidOperationException(Loc.T("backup_failed"));
        // Made absolute before RootFor so its parent-folder walk works on a relative pick too.
        var chosen = Path.GetFullPath(restaurantFile);

        // The folder the store will treat as home. If the file is one of several
        // restaurants in its folder's restaurants\ subfolder, that folder above it;
        // a single-restaurant layout is just the file's own folder.
        var folder = RootFor(chosen);

        // Checked on the derived home folder, not the file, because the whole folder is what the
        // store will own.
        if (Inside(AppContext.BaseDirectory, folder))
            throw new InvalidOperationException(Loc.T("data_place_outside"));

        var oldSource = Path.GetFullPath(SqliteStore.Current.DataDirectory);
        if (Same(folder, oldSource) || Inside(oldSource, folder))
            throw new InvalidOperationException(Loc.T("data_place_same"));

        SqliteStore.Current.ReleaseForMove();
        // Unlike MoveTo nothing is copied: the store is aimed at the chosen file where it sits, so
        // the old folder is the only thing cleaned up.
        SqliteStore.Current.PointFolderAtFile(folder, chosen);

        var machine = Path.GetFullPath(AppPaths.MachineFolder());
        var pointer = AppPaths.LocationPointerPath();
        if (Same(folder, machine))
        {
            if (File.Exists(pointer)) File.Delete(pointer);
        }
        else
        {
            var dir = Path.GetDirectoryName(pointer);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(pointer, folder);
        }

        // The old folder is emptied after the pointer is written, so the next start never points
        // at a folder that was just cleared.
        TryRemoveSource(oldSource);
        SeedInstall(oldSource);
    }

    /// <summary>The folder that should become home: the file's own, or two up when the
    /// file lives in a folder's restaurants\ subfolder (the per-restaurant layout).</summary>
    private static string RootFor(string restaurantFile)
    {
        var dir = Path.GetDirectoryName(restaurantFile) ?? "";
        // For "D:\shop\restaurants\a.db" the home is "D:\shop"; for "D:\shop\a.db" it is "D:\shop"
        // too.
        if (string.Equals(Path.GetFileName(dir), "restaurants", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(dir);
            // A restaurants folder at a drive root has no usable parent, so the file's own folder
            // is used instead.
            if (!string.IsNullOrWhiteSpace(parent)) return Path.GetFullPath(parent);
        }
        return Path.GetFullPath(dir);
    }

    /// <summary>Leave a valid empty install behind: the restaurants folder, the app
    /// database with its tables, and an empty pending database.</summary>
    private static void SeedInstall(string folder)
    {
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(folder, "restaurants"));
        WriteAppShell(Path.Combine(folder, "app.db"));
        WriteEmptyDb(Path.Combine(folder, "pending.db"));
    }

    /// <summary>A fresh app database: the key-value table and an empty operator index.</summary>
    private static void WriteAppShell(string path)
    {
        // Any earlier database and its WAL/shm sidecars are removed first so the shell starts from
        // nothing rather than opening leftover data.
        DeleteSqlite(path);
        // Pooling off so the file handle is released on dispose and the folder can be moved or
        // deleted straight after.
        using var c = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        c.Open();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS kv (\r\n  key TEXT PRIMARY KEY,\r\n  value TEXT NOT NULL\r\n)";
            cmd.ExecuteNonQuery();
        }
        using var i = c.CreateCommand();
        i.CommandText = "CREATE TABLE IF NOT EXISTS operator_index (\r\n  username TEXT PRIMARY KEY COLLATE NOCASE,\r\n  outlet_code TEXT NOT NULL,\r\n  password_hash TEXT NOT NULL,\r\n  pages TEXT NOT NULL,\r\n  menus TEXT NOT NULL\r\n)";
        i.ExecuteNonQuery();
    }

    private static void WriteEmptyDb(string path)
    {
        DeleteSqlite(path);
        using var c = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        // Opening is enough for SQLite to create the file; no tables are needed for an empty
        // pending database.
        c.Open();
    }

    private static void DeleteSqlite(string path)
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            // For "app.db" this deletes "app.db", "app.db-wal" and "app.db-shm".
            var p = suffix.Length == 0 ? path : path + suffix;
            if (File.Exists(p)) File.Delete(p);
        }
    }

    /// <summary>Copy every file and folder — except the pointer, and WAL/shm
    /// sidecars: they belong to the connections that were just closed.</summary>
    private static void CopyTree(string source, string dest)
    {
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var name = Path.GetFileName(file);
            // The pointer belongs to this machine; copying it would carry this machine's location
            // into the shared folder.
            if (name.Equals("location.txt", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(file, Path.Combine(dest, name), overwrite: true);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            var sub = Path.Combine(dest, Path.GetFileName(dir));
            Directory.CreateDirectory(sub);
            CopyTree(dir, sub);
        }
    }

    private static void TryRemoveSource(string source)
    {
        try
        {
            // Every database and backup, wherever it sits (the per-restaurant layout keeps
            // them in a restaurants\ folder); only the pointer stays.
            foreach (var file in Directory.EnumerateFiles(source))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("location.txt", StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Materialised with ToList so deleting directories does not disturb the enumeration
            // that lists them.
            foreach (var dir in Directory.EnumerateDirectories(source).ToList())
                try { Directory.Delete(dir, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Only trailing separators and letter case are ignored; callers pass full paths so "." and
    /// ".." never reach here.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      b.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    private static bool Inside(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
        // Both sides end in a separator, so a folder counts as inside itself and "C:\app2" is not
        // inside "C:\app".
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }
}
