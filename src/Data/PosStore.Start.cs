using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>Start, refresh from the local store and the cloud, and the state they share.</summary>
public sealed partial class PosStore
{
    /// <summary>Anything the screens show changed (orders, tables, settings).</summary>
    public event Action? Changed;
    /// <summary>The menu's categories or cards changed in place.</summary>
    public event Action? MenuPatched;
    /// <summary>A captain device was seen or the staff list changed.</summary>
    public event Action? PresenceChanged;
    public event Action? StockChanged;

    /// <summary>The cloud answered the last sync.</summary>
    public bool IsOnline { get; private set; }

    /// <summary>The cashier chose to keep billing while the cloud is away; cleared once it is back.</summary>
    public bool WorkingOffline { get; private set; }

    /// <summary>
    /// When set, menu, stock and staff edits go to the cloud first and wait for it; otherwise they
    /// are saved here and queued for the drain loop.
    /// </summary>
    private bool WaitForCloud { get; set; }

    // Counters and flags shared with background work; changed only through ++/-- on the UI thread
    // or through Interlocked.
    private int _applyingLayout;
    private int _peerApply;
    private int _offlinePrompted;
    private int _changeSoon;
    private int _invoicePush;
    private int _invoicePushAgain;
    private int _syncPause;
    private CancellationTokenSource? _outboxCts;
    private int _sentCatalogRev;
    private bool _sentDirectView;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>Opens the store, loads what the screens show and starts the drain loop.</summary>
    public void Initialize()
    {
        SqliteStore.Current.Initialize();
        LoadLocalState(seedIfEmpty: true);
        LoadRoll();
        StartOutboxLoop();
    }

    /// <summary>Re-renders the language-sensitive names after the UI language changed.</summary>
    public void ApplyUiLanguage()
    {
        OnUi(() =>
        {
            if (Categories.Count > 0 && Categories[0].Id == "all") Categories[0].Name = Loc.T("all_items");
            foreach (var category in Categories) category.RefreshLang();
            foreach (var item in Menu) item.RefreshLang();
            MenuPatched?.Invoke();
            RaiseChanged();
        });
    }

    /// <summary>The restaurant code this till works for: the claimed one, else the stored one.</summary>
    public string ResolvedOutletCode()
    {
        var claimed = (SqliteStore.Current.ActiveOutletCode ?? "").Trim();
        return claimed.Length > 0 ? claimed : (SqliteStore.Current.GetKv("outlet_code") ?? "").Trim();
    }

    /// <summary>LAN and captain order actions need a restaurant on this till.</summary>
    private static void RequireClaimedRestaurant()
    {
        if (!SqliteStore.Current.HasClaimedRestaurant)
            throw new InvalidOperationException("Open the restaurant on this POS first.");
    }

