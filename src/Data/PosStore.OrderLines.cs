/*
 * Keeps the point-of-sale store's menu and orders in step. Menu edits are written back through
 * SqliteStore, MenuPatched is raised on the UI thread, and whole-menu saves are also published.
 * Orders pass between cart lines and order lines: lines are merged, collapsed or matched with
 * SameProduct, variant ids are resolved against the menu, and totals are rebuilt by Recalc. Recalc
 * reads the DiscountPct, TaxPct and DeliveryCharge that ApplyCharges writes, so charges must be
 * applied before recalculating. The file also throttles captain presence events and shows the
 * one-at-a-time offline prompt.
 */
using System.Text.Json;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    private void PersistMenu()
    {
        // Builds the saved menu from the in-memory state. Menus is null when there are no groups,
        // and the category with Id "all" is left out. BaseName is preferred over the displayed
        // Name, and blank Half, Full, Loose and Qty labels get default texts. Stock is kept only
        // for stock-tracked items.
        var response = new MenuResponse
        {
            Menus = MenuGroups.Count > 0 ? MenuGroups.ToList() : null,
            Categories = Categories
                .Where(c => c.Id != "all")
                .Select(c => new MenuCategoryDto
                {
                    Id = c.Id,
                    DbId = c.DbId,
                    MenuId = c.MenuId,
                    MenuName = c.MenuName,
                    MenuLang = c.LangMode,
                    Name = string.IsNullOrWhiteSpace(c.BaseName) ? c.Name : c.BaseName,
                    Names = c.Names,
                    KotPrinterId = c.KotPrinterId,
                }).ToList(),
            Items = Menu.Select(i => new MenuItemDto
            {
                Id = i.Id,
                Code = i.Code,
                Name = string.IsNullOrWhiteSpace(i.BaseName) ? i.Name : i.BaseName,
                Names = i.Names,
                Price = i.Price,
                Cat = i.CategoryId,
                CategoryId = i.CategoryDbId,
                KotPrinterId = i.KotPrinterId,
                ImageUrl = i.ImageUrl,
                ImagePath = i.BundledImage,
                Stock = i.IsStockTracked ? i.Stock : null,
                TrackStock = i.IsStockTracked,
                Unit = i.Unit,
                HalfFull = i.HalfFull,
                HalfLabel = string.IsNullOrWhiteSpace(i.HalfLabel) ? "Half" : i.HalfLabel,
                FullLabel = string.IsNullOrWhiteSpace(i.FullLabel) ? "Full" : i.FullLabel,
                LooseOn = i.LooseOn,
                LoosePrice = i.LoosePrice,
                ShowLoose = i.ShowLoose,
                LooseLabel = string.IsNullOrWhiteSpace(i.LooseLabel) ? "Loose" : i.LooseLabel,
                LooseRate = i.LooseRate,
                LooseUnit = string.IsNullOrWhiteSpace(i.LooseUnit) ? i.LooseLabel : i.LooseUnit,
                SoldByUnit = i.SoldByUnit,
                MulEnabled = i.MulEnabled,
                MulLabel = string.IsNullOrWhiteSpace(i.MulLabel) ? "Qty" : i.MulLabel,
                Combo = [.. i.Combo.Select(p => new MenuComboPartDto { Id = p.Id, Qty = p.Qty, Name = p.Name })],
                IsLive = i.IsLive,
                LiveParts = [.. i.LiveParts.Select(p => new LivePart { Name = p.Name })],
                IsVegetarian = i.IsVegetarian,
                IsVegan = i.IsVegan,
                HasGst = i.HasGst,
                DiscountPct = i.DiscountPct,
                IsActive = i.IsActive,
                Variants = i.Variants.Select(v => new MenuVariantDto
                {
                    Id = int.TryParse(v.Id, out var vid) ? vid : 0, Code = v.Id,
                    ItemId = v.ItemId,
                    Name = v.Name,
                    DisplayName = v.DisplayName,
                    Price = v.Price,
                    Icon = v.Icon,
                }).ToList(),
            }).ToList(),
        };
        // The steps run in this order: category counts are recalculated, the menu is saved to
        // SQLite, MenuPatched is raised through OnUi, and only then is the menu published.
        RecalcCategoryCounts();
        SqliteStore.Current.SaveMenu(response);
        OnUi(() => MenuPatched?.Invoke());
        PublishMenu();
    }

    /// <summary>
    /// Saves only this item's live flag and parts, not the whole menu. Names are trimmed, and blank
    /// names and names repeated without regard to case are dropped. For example, [" Tea", "tea",
    /// ""] is saved as ["Tea"]. When on is false or parts is null, an empty list is saved.
    /// </summary>
    public void StoreLiveItem(int itemId, bool on, IReadOnlyList<LivePart>? parts)
    {
        var saved = new List<LivePart>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (on && parts is not null)
        {
            foreach (var p in parts)
            {
                var name = (p.Name ?? "").Trim();
                if (name.Length == 0 || !seen.Add(name)) continue;
                saved.Add(new LivePart { Name = name });
            }
        }
        // The database is written before the in-memory item. An item missing from Menu still gets
        // saved, and MenuPatched is still raised for it.
        SqliteStore.Current.SaveLiveItem(itemId, on, saved);
        var item = Menu.FirstOrDefault(i => i.Id == itemId);
        if (item is not null)
        {
            item.LiveParts = saved;
            item.IsLive = on;
        }
        OnUi(() => MenuPatched?.Invoke());
    }


    /// <summary>Mark/unmark an item as a live combo.</summary>
    public void StoreLiveCombo(int itemId, bool on)
    {
        // Item id 0 is ignored and nothing is saved.
        if (itemId == 0) return;
        SqliteStore.Current.SaveLiveCombo(itemId, on);
        var item = Menu.FirstOrDefault(i => i.Id == itemId);
        if (item is not null) item.IsLiveCombo = on;
        OnUi(() => MenuPatched?.Invoke());
    }

    /// <summary>
    /// An item that is not in Menu is ignored. Otherwise its combo is replaced and the whole menu
    /// is saved again through PersistMenu.
    /// </summary>
    public void StoreItemCombo(int itemId, IReadOnlyList<MenuComboPartDto>? parts)
    {
        var item = Menu.FirstOrDefault(i => i.Id == itemId);
        if (item is null) return;
        item.Combo = CopyCombo(parts);
        PersistMenu();
    }

    /// <summary>
    /// Skips parts with Id 0 or less and any repeated Id, raises a Qty below 1 to 1, and turns a
    /// null Name into "". A list of [{5, qty 0}, {5, qty 2}, {7, qty 1}] becomes [{5, 1}, {7, 1}].
    /// Fewer than two valid parts returns an empty list, so a single-part combo is cleared.
    /// </summary>
    private static List<MenuComboPartDto> CopyCombo(IEnumerable<MenuComboPartDto>? parts)
    {
        var list = new List<MenuComboPartDto>();
        if (parts is null) return list;
        var seen = new HashSet<int>();
        foreach (var p in parts)
        {
            if (p.Id <= 0 || !seen.Add(p.Id)) continue;
            list.Add(new MenuComboPartDto { Id = p.Id, Qty = p.Qty < 1 ? 1 : p.Qty, Name = p.Name ?? "" });
        }
        return list.Count >= 2 ? list : [];
    }

    private void Enqueue(string method, string path, object body)
    {
        // Serializes with the shared Json options. The queued request is keyed by a new GUID in
        // "N" form, which is 32 hex digits with no hyphens.
        var json = JsonSerializer.Serialize(body, Json);
        SqliteStore.Current.Enqueue(method, path, json, Guid.NewGuid().ToString("N"));
    }


    /// <summary>
    /// Takes the next local order id and order number from SQLite. Table id 0 becomes a null
    /// TableId, and every line starts as "held". Charges are not applied here, so Recalc runs with
    /// the order's default tax and discount fields.
    /// </summary>
    private OrderDto LocalOrder(FloorTable table, string status, IEnumerable<CartLine> lines, string type)
    {
        var id = SqliteStore.Current.NextLocalId("orders");
        var order = new OrderDto
        {
            Id = id,
            TableId = table.Id == 0 ? null : table.Id,
            TableNo = table.Number,
            Status = status,
            Type = type,
            Channel = "pos",
            OrderNo = SqliteStore.Current.NextOrderNo(),
            OpenedAt = OrderClock.NowStamp(),
            OutletName = AppSettings.OutletName,
            OutletPhone = AppSettings.OutletPhone,
            Items = ToOrderLines(lines),
        };
        Recalc(order);
        return order;
    }

    /// <summary>
    /// A "fixed" discount is turned into a percentage of the subtotal after being clamped to the
    /// range 0 to subtotal. For example, 50 off a subtotal of 400 gives 12.5%, and 500 off is
    /// clamped to 400, which gives 100%. Any other type uses DiscountPct, or DiscountValue when
    /// DiscountPct is 0.
    /// </summary>
    private static void ApplyCharges(OrderDto order, PayPayload charges)
    {
        order.TaxPct = charges.TaxPct;
        order.DeliveryCharge = charges.DeliveryCharge;
        if (string.Equals(charges.DiscountType, "fixed", StringComparison.OrdinalIgnoreCase))
        {
            var sub = order.Items.Sum(i => i.Price * i.Qty);
            var amt = Math.Max(0, Math.Min(charges.DiscountValue, sub));
            order.DiscountPct = sub > 0 ? Math.Round(amt / sub * 100m, 2) : 0;
        }
        else
            order.DiscountPct = charges.DiscountPct != 0 ? charges.DiscountPct : charges.DiscountValue;
    }

    /// <summary>
    /// The discount amount and each total are rounded to 2 places. For example, a subtotal of 200
    /// with 10% off gives a discount of 20 and a taxable amount of 180. With TaxPct 5 the tax is 9,
    /// and with a delivery charge of 30 the total is 219.
    /// </summary>
    private static void Recalc(OrderDto order)
    {
        order.Subtotal = order.Items.Sum(i => i.Price * i.Qty);
        order.DiscountAmt = Math.Round(order.Subtotal * order.DiscountPct / 100m, 2);
        var taxable = order.Subtotal - order.DiscountAmt;
        if (ServiceMode.TaxOff(order.Type) || order.TaxPct < 0)
        {
            // DINE-IN (and an explicit waive) → no tax. A negative TaxPct is the
            // sentinel kept through edits so Recalc can't reinstate the default.
            if (ServiceMode.TaxOff(order.Type)) order.TaxPct = -1;
            order.TaxAmt = 0;
            order.Total = Math.Round(taxable + order.DeliveryCharge, 2);
            ServiceMode.PutOnPayable(order);
            return;
        }
        // TaxPct is exactly 0 here, because negative values returned above. The tax comes from
        // BillRates over copies of the lines. The total and PutOnPayable use the Added amount, and
        // TaxAmt is then set to the Shown amount afterwards.
        if (BillRates.TaxOn && order.TaxPct <= 0)
        {
            var tax = BillRates.Amount(
                order.Items.Select(line => new CartLine
                {
                    Name = line.Name ?? "",
                    Price = line.Price,
                    Qty = line.Qty,
                }),
                taxable);
            order.TaxAmt = tax.Added;
            order.Total = Math.Round(taxable + tax.Added + order.DeliveryCharge, 2);
            ServiceMode.PutOnPayable(order);
            order.TaxAmt = tax.Shown;
            return;
        }
        // A positive TaxPct is applied as a flat percentage of the discounted amount.
        order.TaxAmt = Math.Round(taxable * order.TaxPct / 100m, 2);
        order.Total = Math.Round(taxable + order.TaxAmt + order.DeliveryCharge, 2);
        ServiceMode.PutOnPayable(order);
    }

    /// <summary>
    /// Zeroes the total of an order that is not paid, printed or cancelled.
    /// </summary>
    private static void ReleaseKitchenBill(OrderDto order)
    {
        if (order.Status is "paid" or "printed" or "cancelled") return;
        order.Total = 0m;
    }

    /// <summary>
    /// Changes current in place and returns the kitchen delta. Current is collapsed first so that
    /// each product has one line. Each incoming line with a positive quantity is marked "held" and
    /// is either added onto a matching line or appended as the same object. For example, current
    /// Tea x2 plus incoming Tea x1 leaves Tea x3 and a delta of Tea x1.
    /// </summary>
    private static List<OrderLineDto> MergeIncomingItems(List<OrderLineDto> current, IEnumerable<OrderLineDto> incoming)
    {
        CollapseDuplicateItems(current);
        var delta = new List<OrderLineDto>();
        foreach (var add in incoming)
        {
            if (add.Qty <= 0) continue;
            add.KitchenStatus = "held";
            // The delta copy is taken before merging, so it carries the incoming quantity, and its
            // Id is reset to 0.
            var kotLine = CopyLine(add);
            kotLine.Id = 0;
            kotLine.KitchenStatus = "held";
            var existing = current.FirstOrDefault(i => SameProduct(i, add));
            if (existing is not null)
                existing.Qty += add.Qty;
            else
                current.Add(add);
            delta.Add(kotLine);
        }
        return delta;
    }

    internal static List<OrderLineDto> BillLines(OrderDto order)
    {
        // Works on copies, so collapsing never changes order.Items.
        var lines = order.Items.Select(CopyLine).ToList();
        CollapseDuplicateItems(lines);
        return lines;
    }

    private static OrderLineDto CopyLine(OrderLineDto line) => new()
    {
        Id = line.Id,
        ItemId = line.ItemId,
        VariantId = line.VariantId,
        Name = line.Name,
        VariantName = line.VariantName,
        Price = line.Price,
        Qty = line.Qty,
        Note = line.Note,
        KitchenStatus = line.KitchenStatus,
        LooseQty = line.LooseQty,
        LooseUnit = line.LooseUnit,
        LooseRate = line.LooseRate,
    };

    /// <summary>
    /// Folds each later duplicate into the earliest matching line, which keeps that line's Id,
    /// price and status. The inner loop walks backwards, so RemoveAt never shifts an index that has
    /// not been checked yet. For example, [A1, B1, A2] becomes [A3, B1].
    /// </summary>
    private static void CollapseDuplicateItems(List<OrderLineDto> items)
    {
        for (var left = 0; left < items.Count; left++)
            for (var right = items.Count - 1; right > left; right--)
            {
                if (!SameProduct(items[left], items[right])) continue;
                items[left].Qty += items[right].Qty;
                items.RemoveAt(right);
            }
    }

    private static bool SameProduct(OrderLineDto left, OrderLineDto right)
    {
        // Loose-quantity lines never match anything, not even an identical line, so they are never
        // merged.
        if (left.LooseQty > 0 || right.LooseQty > 0) return false;
        if (left.ItemId != right.ItemId) return false;
        if (!string.Equals((left.Note ?? "").Trim(), (right.Note ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        var leftVariant = (left.VariantName ?? "").Trim();
        var rightVariant = (right.VariantName ?? "").Trim();
        if (!string.Equals(leftVariant, rightVariant, StringComparison.OrdinalIgnoreCase)) return false;
        // A non-blank variant name decides the match by itself. Only when both names are blank are
        // the variant ids compared, with null counted as 0.
        if (leftVariant.Length > 0) return true;
        return (left.VariantId ?? 0) == (right.VariantId ?? 0);
    }

    /// <summary>
    /// Blank variant names and notes are sent as null rather than as empty text.
    /// </summary>
    private static List<OrderLinePayload> ToPayload(IEnumerable<CartLine> lines) =>
        lines.Select(l => new OrderLinePayload
        {
            ItemId = l.ItemId,
            VariantId = ResolveVariantId(l),
            VariantName = string.IsNullOrWhiteSpace(l.VariantName) ? null : l.VariantName,
            Qty = l.Qty,
            Note = string.IsNullOrWhiteSpace(l.Note) ? null : l.Note,
            Name = l.Name,
            Price = l.Price,
        }).ToList();

    /// <summary>
    /// Builds the cart from the collapsed bill lines and turns nulls into "". ServerLineId carries
    /// the line Id so that ApplyCartToOrder can match the line back. A blank kitchen status becomes
    /// "held".
    /// </summary>
    public static List<CartLine> ToCart(OrderDto order) =>
        BillLines(order).Select(l => new CartLine
        {
            ItemId = l.ItemId,
            VariantId = l.VariantId?.ToString() ?? "",
            VariantName = l.VariantName ?? "",
            Name = l.Name ?? "",
            Price = l.Price,
            Qty = l.Qty,
            Note = l.Note ?? "",
            ServerLineId = l.Id,
            LooseQty = l.LooseQty,
            LooseUnit = LooseButtonFor(l),
            LooseRate = l.LooseRate,
            KitchenStatus = string.IsNullOrWhiteSpace(l.KitchenStatus) ? "held" : l.KitchenStatus,
        }).ToList();

    /// <summary>Loose label for a line: the catalog item's when it shows loose, else the
    /// normalised unit that was sold.</summary>
    private static string LooseButtonFor(OrderLineDto line)
    {
        // Reads the menu of the shared Current store, because this method is static.
        var item = Current.Menu.FirstOrDefault(m => m.Id == line.ItemId);
        if (item is not null && item.ShowLoose) return item.LooseLabel;
        return line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit)
            ? LooseSale.Norm(line.LooseUnit)
            : "";
    }

    /// <summary>
    /// Lines are matched by Id when both Ids are non-zero. The SameProduct fallback is used only
    /// when either Id is 0, so two different non-zero Ids never match. A matched old status is
    /// copied only if it is non-blank, and unmatched lines with a blank status get "held". A null
    /// previous order leaves everything unchanged.
    /// </summary>
    private static void PreserveKitchenStatuses(OrderDto incoming, OrderDto? previous)
    {
        if (previous is null) return;
        foreach (var line in incoming.Items)
        {
            var old = previous.Items.FirstOrDefault(p => p.Id != 0 && line.Id != 0 && p.Id == line.Id)
                ?? previous.Items.FirstOrDefault(p => (p.Id == 0 || line.Id == 0) && SameProduct(p, line));
            if (old is null)
            {
                if (string.IsNullOrWhiteSpace(line.KitchenStatus)) line.KitchenStatus = "held";
                continue;
            }
            if (!string.IsNullOrWhiteSpace(old.KitchenStatus)) line.KitchenStatus = old.KitchenStatus;
        }
    }

    /// <summary>
    /// Rebuilds the order's lines from the cart. Lines are matched first by server line id, then
    /// with an unsaved line (Id 0) through SameProduct, and otherwise added as a new "held" line.
    /// Server lines that are missing from the cart are dropped. A cart with no positive quantities
    /// changes nothing.
    /// </summary>
    private static void ApplyCartToOrder(OrderDto current, IEnumerable<CartLine> lines)
    {
        // This snapshot is a set of copies, so restoring it below also undoes the in-place edits
        // made to matched lines.
        var currentLines = current.Items.Select(CopyLine).ToList();
        var currentSubtotal = currentLines.Sum(i => i.Price * i.Qty);
        var cartLines = lines.Where(l => l.Qty > 0).ToList();
        if (cartLines.Count == 0) return;

        var existing = current.Items.Where(i => i.Id != 0).ToDictionary(i => i.Id);
        var next = new List<OrderLineDto>();
        foreach (var cart in cartLines)
        {
            if (cart.ServerLineId != 0 && existing.TryGetValue(cart.ServerLineId, out var line))
            {
                line.Qty = cart.Qty;
                line.Note = cart.Note ?? "";
                // A price of 0 or a blank name keeps the old value. The loose fields are
                // overwritten only when the cart line has a loose quantity.
                if (cart.Price > 0) line.Price = cart.Price;
                if (!string.IsNullOrWhiteSpace(cart.Name)) line.Name = cart.Name;
                if (cart.LooseQty > 0)
                {
                    line.LooseQty = cart.LooseQty;
                    line.LooseUnit = cart.LooseUnit ?? "";
                    if (cart.LooseRate > 0)
                        line.LooseRate = cart.LooseRate;
                }
                next.Add(line);
                // Removing the entry means a second cart line with the same server id falls
                // through to the other cases.
                existing.Remove(cart.ServerLineId);
                continue;
            }

            // The probe line sets only the fields SameProduct reads. Its LooseQty is 0, so loose
            // order lines can still match when their own LooseQty is not positive.
            var match = current.Items.FirstOrDefault(i => SameProduct(i, new OrderLineDto
            {
                ItemId = cart.ItemId,
                VariantId = ResolveVariantId(cart),
                VariantName = cart.VariantName,
                Note = cart.Note ?? "",
            }));
            // A match that already has a server id is not reused, so this cart line becomes a new
            // line.
            if (match is not null && match.Id == 0)
            {
                match.Qty = cart.Qty;
                match.Note = cart.Note ?? "";
                match.Price = cart.Price;
                match.LooseQty = cart.LooseQty;
                match.LooseUnit = cart.LooseUnit;
                match.LooseRate = cart.LooseRate;
                next.Add(match);
                continue;
            }

            next.Add(new OrderLineDto
            {
                Id = cart.ServerLineId,
                ItemId = cart.ItemId,
                VariantId = ResolveVariantId(cart),
                Name = cart.Name,
                VariantName = cart.VariantName,
                Price = cart.Price,
                Qty = cart.Qty,
                Note = cart.Note ?? "",
                KitchenStatus = "held",
                LooseQty = cart.LooseQty,
                LooseUnit = cart.LooseUnit,
                LooseRate = cart.LooseRate,
            });
        }
        // If the new lines would total 0 or less while the old lines had value, the old lines are
        // kept.
        if (next.Sum(i => i.Price * i.Qty) <= 0 && currentSubtotal > 0)
        {
            current.Items = currentLines;
            return;
        }
        current.Items = next;
    }

    /// <summary>
    /// Every converted line starts as "held", whatever its previous kitchen status was.
    /// </summary>
    private static List<OrderLineDto> ToOrderLines(IEnumerable<CartLine> lines) =>
        lines.Select(l => new OrderLineDto
        {
            Id = l.ServerLineId,
            ItemId = l.ItemId,
            VariantId = ResolveVariantId(l),
            Name = l.Name,
            VariantName = l.VariantName,
            Price = l.Price,
            Qty = l.Qty,
            Note = l.Note,
            KitchenStatus = "held",
            LooseQty = l.LooseQty,
            LooseUnit = l.LooseUnit,
            LooseRate = l.LooseRate,
        }).ToList();

    /// <summary>
    /// An item with no variant id and no variant name gives just the item id. Otherwise the key has
    /// three parts, so item 12 with variant "3" named "Large" gives "12:3:Large".
    /// </summary>
    private static string CartKey(int itemId, string variantId, string variantName)
    {
        if (string.IsNullOrEmpty(variantId) && string.IsNullOrEmpty(variantName))
            return itemId.ToString();
        return $"{itemId}:{variantId}:{variantName}";
    }

    /// <summary>
    /// Resolves in three steps. A positive numeric VariantId is used first. Next comes a menu
    /// variant matched by its id text, ignoring case, or by Matches on the name, provided its id is
    /// a positive number. Last comes a SQLite lookup by item id and variant name.
    /// </summary>
    private static int? ResolveVariantId(CartLine line)
    {
        if (int.TryParse(line.VariantId, out var explicitId) && explicitId > 0)
            return explicitId;

        var menuItem = Current.Menu.FirstOrDefault(m => m.Id == line.ItemId);
        if (menuItem is not null)
        {
            var variant = menuItem.Variants.FirstOrDefault(v =>
                (!string.IsNullOrEmpty(line.VariantId) && v.Id.Equals(line.VariantId, StringComparison.OrdinalIgnoreCase))
                || v.Matches(line.VariantName));
            if (variant is not null && int.TryParse(variant.Id, out var resolved) && resolved > 0)
                return resolved;
        }

        return SqliteStore.Current.FindVariantId(line.ItemId, line.VariantName);
    }

    public void NoteCaptainSeen()
    {
        // Raises PresenceChanged at most once a second, measured in UTC. Calls within that second
        // are dropped, not delayed.
        if (DateTime.UtcNow - _lastPresenceRaise < TimeSpan.FromSeconds(1)) return;
        _lastPresenceRaise = DateTime.UtcNow;
        PostUi(() => PresenceChanged?.Invoke());
    }

    /// <summary>
    /// Each step swallows its own errors, so BumpSync still runs when the refresh fails and the
    /// caller never sees an exception.
    /// </summary>
    public async Task EnsureLiveMenuForCaptainsAsync()
    {
        try
        {
            await RefreshAsync(false, false).ConfigureAwait(false);
        }
        catch
        {
        }
        try
        {
            SqliteStore.Current.BumpSync();
        }
        catch
        {
        }
    }

    /// <summary>True when online, not in private mode and not working offline.</summary>
    private bool ServerOrders => IsOnline && !PrivateMode && !WorkingOffline;

    private void PromptOfflineOnce()
    {
        // No prompt is shown when the store is already working offline, is in private mode or is
        // online.
        if (WorkingOffline || PrivateMode || IsOnline) return;
        // Only one prompt at a time.
        if (Interlocked.Exchange(ref _offlinePrompted, 1) == 1) return;
        // Choosing offline leaves the flag set at 1, so no further prompt appears. Choosing retry
        // clears the flag and starts a refresh that is not awaited.
        if (ShowOfflineDialog()) WorkingOffline = true;
        else
        {
            // Re-arm so the prompt can show again, and retry.
            Interlocked.Exchange(ref _offlinePrompted, 0);
            _ = RefreshAsync(false, false);
        }
    }

    /// <summary>
    /// Returns true only when the keep-offline button is clicked. Retry, Esc (through IsCancel) and
    /// closing the window all return false. Enter presses keep-offline, because that button is
    /// IsDefault.
    /// </summary>
    private static bool ShowOfflineDialog()
    {
        var keep = false;
        var dialog = new System.Windows.Window
        {
            Title = Loc.T("connect_internet"),
            Width = 460,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStyle = System.Windows.WindowStyle.ToolWindow,
            Topmost = true,
        };
        var body = new System.Windows.Controls.TextBlock
        {
            Text = Loc.T("connect_internet_body"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(20, 18, 20, 8),
            FontSize = 15,
        };
        var keepOffline = new System.Windows.Controls.Button
        {
            Content = Loc.T("keep_working_offline"),
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            MinWidth = 180,
            MinHeight = 36,
            IsDefault = true,
        };
        var retry = new System.Windows.Controls.Button
        {
            Content = Loc.T("retry_connection"),
            MinWidth = 120,
            MinHeight = 36,
            IsCancel = true,
        };
        keepOffline.Click += (_, _) => { keep = true; dialog.DialogResult = true; };
        retry.Click += (_, _) => dialog.DialogResult = false;
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(20, 8, 20, 18),
        };
        row.Children.Add(keepOffline);
        row.Children.Add(retry);
        dialog.Content = new System.Windows.Controls.StackPanel { Children = { body, row } };
        // Blocks the calling thread until the dialog closes. The result comes from the local keep
        // flag, not from DialogResult.
        dialog.ShowDialog();
        return keep;
    }
}
