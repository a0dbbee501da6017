/*
 * Keeps customer visit rows tied to waitlist entries and rebuilds the menu tables in SQLite.
 * Public methods take the `_gate` lock and open their own connection, while the helpers ending in
 * "Unlocked" expect the caller to hold that lock and pass an open connection. Visit rows in
 * `customers` are keyed by `waitlist_id`, and any waitlist entry without one is copied in by a
 * backfill before visits are listed, or when an update finds no row. `SaveMenu` wipes and
 * reinserts categories, items, variants and favorites in one transaction. It keeps each row's sync
 * flag only when that row's fingerprint is unchanged, and it records ids that disappeared.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
  /// <summary>
  /// Returns the visit for one waitlist id, or null; unlike the list method it does not backfill
  /// first.
  /// </summary>
  public evvoVik.Bridge.CustomerVisitDto? LoadCustomerVisitByWaitlist(int waitlistId)
  {
    lock (_gate)
    {
      using var c = Open();
      return ReadCustomerVisitUnlocked(c, waitlistId);
    }
  }

  public List<evvoVik.Bridge.CustomerVisitDto> LoadCustomerVisits(
    string from, string to)
  {
    lock (_gate)
    {
      using var c = Open();
      // Backfilling first makes every waitlist entry show up in the list, even one whose visit row
      // was never written.
      BackfillCustomerVisitsUnlocked(c);
      using var cmd = c.CreateCommand();
      // The query only drops rows not tied to a waitlist; the date range is applied in code below.
      cmd.CommandText =
        @"SELECT id, name, phone, status, party_size, arrived_at, seated_at, cancelled_at,
       wait_seconds, weekday, visit_date, waitlist_id
FROM customers
WHERE COALESCE(waitlist_id, 0) <> 0
ORDER BY arrived_at DESC, id DESC";

      using var reader = cmd.ExecuteReader();
      var rows = new List<evvoVik.Bridge.CustomerVisitDto>();
      while (reader.Read())
      {
        var visitDate = reader.IsDBNull(10) ? "" : reader.GetString(10);
        // Bounds are compared ordinally on their first ten characters, which orders correctly
        // because `visit_date` is written as yyyy-MM-dd. Both ends are inclusive, and a blank
        // bound or one shorter than ten characters is ignored.
        var shortDate = visitDate.Length >= 10 ? visitDate[..10] : visitDate;
        if (!string.IsNullOrWhiteSpace(from) && from.Length >= 10 &&
            string.CompareOrdinal(shortDate, from[..10]) < 0)
          continue;
        if (!string.IsNullOrWhiteSpace(to) && to.Length >= 10 &&
            string.CompareOrdinal(shortDate, to[..10]) > 0)
          continue;
        rows.Add(ReadCustomerVisit(reader));
      }
      return rows;
    }
  }

  /// <summary>
  /// Arrival, seated and cancelled stamps use yyyy-MM-dd HH:mm:ss. `weekday` is the
  /// invariant-culture day name and `visit_date` is the arrival day. Loyalty points start at 0.
  /// </summary>
  private void InsertCustomerVisitUnlocked(SqliteConnection db,
    int waitlistId, string mobile, string name, int partySize, string status,
    DateTime arrived, DateTime? seated, DateTime? cancelled, int waitSeconds)
  {
    var id = NextLocalIdUnlocked(db, "customers");
    Exec(db,
      @"INSERT INTO customers (
  id, outlet_id, name, phone, loyalty_points, status, party_size,
  arrived_at, seated_at, cancelled_at, wait_seconds, weekday, visit_date, waitlist_id)
VALUES ($id,$o,$n,$p,0,$s,$ps,$a,$seat,$cancel,$w,$d,$v,$wid)",
      ("$id", id),
      ("$o", evvoVik.Bridge.AppSettings.OutletId),
      ("$n", name),
      ("$p", mobile),
      ("$s", status),
      ("$ps", partySize),
      ("$a", arrived.ToString("yyyy-MM-dd HH:mm:ss")),
      ("$seat", seated == null ? DBNull.Value : seated.Value.ToString("yyyy-MM-dd HH:mm:ss")),
      ("$cancel", cancelled == null ? DBNull.Value : cancelled.Value.ToString("yyyy-MM-dd HH:mm:ss")),
      ("$w", waitSeconds),
      ("$d", arrived.ToString("dddd", CultureInfo.InvariantCulture)),
      ("$v", arrived.ToString("yyyy-MM-dd")),
      ("$wid", waitlistId));
  }

  /// <summary>
  /// If no visit row exists yet, a backfill runs and the row is read again. If it is still missing,
  /// arrival falls back to `now`, the wait becomes 0, and the UPDATE matches no rows.
  /// </summary>
  private void UpdateCustomerVisitUnlocked(SqliteConnection db,
    int waitlistId, string waitlistStatus, DateTime now)
  {
    var existing = ReadCustomerVisitUnlocked(db, waitlistId);
    if (existing == null)
    {
      BackfillCustomerVisitsUnlocked(db);
      existing = ReadCustomerVisitUnlocked(db, waitlistId);
    }

    var arrived = ParseLocalStamp(existing?.ArrivedAt) ?? now;
    // Wait is measured from arrival to this update and clamped at 0; arriving at 10:00:00 and
    // updating at 10:12:30 gives 750.
    var waitSeconds = Math.Max(0, (int)(now - arrived).TotalSeconds);
    var status = CustomerVisitStatus(waitlistStatus);
    // A dine or cancelled status stamps `now` on each such update. Other statuses keep whatever
    // seated or cancelled stamp was already stored.
    var seated = status == "dine" ? now : ParseLocalStamp(existing?.SeatedAt);
    var cancelled = status == "cancelled" ? now : ParseLocalStamp(existing?.CancelledAt);

    Exec(db,
      @"UPDATE customers
SET status = $s,
    seated_at = $seat,
    cancelled_at = $cancel,
    wait_seconds = $w,
    weekday = $d
WHERE waitlist_id = $id",
      ("$s", status),
      ("$seat", seated?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value),
      ("$cancel", cancelled?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value),
      ("$w", waitSeconds),
      ("$d", arrived.ToString("dddd", CultureInfo.InvariantCulture)),
      ("$id", waitlistId));
  }

  /// <summary>
  /// `LIMIT 1` returns only the first row if several share a waitlist id.
  /// </summary>
  private static evvoVik.Bridge.CustomerVisitDto? ReadCustomerVisitUnlocked(
    SqliteConnection db, int waitlistId)
  {
    using var cmd = db.CreateCommand();
    cmd.CommandText =
      @"SELECT id, name, phone, status, party_size, arrived_at, seated_at, cancelled_at,
       wait_seconds, weekday, visit_date, waitlist_id
FROM customers
WHERE waitlist_id = $id
LIMIT 1";
    cmd.Parameters.AddWithValue("$id", waitlistId);
    using var reader = cmd.ExecuteReader();
    return reader.Read() ? ReadCustomerVisit(reader) : null;
  }

  /// <summary>
  /// Ordinals must match the column order of both SELECTs in this class. NULLs become "" or 0, and
  /// a missing status reads as "waiting".
  /// </summary>
  private static evvoVik.Bridge.CustomerVisitDto ReadCustomerVisit(SqliteDataReader reader)
  {
    return new evvoVik.Bridge.CustomerVisitDto
    {
      Id = reader.GetInt32(0),
      Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
      Phone = reader.IsDBNull(2) ? "" : reader.GetString(2),
      Status = reader.IsDBNull(3) ? "waiting" : reader.GetString(3),
      PartySize = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
      ArrivedAt = reader.IsDBNull(5) ? "" : reader.GetString(5),
      SeatedAt = reader.IsDBNull(6) ? "" : reader.GetString(6),
      CancelledAt = reader.IsDBNull(7) ? "" : reader.GetString(7),
      WaitSeconds = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
      Weekday = reader.IsDBNull(9) ? "" : reader.GetString(9),
      VisitDate = reader.IsDBNull(10) ? "" : reader.GetString(10),
      WaitlistId = reader.IsDBNull(11) ? 0 : reader.GetInt32(11)
    };
  }

  /// <summary>
  /// Trimmed and lower-cased before matching, so " Canceled" maps to "cancelled". Any other value,
  /// including "live", maps to "waiting".
  /// </summary>
  private static string CustomerVisitStatus(string waitlistStatus)
  {
    return waitlistStatus.Trim().ToLowerInvariant() switch
    {
      "dine" => "dine",
      "cancelled" or "canceled" => "cancelled",
      _ => "waiting"
    };
  }

  /// <summary>
  /// Tries the invariant culture, treating the stamp as local time, then the current culture. It
  /// returns null for blank input or when both attempts fail.
  /// </summary>
  private static DateTime? ParseLocalStamp(string? value)
  {
    if (string.IsNullOrWhiteSpace(value)) return null;
    if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
          DateTimeStyles.AssumeLocal, out var parsed))
      return parsed;
    return DateTime.TryParse(value, out parsed) ? parsed : null;
  }

  /// <summary>
  /// Selects waitlist rows that have no linked visit and inserts one visit row for each.
  /// </summary>
  private void BackfillCustomerVisitsUnlocked(SqliteConnection db)
  {
    using var cmd = db.CreateCommand();
    cmd.CommandText =
      @"SELECT w.id, w.mobile, w.name, w.party_size, w.status, w.created_at, w.updated_at
FROM waitlist w
WHERE w.id NOT IN (
    SELECT waitlist_id FROM customers WHERE COALESCE(waitlist_id, 0) <> 0
)";
    using var reader = cmd.ExecuteReader();
    var rows = new List<(int Id, string Mobile, string Name, int PartySize,
      string Status, string Created, string Updated)>();
    while (reader.Read())
    {
      rows.Add((
        reader.GetInt32(0),
        reader.IsDBNull(1) ? "" : reader.GetString(1),
        reader.IsDBNull(2) ? "" : reader.GetString(2),
        reader.GetInt32(3),
        reader.IsDBNull(4) ? "live" : reader.GetString(4),
        reader.IsDBNull(5) ? "" : reader.GetString(5),
        reader.IsDBNull(6) ? "" : reader.GetString(6)));
    }
    // The rows are buffered in a list and the reader is closed, so the inserts run only after the
    // query has finished.
    reader.Close();

    foreach (var row in rows)
    {
      // `created_at` becomes the arrival time, falling back to now. `updated_at` becomes the
      // seated or cancelled time only for that status. Entries still waiting get a wait of 0.
      var arrived = ParseLocalStamp(row.Created) ?? DateTime.Now;
      var status = CustomerVisitStatus(row.Status);
      DateTime? seated = status == "dine" ? ParseLocalStamp(row.Updated) : null;
      DateTime? cancelled = status == "cancelled" ? ParseLocalStamp(row.Updated) : null;
      var end = seated ?? cancelled;
      var waitSeconds = end is { } done
        ? Math.Max(0, (int)(done - arrived).TotalSeconds)
        : 0;
      InsertCustomerVisitUnlocked(db, row.Id, row.Mobile, row.Name, row.PartySize,
        status, arrived, seated, cancelled, waitSeconds);
    }
  }

  /// <summary>
  /// True when the `sections` table has at least one row.
  /// </summary>
  public bool HasSections()
  {
    lock (_gate)
    {
      using var c = Open();
      using var cmd = c.CreateCommand();
      cmd.CommandText = "SELECT COUNT(*) FROM sections";
      return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }
  }

  /// <summary>
  /// Menu groups go to the key-value store before the transaction, and only when present. The full
  /// menu JSON is stored after commit.
  /// </summary>
  public void SaveMenu(MenuResponse data)
  {
    lock (_gate)
    {
      if (data.Menus != null)
        SetKvUnlocked("menu_groups", JsonSerializer.Serialize(data.Menus));
      // The live-combo flags live only on the rows, so they are read before the rows are rebuilt.
      var liveCombo = LoadLiveComboIds();
      using (var db = Open())
      using (var tx = db.BeginTransaction())
      {
        // The loose-sale columns are added if absent, because the item INSERT below writes them.
        EnsureItemCodes(db);
        EnsureColumn(db, "menu_items", "loose_on",    "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "menu_items", "loose_unit",  "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "menu_items", "loose_price", "REAL NOT NULL DEFAULT 0");
        // Fingerprints and sync flags are captured before the tables are cleared, so unchanged
        // rows can keep their synced state.
        var catBefore = MenuSyncFingers(db, "menu_categories",
            "name || '|' || COALESCE(group_name,'')");
        var itemBefore = ItemSyncState(db);
        // Child tables are cleared before `menu_items` and `menu_categories`.
        Exec(db, "DELETE FROM item_favorites");
        Exec(db, "DELETE FROM item_variants");
        Exec(db, "DELETE FROM menu_items");
        Exec(db, "DELETE FROM menu_categories");
        var sort = 1;
        var usedCategoryIds = new HashSet<int>();
        foreach (var c in data.Categories)
        {
          // A nonzero `DbId` is kept; otherwise the running sort number is used. A zero or
          // already-used id advances `sort` until it is free. With `DbId`s 0, 0, 2 the ids become
          // 1, 2 and 4, and the third gets `sort_order` 4. The chosen id is written back to the
          // category.
          var id = c.DbId != 0 ? c.DbId : sort;
          while (id == 0 || !usedCategoryIds.Add(id)) id = ++sort;
          c.DbId = id;
          var cgrp = Req(c.Name, "Menu") + "|" + (c.MenuName ?? "").Trim();
          // Synced stays 1 only if the old row with this id was synced and its "name|group"
          // fingerprint is identical.
          var csync = catBefore.TryGetValue(id, out var cb)
              && cb.synced == 1 && cb.finger == cgrp ? 1 : 0;
          Exec(db,
              "INSERT INTO menu_categories (id, outlet_id, slug, name, icon, sort_order, is_active, names_json, group_name, captain_sync, menu_id, kot_printer_id) VALUES ($id,$o,$slug,$n,$icon,$s,1,$names,$g,$sync,$m,$k)",
              ("$id", id),
              ("$o", AppSettings.OutletId),
              ("$slug", string.IsNullOrEmpty(c.Id) ? ("cat" + id) : c.Id),
              ("$n", Req(c.Name, "Menu")),
              ("$icon", string.IsNullOrEmpty(c.Icon) ? "fa-utensils" : c.Icon),
              ("$s", sort),
              ("$names", NamesJson(c.Names)),
              ("$g", (c.MenuName ?? "").Trim()),
              ("$sync", csync),
              ("$m", c.MenuId),
              ("$k", c.KotPrinterId));
          sort++;
        }

        var usedItemIds = new HashSet<int>();
        var usedVariantIds = new HashSet<int>();
        foreach (var item in data.Items)
        {
          // The category is taken from `CategoryId`. Otherwise it is a payload category whose slug
          // equals `item.Cat`, then a stored category with that slug, then the first payload
          // category. Only when all of these fail is it 0.
          var cat = item.CategoryId != 0
              ? item.CategoryId
              : data.Categories.Find(c => c.Id == item.Cat)?.DbId
                ?? data.Categories.Find(c => c.DbId != 0 && c.Id == item.Cat)?.DbId
                ?? 0;
          if (cat == 0)
          {
            var slug = item.Cat;
            using var ic = db.CreateCommand();
            ic.CommandText = "SELECT id FROM menu_categories WHERE slug = $s LIMIT 1";
            ic.Parameters.AddWithValue("$s", slug ?? "");
            cat = Convert.ToInt32(ic.ExecuteScalar() ?? 0);
          }
          if (cat == 0 && data.Categories.Count > 0) cat = data.Categories[0].DbId;
          // A nonzero, unused id is kept; otherwise a new local id is drawn. The result is written
          // back so variants and favorites use it.
          var id = item.Id;
          while (id == 0 || !usedItemIds.Add(id)) id = NextLocalIdUnlocked(db, "menu_items");
          item.Id = id;
          // The fingerprint covers name, price, category, active flag and variants, so changing
          // any of them clears the sync flag.
          var finger = ItemFinger(Req(item.Name, "Item"),
              item.Price, cat, item.Active, item.Variants);
          var synced = itemBefore.TryGetValue(id, out var ib)
              && ib.synced == 1 && ib.finger == finger ? 1 : 0;
          // `sort_order` is the item id. Anything but `Active == false` counts as active, and the
          // loose unit is normalized only when loose sale is on.
          Exec(db,
              "INSERT INTO menu_items (id, category_id, name, base_price, sort_order, is_active, names_json, captain_sync, item_code, loose_on, loose_unit, loose_price, live_combo) VALUES ($id,$c,$n,$p,$s,$a,$names,$sync,$code,$lon,$lu,$lp,$lc)",
              ("$id", id),
              ("$c", cat),
              ("$n", Req(item.Name, "Item")),
              ("$p", item.Price),
              ("$s", id),
              ("$a", item.Active != false ? 1 : 0),
              ("$names", NamesJson(item.Names)),
              ("$sync", synced),
              ("$code", item.Code),
              ("$lon", item.LooseOn != false ? 1 : 0),
              ("$lu", item.LooseOn ? LooseSale.Norm(item.LooseUnit) : ""),
              ("$lp", item.LoosePrice),
              ("$lc", liveCombo.Contains(id) ? 1 : 0));
          var vsort = 1;
          foreach (var v in item.Variants)
          {
            // Variant ids follow the same keep-or-draw rule. The code falls back to the name, then
            // to "v" plus the variant's position.
            var vid = v.Id > 0 ? v.Id : NextLocalIdUnlocked(db, "item_variants");
            while (vid == 0 || !usedVariantIds.Add(vid)) vid = NextLocalIdUnlocked(db, "item_variants");
            v.Id = vid;
            Exec(db,
                "INSERT INTO item_variants (id, item_id, code, name, price, sort_order, names_json) VALUES ($id,$item,$code,$n,$p,$s,$names)",
                ("$id", vid),
                ("$item", item.Id),
                ("$code", Req(string.IsNullOrEmpty(v.Code) ? v.Name : v.Code,
                    "v" + vsort)),
                ("$n", Req(v.Name, "Variant")),
                ("$p", v.Price),
                ("$s", vsort++),
                ("$names", NamesJson(v.Names)));
          }
          // `INSERT OR IGNORE` lets a repeated favorite pass without error.
          if (item.Fav)
            Exec(db,
                "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)",
                ("$o", AppSettings.OutletId), ("$i", item.Id));
        }

        // Ids present before the rebuild but absent from the payload are recorded as dropped
        // categories or items.
        var newCatIds = new HashSet<int>(data.Categories.Select(c => c.DbId));
        var newItemIds = new HashSet<int>(data.Items.Select(i => i.Id));
        foreach (var id in catBefore.Keys.Where(id => !newCatIds.Contains(id)))
          NoteMenuDrop(db, "category", id);
        foreach (var id in itemBefore.Keys.Where(id => !newItemIds.Contains(id)))
          NoteMenuDrop(db, "item", id);
        // Codes, combo parts and the sync revision are written inside the same transaction, so
        // they commit or roll back together with the rebuilt rows.
        EnsureItemCodes(db);
        WriteComboParts(db, data);
        BumpSyncRevision(db);
        tx.Commit();
      }
    }
    // Runs outside the lock and only after a successful commit. An exception earlier leaves the
    // stored menu JSON unchanged.
    SetKv("menu", JsonSerializer.Serialize(data, Json));
  }
}