    /// <summary>
    /// Brings the screens up to date: from the cloud when it can be reached (then from the store
    /// the download filled), else from the local store alone.
    /// </summary>
    /// <param name="full">A cloud menu may replace the local one even when it is empty.</param>
    /// <param name="force">The cloud's data replaces the local copy after the queue is sent.</param>
    /// <param name="notifyNewOrders">Kept for the refresh button; new orders are announced by their ingest.</param>
    /// <param name="includeCloud">False reloads only from the local store.</param>
    /// <param name="quietSync">Kept for the online-channel switch; the refresh is quiet either way.</param>
    /// <param name="silent">False: a cloud that could not be reached is reported to the caller.</param>
    /// <param name="immediate">Waits for a running refresh instead of leaving the work to it.</param>
    public async Task RefreshAsync(bool full = true, bool force = false, bool notifyNewOrders = true,
        bool includeCloud = true, bool quietSync = false, bool silent = true, bool immediate = false)
    {
        if (!await _refreshGate.WaitAsync(immediate ? Timeout.Infinite : 0).ConfigureAwait(false)) return;
        try
        {
            var cloud = includeCloud && CloudSyncEnabled && SqliteStore.Current.HasClaimedRestaurant;
            if (!cloud)
            {
                OnUi(ReloadFromLocalDb);
                return;
            }
            await AfterAuthAsync(replaceFromCloud: force, replaceMenuWhenEmpty: full).ConfigureAwait(false);
            if (!silent && !IsOnline) throw new ApiException(Loc.T("offline"), 0);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Downloads the restaurant's floor, menu, stock, staff and open orders into the local store;
    /// the caller shows them afterwards (ReloadFromLocalDb).
    /// </summary>
    private async Task DownloadCloudIntoPosAsync(bool replaceMenuWhenEmpty, bool replaceFromCloud, bool claimFloors)
    {
        var store = SqliteStore.Current;
        var tables = await TablesBridge.ListAsync().ConfigureAwait(false);
        // A claim takes the cloud's floor as it is; a refresh keeps the seats of bills open here.
        if (claimFloors) store.SaveTables(tables);
        else store.SaveTablesPreservingOpenOrders(tables);

        await DownloadCloudMenuAsync(replaceMenuWhenEmpty).ConfigureAwait(false);

        var stock = await StockBridge.ListAsync().ConfigureAwait(false);
        store.MergeStock(stock.Items, stock.Categories);
        var staff = await EmployeesBridge.ListAsync().ConfigureAwait(false);
        store.SaveEmployees(staff.Employees, replace: replaceFromCloud);

        // Open orders are kept only where the cloud's copy is further along than the local one.
        var live = await OrdersBridge.LiveAsync().ConfigureAwait(false);
        foreach (var order in live.Orders) store.SaveOrderIfStronger(order);
    }

    /// <summary>Downloads the menu into the local store; an empty one replaces it only when asked.</summary>
    private async Task DownloadCloudMenuAsync(bool replaceWhenEmpty = false)
    {
        var menu = await MenuBridge.CatalogAsync(admin: true).ConfigureAwait(false);
        if (menu.Items.Count == 0 && !replaceWhenEmpty && SqliteStore.Current.HasMenu()) return;
        SqliteStore.Current.SaveMenu(menu);
    }

    /// <summary>Asks the drain loop to poll the cloud's inboxes on its next pass.</summary>
    private void RequestPoll() => _lastOnlinePoll = DateTime.MinValue;

    /// <summary>
    /// Pays the bill on the cloud. A bill the cloud does not know by this id is looked up as the
    /// table's open order; false means it was not paid there, so it is paid here and queued.
    /// </summary>
    private async Task<bool> TryPayCloudAsync(int orderId, int tableId, int tableNo, PayPayload payload)
    {
        if (orderId <= 0) return false;
        try
        {
            var res = await OrdersBridge.PayAsync(orderId, payload).ConfigureAwait(false);
            return res?.Order is not null;
        }
        catch (ApiException ex) when (ex.Status == 404 && (tableId > 0 || tableNo > 0))
        {
            var open = await OrdersBridge.OpenAsync(tableId, tableNo).ConfigureAwait(false);
            if (open.Order is not { Id: > 0 } order || order.Status is "paid" or "cancelled") return false;
            var res = await OrdersBridge.PayAsync(order.Id, payload).ConfigureAwait(false);
            return res?.Order is not null;
        }
    }

    private void LoadSections() => ApplyTables(SqliteStore.Current.LoadTables());
    private void LoadMenu() => ApplyMenu(SqliteStore.Current.LoadMenu());
    private void LoadStock() => ApplyStock(SqliteStore.Current.LoadStock());
    private void LoadEmployees() => ApplyEmployees(SqliteStore.Current.LoadEmployees());
    private void LoadHistory() => ApplyHistory(SqliteStore.Current.LoadHistory());

    private void LoadPrintSettings()
    {
        ApplySettings(SqliteStore.Current.LoadSettings());
        LoadRoll();
    }

    /// <summary>A name in one language from a names map.</summary>
    private static string? Str(Dictionary<string, string>? names, string lang) =>
        names != null && names.TryGetValue(lang, out var text) && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>The same menu as <see cref="SameMenu(MenuCategory, int, string?)"/> decides it, for a menu group.</summary>
    public static bool SameMenu(MenuGroupDto group, int menuId, string? menuName)
    {
        if (menuId > 0 && group.Id > 0) return group.Id == menuId;
        return string.Equals((group.Name ?? "").Trim(), (menuName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
