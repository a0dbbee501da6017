/*
 * Handles menu category and menu group edits that arrive as JSON payloads, along with outlet
 * claiming, owner login and switching the live data file. The menu handlers read fields through
 * the shared Read* helpers and find a record in the in-memory Categories or MenuGroups, or create
 * one. When they edit an existing record, they log the change with KeepOwnerData. They then call
 * PersistMenu once and return an anonymous object shaped for the caller. Each data-file switch
 * follows the same order: pause LocalConnectivity, clear the in-memory collections, open or copy
 * the file, resume, reload the workspace, then reload PosAccess. Login resolves an outlet code
 * from the server, resets local state for that outlet, applies the claim and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data
{
    /// <summary>State + persistence + the in-app API/relay server.</summary>
    public sealed partial class PosStore
    {
        /// <summary>
        /// Updates the category whose DbId equals a positive id, or creates a new one. A name is
        /// required only when creating. The "all" entry is skipped during the lookup, so an id can
        /// never match it.
        /// </summary>
        private object ApplyBrowserMenuCategoryUi(JsonElement? payload)
        {
            var id = ReadInt(payload, "id");
            var names = ReadNames(payload);
            var name = FirstName(names, ReadString(payload, "name"));
            var menuId = ReadInt(payload, "menu_id");
            MenuCategory? existing = id > 0 ? Categories.FirstOrDefault(c => c.Id != "all" && c.DbId == id) : null;
            if (existing is null && name.Length == 0) throw new InvalidOperationException("Category name is required.");
            MenuGroupDto? selectedMenu = menuId != 0 ? MenuGroups.FirstOrDefault(m => m.Id == menuId) : null;
            // The menu name is taken from the first source that has one: the selected group's
            // name, then the payload's menu_name, then the existing category's value, then an
            // empty string.
            var menuName = selectedMenu?.Name ?? ReadString(payload, "menu_name") ?? existing?.MenuName ?? "";
            var langMode = selectedMenu?.LangMode ?? existing?.LangMode ?? "auto";
            if (existing is null)
            {
                // A category can be created without a menu only while no menu groups exist. In
                // that case it keeps MenuId 0.
                if (menuId == 0 && MenuGroups.Count > 0) throw new InvalidOperationException("Select a menu first");
                // The numeric id comes from the store's counter for the menu_categories table. The
                // string key is that number prefixed with "cat", so DbId 12 becomes "cat12".
                id = SqliteStore.Current.NextLocalId("menu_categories");
                existing = new MenuCategory { Id = "cat" + id, DbId = id, Name = name, Names = names, MenuId = menuId, MenuName = menuName, LangMode = langMode, KotPrinterId = ReadInt(payload, "kot_printer_id") };
                Categories.Add(existing);
            }
            else
            {
                // The log entry records the category name as it was before any change below is
                // applied.
                SqliteStore.Current.KeepOwnerData("edited", "Menu", existing.Name, "Category");
                // When only a plain name is sent, names is null and the stored translations are
                // kept.
                if (name.Length > 0) { existing.Name = name; existing.Names = names ?? existing.Names; }
                else if (names is not null) existing.Names = names;
                // The menu's language mode is adopted only when a menu_id is given; a menu made
                // here has a negative one. Naming a menu that does not exist clears the
                // category's menu name.
                if (menuId != 0) { existing.MenuId = menuId; existing.MenuName = menuName; existing.LangMode = langMode; }
                existing.RefreshLang();
            }
            // The printer is overwritten only when the key is present, so an edit that leaves it
            // out keeps the current printer.
            if (payload.HasValue && payload.Value.TryGetProperty("kot_printer_id", out _)) existing.KotPrinterId = ReadInt(payload, "kot_printer_id");
            PersistMenu();
            var saved = PresentCategory(existing);
            // id and DbId carry the same value. The presented category is included as well.
            return new { id = existing.DbId, existing.DbId, existing.BaseName, existing.Names, existing.MenuId, category = saved };
        }

        /// <summary>
        /// Accepts either a "menus" array, where each element is upserted using its own id, or a
        /// single menu object. In both cases PersistMenu runs once, after all upserts.
        /// </summary>
        private object ApplyBrowserMenuGroupUi(JsonElement? payload)
        {
            if (payload.HasValue && payload.Value.ValueKind == JsonValueKind.Object && payload.Value.TryGetProperty("menus", out var menus) && menus.ValueKind == JsonValueKind.Array)
            {
                var saved = new List<object>();
                foreach (var menu in menus.EnumerateArray()) saved.Add(UpsertMenuGroup(menu));
                // Only an empty array reaches this line. If an element fails partway through,
                // UpsertMenuGroup throws, and earlier elements stay in memory without being
                // persisted.
                if (saved.Count == 0) throw new InvalidOperationException("Menu name is required.");
                PersistMenu();
                return new { menus = saved, menu = saved[0] };
            }
            var id = ReadInt(payload, "id");
            var result = UpsertMenuGroup(payload, id);
            PersistMenu();
            // langMode echoes the payload's lang_mode, or "auto" when it is absent. It is not the
            // mode that was stored.
            return new { menu = result, langMode = ReadString(payload, "lang_mode") ?? "auto" };
        }

        /// <summary>
        /// A positive id argument takes precedence over the payload's id. An id that matches no
        /// group is treated as a create, and the new group gets a fresh negative id instead of the
        /// one given.
        /// </summary>
        private object UpsertMenuGroup(JsonElement? payload, int id = 0)
        {
            if (id <= 0) id = ReadInt(payload, "id");
            var names = ReadNames(payload);
            var name = FirstName(names, ReadString(payload, "name"));
            var mode = ReadString(payload, "lang_mode");
            var menu = id == 0 ? null : MenuGroups.FirstOrDefault(m => m.Id == id);
            if (menu is null)
            {
                if (name.Length == 0) throw new InvalidOperationException("Menu name is required.");
                id = NextMenuGroupId();
                // Languages come from the keys of the names map. When no names are given, the list
                // defaults to just "en".
                menu = new MenuGroupDto { Id = id, Name = name, LangMode = string.IsNullOrWhiteSpace(mode) ? "auto" : mode, Languages = NamesLanguages(names) };
                MenuGroups.Add(menu);
            }
            else
            {
                SqliteStore.Current.KeepOwnerData("edited", "Menu", menu.Name, "Menu");
                if (name.Length > 0) menu.Name = name;
                if (!string.IsNullOrWhiteSpace(mode)) menu.LangMode = mode;
                if (names is not null) menu.Languages = NamesLanguages(names);
                // The mode is pushed down to categories and items only when a lang_mode was
                // actually sent.
                if (!string.IsNullOrWhiteSpace(mode)) ApplyMenuLangLocal(menu.Id, menu.Name, menu.LangMode);
            }
            // languages is never null in the result, because an empty list stands in for a missing
            // one.
            return new { id = menu.Id, name = menu.Name, lang_mode = menu.LangMode, languages = menu.Languages ?? new List<string>() };
        }

        /// <summary>
        /// A category belongs to the menu if its MenuId matches. Categories with MenuId 0 are also
        /// matched by menu name. The result is copied with ToList before the loop runs.
        /// </summary>
        private void ApplyMenuLangLocal(int menuId, string menuName, string mode)
        {
            foreach (var cat in Categories.Where(c => c.MenuId == menuId || (c.MenuId == 0 && c.MenuName == menuName)).ToList())
            {
                cat.LangMode = mode;
                cat.RefreshLang();
                // Items are matched either by numeric category id or by the string key. Each item
                // also gets the current category name.
                foreach (var item in Menu.Where(m => m.CategoryDbId == cat.DbId || m.CategoryId == cat.Id))
                {
                    item.LangMode = mode;
                    item.CategoryName = cat.Name;
                    item.RefreshLang();
                }
            }
        }

        /// <summary>
        /// New local menu ids are always below both zero and every existing id. For example, ids
        /// {3, -2} give min(-2, 0) - 1 = -3, ids {5} give -1, and an empty list also gives -1.
        /// </summary>
        private int NextMenuGroupId() => Math.Min(MenuGroups.Select(m => m.Id).DefaultIfEmpty(0).Min(), 0) - 1;

        /// <summary>
        /// Builds the item's response shape. The name field carries BaseName, and variants and
        /// combo parts are flattened into plain lists.
        /// </summary>
        private static object PresentItem(MenuItemModel item) => new
        {
            id = item.Id, name = item.BaseName, names = item.Names, price = item.Price,
            category_id = item.CategoryDbId, catKey = item.CategoryId, active = item.IsActive, fav = item.IsFavorite,
            variants = item.Variants.Select(v => new { id = v.Id, name = v.Name, names = v.Names, price = v.Price }).ToList(),
            combo = item.Combo.Select(part => new { id = part.Id, qty = part.Qty, name = part.Name }).ToList()
        };

        /// <summary>
        /// id and saved_id both carry DbId.
        /// </summary>
        private static object PresentCategory(MenuCategory cat) => new
        {
            id = cat.DbId, saved_id = cat.DbId, name = cat.BaseName, names = cat.Names,
            menu_id = cat.MenuId, menu_name = cat.MenuName, kot_printer_id = cat.KotPrinterId
        };

        /// <summary>
        /// Returns null when the payload is missing, is not an object, or has no "names" key.
        /// </summary>
        private static Dictionary<string, string>? ReadNames(JsonElement? payload)
        {
            if (payload is null || payload.Value.ValueKind != JsonValueKind.Object) return null;
            if (!payload.Value.TryGetProperty("names", out var names)) return null;
            return ParseNamesObject(names);
        }

        /// <summary>
        /// Keys are matched case-insensitively, so "EN" and "en" overwrite each other and the last
        /// one wins. Non-string values are stored as their JSON text, so 5 becomes "5". Blank
        /// values are dropped and the rest are trimmed. A map that ends up empty comes back as
        /// null, so {} is treated like a missing map.
        /// </summary>
        private static Dictionary<string, string>? ParseNamesObject(JsonElement names)
        {
            if (names.ValueKind != JsonValueKind.Object) return null;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in names.EnumerateObject())
            {
                var v = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString();
                if (!string.IsNullOrWhiteSpace(v)) map[prop.Name] = v.Trim();
            }
            return map.Count == 0 ? null : map;
        }

        private static List<string> NamesLanguages(Dictionary<string, string>? names)
        {
            if (names is null || names.Count == 0) return new List<string> { "en" };
            // Keys are trimmed and lower-cased, and duplicates are removed, so "EN" and " en"
            // collapse to a single "en".
            return names.Keys.Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Always returns a list, which is empty when "variants" is missing or is not an array.
        /// Entries that are not objects, or that have no usable name, are skipped.
        /// </summary>
        private static List<MenuVariant> ReadVariants(JsonElement? payload)
        {
            var list = new List<MenuVariant>();
            if (payload is null || payload.Value.ValueKind != JsonValueKind.Object || !payload.Value.TryGetProperty("variants", out JsonElement v) || v.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in v.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                Dictionary<string, string>? names = null;
                if (e.TryGetProperty("names", out JsonElement ne) && ne.ValueKind == JsonValueKind.Object) names = ParseNamesObject(ne);
                var name = FirstName(names, e.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null);
                if (name.Length == 0) continue;
                decimal price = 0;
                // A JSON number is read directly. Any other value is parsed from its text using
                // the current culture. If parsing fails, decimal.TryParse sets price to 0.
                if (e.TryGetProperty("price", out JsonElement p)) { if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d)) price = d; else decimal.TryParse(p.ToString(), out price); }
                // A string id is kept as given. A non-string id is stored as its JSON text, so 12
                // becomes "12".
                var id = e.TryGetProperty("id", out JsonElement i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : (i.ValueKind == JsonValueKind.String ? "" : i.ToString());
                list.Add(new MenuVariant { Id = id, Name = name, Names = names, Price = price });
            }
            return list;
        }

        /// <summary>
        /// An explicit non-blank fallback always wins. After that comes the "en" entry, then the
        /// first non-blank value in the map. For example, with no fallback, {hi:"Chai", en:" Tea "}
        /// gives "Tea".
        /// </summary>
        private static string FirstName(Dictionary<string, string>? names, string? fallback)
        {
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback!.Trim();
            if (names is null) return "";
            if (names.TryGetValue("en", out var en) && !string.IsNullOrWhiteSpace(en)) return en.Trim();
            foreach (var v in names.Values) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }

        /// <summary>
        /// Builds combo parts from the "combo" array. An id must be positive, must not be the item
        /// itself, and must not repeat. It must also refer to an existing menu item that is not
        /// itself a combo, so combos cannot nest. The quantity defaults to 1 unless a positive
        /// integer is given.
        /// </summary>
        private List<MenuComboPartDto> ReadCombo(JsonElement? payload, int selfId)
        {
            var list = new List<MenuComboPartDto>();
            if (payload is null || payload.Value.ValueKind != JsonValueKind.Object || !payload.Value.TryGetProperty("combo", out JsonElement c) || c.ValueKind != JsonValueKind.Array) return list;
            var seen = new HashSet<int>();
            foreach (var e in c.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                int id = 0;
                if (e.TryGetProperty("id", out JsonElement i)) i.TryGetInt32(out id);
                // seen.Add returns false for a repeated id, so only the first occurrence of each
                // id counts.
                if (id <= 0 || id == selfId || !seen.Add(id)) continue;
                var item = Menu.FirstOrDefault(m => m.Id == id);
                if (item is null || item.IsCombo) continue;
                int qty = 1;
                if (e.TryGetProperty("qty", out JsonElement q) && q.TryGetInt32(out int qi) && qi > 0) qty = qi;
                // The part's name comes from BaseName, or from Name when BaseName is blank.
                var name = item.BaseName; if (string.IsNullOrWhiteSpace(name)) name = item.Name;
                list.Add(new MenuComboPartDto { Id = id, Qty = qty, Name = name });
            }
            // A combo needs at least two valid parts. For example, [{id:4},{id:4}] leaves one
            // part, so the result is an empty list and the combo is dropped.
            return list.Count < 2 ? new List<MenuComboPartDto>() : list;
        }

        /// <summary>
        /// Returns 0 for a missing payload, a missing key, or unparseable text. This makes an
        /// absent value indistinguishable from a real 0, which is the case HasProperty covers.
        /// </summary>
        private static decimal ReadDecimal(JsonElement? payload, string name)
        {
            if (payload is null || payload.Value.ValueKind != JsonValueKind.Object || !payload.Value.TryGetProperty(name, out JsonElement value)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue)) return decimalValue;
            return decimal.TryParse(value.ToString(), out decimalValue) ? decimalValue : 0;
        }

        private static bool HasProperty(JsonElement? payload, string name) => payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out _);

        public string? LaunchHint { get; private set; }

        /// <summary>Silently wires a previously saved outlet back to the server. Whatever
        /// the server answers, the outlet stays usable on its local data.</summary>
        public async System.Threading.Tasks.Task<RestaurantClaimStatus> VerifyStoredRestaurantAsync()
        {
            // Returns NeedCode only when no outlet code is stored. Every other path returns Ready,
            // including when the server is unreachable, the lookup fails, or the lookup returns no
            // code.
            LaunchHint = null;
            var code = ResolvedOutletCode();
            if (string.IsNullOrWhiteSpace(code)) return RestaurantClaimStatus.NeedCode;
            // The current path is saved so that the workspace is reloaded only if connecting
            // switched to a different data file.
            var runningFile = SqliteStore.Current.DatabasePath;
            if (!await ApiClient.Current.IsReachableAsync().ConfigureAwait(false)) return RestaurantClaimStatus.Ready;
            try
            {
                var lookup = await ApiClient.Current.GetAsync<OutletLookupResponse>("/outlets/lookup?code=" + Uri.EscapeDataString(code)).ConfigureAwait(false);
                var liveCode = lookup.Outlet?.Code?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(liveCode)) return RestaurantClaimStatus.Ready;
                // A connection failure is ignored, and the file that was already open stays in
                // use.
                try { await ConnectAndApplyAsync(liveCode).ConfigureAwait(false); } catch { /* keep the previous relay file */ }
                if (!SameDatabasePath(runningFile, SqliteStore.Current.DatabasePath)) ReloadWorkspace(false);
                return RestaurantClaimStatus.Ready;
            }
            catch (ApiException ex) when (ex.Status == 400 || ex.Status == 404) { return RestaurantClaimStatus.Ready; }
            catch { return RestaurantClaimStatus.Ready; }
        }

        public async System.Threading.Tasks.Task<string> GenerateStationPinAsync(string kind)
        {
            // Any kind other than "general" is treated as "pickup".
            kind = kind == "general" ? "general" : "pickup";
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            var response = await ApiClient.Current.PostAsync<JsonElement>("/settings/pins", new { kind }).ConfigureAwait(false);
            var pin = response.TryGetProperty("pin", out var value) ? value.GetString() ?? "" : "";
            // The server must return a PIN of exactly 5 characters. Otherwise nothing is stored
            // and an error is thrown.
            if (pin.Length != 5) throw new ApiException("Could not generate a PIN", 0);
            SqliteStore.Current.SetKv(kind == "general" ? "general_pin" : "pickup_pin", pin);
            return pin;
        }
        /// <summary>
        /// Returns an empty string when no PIN of that kind has been stored.
        /// </summary>
        public string StationPin(string kind) => SqliteStore.Current.GetKv(kind == "general" ? "general_pin" : "pickup_pin") ?? "";

        /// <summary>
        /// Sends the code to the server in the background and returns at once. A blank code is
        /// ignored, and any failure is swallowed, so the caller never sees an error.
        /// </summary>
        public void PublishPairingCode(string code, int employeeId, DateTime expiresUtc, string? role = null)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await AuthBridge.EnsureAsync().ConfigureAwait(false);
                    await ApiClient.Current.PostAsync<JsonElement>("/devices/pairing-code", new
                    {
                        code,
                        employee_id = employeeId,
                        role = string.IsNullOrWhiteSpace(role) ? "captain" : role.Trim().ToLowerInvariant(),
                        expires_at = expiresUtc.ToUniversalTime().ToString("o")
                    }).ConfigureAwait(false);
                }
                catch { }
            });
        }

        public async System.Threading.Tasks.Task ClaimByStationPinAsync(string role, string pin)
        {
            // Non-digits are stripped first, so "12-345" becomes "12345".
            pin = new string((pin ?? "").Where(char.IsDigit).ToArray());
            if (pin.Length != 5) throw new ApiException("Enter the 5 digit PIN.", 0);
            role = role == "kitchen" ? "kitchen" : "pickup";
            var lookup = await ApiClient.Current.GetAsync<JsonElement>("/outlets/pin?role=" + Uri.EscapeDataString(role) + "&pin=" + Uri.EscapeDataString(pin)).ConfigureAwait(false);
            var code = lookup.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(code)) throw new ApiException("PIN not found", 0);
            // The station role is stored before the claim runs, so it stays set even if
            // ClaimRestaurantAsync throws.
            SqliteStore.Current.SetKv("station_role", role);
            await ClaimRestaurantAsync(code).ConfigureAwait(false);
        }

        public void ApplyRestoredBackup(string backupPath) => OpenLiveDatabase(backupPath);

        /// <summary>
        /// After the switch, the admin operator session is set and PosAccess is loaded again, so
        /// permissions reflect that session.
        /// </summary>
        public void OpenLiveDatabase(string path)
        {
            SwitchLiveDatabase(path);
            SqliteStore.Current.SetOperatorSession("admin", "");
            PosAccess.Load();
        }

        /// <summary>
        /// The finally block resumes connectivity and reloads from whichever file is current even
        /// when opening fails. The exception still propagates after that.
        /// </summary>
        public void SwitchLiveDatabase(string path)
        {
            LocalConnectivity.PauseForLogout();
            ClearMemoryCollections();
            try
            {
                SqliteStore.Current.OpenDataFile(path);
            }
            finally
            {
                LocalConnectivity.ResumeAfterLogin();
                ReloadWorkspace(false);
                PosAccess.Load();
            }
        }

        /// <summary>Self-healing: if the remembered data file vanished, fall back to a recovered one.</summary>
        public bool RecoverMissingDataFile()
        {
            // If the store cannot recover a file, the method returns false without touching
            // in-memory state.
            if (!SqliteStore.Current.RecoverMissingDataFile()) return false;
            LocalConnectivity.PauseForLogout();
            ClearMemoryCollections();
            LocalConnectivity.ResumeAfterLogin();
            ReloadWorkspace(false);
            PosAccess.Load();
            return true;
        }

        public bool ReopenRememberedDatabase(string path, string code)
        {
            // The file is opened only when the store confirms it matches the outlet code.
            if (!SqliteStore.Current.RememberedFileMatches(path, code)) return false;
            try
            {
                LocalConnectivity.PauseForLogout();
                ClearMemoryCollections();
                SqliteStore.Current.OpenDataFile(path);
                LocalConnectivity.ResumeAfterLogin();
                ReloadWorkspace(false);
                PosAccess.Load();
                return true;
            }
            catch
            {
                LocalConnectivity.ResumeAfterLogin();
                ReloadWorkspace(false);
                PosAccess.Load();
                return false;
            }
        }

        /// <summary>
        /// Memory is cleared and connectivity is paused while the copy runs. The workspace is
        /// reloaded afterwards even if the copy throws.
        /// </summary>
        public void SaveLiveDatabaseCopy(string folder)
        {
            LocalConnectivity.PauseForLogout();
            ClearMemoryCollections();
            try
            {
                SqliteStore.Current.CopyLiveDatabaseTo(folder);
            }
            finally
            {
                LocalConnectivity.ResumeAfterLogin();
                ReloadWorkspace(false);
                PosAccess.Load();
            }
        }

        /// <summary>Explicit silent re-login: validate owner email/password and force a server data pull.</summary>
        public async System.Threading.Tasks.Task LoginWithEmailAsync(string email, string password)
        {
            email = (email ?? "").Trim();
            password ??= "";
            // An empty email or password fails with the localized login_failed message before any
            // request is sent.
            if (email.Length == 0 || password.Length == 0) throw new ApiException(Loc.T("login_failed"), 0);
            var previousToken = ApiClient.Current.Token;
            ApiClient.Current.Token = null; // don't reuse a stored token; this is explicit login
            JsonElement root;
            try
            {
                var store = SqliteStore.Current;
                root = await ApiClient.Current.PostAsync<JsonElement>("/auth/login", new
                {
                    login = email, email, password, role = "owner", device_id = store.ServerDeviceId, device_name = "POS", device_uuid = store.InstallationId
                }).ConfigureAwait(false);
            }
            catch { ApiClient.Current.Token = previousToken; throw; }

            var code = ReadOutletCode(root);
            var token = JsonText(root, "token");
            // When the login reply has no usable code but does carry a token, /auth/me is queried
            // with that token. Its reply replaces root only if it yields a code, so the outlet and
            // relay_token are then read from it.
            if (code.Length < 3 && !string.IsNullOrWhiteSpace(token))
            {
                ApiClient.Current.Token = token;
                try
                {
                    var me = await ApiClient.Current.GetAsync<JsonElement>("/auth/me").ConfigureAwait(false);
                    code = ReadOutletCode(me);
                    if (code.Length >= 3) root = me;
                }
                catch { code = ""; }
            }
            // Without a code of at least 3 characters, login fails and the earlier token is
            // restored.
            if (code.Length < 3) { ApiClient.Current.Token = previousToken; throw new ApiException(Loc.T("login_failed"), 0); }
            var outlet = ReadOutlet(root);
            if (string.IsNullOrWhiteSpace(outlet.Code)) outlet.Code = code;
            // The outlet lookup only fills in missing details. It can turn PrivateMode on but
            // never off, and it sets Cuisine only when Cuisine is blank.
            if (string.IsNullOrWhiteSpace(outlet.AccessMode))
            {
                try
                {
                    var lookup = await ApiClient.Current.GetAsync<JsonElement>("/outlets/lookup?code=" + Uri.EscapeDataString(code)).ConfigureAwait(false);
                    var lookOutlet = ReadOutlet(lookup);
                    if (!string.IsNullOrWhiteSpace(lookOutlet.AccessMode)) outlet.AccessMode = lookOutlet.AccessMode;
                    if (lookOutlet.PrivateMode) outlet.PrivateMode = true;
                    if (string.IsNullOrWhiteSpace(outlet.Cuisine)) outlet.Cuisine = lookOutlet.Cuisine;
                }
                catch { }
            }

            // The remembered file is read before UseRestaurant changes the store's state.
            var remembered = SqliteStore.Current.RememberedDataFile();
            LocalConnectivity.PauseForLogout();
            ClearMemoryCollections();
            // The outlet id and token are cleared before switching restaurants. ApplyClaim then
            // installs the login token and relay token.
            AppSettings.OutletId = 0;
            ApiClient.Current.Token = null;
            SqliteStore.Current.UseRestaurant(code, outlet.Name);
            ApplyClaim(new ConnectResponse { Token = token, RelayToken = JsonText(root, "relay_token"), Outlet = outlet }, code, AppSettings.Pin ?? "", true);
            LocalConnectivity.ResumeAfterLogin();
            ReloadWorkspace(false);
            // Refresh errors of these three types are ignored. Any other exception propagates
            // after local state has already switched.
            try { await RefreshAsync(false, true).ConfigureAwait(false); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or ApiException) { }
            // The remembered data file is reopened only if it matches this outlet code. The result
            // is ignored.
            ReopenRememberedDatabase(remembered, code);
            // The session, email and password are written after the reopen step, to whichever file
            // is open at that point.
            SqliteStore.Current.SetOperatorSession("admin", "");
            SqliteStore.Current.SetKv("owner_email", email);
            SqliteStore.Current.RememberOwnerPassword(password);
            PosAccess.Load();
        }

        /// <summary>
        /// Checks outlet.code, then data.outlet.code, then user.outlet_code, then outlet_code,
        /// moving on while the raw text is shorter than 3. The result is reduced to letters and
        /// digits and upper-cased, so " ab-12 " becomes "AB12". Because the length check runs on
        /// the raw text, "a-b" passes it but filters down to "ab", which then returns an empty
        /// string.
        /// </summary>
        private static string ReadOutletCode(JsonElement root)
        {
            var outlet = Child(root, "outlet");
            if (outlet.ValueKind != JsonValueKind.Object) outlet = Child(Child(root, "data"), "outlet");
            var code = JsonText(outlet, "code");
            if (code.Length < 3) code = JsonText(Child(root, "user"), "outlet_code");
            if (code.Length < 3) code = JsonText(root, "outlet_code");
            code = new string(code.Where(char.IsLetterOrDigit).ToArray());
            return code.Length < 3 ? "" : code.ToUpperInvariant();
        }
    }
}
