/*
 * Manages which restaurant the shared PosStore instance works on and who is signed in to it. It
 * reads outlet details from server JSON, connects a restaurant code through the server, and
 * handles owner, biller and staff logins and logout. All of these work on shared state:
 * AppSettings, the ApiClient token, the SqliteStore dataset selected with UseRestaurant, and the
 * in-memory observable collections. Cloud sync is paused around restaurant switches, and the
 * dataset is selected before ReloadWorkspace rebuilds the collections from it. After a reload,
 * open orders are put back on their seats, and table labels gain section letters when there is
 * more than one section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Looks for "outlet" at the top level and then under "data.outlet". Missing fields give "" and
    /// Id 0. For example, {"data":{"outlet":{"id":"42","private_mode":1}}} gives Id 42 and
    /// PrivateMode true, because JsonText turns the number 1 into "1".
    /// </summary>
    static OutletDto ReadOutlet(JsonElement root)
    {
        JsonElement detail = Child(root, "outlet");
        if (detail.ValueKind != JsonValueKind.Object) detail = Child(Child(root, "data"), "outlet");
        var tokenMode = JsonText(detail, "private_mode");
        var bill = JsonText(detail, "bill_edit");
        return new OutletDto
        {
            Id = int.TryParse(JsonText(detail, "id"), out var id) ? id : 0,
            Code = JsonText(detail, "code"),
            Name = JsonText(detail, "name"),
            Phone = JsonText(detail, "phone"),
            AccessMode = JsonText(detail, "access_mode"),
            PrivateMode = tokenMode == "1" || tokenMode == "true",
            BillEdit = bill == "1" || bill == "true",
            Cuisine = JsonText(detail, "cuisine")
        };
    }

    /// <summary>
    /// Matches property names without regard to case, and the first match wins. A non-object node
    /// or a missing name returns default (Undefined), so nested calls on absent nodes simply yield
    /// Undefined instead of throwing.
    /// </summary>
    static JsonElement Child(JsonElement node, string name)
    {
        if (node.ValueKind != JsonValueKind.Object) return default;
        foreach (var item in node.EnumerateObject())
            if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return item.Value;
        return default;
    }

    /// <summary>
    /// Strings come back trimmed, numbers as their raw text ("1.50" stays "1.50"), and booleans as
    /// "true" or "false". Null, objects, arrays and missing values all give "".
    /// </summary>
    static string JsonText(JsonElement node, string name)
    {
        var value = Child(node, name);
        return value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim()
            : value.ValueKind == JsonValueKind.Number ? value.GetRawText().Trim()
            : value.ValueKind == JsonValueKind.True ? "true"
            : value.ValueKind == JsonValueKind.False ? "false" : "";
    }

    /// <summary>Biller session for this restaurant.</summary>
    public void SwitchToBiller(string username, string password, string? pin = null)
    {
        // A null result means no local operator matched these credentials.
        var operatorAccount = SqliteStore.Current.MatchOperator(username, password);
        if (operatorAccount == null)
            throw new ApiException(Loc.T("login_failed"), 0);

        // The operator must belong to the restaurant that is already open. The comparison ignores
        // case, and an unresolved code becomes "".
        var claimed = (ResolvedOutletCode() ?? "").Trim();
        if (!string.Equals(operatorAccount.Value.OutletCode, claimed, StringComparison.OrdinalIgnoreCase))
            throw new ApiException(Loc.T("biller_wrong_restaurant"), 0);

        if (operatorAccount.Value.NeedsPin)
        {
            // Non-digits are stripped before counting, so "12-34" is checked as 1234. "123" fails
            // as a missing PIN rather than a wrong one.
            var digits = new string((pin ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length != 4)
                throw new ApiException(Loc.T("user_pin_required"), 0);
            if (!SqliteStore.Current.CheckOperatorPin(operatorAccount.Value.Code, digits))
                throw new ApiException(Loc.T("start_pin_bad"), 0);
        }

        // The session is written only after every check has passed. In this file, each session
        // change is followed by PosAccess.Load.
        SqliteStore.Current.SetOperatorSession("user", operatorAccount.Value.Code);
        PosAccess.Load();
    }

    /// <summary>End user session and show the owner restaurant chooser again.</summary>
    public void ReturnToOwner()
    {
        // The owner session uses the "admin" role with an empty operator code.
        SqliteStore.Current.SetOperatorSession("admin", "");
        PosAccess.Load();
    }

    public async Task ClaimRestaurantAsync(string code, string? pin = null)
    {
        // The code is normalised to trimmed uppercase and must be 3 to 16 characters. For example,
        // " abc1 " becomes "ABC1" and passes, while "ab" is rejected.
        var outlet = (code ?? "").Trim().ToUpperInvariant();
        if (outlet.Length < 3 || outlet.Length > 16)
            throw new ApiException("Enter the restaurant code from Evvovik admin.", 0);
        // Captured before the connect step changes the active dataset, so the remembered file can
        // be reopened against the restaurant that results.
        var remembered = SqliteStore.Current.RememberedDataFile();
        // A failed connect throws from here after rolling back, so none of the reload or session
        // steps below run.
        await ConnectAndApplyAsync(outlet, pin).ConfigureAwait(false);
        ReloadWorkspace(seedIfEmpty: false);
        await RefreshAsync(silent: false, immediate: true).ConfigureAwait(false);
        ReopenRememberedDatabase(remembered, ResolvedOutletCode());
        SqliteStore.Current.SetOperatorSession("admin", "");
        PosAccess.Load();
    }

    /// <summary>Open a restaurant using any staff login.</summary>
    public void LoginOperator(string username, string password, string? pin = null)
    {
        // Unlike SwitchToBiller, there is no check against the currently open restaurant; the
        // operator's own outlet becomes the active one.
        var operatorAccount = SqliteStore.Current.MatchOperator(username, password);
        if (operatorAccount == null)
            throw new ApiException(Loc.T("login_failed"), 0);

        if (operatorAccount.Value.NeedsPin)
        {
            var digits = new string((pin ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length != 4)
                throw new ApiException(Loc.T("user_pin_required"), 0);
            if (!SqliteStore.Current.CheckOperatorPin(operatorAccount.Value.Code, digits))
                throw new ApiException(Loc.T("start_pin_bad"), 0);
        }

        var remembered = SqliteStore.Current.RememberedDataFile();
        // The dataset is selected before the reload so the collections are filled from this
        // operator's outlet.
        SqliteStore.Current.UseRestaurant(operatorAccount.Value.OutletCode);
        ReloadWorkspace(seedIfEmpty: false);
        ReopenRememberedDatabase(remembered, operatorAccount.Value.OutletCode);
        SqliteStore.Current.SetOperatorSession("user", operatorAccount.Value.Code);
        PosAccess.Load();
    }

    /// <summary>Owner leave restaurant, or biller leave their outlet.</summary>
    public async Task LogoutRestaurantAsync()
    {
        try
        {
            // The outbox is drained only while sync is on and a restaurant is claimed. Any failure
            // is swallowed so the logout still completes.
            if (CloudSyncEnabled && SqliteStore.Current.HasClaimedRestaurant)
                await DrainOutboxAsync().ConfigureAwait(false);
        }
        catch { }
        // Sync stays paused while the restaurant is parked. The finally block resumes it even if
        // parking throws.
        PauseCloudSync();
        // Passing "" leaves LaunchHint empty, because ParkCurrentRestaurant substitutes its
        // default message only for null.
        try { ParkCurrentRestaurant(""); }
        finally { ResumeCloudSync(); }
    }

    async Task ConnectAndApplyAsync(string code, string? pin = null)
    {
        var previous = ResolvedOutletCode();
        var previousOutletId = AppSettings.OutletId;
        // Switching is true only when a previous code exists and differs from the new one. For
        // example, "ABC" to "abc" is not a switch, and neither is a first claim with no previous
        // code.
        var switching = !string.IsNullOrWhiteSpace(previous)
            && !string.Equals(previous, code, StringComparison.OrdinalIgnoreCase);
        var remembered = SqliteStore.Current.RememberedDataFile();
        // Paired with ResumeCloudSync in the finally block, so sync is resumed on both success and
        // failure.
        PauseCloudSync();
        try
        {
            evvoVik.Connectivity.LocalConnectivity.PauseForLogout();
            // A first claim or a real switch starts from empty memory and no token. Reconnecting
            // to the same code keeps both until ApplyClaim overwrites them.
            if (switching || string.IsNullOrWhiteSpace(previous))
            {
                // The new dataset is empty until the server snapshot writes it into its own cache file.
                ClearMemoryCollections();
                ApiClient.Current.Token = null;
                AppSettings.OutletId = 0;
            }
            AppSettings.OutletCode = code;
            // A blank pin does not overwrite the stored one.
            if (!string.IsNullOrWhiteSpace(pin)) AppSettings.Pin = pin;
            // The dataset is selected before the request, so ServerDeviceId and InstallationId
            // below are read from this restaurant's store.
            SqliteStore.Current.UseRestaurant(code);
            var store = SqliteStore.Current;
            var result = await ApiClient.Current.PostAsync<ConnectResponse>("/outlets/connect", new
            {
                code,
                app = "pos",
                device_id = store.ServerDeviceId,
                name = "POS",
                installation_id = store.InstallationId
            }).ConfigureAwait(false);
            // The server owns the canonical uppercase code. Keep it mapped to this local dataset.
            var serverCode = (result.Outlet?.Code ?? code).Trim().ToUpperInvariant();
            // If the server answers with a different canonical code, the local dataset is rebound
            // to that code along with the outlet name.
            if (!string.Equals(serverCode, code, StringComparison.OrdinalIgnoreCase))
                SqliteStore.Current.UseRestaurant(serverCode, result.Outlet?.Name);
            // When no pin was passed, the stored pin is saved again with the claim.
            ApplyClaim(result, serverCode, pin ?? AppSettings.Pin);
            SqliteStore.Current.RestoreRememberedFile(remembered, serverCode);
            evvoVik.Connectivity.LocalConnectivity.ResumeAfterLogin();
        }
        catch
        {
            // On any failure, the rollback reselects the previous restaurant, restores its
            // remembered file and, if this was a switch, restores its OutletId and reloads its
            // collections. Connectivity resumes only if a restaurant is still claimed, and the
            // original exception is rethrown.
            RestorePreviousRestaurant(previous);
            if (!string.IsNullOrWhiteSpace(previous))
                SqliteStore.Current.RestoreRememberedFile(remembered, previous);
            if (switching)
            {
                AppSettings.OutletId = previousOutletId;
                ReloadWorkspace(seedIfEmpty: false);
            }
            if (SqliteStore.Current.HasClaimedRestaurant)
                evvoVik.Connectivity.LocalConnectivity.ResumeAfterLogin();
            throw;
        }
        finally
        {
            ResumeCloudSync();
        }
    }

    void RestorePreviousRestaurant(string? previous)
    {
        // With a previous code, its dataset is reselected and its token and saved outlet name are
        // reloaded from it. Without one, every outlet setting and the token are cleared and the
        // dataset is detached. OutletId is not restored here in the first case.
        if (!string.IsNullOrWhiteSpace(previous))
        {
            SqliteStore.Current.UseRestaurant(previous);
            AppSettings.OutletCode = previous;
            ApiClient.Current.Token = SqliteStore.Current.GetToken();
            var savedName = SqliteStore.Current.GetKv("outlet_name");
            if (!string.IsNullOrWhiteSpace(savedName)) AppSettings.OutletName = savedName;
        }
        else
        {
            AppSettings.OutletCode = "";
            AppSettings.OutletName = "";
            AppSettings.OutletPhone = "";
            AppSettings.OutletId = 0;
            ApiClient.Current.Token = null;
            SqliteStore.Current.DetachActiveRestaurant();
                ClearMemoryCollections();
        }
    }

    /// <summary>
    /// An outlet Id of zero or missing keeps the current OutletId. The token is stored in both the
    /// ApiClient and the SqliteStore. BindOutlet receives the AppSettings values just assigned, so
    /// those assignments must come first. Passing applyMode false skips the registration settings.
    /// </summary>
    void ApplyClaim(ConnectResponse res, string code, string pin, bool applyMode = true)
    {
        var outlet = res.Outlet;
        AppSettings.OutletCode = code;
        AppSettings.OutletName = outlet?.Name ?? "";
        AppSettings.OutletPhone = outlet?.Phone ?? "";
        if (outlet != null && outlet.Id > 0) AppSettings.OutletId = outlet.Id;
        ApiClient.Current.Token = res.Token;
        var store = SqliteStore.Current;
        store.SetToken(res.Token);
        store.SetRelayToken(res.RelayToken);
        store.BindOutlet(AppSettings.OutletId, code, AppSettings.OutletName, AppSettings.OutletPhone);
        store.SaveConnection(AppSettings.ApiBase, code, pin);
        AppSettings.Pin = pin;
        if (applyMode) ApplyOutletRegistration(outlet);
        LaunchHint = null;
    }

    /// <summary>Owner chose mode and bill edit in the register screen; keep every setting locally.</summary>
    public void ApplyOutletRegistration(OutletDto? outlet)
    {
        // A null outlet changes nothing.
        if (outlet == null) return;
        ApplyBillEdit(outlet.BillEdit);
        ApplyAppMode(outlet.AppMode);
        ApplyBookedTableIcon(outlet.Cuisine);
        var accessMode = (outlet.AccessMode ?? "").Trim().ToLowerInvariant();
        var tokenPrivate = outlet.PrivateMode;
        // Only "local" and "online" are kept as access modes. Any other value becomes "local" when
        // the private flag is set. For example, access_mode "" with private_mode "1" becomes
        // "local", while "online" with private_mode true stays "online".
        if (accessMode != "local" && accessMode != "online" && tokenPrivate) accessMode = "local";
        ApplyRegisteredAccessMode(accessMode);
    }

    /// <summary>Carry the owner's cuisine choice to every walk-in table icon.</summary>
    public void ApplyBookedTableIcon(string? cuisine)
    {
        // A non-empty cuisine is stored. An empty one falls back to the stored cuisine, so a
        // missing value does not wipe an earlier choice.
        var value = (cuisine ?? "").Trim();
        if (value.Length > 0) SqliteStore.Current.SetKv("cuisine", value);
        Models.AppImages.UseBookedTable(value.Length > 0 ? value : SqliteStore.Current.GetKv("cuisine"));
        OnUi(() =>
        {
            // Every table icon in every room is refreshed inside OnUi after the image is chosen.
            foreach (var room in Rooms)
                foreach (var table in room.Tables) table.RefreshIcon();
        });
    }

    /// <summary>Bill amount edit visibility; driven by the owner's mode selection, not a device toggle.</summary>
    public void ApplyBillEdit(bool on)
    {
        BillEditEnabled = on;
        // Stored as "1" or "0", which ReloadWorkspace reads back.
        SqliteStore.Current.SetKv("bill_edit", on ? "1" : "0");
    }

    public void ApplyAppMode(string mode)
    {
        mode = (mode ?? "").Trim().ToLowerInvariant();
        // Any value other than "captain" (trimmed, any case), including null, is stored as
        // "normal".
        if (mode != "captain") mode = "normal";
        SqliteStore.Current.SetKv("app_mode", mode);
    }

    /// <summary>Owner registration sets the outlet once; POS never shows a private/online choice.</summary>
    public void ApplyRegisteredAccessMode(string mode)
    {
        mode = (mode ?? "").Trim().ToLowerInvariant();
        // Unknown modes are ignored entirely. "online" records only the access mode and leaves
        // PrivateMode and CloudSyncEnabled unchanged.
        if (mode != "local" && mode != "online") return;
        var store = SqliteStore.Current;
        store.SetKv("access_mode", mode);
        if (mode != "local") return;
        // "local" turns on both private mode and cloud sync, stores both as "1", and pushes the
        // change.
        PrivateMode = true;
        CloudSyncEnabled = true;
        store.SetKv("private_mode", "1");
        store.SetKv("cloud_sync", "1");
        PushPrivateModeAsync();
        RaiseChangedSoon();
    }

    void ParkCurrentRestaurant(string? hint = null)
    {
        // Never poll or replay this outlet's operations against the next login's empty memory collections.
        evvoVik.Connectivity.LocalConnectivity.PauseForLogout();
        // The operator session is cleared first. The outlet settings, token and bill edit flag are
        // then reset before the dataset is detached and the collections cleared.
        SqliteStore.Current.ClearOperatorSession();
        PosAccess.Load();
        // Only a null hint gets this default message.
        LaunchHint = hint ?? "This restaurant code is not on Evvovik. Enter a valid code.";
        AppSettings.OutletCode = "";
        AppSettings.OutletName = "";
        AppSettings.OutletPhone = "";
        AppSettings.OutletId = 0;
        ApiClient.Current.Token = null;
        BillEditEnabled = false;
        SqliteStore.Current.DetachActiveRestaurant();
        ClearMemoryCollections();
    }

    static bool SameDatabasePath(string? left, string? right)
    {
        // If either path is blank, the two are compared as text, with null treated as "".
        // Otherwise the full paths are compared ignoring case, so "data\a.db" equals
        // "C:\app\data\A.db" when the current directory is C:\app. If GetFullPath throws, the raw
        // strings are compared instead.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Clears the collections and reloads them in a fixed order. RecallOpenSeats runs after
    /// LoadSections so Rooms already holds the seats. When called off the WPF dispatcher thread,
    /// the whole body runs through Dispatcher.Invoke.
    /// </summary>
    void ReloadWorkspace(bool seedIfEmpty = true)
    {
        void Work()
        {
            Rooms.Clear();
            Menu.Clear();
            Stock.Clear();
            Employees.Clear();
            History.Clear();
            // StockCategories and MenuGroups are replaced with new lists rather than cleared, so
            // any code still holding the old list keeps its old contents.
            StockCategories = new List<StockCategoryDto>();
            Categories.Clear();
            MenuGroups = new List<MenuGroupDto>();
            _categoryDots.Clear();
            LoadSections();
            LoadMenu();
            LoadStock();
            LoadEmployees();
            LoadHistory();
            RecallOpenSeats();
            LoadPrintSettings();
            LoadOnlineChannels();
            LoadPinnedCategories();
            // A default admin employee (id 1, login admin/admin) is seeded only when seeding is
            // requested and there are neither employees nor operators.
            if (seedIfEmpty && Employees.Count == 0 && SqliteStore.Current.CountOperators() < 1)
                SqliteStore.Current.UpsertEmployee(1L, Loc.T("admin"), "admin", "admin", "", 0m, true);

            var code = ResolvedOutletCode();
            if (!string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(AppSettings.OutletName))
                AppSettings.OutletName = SqliteStore.Current.GetKv("outlet_name");

            // Bill edit is on only when the stored value is "1".
            BillEditEnabled = string.Equals(SqliteStore.Current.GetKv("bill_edit"), "1", StringComparison.OrdinalIgnoreCase);
            // A poll is requested only when sync is on and a restaurant is claimed.
            if (CloudSyncEnabled && SqliteStore.Current.HasClaimedRestaurant) RequestPoll();
        }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(Work);
        else Work();
    }

    /// <summary>Complete reload after a restaurant transfer.</summary>
    public void ShowImportedRestaurant() => ReloadWorkspace(seedIfEmpty: false);

    void ClearMemoryCollections()
    {
        // Unlike ReloadWorkspace, this also empties Incoming. It does not touch MenuGroups or
        // StockCategories.
        OnUi(() =>
        {
            Rooms.Clear();
            Menu.Clear();
            Stock.Clear();
            Employees.Clear();
            History.Clear();
            Incoming.Clear();
            Categories.Clear();
        });
    }

    void RecallOpenSeats()
    {
        // Reads the saved table layout. A missing value or invalid JSON restores nothing.
        var payload = SqliteStore.Current.GetKv("tables");
        if (string.IsNullOrWhiteSpace(payload)) return;
        TablesResponse? saved;
        try { saved = System.Text.Json.JsonSerializer.Deserialize<TablesResponse>(payload, Json); }
        catch { return; }
        if (saved == null) return;

        foreach (var section in saved.Sections)
        foreach (var raw in section.Tables)
        {
            // Only tables with a non-zero order in the running, printed, pending or hold state are
            // considered. Orders that no longer load, or are paid or cancelled, are skipped.
            if (raw.OrderId is not int orderId || orderId == 0) continue;
            if (raw.Status is not ("running" or "printed" or "pending" or "hold")) continue;
            var order = SqliteStore.Current.LoadOrder(orderId);
            if (order == null || order.Status is "paid" or "cancelled") continue;

            // 1 That exact seat row. 2 Same section AND same table number. Never guess by
            // number alone; "Table 1" exists in many parent sections and that guess moved
            // a billed order into the wrong section after restart.
            var seat = FindSavedSeat(section.Name, raw.Id, raw.No);
            // A seat is skipped when another seat already shows this order, so one order never
            // appears twice.
            if (seat == null || SeatAlreadyShown(order.Id, seat)) continue;
            // An order without a table is bound to the found seat, both in memory and in the
            // store.
            if ((order.TableId ?? 0) == 0 && seat.Id != 0)
            {
                order.TableId = seat.Id;
                order.TableNo = seat.Number;
                SqliteStore.Current.MoveOrderTable(order.Id, seat.Id, seat.Number);
            }
            if (seat.OrderId != order.Id) ApplyOrder(seat, order);
        }
    }

    FloorTable? FindSavedSeat(string? sectionName, int tableId, int tableNo)
    {
        // An Id match returns at once from any room. Number matches count only inside the named
        // section. Two number matches in that section return null: for example, two tables
        // numbered 3 in "Ground" give no seat.
        FloorTable? byNumber = null;
        var ambiguous = false;
        foreach (var room in Rooms)
        {
            var sameSection = string.Equals(room.Name, sectionName, StringComparison.OrdinalIgnoreCase);
            foreach (var seat in room.Tables)
            {
                if (tableId != 0 && seat.Id == tableId) return seat;
                if (!sameSection || tableNo <= 0 || seat.Number != tableNo) continue;
                if (byNumber != null) ambiguous = true;
                byNumber = seat;
            }
        }
        return ambiguous ? null : byNumber;
    }

    bool SeatAlreadyShown(int orderId, FloorTable seat)
    {
        // True when any seat object other than the given one shows this order.
        foreach (var room in Rooms)
            foreach (var other in room.Tables)
                if (other.OrderId == orderId && !ReferenceEquals(other, seat))
                    return true;
        return false;
    }

    /// <summary>Write the section back onto the order once, so counter and cancelled bills
    /// keep naming where the party actually sat after the POS window restarts.</summary>
    public void KeepSection(OrderDto order, FloorTable? table)
    {
        var name = RoomName(table);
        // The order's section is only overwritten when a name was resolved.
        if (!string.IsNullOrWhiteSpace(name)) order.SectionName = name;
    }

    /// <summary>Section name currently owning a saved table row; null when unknown.</summary>
    public string? SectionNameFor(int tableId)
    {
        // An Id of zero gives null. The first table with the Id wins, and a blank room name gives
        // null.
        if (tableId == 0) return null;
        foreach (var room in Rooms)
            foreach (var table in room.Tables)
                if (table.Id == tableId)
                {
                    var name = (room.Name ?? "").Trim();
                    return name.Length == 0 ? null : name;
                }
        return null;
    }

    /// <summary>"A3", "B5" for a table in that section, otherwise the plain "Table 3". When
    /// two sections both own a table number the section code is what stops a bill saying the
    /// restaurant has two Table 3. One section stays a plain number, as it always was.</summary>
    public string SectionTableLabel(int? tableId, int? tableNo, int orderId = 0, string? knownSection = null)
    {
        var plain = Loc.TableLabel(tableNo);
        // With a single section, or no positive number, the plain localised label is returned.
        if (!tableNo.HasValue || tableNo.Value <= 0 || !ManySections()) return plain;
        // When the order was opened, the caller already knew the exact section. Number
        // searches across all sections are only for old rows without that memory.
        var section = (knownSection ?? "").Trim();
        if (section.Length == 0)
            section = FindSection(tableId, tableNo, orderId) ?? "";
        if (section.Length == 0) return plain;
        // For example, with rooms "Ground" then "Garden", Ground gets G and Garden gets A, so
        // table 3 in Garden reads "A3".
        var code = SectionCode(section, tableNo);
        if (code.Length > 0) return code;
        return section + " " + plain;
    }

    /// <summary>The table number printed on a bill; gains its section letter only when the
    /// restaurant has more than one section (see SectionCode).</summary>
    public string BillTableNumber(int? tableId, int? tableNo)
    {
        // Follows the same rules as SectionTableLabel, but returns the bare number and looks the
        // section up only through FindSection, without an order id.
        if (!tableNo.HasValue || tableNo.Value <= 0) return "";
        var number = tableNo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!ManySections()) return number;
        var section = FindSection(tableId, tableNo, 0);
        if (string.IsNullOrWhiteSpace(section)) return number;
        var code = SectionCode(section, tableNo);
        if (code.Length > 0) return code;
        return section + " " + number;
    }

    /// <summary>"A3" for Ground floor table 3. Letter = the first unused letter of that
    /// section's name, walking the sections list in order; A, B, C... otherwise.</summary>
    string SectionCode(string? sectionName, int? tableNo)
    {
        // Letters are handed out by walking every room in list order, so a section's letter
        // depends on the names before it. Renaming or reordering an earlier section can change
        // later codes.
        if (!tableNo.HasValue || tableNo.Value <= 0) return "";
        var taken = new HashSet<char>();
        string? letter = null;
        var want = (sectionName ?? "").Trim();
        foreach (var sec in Rooms)
        {
            var ch = NextSectionLetter(sec.Name, taken);
            taken.Add(ch);
            if (string.Equals((sec.Name ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase))
                letter = ch.ToString();
        }
        // Not in the local list (say a bill reopened without the section table): the same
        // rule alone, so a second unrelated section would just show up as another letter.
        letter ??= NextSectionLetter(want, taken).ToString();
        return letter + tableNo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the first letter of the name that is not yet taken, uppercased with the invariant
    /// culture; any letter counts, so "Élan" gives 'É'. If none qualifies it moves on to A–Z, and
    /// returns 'Z' when all 26 are taken.
    /// </summary>
    static char NextSectionLetter(string? name, HashSet<char> taken)
    {
        var text = name ?? "";
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (char.IsLetter(ch))
            {
                var up = char.ToUpperInvariant(ch);
                if (!taken.Contains(up)) return up;
            }
        }
        for (var ch = 'A'; ch <= 'Z'; ch++) if (!taken.Contains(ch)) return ch;
        return 'Z';
    }

    /// <summary>
    /// True when either the loaded rooms or the stored sections number more than one.
    /// </summary>
    bool ManySections() => Rooms.Count > 1 || SqliteStore.Current.CountSections() > 1;

    string? RoomName(FloorTable? table)
    {
        // The parent section is the level the cashier sees on screen. A child level inside it
        // must not be mistaken for a second restaurant section.
        foreach (var room in Rooms)
            foreach (var item in room.Tables)
            {
                // A seat matches by reference, or by an equal non-zero Id. A null table matches
                // nothing and ends with null.
                if (!ReferenceEquals(item, table) && (table == null || table.Id == 0 || item.Id != table.Id)) continue;
                // The room's name is preferred, then the seat's Zone. A table not found in Rooms
                // falls back to its own Zone.
                var parent = (room.Name ?? "").Trim();
                if (parent.Length > 0) return parent;
                var seatParent = (item.Zone ?? "").Trim();
                return seatParent.Length == 0 ? null : seatParent;
            }
        var saved = (table?.Zone ?? "").Trim();
        return saved.Length == 0 ? null : saved;
    }

    string? FindSection(int? tableId, int? tableNo, int orderId)
    {
        // The open order is the strongest source; table id/number can collide across sections.
        if (orderId > 0)
            foreach (var room in Rooms)
                foreach (var t in room.Tables)
                    if (t.OrderId == orderId)
                    {
                        var fromSection = (room.Name ?? "").Trim();
                        if (fromSection.Length == 0) fromSection = (t.Zone ?? "").Trim();
                        if (fromSection.Length > 0) return fromSection;
                    }
        // Checked in order: the order's seat in Rooms, then the table's owning room, then the
        // stored mapping, and finally the table number.
        if (tableId is int id && id != 0 && SectionNameFor(id) is { } ownedSection)
            return ownedSection;
        // A reopened bill knows both the table row and the parent section. Use that exact
        // section before any fallback; section names are not globally unique.
        var saved = SqliteStore.Current.SectionNameForTable(tableId, orderId);
        if (!string.IsNullOrWhiteSpace(saved)) return saved;
        if (!tableNo.HasValue || tableNo.Value <= 0) return null;
        string? sectionName = null;
        // The number search returns a name only when every matching room agrees. For example,
        // table 3 in both "Ground" and "Garden" gives null. Rooms with blank names are skipped.
        foreach (var room in Rooms)
            foreach (var t in room.Tables)
                if (t.Number == tableNo.Value)
                {
                    var candidate = (room.Name ?? "").Trim();
                    if (candidate.Length == 0) continue;
                    if (sectionName != null && !string.Equals(sectionName, candidate, StringComparison.OrdinalIgnoreCase))
                        return null;
                    sectionName = candidate;
                }
        return sectionName;
    }

    /// <summary>
    /// These collections are get-only, so reloads clear and refill the same instances that bindings
    /// hold.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<RoomSection> Rooms { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<MenuItemModel> Menu { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<StockItemModel> Stock { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<EmployeeModel> Employees { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<OrderHistoryRow> History { get; } = new();
    /// <summary>Unprinted online/QR orders pulled from the cloud; the POS prints, saves and adds each one.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrderDto> Incoming { get; } = new();
    public List<MenuCategory> Categories { get; } = new();
    public List<MenuGroupDto> MenuGroups { get; private set; } = new();
    public PrintSettingsModel Print { get; } = new();
    public OnlineChannelSettings OnlineChannels { get; } = new();
    public bool CloudSyncEnabled { get; private set; } = true;
    public List<StockCategoryDto> StockCategories { get; private set; } = new();
    public PrinterRollSettings Roll { get; private set; } = PrinterRollSettings.ForWidth("80mm");
    public bool KotEnabled { get; private set; } = true;
    List<string> _pinnedCategoryIds = new();
    readonly Dictionary<string, string> _categoryDots = new(StringComparer.OrdinalIgnoreCase);
    DateTime _lastOnlinePoll = DateTime.MinValue;
    DateTime _lastSnapshot = DateTime.MinValue;
    /// <summary>
    /// Created with one slot, so it admits one holder at a time.
    /// </summary>
    readonly SemaphoreSlim _snapshotGate = new(1, 1);
    DateTime _lastPresenceRaise = DateTime.MinValue;
    List<InvoiceProfile> _invoices = new();

    public PosStore() { }

    public static readonly PosStore Current = new();

    /// <summary>
    /// Reads property names without regard to case, writes them in camelCase, and omits nulls when
    /// writing. RecallOpenSeats uses these options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static readonly string[] StockUnits = new[] { "kg", "g", "ltr", "ml", "pcs", "pack", "box", "dozen", "bottle", "tray", "bag" };

    string BuildDailyPageLanguage(MenuCategoryDto c)
    {
        // The category's menu language wins; the category's own setting is the fallback.
        if (c == null) return "auto";
        // The group's LangMode is used only when MenuId is positive and the group is found. A null
        // LangMode also falls back to the category's MenuLang.
        var menu = c.MenuId > 0 ? MenuGroups.FirstOrDefault(m => m.Id == c.MenuId) : null;
        var pref = menu?.LangMode ?? c.MenuLang;
        return NormalizeLangMode(pref);
    }

    MenuItemDto BuildMenuItemPayload(MenuItemModel i)
    {
        var dto = new MenuItemDto
        {
            Id = i.Id,
            Code = i.Code,
            Cat = i.CategoryId,
            CategoryId = i.CategoryDbId == 0 ? Categories.FirstOrDefault(c => c.Id == i.CategoryId)?.DbId ?? 0 : i.CategoryDbId,
            Name = string.IsNullOrWhiteSpace(i.BaseName) ? i.Name : i.BaseName,
            Names = i.Names,
            Price = i.Price,
            Fav = i.IsFavorite,
            Active = i.IsActive,
            LooseOn = i.LooseOn,
            LooseUnit = i.LooseUnit,
            LoosePrice = i.LoosePrice,
            Variants = i.Variants.Select(v => new MenuVariantDto
            {
                Id = int.TryParse(v.Id, out var n) ? n : 0,
                Code = v.Id,
                Name = v.Name,
                Names = v.Names,
                Price = v.Price
            }).ToList(),
            Combo = CopyCombo(i.Combo)
        };
        return dto;
    }

    #region Offline outbox

    /// <summary>
    /// Eight delays in seconds, from 1 second up to 15 minutes.
    /// </summary>
    static readonly int[] OutboxBackoffSeconds = { 1, 2, 5, 10, 30, 60, 300, 900 };

    /// <summary>
    /// Builds "id|name|qty|note", with name and note trimmed and lowercased and null treated as "".
    /// For example, (5, " Tea ", 2, null) gives "5|tea|2|".
    /// </summary>
    internal static string LineOrderKey(int itemId, string name, int qty, string? note) =>
        itemId + "|" + (name ?? "").Trim().ToLowerInvariant() + "|" + qty + "|" + (note ?? "").Trim().ToLowerInvariant();
    #endregion
}
