/*
 * Keeps the store's online flag and change notifications, wraps SQLite calls for quick discounts
 * and KOT printers, and maintains the list of invoice profiles. KOT printer saves and deletes go
 * to SQLite first. When online and not LocalOnly they then call the settings API; otherwise, or
 * when that call throws ApiException, they enqueue the request and mark the store offline. Invoice
 * profiles live in _invoices and are stored as JSON under the "invoice_profiles" key.
 * EnsureDefaultInvoice runs after loading and saving and before every lookup, and keeps one main
 * billing profile first, then the KOT default, then the pickup default. Switching back online
 * resets the offline prompt flag and requests an invoice cloud push.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Returns early when the state is unchanged, so repeated reports of the same state raise no
    /// change event and neither re-prompt nor re-announce.
    /// </summary>
    private void SetOnline(bool value)
    {
        if (IsOnline == value) return;
        IsOnline = value;
        RaiseChangedSoon();
        if (value)
        {
            WorkingOffline = false;
            // Resetting the prompt flag to 0 lets PromptOfflineOnce ask again on the next outage.
            Interlocked.Exchange(ref _offlinePrompted, 0);
            RequestInvoiceCloudPush();
            if (!PrivateMode) AnnounceOnline();
        }
        else
        {
            // One prompt per outage — the reconnect poll must not re-ask.
            if (!PrivateMode) OnUi(PromptOfflineOnce);
        }
    }

    private void AnnounceOnline()
    {
        try
        {
            // Any exception from publishing is swallowed. PushPrivateModeAsync below still runs
            // either way.
            RelayClient.Current.PublishEvent(
                "mode.online",
                new
                {
                    switchToMain = true,
                    interrupted = false,
                });
        }
        catch
        {
            // Best effort; a failed notice must not affect ordinary online
            // cashier work.
        }
        // Not awaited, so going online never waits on this push.
        _ = PushPrivateModeAsync();
    }

    // ===== change log ==========================================================

    private void RaiseChanged()
    {
        // Handlers are invoked one by one from a snapshot of the invocation list. A handler that
        // throws is noted through AppGuard, and the handlers after it still run.
        var handlers = Changed?.GetInvocationList();
        if (handlers is null) return;
        foreach (var handler in handlers)
        {
            try { ((Action)handler)(); }
            catch (Exception ex) { AppGuard.Note(ex); }
        }
    }

    /// <summary>
    /// Raises Changed at once on the calling thread, with no coalescing.
    /// </summary>
    public void RefreshOpenOrders() => RaiseChanged();

    private void RaiseChangedSoon()
    {
        var app = System.Windows.Application.Current;
        // Runs the handlers inline on the UI thread, or when there is no WPF application or
        // dispatcher.
        if (app?.Dispatcher is null || app.Dispatcher.CheckAccess())
        {
            RaiseChanged();
            return;
        }
        // Coalesces calls made off the UI thread. For example, three calls before the dispatcher
        // runs produce one BeginInvoke, because only the first finds _changeSoon at 0.
        if (Interlocked.Exchange(ref _changeSoon, 1) == 1) return;
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DeliverChangedSoon));
    }

    private void DeliverChangedSoon()
    {
        // The flag is cleared before the handlers run, so a change raised while they run queues a
        // fresh delivery instead of being dropped.
        Interlocked.Exchange(ref _changeSoon, 0);
        RaiseChanged();
    }

    // ===== quick discounts =======================================================

    public List<DiscountModel> ListDiscounts() => SqliteStore.Current.LoadDiscounts();
    public DiscountModel? FindDiscount(int id) => SqliteStore.Current.FindDiscount(id);
    public DiscountModel? FindDiscountByCoupon(string coupon) =>
        SqliteStore.Current.FindDiscountByCoupon(coupon);
    public DiscountModel? EnabledDiscount() => SqliteStore.Current.EnabledDiscount();

    // Returns an error message, or null when saved.
    public string? SaveDiscount(DiscountModel row)
    {
        // A null name becomes empty. A name of only spaces fails with the localized "name"
        // message, and nothing is saved.
        var name = (row.Name ?? "").Trim();
        if (name.Length == 0) return Loc.T("name");
        // Coupons are compared and stored trimmed and upper-cased, so " save10 " is checked and
        // saved as "SAVE10". An empty coupon skips the uniqueness check, so any number of
        // discounts may have no coupon.
        var coupon = (row.Coupon ?? "").Trim().ToUpperInvariant();
        if (coupon.Length > 0)
        {
            var other = SqliteStore.Current.FindDiscountByCoupon(coupon);
            // Finding this row's own Id is allowed, so an edit can keep its coupon.
            if (other is not null && other.Id != row.Id) return Loc.T("coupon_taken");
        }
        // The trimmed values are written back only after validation, so a rejected row keeps the
        // caller's text.
        row.Name = name;
        row.Coupon = coupon;
        SqliteStore.Current.SaveDiscount(row);
        return null;
    }

    public void DeleteDiscount(int id) => SqliteStore.Current.DeleteDiscount(id);
    public void SetDiscountEnabled(int id, bool on) =>
        SqliteStore.Current.SetDiscountEnabled(id, on);
    public void SetDiscountOnCaptain(int id, bool on) =>
        SqliteStore.Current.SetDiscountOnCaptain(id, on);

    // What a captain badge shows: the offers switched on for captains.
    public object ListCaptainOffers() => new
    {
        offers = SqliteStore.Current.LoadDiscounts()
            .Where(row => row.CaptainOn)
            .Select(row => new
            {
                id = row.Id,
                name = row.Name,
                kind = row.Kind,
                value = row.Value,
                instagramOn = row.InstagramOn,
            })
            .ToList(),
    };

    // ===== KOT printers =========================================================

    public List<KotPrinterDto> ListKotPrinters() => SqliteStore.Current.LoadKotPrinters();
    public KotPrinterDto? FindKotPrinter(int id) => SqliteStore.Current.FindKotPrinter(id);

    // Saves one printer, local-first: the SQLite write is the truth and the cloud
    // call only mirrors it. The returned server record is stored back onto the row
    // while keeping the printer's real name, so ids stay server-minted. Returns an
    // error message for a prompt, or null.
    public async Task<string?> SaveKotPrinterAsync(KotPrinterDto row)
    {
        var name = (row.Name ?? "").Trim();
        if (name.Length == 0) return Loc.T("kot_printer_name");
        // An Id above zero counts as an existing printer. This choice between update/PATCH and
        // create/POST is fixed before the local save.
        var existed = row.Id > 0;
        row.Name = name;
        row.PrinterName = (row.PrinterName ?? "").Trim();
        // The row returned by SQLite is used from here on; its Id goes into the PATCH path and
        // into retargeting.
        var saved = SqliteStore.Current.SaveKotPrinter(row);
        var body = new { name = saved.Name, printerName = saved.PrinterName };
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                KotPrinterListResponse res;
                if (existed)
                {
                    // A 404 on update means the server has no such printer, so it is created
                    // instead.
                    try { res = await SettingsBridge.UpdateKotPrinterAsync(saved.Id, body).ConfigureAwait(false); }
                    catch (ApiException ex) when (ex.Status == 404)
                    {
                        res = await SettingsBridge.CreateKotPrinterAsync(body).ConfigureAwait(false);
                    }
                }
                else
                {
                    res = await SettingsBridge.CreateKotPrinterAsync(body).ConfigureAwait(false);
                }
                KeepSavedKotPrinter(saved, res.KotPrinter);
            }
            else if (existed)
            {
                Enqueue("PATCH", $"/settings/kot-printers/{saved.Id}", body);
            }
            else
            {
                Enqueue("POST", "/settings/kot-printers", body);
            }
        }
        catch (ApiException)
        {
            // Any API failure marks the store offline and queues the same request. The method
            // still returns null, because the local save already stands.
            SetOnline(false);
            if (existed) Enqueue("PATCH", $"/settings/kot-printers/{saved.Id}", body);
            else Enqueue("POST", "/settings/kot-printers", body);
        }
        return null;
    }

    // Adopts the server's row for server-minted ids while keeping the cashier's
    // printer name, and the local name when the server sent none. The local row
    // is retargeted to the new server id.
    private static void KeepSavedKotPrinter(KotPrinterDto saved, KotPrinterDto? serverRow)
    {
        // A missing server row, or one without a positive id, leaves the local row and its Id
        // untouched.
        if (serverRow is null || serverRow.Id <= 0) return;
        if (!string.IsNullOrWhiteSpace(saved.PrinterName))
            serverRow.PrinterName = saved.PrinterName;
        if (string.IsNullOrWhiteSpace(serverRow.Name))
            serverRow.Name = saved.Name;
        // Retargeting uses the old local Id, so saved.Id is changed only afterwards.
        SqliteStore.Current.RetargetKotPrinter(saved.Id, serverRow);
        saved.Id = serverRow.Id;
    }

    // Removes one printer, local-first, and frees every category it was assigned
    // to. The DELETE is queued so an outage cannot leave Neon believing the
    // printer still exists.
    public async Task DeleteKotPrinterAsync(int id)
    {
        // Id 0 is the value categories use for "no printer", so there is nothing to delete.
        if (id == 0) return;
        // Categories are unassigned before the row is removed, and PersistMenu saves that change,
        // so no category points at a missing printer.
        foreach (var category in Categories.Where(c => c.KotPrinterId == id)) category.KotPrinterId = 0;
        SqliteStore.Current.DeleteKotPrinter(id);
        PersistMenu();
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await SettingsBridge.DeleteKotPrinterAsync(id).ConfigureAwait(false);
            }
            else
            {
                Enqueue("DELETE", $"/settings/kot-printers/{id}", new { });
            }
        }
        catch (ApiException)
        {
            // Same fallback as in saving: go offline and queue the DELETE.
            SetOnline(false);
            Enqueue("DELETE", $"/settings/kot-printers/{id}", new { });
        }
    }

    /// <summary>
    /// Runs synchronously. Dispatcher.Invoke blocks the caller until the action finishes on the UI
    /// thread, and with no dispatcher the action runs inline.
    /// </summary>
    private static void OnUi(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app?.Dispatcher is null || app.Dispatcher.CheckAccess()) action();
        else app.Dispatcher.Invoke(action);
    }

    // Posted so the caller's layout pass finishes before the modal takes focus.
    private static void PostUi(Action action)
    {
        var app = System.Windows.Application.Current;
        // With no dispatcher the action runs at once on the caller's thread.
        if (app?.Dispatcher is null) action();
        else app.Dispatcher.BeginInvoke(action);
    }

    // ===== invoice profiles =====================================================

    public IReadOnlyList<InvoiceProfile> InvoiceProfiles => _invoices;

    /// <summary>
    /// Rebuilds _invoices from the stored JSON. An empty or blank entry yields just the generated
    /// defaults, and a parse error clears the list before the defaults are rebuilt.
    /// </summary>
    public void LoadInvoiceProfiles()
    {
        _invoices = [];
        string json = SqliteStore.Current.GetKv("invoice_profiles");
        if (string.IsNullOrWhiteSpace(json))
        {
            EnsureDefaultInvoice();
            return;
        }
        try
        {
            var loaded = System.Text.Json.JsonSerializer.Deserialize<List<InvoiceProfile>>(json, Json);
            if (loaded is null) return;
            // Profiles with a blank Id are dropped before cleaning, and each kept entry passes
            // through CloneInvoice.
            _invoices = loaded
                .Where(p => !string.IsNullOrWhiteSpace(p.Id))
                .Select(CloneInvoice)
                .ToList();
            foreach (var profile in _invoices)
            {
                profile.Screens = CleanScreens(profile.Screens);
                profile.NormalizePoints();
            }
        }
        catch { _invoices = []; }
        EnsureDefaultInvoice();
    }

    /// <summary>
    /// Replaces the whole profile list. Entries with a blank Id are discarded and the rest are
    /// normalized, then the defaults are re-enforced, the list is saved, unused invoice files are
    /// deleted and a cloud push is requested, in that order.
    /// </summary>
    public void SaveInvoiceProfiles(IEnumerable<InvoiceProfile> profiles)
    {
        var replacement = profiles
            .Select(CloneInvoice)
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .ToList();
        foreach (var profile in replacement)
        {
            profile.Name = profile.Name.Trim();
            profile.Title = profile.Title.Trim();
            profile.Subtitle = profile.Subtitle.Trim();
            profile.Phone = (profile.Phone ?? "").Trim();
            // Line endings are unified to \n and leading or trailing blank lines are trimmed. For
            // example, "Thanks\r\nVisit\r" becomes "Thanks\nVisit".
            profile.FooterNote = (profile.FooterNote ?? "")
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim('\n');
            profile.NormalizePoints();
            // Only the file name is kept, so a path such as C:\pics\logo.png is stored as
            // logo.png.
            profile.LogoFile = Path.GetFileName(profile.LogoFile ?? "");
            profile.Screens = CleanScreens(profile.Screens);
            // A blank name is filled by role, e.g. a profile flagged IsKotDefault gets the KOT
            // default name.
            if (string.IsNullOrWhiteSpace(profile.Name)) profile.Name = ProfileFallbackName(profile);
        }
        _invoices = replacement;
        EnsureDefaultInvoice();
        PersistInvoices();
        // Runs after _invoices holds the new list, so files still referenced by the kept profiles
        // are not deleted.
        InvoiceFiles.DeleteUnreferenced(_invoices);
        RequestInvoiceCloudPush();
    }

    public InvoiceProfile DefaultInvoice
    {
        get
        {
            EnsureDefaultInvoice();
            // EnsureDefaultInvoice sets IsDefault on the main profile just before this, so First
            // has a match.
            return _invoices.First(p => p.IsDefault);
        }
    }

    public InvoiceProfile InvoiceForOrder(OrderDto order) =>
        InvoiceForScreen(InvoiceScreens.ForOrder(order.Type));

    /// <summary>
    /// "kot" takes the KOT default, or else any profile listing "kot"; this may return null.
    /// "pickup" and "delivery" use the counter choice, or else the main invoice. Any other screen
    /// takes the first profile listing it, or else the main invoice.
    /// </summary>
    public InvoiceProfile? InvoiceForScreen(string screen)
    {
        EnsureDefaultInvoice();
        if (screen == "kot")
        {
            return _invoices.FirstOrDefault(p => p.IsKotDefault)
                ?? _invoices.FirstOrDefault(p => HasScreen(p, "kot"));
        }
        if (screen == "pickup" || screen == "delivery")
            // A shop chosen at the counter wins; it falls back to the main invoice.
            return ChosenServiceInvoice(screen) ?? _invoices.FirstOrDefault(p => p.IsDefault);
        var exact = _invoices.FirstOrDefault(p => HasScreen(p, screen));
        return exact ?? _invoices.FirstOrDefault(p => p.IsDefault);
    }

    /// <summary>
    /// Picks the main profile in this order: one flagged IsDefault, then one listing "billing",
    /// then any profile. KOT and pickup defaults are excluded at each step. If none is found, a new
    /// "default" profile with the billing screen is created.
    /// </summary>
    private void EnsureDefaultInvoice()
    {
        var main = _invoices.FirstOrDefault(p => p.IsDefault
            && !p.IsKotDefault && !p.IsPickupDefault);
        main ??= _invoices.FirstOrDefault(p =>
            !p.IsKotDefault && !p.IsPickupDefault && HasScreen(p, "billing"))
            ?? _invoices.FirstOrDefault(p => !p.IsKotDefault && !p.IsPickupDefault);
        bool changed = false;
        if (main is null)
        {
            main = new InvoiceProfile
            {
                Id = "default",
                Name = Loc.T("invoice_default_name"),
                IsDefault = true,
                Screens = ["billing"],
            };
            _invoices.Insert(0, main);
            changed = true;
        }
        if (!main.IsDefault) { main.IsDefault = true; changed = true; }
        if (main.IsKotDefault) { main.IsKotDefault = false; changed = true; }
        if (main.IsPickupDefault) { main.IsPickupDefault = false; changed = true; }
        if (string.IsNullOrWhiteSpace(main.Name))
        {
            main.Name = Loc.T("invoice_default_name");
            changed = true;
        }
        if (!HasScreen(main, "billing"))
        {
            main.Screens.Insert(0, "billing");
            changed = true;
        }

        // "billing" is removed from every other profile, so only the main profile serves billing
        // and no other profile keeps IsDefault.
        foreach (var profile in _invoices)
        {
            if (profile == main) continue;
            if (profile.IsDefault) { profile.IsDefault = false; changed = true; }
            int count = profile.Screens.Count;
            profile.Screens = profile.Screens
                .Where(s => !string.Equals(s, "billing", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (profile.Screens.Count != count) changed = true;
        }

        // The main invoice always leads the list.
        if (_invoices.Count > 0 && _invoices[0] != main)
        {
            _invoices.Remove(main);
            _invoices.Insert(0, main);
            changed = true;
        }
        // These run after the main profile is placed at index 0, because both position their
        // profile relative to it.
        EnsureDefaultKot(ref changed);
        EnsureDefaultPickup(ref changed);
        // The list is written only when something was corrected, so the repeated calls from
        // lookups do not write each time.
        if (changed) PersistInvoices();
    }

    private void EnsureDefaultKot(ref bool changed)
    {
        // Prefers a profile already flagged IsKotDefault; otherwise one whose Id is "default-kot",
        // compared case-insensitively.
        var kot = _invoices.FirstOrDefault(p => p.IsKotDefault)
            ?? _invoices.FirstOrDefault(p => string.Equals(p.Id, "default-kot", StringComparison.OrdinalIgnoreCase));
        if (kot is null)
        {
            // A new KOT default copies logo, title, subtitle and terms from the first non-main
            // profile listing "kot", if there is one.
            var fallback = _invoices.FirstOrDefault(p => !p.IsDefault && HasScreen(p, "kot"));
            kot = new InvoiceProfile
            {
                Id = "default-kot",
                Name = Loc.T("invoice_kot_default_name"),
                IsKotDefault = true,
                LogoFile = fallback?.LogoFile ?? "",
                Title = fallback?.Title ?? "",
                Subtitle = fallback?.Subtitle ?? "",
                Terms = fallback?.Terms ?? "",
                TermPoints = fallback?.TermPoints?.ToList() ?? [],
                Screens = ["kot"],
            };
            kot.NormalizePoints();
            _invoices.Add(kot);
            changed = true;
        }
        if (!kot.IsKotDefault) { kot.IsKotDefault = true; changed = true; }
        if (kot.IsDefault) { kot.IsDefault = false; changed = true; }
        if (kot.IsPickupDefault) { kot.IsPickupDefault = false; changed = true; }

        if (HasScreen(kot, "billing"))
        {
            kot.Screens = kot.Screens
                .Where(s => !string.Equals(s, "billing", StringComparison.OrdinalIgnoreCase))
                .ToList();
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(kot.Name))
        {
            kot.Name = Loc.T("invoice_kot_default_name");
            changed = true;
        }

        if (!HasScreen(kot, "kot"))
        {
            kot.Screens.Add("kot");
            changed = true;
        }

        // "kot" is stripped from every other profile and their KOT flags are cleared, so
        // InvoiceForScreen("kot") resolves to this profile alone.
        foreach (var profile in _invoices)
        {
            if (profile == kot) continue;
            if (profile.IsKotDefault)
            {
                profile.IsKotDefault = false;
                changed = true;
            }
            int count = profile.Screens.Count;
            profile.Screens = profile.Screens
                .Where(s => !string.Equals(s, "kot", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (profile.Screens.Count != count) changed = true;
        }

        // The KOT profile belongs right after the main one. For example, with the main profile at
        // index 0 the target is 1, and with no default first it is 0.
        int wanted = _invoices.Count > 0 && _invoices[0].IsDefault ? 1 : 0;
        if (_invoices.IndexOf(kot) != wanted)
        {
            _invoices.Remove(kot);
            // After the Remove the list is one shorter, so Math.Min keeps the insert index in
            // range.
            _invoices.Insert(Math.Min(wanted, _invoices.Count), kot);
            changed = true;
        }
    }

    // The collection-pickup invoice: its own layout ("pickup" screen). Terms
    // default empty, so a shop can use this layout without inventing terms.
    private void EnsureDefaultPickup(ref bool changed)
    {
        var pickup = _invoices.FirstOrDefault(p => p.IsPickupDefault)
            ?? _invoices.FirstOrDefault(p => string.Equals(p.Id, "default-pickup", StringComparison.OrdinalIgnoreCase));
        if (pickup is null)
        {
            // A new pickup default copies branding from a non-main, non-KOT profile listing
            // "pickup". Blank terms are dropped, and stock terms are emptied.
            var fallback = _invoices.FirstOrDefault(p => !p.IsDefault && !p.IsKotDefault && HasScreen(p, "pickup"));
            var terms = fallback?.TermPoints?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? [];
            if (terms.Count == 0 || IsStockPickupTerms(terms)) terms = []; // a new invoice starts empty
            pickup = new InvoiceProfile
            {
                Id = "default-pickup",
                Name = Loc.T("invoice_pickup_default_name"),
                IsPickupDefault = true,
                LogoFile = fallback?.LogoFile ?? "",
                Title = fallback?.Title ?? "",
                Subtitle = fallback?.Subtitle ?? "",
                TermPoints = terms,
                Screens = ["pickup"],
            };
            pickup.NormalizePoints();
            _invoices.Add(pickup);
            changed = true;
        }
        if (!pickup.IsPickupDefault) { pickup.IsPickupDefault = true; changed = true; }
        if (pickup.IsDefault) { pickup.IsDefault = false; changed = true; }
        if (pickup.IsKotDefault) { pickup.IsKotDefault = false; changed = true; }

        // The pickup profile never serves "billing" or "kot"; those are removed
        // case-insensitively.
        var cleanedScreens = pickup.Screens
            .Where(s => !string.Equals(s, "billing", StringComparison.OrdinalIgnoreCase) && !string.Equals(s, "kot", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (cleanedScreens.Count != pickup.Screens.Count) { pickup.Screens = cleanedScreens; changed = true; }
        if (string.IsNullOrWhiteSpace(pickup.Name)) { pickup.Name = Loc.T("invoice_pickup_default_name"); changed = true; }
        if (!HasScreen(pickup, "pickup")) { pickup.Screens.Add("pickup"); changed = true; }
        // The old defaults carried placeholder promises the app could not
        // enforce; existing pickup invoices that still hold them start empty.
        if (IsStockPickupTerms(pickup.TermPoints))
        {
            pickup.TermPoints = [];
            pickup.Terms = "";
            pickup.NormalizePoints();
            changed = true;
        }

        foreach (var profile in _invoices)
        {
            if (profile != pickup && profile.IsPickupDefault) { profile.IsPickupDefault = false; changed = true; }
        }
        // Keep it after the main (and kot) invoice so the list stays sensible; the layout editor moves it freely.
        int wanted = _invoices.Count(p => p != pickup && (p.IsDefault || p.IsKotDefault));
        if (_invoices.IndexOf(pickup) != wanted)
        {
            _invoices.Remove(pickup);
            _invoices.Insert(Math.Min(wanted, _invoices.Count), pickup);
            changed = true;
        }
    }

    private static List<string> DefaultPickupTerms() =>
    [
        Loc.T("invoice_pickup_term_1"),
        Loc.T("invoice_pickup_term_2"),
        Loc.T("invoice_pickup_term_3"),
        Loc.T("invoice_pickup_term_4"),
    ];

    /// <summary>
    /// Stock terms are either the current localized four-line default or the fixed three-line
    /// English list.
    /// </summary>
    private static bool IsStockPickupTerms(IReadOnlyList<string>? points) =>
        IsPreviousPickupTerms(points) || SameTerms(points, DefaultPickupTerms());

    private static bool SameTerms(IReadOnlyList<string>? points, IReadOnlyList<string> expected)
    {
        // The counts must match exactly, and each line is compared trimmed on both sides and
        // case-insensitively.
        if (points is null || points.Count != expected.Count) return false;
        for (int i = 0; i < expected.Count; i++)
            if (!string.Equals(points[i].Trim(), expected[i].Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    private static bool IsPreviousPickupTerms(IReadOnlyList<string>? points)
    {
        string[] stock =
        [
            "Please collect your order when your token number is called.",
            "Please check the items before leaving the counter.",
            "Food once sold cannot be returned.",
        ];
        // Only the incoming lines are trimmed here; the stock lines are compared as written,
        // ignoring case.
        if (points is null || points.Count != stock.Length) return false;
        for (int i = 0; i < stock.Length; i++)
            if (!string.Equals(points[i].Trim(), stock[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Checks the KOT flag first, then pickup, then main, and falls back to the generic main name
    /// for any other profile.
    /// </summary>
    private static string ProfileFallbackName(InvoiceProfile profile) =>
        profile.IsKotDefault ? Loc.T("invoice_kot_default_name") : profile.IsPickupDefault ? Loc.T("invoice_pickup_default_name") : profile.IsDefault ? Loc.T("invoice_default_name") : Loc.T("invoice_main_name");

    /// <summary>
    /// Saves the whole _invoices list as JSON under the "invoice_profiles" key that
    /// LoadInvoiceProfiles reads.
    /// </summary>
    private void PersistInvoices() =>
        SqliteStore.Current.SetKv(
            "invoice_profiles",
            System.Text.Json.JsonSerializer.Serialize(_invoices, Json));
}
