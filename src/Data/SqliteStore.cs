/*
 * Manages which SQLite data file the app runs on, and how restaurant backups are written and
 * restored. Two key stores are involved. App-level keys hold the active outlet, the current data
 * file, the backup folder and a JSON list of other opened files. Restaurant-level keys hold
 * outlet_code, outlet_name and backup_chosen_file. Switching goes through OpenDataFile or
 * RestoreBackup: these clear pooled connections, call SwitchWorkspaceUnlocked, record the choice
 * and then run Initialize outside the lock. Backups either copy the whole live file after a WAL
 * checkpoint or build a trimmed snapshot in a freshly attached file, and members ending in
 * Unlocked expect the caller to already hold _gate.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace evvoVik.Data;

/// <summary>
/// SQLite persistence layer.
/// </summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// _path is the live restaurant data file that every switch replaces; _dir is the base folder
    /// under which invoice logos are read per outlet code.
    /// </summary>
    readonly string _dir; readonly string _appPath; string _path; HashSet<string>? _kotOff;
    /// <summary>
    /// StockValues lines up with StockColumns position by position, thirteen entries each, with
    /// is_active fixed to the literal 1, so adding or reordering a column means editing both.
    /// </summary>
    const string StockColumns = "id, outlet_id, name, unit, qty, min_qty, is_active, category, description, cost_price, supplier, menu_item_id, auto_manage";
    const string StockValues = "$id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto";

    /// <summary>
    /// SQL day key for a table aliased o: it takes paid_at when that is neither NULL nor empty and
    /// opened_at otherwise, turns a T separator into a space and keeps the first ten characters, so
    /// an ISO timestamp reduces to its yyyy-MM-dd part.
    /// </summary>
    const string TopItemDay = "substr(replace(COALESCE(NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10)";

// ============================================================
// Backup and restore
// ============================================================

    /// <summary>The remembered backup folder, or the default one.</summary>
    public string BackupFolderOrDefault()
    {
        // A missing key reads as empty, and an empty value or one that IsStoredFolder rejects
        // falls through to DefaultBackupFolder.
        var stored = (GetAppKv("backup_folder") ?? "").Trim();
        if (IsStoredFolder(stored)) return Path.GetFullPath(stored);
        return DefaultBackupFolder();
    }

    /// <summary>Remember a chosen backup file and its folder without writing it.</summary>
    public void RememberChosenBackup(string? filePath)
    {
        string full;
        // An unparsable path is ignored silently rather than thrown, since nothing has been
        // written yet.
        try { full = Path.GetFullPath((filePath ?? "").Trim()); }
        catch { return; }
        // A name without the extension gets one, so "backup" becomes "backup.db"; a name already
        // ending in .DB in any case is kept as is.
        if (!full.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) full += ".db";
        var folder = Path.GetDirectoryName(full);
        if (string.IsNullOrWhiteSpace(folder)) return;
        // Both keys are written under one lock: the file goes to the restaurant-level keys and its
        // folder to the app-level keys; no file is copied.
        lock (_gate)
        {
            SetRestaurantKvUnlocked("backup_chosen_file", full);
            SetAppKvUnlocked("backup_folder", folder);
        }
    }

    /// <summary>Note a setup folder without copying the restaurant yet.</summary>
    public void RememberBackupFolder(string? folder)
    {
        // The folder returned by RequireOutsideFolder is created and stored; nothing is copied
        // into it.
        var dest = RequireOutsideFolder(folder);
        Directory.CreateDirectory(dest);
        lock (_gate) SetAppKvUnlocked("backup_folder", dest);
    }

    /// <summary>The data file last opened, if it still exists — or none.</summary>
    public string? RememberedDataFile()
    {
        var path = (GetAppKv("data_file") ?? "").Trim();
        // Returns null for an empty key or for a file that no longer exists at the recorded path.
        if (path.Length == 0 || !File.Exists(path)) return null;
        try { return Path.GetFullPath(path); }
        catch { return null; }
    }

    /// <summary>Whether a remembered file is still the same restaurant.</summary>
    public bool RememberedFileMatches(string? path, string? code)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        // PeekKv reads the outlet code from the file itself without switching to it, and both
        // codes pass through SanitizeOutletCode before the case-insensitive compare.
        var stored = SanitizeOutletCode(PeekKv(path, "outlet_code"));
        var given = SanitizeOutletCode(code);
        // A file whose sanitized code is "PENDING" never matches, even when the given code also
        // sanitizes to "PENDING".
        return stored != "PENDING" && string.Equals(stored, given, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reopen the remembered file when it belongs to the given restaurant.</summary>
    public void RestoreRememberedFile(string? path, string? code)
    {
        // A mismatch or a missing file returns quietly and leaves the running workspace alone.
        if (!RememberedFileMatches(path, code)) return;
        var target = Path.GetFullPath(path!);
        string current = "";
        // If _path cannot be normalized, its raw text is compared instead.
        try { if (!string.IsNullOrWhiteSpace(_path)) current = Path.GetFullPath(_path); }
        catch { current = _path ?? ""; }
        // When the target is already live, only the app-level data_file pointer is refreshed;
        // otherwise OpenDataFile performs the full switch, including its own validation and
        // Initialize.
        if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
        {
            // Already live — only refresh the remembered mapping.
            lock (_gate) SetAppKvUnlocked("data_file", target);
        }
        else
            OpenDataFile(target);
    }

    /// <summary>The data file that was running before the live data was last copied elsewhere.</summary>
    public string? PreviousDataFile()
    {
        // Written by CopyLiveDatabaseTo after a switch; blank means no earlier file, and the saved
        // path is not checked for existence.
        var saved = (GetAppKv("previous_data_file") ?? "").Trim();
        return saved.Length == 0 ? null : saved;
    }

    /// <summary>The default start file on this PC without changing the running workspace.</summary>
    public string? DefaultDataFile()
    {
        lock (_gate) return DefaultDataFileUnlocked();
    }

    /// <summary>
    /// Recover from a stale workspace pointer after an uninstall removed the
    /// old folder. Real switches never call this.
    /// </summary>
    public bool RecoverMissingDataFile()
    {
        string current;
        // A path that cannot be normalized counts as no live file.
        try { current = string.IsNullOrWhiteSpace(_path) ? "" : Path.GetFullPath(_path); }
        catch { current = ""; }
        // When the live file still exists nothing is switched: the opened list is only pruned, and
        // false tells the caller no recovery happened.
        if (current.Length > 0 && File.Exists(current))
        {
            lock (_gate) PruneOpenedUnlocked();
            return false;
        }

        string fallback;
        lock (_gate)
        {
            PruneOpenedUnlocked();
            // The stale data_file pointer is cleared only when there was a live path to forget.
            if (current.Length > 0) SetAppKvUnlocked("data_file", "");
            fallback = DefaultDataFileUnlocked() ?? "";
        }
        // Without an existing default file there is nothing to fall back to, so the workspace
        // stays as it is and false is returned.
        if (string.IsNullOrWhiteSpace(fallback)) return false;
        // OpenDataFile runs after _gate is released and can still throw if the default file lacks
        // the orders and kv tables.
        OpenDataFile(fallback);
        return true;
    }

    /// <summary>The default data file and every other opened one, marking the one running now.</summary>
    public IReadOnlyList<DataFileEntry> ListDataFiles()
    {
        List<string> opened;
        string? defaultFile;
        string current;
        lock (_gate)
        {
            // A missing live file yields an empty current path, so no entry is marked running.
            try { current = string.IsNullOrWhiteSpace(_path) || !File.Exists(_path) ? "" : Path.GetFullPath(_path); }
            catch { current = ""; }
            defaultFile = DefaultDataFileUnlocked();
            // The running file is added to the opened list first, so it appears even if it was
            // never recorded; the list is then pruned of missing, placeholder and default entries.
            if (current.Length > 0) RememberOpenedUnlocked(current);
            PruneOpenedUnlocked();
            opened = ReadOpenedUnlocked();
        }
        var entries = new List<DataFileEntry>();
        // The default file, when present, is always the first entry, and the loop below skips it
        // so it is never listed twice.
        if (!string.IsNullOrWhiteSpace(defaultFile))
            entries.Add(new DataFileEntry { Path = defaultFile!, IsDefault = true, Running = string.Equals(defaultFile, current, StringComparison.OrdinalIgnoreCase) });
        foreach (var file in opened)
        {
            if (!string.IsNullOrWhiteSpace(defaultFile) && string.Equals(defaultFile, file, StringComparison.OrdinalIgnoreCase)) continue;
            entries.Add(new DataFileEntry { Path = file, IsDefault = false, Running = string.Equals(file, current, StringComparison.OrdinalIgnoreCase) });
        }
        return entries;
    }

    /// <summary>Copy the live data file into a folder and switch to the copy; the old file is kept as the previous one.</summary>
    public string CopyLiveDatabaseTo(string? folder)
    {
        // Blank and unparsable folders fail with the same localized message.
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException(Loc.T("data_file_failed"));
        string dest;
        try { dest = Path.GetFullPath(folder.Trim()); }
        catch { throw new InvalidOperationException(Loc.T("data_file_failed")); }
        Directory.CreateDirectory(dest);
        string target;
        string source;
        lock (_gate)
        {
            source = Path.GetFullPath(_path);
            target = Path.GetFullPath(Path.Combine(dest, Path.GetFileName(source)));
            // Copying onto itself is refused, since the copy would then target the live file.
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Loc.T("data_file_same"));
            // The TRUNCATE checkpoint moves committed WAL pages into the main file, so a plain
            // File.Copy captures all committed data.
            using (var db = Open()) Exec(db, "PRAGMA wal_checkpoint(TRUNCATE);", Array.Empty<(string, object?)>());
            File.Copy(source, target, true);
            // Old -wal and -shm files beside the target are removed so SQLite does not pair the
            // copy with stale side files; a side file that cannot be deleted is left in place.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var side = target + suffix;
                if (!File.Exists(side)) continue;
                try { File.Delete(side); }
                catch (IOException) { }
            }
        }
        // The switch happens after the lock is released, and previous_data_file is written only
        // once OpenDataFile has returned, so a failed switch leaves that key unchanged.
        OpenDataFile(target);
        lock (_gate) SetAppKvUnlocked("previous_data_file", source);
        return target;
    }

    /// <summary>Switch the running workspace to a data file of this app.</summary>
    public void OpenDataFile(string? path)
    {
        // The path must exist and contain both the orders and kv tables; anything else throws
        // before any state changes.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException(Loc.T("backup_failed"));
        var full = Path.GetFullPath(path);
        if (!IsEvvovikDatabase(full)) throw new InvalidOperationException(Loc.T("backup_failed"));
        // The outlet code is read from the new file before taking the lock and before switching.
        var code = SanitizeOutletCode(PeekKv(full, "outlet_code"));
        lock (_gate)
        {
            string current = "";
            try { if (!string.IsNullOrWhiteSpace(_path)) current = Path.GetFullPath(_path); }
            catch { current = _path ?? ""; }
            // Flush the file being left before its connections are dropped
            if (!string.Equals(current, full, StringComparison.OrdinalIgnoreCase)) CheckpointUnlocked();
            // Clearing the pools drops idle pooled connections, including those on the file being
            // left, before the workspace is switched.
            SqliteConnection.ClearAllPools();
            SwitchWorkspaceUnlocked(full);
            SetAppKvUnlocked("data_file", full);
            // A PENDING code does not overwrite the active outlet, so the default file stays what
            // it was.
            if (code != "PENDING") SetAppKvUnlocked("active_outlet", code);
            // Both the file being left and the new one go into the opened list;
            // RememberOpenedUnlocked skips empty, missing, placeholder and default paths.
            RememberOpenedUnlocked(current);
            RememberOpenedUnlocked(full);
        }
        // Initialize runs outside the lock, after the switch.
        Initialize();
    }

    /// <summary>Point the app file of a data folder at a restaurant file, so a start from that folder opens it.</summary>
    public void PointFolderAtFile(string? dataRoot, string? restaurantPath)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(restaurantPath))
            throw new InvalidOperationException(Loc.T("backup_failed"));
        // The restaurant file must pass the orders-and-kv check; a missing file fails it because
        // the read-only open throws.
        var full = Path.GetFullPath(restaurantPath);
        if (!IsEvvovikDatabase(full)) throw new InvalidOperationException(Loc.T("backup_failed"));
        var code = SanitizeOutletCode(PeekKv(full, "outlet_code"));
        Directory.CreateDirectory(dataRoot);
        var appFile = Path.Combine(dataRoot, "app.db");
        // The other folder's app.db is opened directly with pooling off, so no pooled handle stays
        // on it; the running workspace is not touched.
        using var db = new SqliteConnection("Data Source=" + appFile + ";Pooling=False");
        db.Open();
        // Both tables are created if absent, so a brand-new folder gets a usable app file.
        Exec(db, @"CREATE TABLE IF NOT EXISTS kv (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL
)");
        Exec(db, @"CREATE TABLE IF NOT EXISTS operator_index (
  username TEXT PRIMARY KEY COLLATE NOCASE,
  outlet_code TEXT NOT NULL,
  password_hash TEXT NOT NULL,
  pages TEXT NOT NULL,
  menus TEXT NOT NULL
)");
        // The upsert overwrites any earlier data_file pointer in that folder; active_outlet below
        // is only written for a non-PENDING code.
        Exec(db, @"INSERT INTO kv (key, value) VALUES ('data_file', $v)
ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", full));
        if (code != "PENDING")
            Exec(db, @"INSERT INTO kv (key, value) VALUES ('active_outlet', $v)
ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", code));
    }

    /// <summary>Flush both database files and drop pooled connections so their folder can be moved.</summary>
    public void ReleaseForMove()
    {
        lock (_gate)
        {
            // The restaurant file is checkpointed first, and a failure there propagates.
            CheckpointUnlocked();
            try
            {
                // The app file checkpoint is best effort: any error is swallowed so the pools are
                // still cleared.
                using var app = OpenApp();
                Exec(app, "PRAGMA wal_checkpoint(TRUNCATE);", Array.Empty<(string, object?)>());
            }
            catch { }
            SqliteConnection.ClearAllPools();
        }
    }

    void CheckpointUnlocked()
    {
        // No live file means nothing to flush, not an error.
        if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path)) return;
        using var db = Open();
        Exec(db, "PRAGMA wal_checkpoint(TRUNCATE);", Array.Empty<(string, object?)>());
    }

    /// <summary>The start file this PC opens by default, if it exists.</summary>
    string? DefaultDataFileUnlocked()
    {
        // The default file is derived from the app-level active_outlet through RestaurantFile with
        // no name; it is null when no outlet is set, the file does not exist or the lookup throws.
        var outlet = GetAppKvUnlocked("active_outlet");
        if (string.IsNullOrWhiteSpace(outlet)) return null;
        try
        {
            var file = RestaurantFile(outlet!, null);
            return File.Exists(file) ? Path.GetFullPath(file) : null;
        }
        catch { return null; }
    }

    /// <summary>True for the workspace this PC presents again by default.</summary>
    bool IsDefaultPathUnlocked(string full)
    {
        var defaultFile = DefaultDataFileUnlocked();
        return !string.IsNullOrWhiteSpace(defaultFile)
            && string.Equals(defaultFile, full, StringComparison.OrdinalIgnoreCase);
    }

    List<string> ReadOpenedUnlocked()
    {
        var raw = GetAppKvUnlocked("opened_data_files");
        if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
        // Malformed JSON yields an empty list, which the next write then persists.
        try { return JsonSerializer.Deserialize<List<string>>(raw!, Json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    void PruneOpenedUnlocked()
    {
        // Rewriting the list runs it through WriteOpenedUnlocked's filters, which drop missing,
        // duplicate, placeholder and default entries.
        var alive = ReadOpenedUnlocked();
        WriteOpenedUnlocked(alive);
    }

    void RememberOpenedUnlocked(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        string full;
        try { full = Path.GetFullPath(path!); }
        catch { return; }
        // The placeholder file and the default file are never recorded.
        if (string.Equals(full, PendingFile(), StringComparison.OrdinalIgnoreCase)) return;
        if (IsDefaultPathUnlocked(full)) return;
        var opened = ReadOpenedUnlocked();
        // Duplicates are detected case-insensitively; the list is written back even when nothing
        // was added, which also prunes it.
        if (!opened.Any(item => string.Equals(item, full, StringComparison.OrdinalIgnoreCase)))
            opened.Add(full);
        WriteOpenedUnlocked(opened);
    }

    void WriteOpenedUnlocked(List<string> paths)
    {
        // Paths are normalized before the checks, so two spellings of one file collapse into the
        // first one seen; the input order is kept.
        var alive = new List<string>();
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            string full;
            try { full = Path.GetFullPath(p); }
            catch { continue; }
            if (!File.Exists(full)) continue;
            if (string.Equals(full, PendingFile(), StringComparison.OrdinalIgnoreCase)) continue;   // never list the temporary placeholder
            if (IsDefaultPathUnlocked(full)) continue;                                            // the default has no extra line
            if (alive.Any(item => string.Equals(item, full, StringComparison.OrdinalIgnoreCase))) continue;
            alive.Add(full);
        }
        SetAppKvUnlocked("opened_data_files", JsonSerializer.Serialize(alive, Json));
    }

    /// <summary>Copy the live file into a chosen folder outside the app folder and remember that folder.</summary>
    public void WriteRestaurantBackup(string folder)
    {
        var dest = RequireOutsideFolder(folder);
        Directory.CreateDirectory(dest);

        lock (_gate)
        {
            // The checkpoint runs before any early return, so even the remember-only path leaves
            // the live file flushed.
            using (var db = Open()) Exec(db, "PRAGMA wal_checkpoint(TRUNCATE)", Array.Empty<(string, object?)>());
            // IsInsideFolder matches any depth below dest, so a live file in a subfolder also
            // counts as already there.
            if (IsInsideFolder(dest, _path))
            {
                // The live file is already there — remember the folder without another copy
                SetAppKvUnlocked("backup_folder", dest);
                return;
            }
            // Without a claimed restaurant the method returns silently and does not remember the
            // folder either.
            if (!HasClaimedRestaurantUnlocked()) return;   // nothing claimed yet
            // One current data backup per restaurant — an older copy under
            // another file name would come back as a second restaurant on restore
            var code = SanitizeOutletCode(GetRestaurantKvUnlocked("outlet_code"));
            var on = GetRestaurantKvUnlocked("outlet_name");
            var name = Path.GetFileName(NamedRestaurantFile(code, on));
            var target = Path.Combine(dest, name);
            // Every other .db in dest whose name starts with the outlet code is deleted, leaving
            // only the target name; files that cannot be deleted are skipped.
            foreach (var existing in Directory.EnumerateFiles(dest, code + "*.db"))
            {
                if (string.Equals(existing, target, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(existing); }
                catch (IOException) { }
            }
            // This is a full copy of the live file, unlike the trimmed snapshot written by
            // WriteChosenRestaurantBackup, and it overwrites any file with the same name.
            File.Copy(_path, target, true);
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var side = target + suffix;
                // Unlike the deletes above, a failure to remove a side file here propagates, and
                // then the folder is not remembered.
                if (File.Exists(side)) File.Delete(side);
            }
            SetAppKvUnlocked("backup_folder", dest);
        }
    }

    /// <summary>The backup location the Safety Check offers — the last chosen file, or one in the default backup folder.</summary>
    public string BackupFileOrDefault()
    {
        string chosen;
        string name;
        string current;
        lock (_gate)
        {
            // All restaurant keys and the live path are read under one lock; the file checks below
            // run outside it.
            chosen = (GetRestaurantKvUnlocked("backup_chosen_file") ?? "").Trim();
            var code = SanitizeOutletCode(GetRestaurantKvUnlocked("outlet_code"));
            var on = GetRestaurantKvUnlocked("outlet_name");
            name = Path.GetFileName(NamedRestaurantFile(code, on));
            try { current = string.IsNullOrWhiteSpace(_path) ? "" : Path.GetFullPath(_path); }
            catch { current = ""; }
        }
        // If the named file comes out blank, the fixed name evvovik.db is used.
        if (string.IsNullOrWhiteSpace(name)) name = "evvovik.db";
        // A remembered file is offered only when its folder passes IsStoredFolder, it ends in .db
        // and it is not the live data file; otherwise the default backup folder plus the
        // restaurant's file name is returned.
        if (IsRememberedBackupFile(chosen))
        {
            var full = Path.GetFullPath(chosen);
            if (!string.Equals(full, current, StringComparison.OrdinalIgnoreCase))
                return full;
        }
        return Path.Combine(DefaultBackupFolder(), name);
    }

    /// <summary>Save a named data backup at the exact file path someone chose.</summary>
    public void WriteChosenRestaurantBackup(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new InvalidOperationException(Loc.T("backup_failed"));
        string full;
        try { full = Path.GetFullPath(filePath.Trim()); }
        catch { throw new InvalidOperationException(Loc.T("backup_failed")); }
        // The .db extension is appended when missing, then folder and name are rebuilt from their
        // full forms.
        if (!full.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) full += ".db";
        var folder = Path.GetDirectoryName(full);
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException(Loc.T("backup_failed"));
        folder = Path.GetFullPath(folder);
        full = Path.Combine(folder, Path.GetFileName(full));
        Directory.CreateDirectory(folder);
        lock (_gate)
        {
            // Writing onto the live data file is refused, since the snapshot starts by deleting
            // its target.
            if (string.Equals(Path.GetFullPath(_path), full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Loc.T("backup_outside"));
            // An unclaimed restaurant returns silently, without remembering anything.
            if (!HasClaimedRestaurantUnlocked()) return;
            var code = SanitizeOutletCode(GetRestaurantKvUnlocked("outlet_code"));
            // One backup per restaurant — the chosen name is the whole copy
            SetRestaurantKvUnlocked("backup_chosen_file", full);
            SetAppKvUnlocked("backup_folder", folder);
            // Other backups of this outlet in the folder are deleted, but the target and the live
            // file are skipped even when their names start with the code.
            foreach (var existing in Directory.EnumerateFiles(folder, code + "*.db"))
            {
                if (string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Path.GetFullPath(existing), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(existing); }
                catch (IOException) { }
            }
            WriteDataBackupUnlocked(full);
        }
    }

    /// <summary>
    /// The portable data snapshot: the restaurant tables, menu names, workers, operator
    /// usernames, the chosen settings and the invoice logos.
    /// </summary>
    void WriteDataBackupUnlocked(string dest)
    {
        // Any existing target and its side files are removed first, because ATTACH would open the
        // old file and the CREATE TABLE statements below would fail on tables that already exist.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var side = suffix.Length == 0 ? dest : dest + suffix;
            if (File.Exists(side)) File.Delete(side);
        }
        using var db = Open();
        // The checkpoint makes the main file current before the copies read from it.
        Exec(db, "PRAGMA wal_checkpoint(TRUNCATE)", Array.Empty<(string, object?)>());
        // ATTACH creates the empty target file, and every copy below writes into its backup schema
        // through this one connection.
        Exec(db, "ATTACH DATABASE $p AS backup", ("$p", dest));
        try
        {
            // CREATE TABLE ... AS SELECT copies rows and column names but not primary keys,
            // indexes or constraints; tables missing from the live file are skipped.
            foreach (var table in DataBackupTables) CopyWholeTable(db, table);
            CopyNamedColumns(db, "menu_categories", new[] { "id", "outlet_id", "slug", "name", "group_name" });
            CopyNamedColumns(db, "menu_items", new[] { "id", "category_id", "name" });
            CopyNamedColumns(db, "users", WorkerColumns);
            CopyOperatorNames(db);
            CopyBackupKeys(db);
            CopyInvoiceLogos(db);
            // The backup is detached before its side files are deleted, so this connection no
            // longer uses them.
            Exec(db, "DETACH DATABASE backup");
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var side = dest + suffix;
                if (File.Exists(side)) File.Delete(side);
            }
        }
        catch
        {
            // On any failure the backup is detached if still attached and the partial file is
            // removed, then the original exception is rethrown; errors during this cleanup are
            // ignored.
            try { Exec(db, "DETACH DATABASE backup"); } catch { }
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            throw;
        }
    }

    static void CopyWholeTable(SqliteConnection db, string table)
    {
        if (!HasTable(db, table)) return;
        Exec(db, $"CREATE TABLE backup.{Quote(table)} AS SELECT * FROM main.{Quote(table)}");
    }

    static void CopyNamedColumns(SqliteConnection db, string table, IReadOnlyList<string> wanted)
    {
        if (!HasTable(db, table)) return;
        var have = TableColumns(db, table);
        // Only wanted columns that exist are kept, in the wanted order; asking for id, name and
        // extra on a table with id and name copies id and name.
        var keep = wanted.Where(have.Contains).ToList();
        // If none of them exist, no table is created in the backup at all.
        if (keep.Count == 0) return;
        var cols = string.Join(", ", keep.Select(Quote));
        Exec(db, $"CREATE TABLE backup.{Quote(table)} AS SELECT {cols} FROM main.{Quote(table)}");
    }

    static void CopyOperatorNames(SqliteConnection db)
    {
        if (!HasTable(db, "pos_operators")) return;
        var have = TableColumns(db, "pos_operators");
        // Without a username column no operator table is written.
        if (!have.Contains("username")) return;
        // Only usernames, labels and creation times come along
        var label = have.Contains("label") ? "COALESCE(label, '')" : "''";
        // A missing label or created_at column becomes an empty-string literal, and a NULL label
        // is also turned into ''.
        var created = have.Contains("created_at") ? "created_at" : "''";
        // This table is declared explicitly, unlike the other copies, so username stays a primary
        // key in the backup.
        Exec(db, @"CREATE TABLE backup.pos_operators (
  username TEXT PRIMARY KEY,
  label TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL DEFAULT ''
)");
        Exec(db, $"INSERT INTO backup.pos_operators (username, label, created_at) SELECT username, {label}, {created} FROM main.pos_operators");
    }

    static void CopyBackupKeys(SqliteConnection db)
    {
        // backup.kv is created even when the live file has no kv table, so every snapshot carries
        // the backup_scope marker.
        Exec(db, "CREATE TABLE backup.kv (key TEXT PRIMARY KEY, value TEXT NOT NULL)");
        if (HasTable(db, "kv"))
        {
            // Each key in BackupKeys becomes a SQL string literal with single quotes doubled, so
            // o'k becomes 'o''k'.
            var list = string.Join(", ", BackupKeys.Select(k => "'" + k.Replace("'", "''") + "'"));
            Exec(db, $"INSERT INTO backup.kv (key, value) SELECT key, value FROM main.kv WHERE key IN ({list})");
        }
        // OR REPLACE overrides any backup_scope value copied from the live keys, so the marker
        // always reads data.
        Exec(db, "INSERT OR REPLACE INTO backup.kv (key, value) VALUES ('backup_scope', 'data')");
    }

    /// <summary>The restaurant's invoice logos from its folder, carried inside the backup file.</summary>
    void CopyInvoiceLogos(SqliteConnection db)
    {
        // The logo table is always created, even when the restaurant has no logo folder.
        Exec(db, "CREATE TABLE backup.invoice_logos (name TEXT PRIMARY KEY, bytes BLOB NOT NULL)");
        // The outlet code comes from the live restaurant keys; the caller already holds _gate.
        var code = SanitizeOutletCode(GetRestaurantKvUnlocked("outlet_code"));
        // Each character invalid in file names is replaced with '_', so the code can serve as a
        // folder name under _dir/invoice-logos.
        foreach (var ch in Path.GetInvalidFileNameChars()) code = code.Replace(ch, '_');
        var folder = Path.Combine(_dir, "invoice-logos", code);
        if (!Directory.Exists(folder)) return;
        // Only files directly in the folder are read; unreadable files are skipped, and a repeated
        // name replaces the earlier row.
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(name)) continue;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); } catch { continue; }
            Exec(db, "INSERT OR REPLACE INTO backup.invoice_logos (name, bytes) VALUES ($n, $b)", ("$n", name), ("$b", bytes));
        }
    }

    static HashSet<string> TableColumns(SqliteConnection db, string table)
    {
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = db.CreateCommand();
        // table_info is read from main only; column 1 of each row is the column name, and the set
        // ignores case.
        cmd.CommandText = $"PRAGMA main.table_info({Quote(table)})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) cols.Add(reader.GetString(1));
        return cols;
    }

    /// <summary>
    /// Double quotes inside a name are doubled, so my"tab becomes "my""tab".
    /// </summary>
    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    bool IsRememberedBackupFile(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return false;
        string full;
        try { full = Path.GetFullPath(file); }
        catch { return false; }
        // The file's folder must pass IsStoredFolder and the name must end in .db; whether the
        // file exists is not checked.
        if (!IsStoredFolder(Path.GetDirectoryName(full))) return false;
        var name = Path.GetFileName(full);
        return name.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Restaurant backups in a folder — for the choose-a-backup screen.</summary>
    public IReadOnlyList<BackupRestaurant> ListBackups(string? folder)
    {
        var list = new List<BackupRestaurant>();
        // Folders rejected by IsOutsideApp or missing on disk give an empty list rather than an
        // error.
        if (!IsOutsideApp(folder) || !Directory.Exists(folder)) return list;
        foreach (var file in Directory.EnumerateFiles(folder!, "*.db"))
        {
            var code = (PeekKv(file, "outlet_code") ?? "").Trim();
            // Files whose outlet_code is missing or shorter than three characters are skipped, and
            // the display name falls back to the code.
            if (code.Length < 3) continue;
            var name = (PeekKv(file, "outlet_name") ?? "").Trim();
            list.Add(new BackupRestaurant(file, code, name.Length == 0 ? code : name));
        }
        // Sorted by display name in the current culture, ignoring case.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>The restaurants folder under the data directory, created if missing.</summary>
    public string RestaurantDataFolder()
    {
        var folder = Path.Combine(DataDirectory, "restaurants"); Directory.CreateDirectory(folder); return folder;
    }

    /// <summary>Restaurant data files in the data directory.</summary>
    public IReadOnlyList<BackupRestaurant> ListRestaurantDataFiles()
    {
        var list = new List<BackupRestaurant>();
        var folder = Path.Combine(DataDirectory, "restaurants");
        // Unlike RestaurantDataFolder, this does not create the folder, so a missing one yields an
        // empty list; filtering and sorting match ListBackups.
        if (!Directory.Exists(folder)) return list;
        foreach (var file in Directory.EnumerateFiles(folder, "*.db"))
        {
            var code = (PeekKv(file, "outlet_code") ?? "").Trim();
            if (code.Length < 3) continue;
            var name = (PeekKv(file, "outlet_name") ?? "").Trim();
            list.Add(new BackupRestaurant(file, code, name.Length == 0 ? code : name));
        }
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>Put a chosen backup in place and switch to it.</summary>
    public void RestoreBackup(string? backupPath)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            throw new InvalidOperationException(Loc.T("backup_failed"));
        var code = SanitizeOutletCode(PeekKv(backupPath!, "outlet_code"));
        // A backup whose code sanitizes to PENDING is rejected before anything is touched.
        if (code == "PENDING") throw new InvalidOperationException(Loc.T("backup_failed"));
        var name = PeekKv(backupPath!, "outlet_name");
        lock (_gate)
        {
            // Pooled connections are dropped before the target is overwritten, so no idle
            // connection keeps the old file open.
            SqliteConnection.ClearAllPools();
            var target = RestaurantFile(code, name);
            // Restoring a file onto itself is refused, because the side-file cleanup and copy
            // would then act on the source.
            if (string.Equals(Path.GetFullPath(backupPath!), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Loc.T("backup_outside"));
            // Leaving a previous restaurant's side files beside the restored database
            // can make the new restaurant open with the old tables.
            foreach (var suffix in new[] { "-wal", "-shm" }) { var side = target + suffix; if (File.Exists(side)) File.Delete(side); }
            // The copy overwrites any existing data file for this outlet; that file then becomes
            // the workspace and the active outlet, and Initialize runs outside the lock.
            File.Copy(backupPath!, target, true);
            SwitchWorkspaceUnlocked(target);
            SetAppKvUnlocked("active_outlet", code);
        }
        Initialize();
    }

    static bool IsEvvovikDatabase(string path)
    {
        try
        {
            // The file is opened read-only and without pooling, so checking a candidate neither
            // changes it nor leaves it held open.
            using var db = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('orders', 'kv')";
            // Both the orders and kv tables must exist; any open or query error, including a
            // missing file, counts as not a data file of this app.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 2;
        }
        catch { return false; }
    }

    static bool IsInsideFolder(string folder, string file)
    {
        // A trailing separator is added before the prefix test, so a folder named Backup does not
        // match a file in Backups; files in nested subfolders still match, and case is ignored.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
