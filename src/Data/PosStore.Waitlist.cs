/*
 * Keeps invoice profiles and the waiting list in step across screens, the cloud and the
 * waiting-room display. Invoice profiles are copied, picked per screen and pushed to the cloud by
 * one upload at a time, guarded by the shared `_invoicePush` and `_invoicePushAgain` flags.
 * Waitlist actions validate the payload, change rows through `SqliteStore.Current` and then
 * broadcast the resulting list. Where a guest moves on or off a table, the floor plan is also
 * broadcast. Most of them also queue a customer-visit post for the affected entry. Captain helpers
 * copy guest, offer and booking details onto orders before they are published.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data
{
    public sealed partial class PosStore
    {
        /// <summary>
        /// Null strings become "" and both lists are copied into new lists. Editing the copy's
        /// `TermPoints` or `Screens` therefore leaves the source profile's lists untouched.
        /// </summary>
        public static InvoiceProfile CloneInvoice(InvoiceProfile src)
        {
            var copy = new InvoiceProfile
            {
                Id = src.Id,
                Name = src.Name ?? "",
                LogoFile = src.LogoFile ?? "",
                Title = src.Title ?? "",
                Subtitle = src.Subtitle ?? "",
                Address = src.Address ?? "",
                Phone = src.Phone ?? "",
                FooterNote = src.FooterNote ?? "",
                Terms = src.Terms ?? "",
                TermPoints = src.TermPoints?.ToList() ?? new List<string>(),
                IsDefault = src.IsDefault,
                IsKotDefault = src.IsKotDefault,
                IsPickupDefault = src.IsPickupDefault,
                Screens = src.Screens?.ToList() ?? new List<string>(),
            };
            copy.NormalizePoints();
            return copy;
        }

        /// <summary>
        /// Screen names match case-insensitively, so "Pickup" and "pickup" count as the same
        /// screen. `profile.Screens` must be non-null here.
        /// </summary>
        private static bool HasScreen(InvoiceProfile profile, string screen) =>
            profile.Screens.Any(s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase));

        // Specific profile must win over legacy defaults.
        private InvoiceProfile? ChosenServiceInvoice(string screen)
        {
            // Candidates keep their order in `_invoices`, so ties go to the earlier profile. The
            // `screen == "pickup"` test below is case-sensitive, unlike `HasScreen`.
            var byScreen = _invoices.Where(p => HasScreen(p, screen)).ToList();
            var specific = byScreen.FirstOrDefault(p => !p.IsDefault && !p.IsKotDefault && !p.IsPickupDefault);
            if (specific != null) return specific;
            if (screen == "pickup")
            {
                // Example: a pickup screen with A (IsDefault) and B (IsPickupDefault) has no
                // specific profile, so the first profile that is not a pickup default wins, and A
                // is chosen.
                return byScreen.FirstOrDefault(p => !p.IsPickupDefault)
                    ?? byScreen.FirstOrDefault(p => p.IsPickupDefault);
            }
            // On other screens a profile that is only a KOT or pickup default beats the general
            // default.
            return byScreen.FirstOrDefault(p => !p.IsDefault)
                ?? byScreen.FirstOrDefault(p => p.IsDefault);
        }

        private void RequestInvoiceCloudPush()
        {
            // With sync off or no claimed restaurant, the request is dropped and not remembered.
            if (!CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant) return;
            // The flag goes from 0 to 1 only when no upload is running. A caller that loses this
            // race only marks that a rerun is wanted.
            if (Interlocked.CompareExchange(ref _invoicePush, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _invoicePushAgain, 1);
                return;
            }

            // The upload runs without being awaited, and its own catch swallows every failure.
            _ = PushInvoicesToCloudAsync();
        }

        // ONE push at a time, and clustered requests replay the newest settings once.
        private async System.Threading.Tasks.Task PushInvoicesToCloudAsync()
        {
            try
            {
                try
                {
                    // Checked again because the settings may have changed between the request and
                    // this upload starting.
                    if (!CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant) return;
                    await evvoVik.Bridge.AuthBridge.EnsureAsync().ConfigureAwait(false);
                    // Cloned snapshot, so edits to `_invoices` during the awaits below cannot
                    // change what is uploaded or stamped.
                    var profiles = _invoices.Select(CloneInvoice).ToList();
                    var stamp = InvoiceCloudStamp(profiles);
                    // The stamp covers every field and each logo's content. An unchanged set since
                    // the last successful push skips all network calls.
                    if (stamp == (SqliteStore.Current.GetKv("invoice_cloud_stamp") ?? "")) return;

                    // Each profile with a local logo file is uploaded first so the posted settings
                    // can refer to the stored remote logo. One failed upload aborts the whole
                    // push.
                    var logos = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var profile in profiles)
                    {
                        var path = InvoiceFiles.FullPath(profile);
                        if (path == null) continue;
                        var uploaded = await ApiClient.Current.UploadAsync<JsonElement>("/settings/invoice-logo", path).ConfigureAwait(false);
                        // Only a JSON object with a string "logo" property counts as stored. Any
                        // other response shape yields "" and throws below.
                        var remote = uploaded.ValueKind == JsonValueKind.Object
                            && uploaded.TryGetProperty("logo", out var logoEl)
                            && logoEl.ValueKind == JsonValueKind.String
                            ? logoEl.GetString() ?? ""
                            : "";
                        if (string.IsNullOrWhiteSpace(remote)) throw new InvalidOperationException("Invoice logo was not stored");
                        logos[profile.Id] = remote;
                    }

                    // Snake_case body for the settings endpoint. A profile without a local logo is
                    // sent with an empty logo.
                    var payload = profiles.Select(profile => new
                    {
                        id = profile.Id,
                        name = profile.Name,
                        logo = logos.TryGetValue(profile.Id, out var remoteLogo) ? remoteLogo : "",
                        title = profile.Title,
                        subtitle = profile.Subtitle,
                        address = profile.Address,
                        phone = profile.Phone,
                        footer_note = profile.FooterNote,
                        term_points = profile.TermPoints,
                        is_default = profile.IsDefault,
                        is_kot_default = profile.IsKotDefault,
                        is_pickup_default = profile.IsPickupDefault,
                        screens = profile.Screens,
                    }).ToList();
                    await ApiClient.Current.PostAsync<JsonElement>("/settings/invoices",
                        new { invoices = payload }, null).ConfigureAwait(false);
                    // The stamp is saved only after the post returns. A failed run leaves the old
                    // stamp, so the next request tries again.
                    SqliteStore.Current.SetKv("invoice_cloud_stamp", stamp);
                    return;
                }
                catch
                {
                    // ignore — WS / next settings save retries
                    return;
                }
            }
            finally
            {
                // The busy flag is cleared before the rerun check, so the
                // `RequestInvoiceCloudPush` call below can claim the slot again.
                Interlocked.Exchange(ref _invoicePush, 0);
                // Settings can change while we are uploading. Re-check ONCE after the active
                // upload so cluster edits converge without a per-edit task queue.
                if (Interlocked.Exchange(ref _invoicePushAgain, 0) == 1)
                    RequestInvoiceCloudPush();
            }
        }

        /// <summary>
        /// Builds a deterministic text fingerprint of the profile set and compares it with the
        /// saved "invoice_cloud_stamp".
        /// </summary>
        private static string InvoiceCloudStamp(System.Collections.Generic.IReadOnlyList<InvoiceProfile> profiles)
        {
            var parts = new List<string>();
            // Sorting by Id with ordinal comparison means reordering profiles alone does not
            // change the stamp.
            foreach (var profile in profiles.OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                var fileStamp = "";
                var localPath = InvoiceFiles.FullPath(profile);
                if (localPath != null)
                {
                    // The logo contributes its SHA-256 as hex, so replacing the image under the
                    // same path still changes the stamp. If the file cannot be read, the path is
                    // used instead.
                    try { fileStamp = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(localPath))); }
                    catch { fileStamp = localPath; }
                }
                // Fields are joined with '|', term points with newlines and screens with commas.
                // The three flags become "1"/"0".
                parts.Add(string.Join('|', profile.Id, profile.Name, profile.Title, profile.Subtitle,
                    profile.Address, profile.Phone, profile.FooterNote,
                    string.Join('\n', profile.TermPoints), string.Join(',', profile.Screens),
                    profile.IsDefault ? "1" : "0", profile.IsKotDefault ? "1" : "0",
                    profile.IsPickupDefault ? "1" : "0", fileStamp));
            }
            // One line per profile. An empty profile list gives "".
            return string.Join('\n', parts);
        }

        /// <summary>
        /// Keeps only names found in `InvoiceScreens.All`, in their canonical spelling, each once
        /// and in input order. If "dine" is listed there, ["DINE", "dine", "x"] becomes ["dine"].
        /// Null input gives an empty list.
        /// </summary>
        private static List<string> CleanScreens(IEnumerable<string>? screens)
        {
            var outList = new List<string>();
            if (screens == null) return outList;
            foreach (var screen in screens)
            {
                var found = InvoiceScreens.All.FirstOrDefault(s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase));
                if (found != null && !outList.Contains(found)) outList.Add(found);
            }
            return outList;
        }

        // The floor plan is read from local SQLite.
        public TablesResponse LocalTables()
        {
            // Each call loads a fresh floor plan, so the signal rewrite below never affects stored
            // rows.
            var tables = SqliteStore.Current.LoadTables();
            tables.KitchenDisplay = KitchenDisplay; // kitchen-display flag rides with the floor plan
            // On a screen that isn't a kitchen display a "kot" signal shows as "dine";
            // KDS screens keep kot and see the raw signal.
            if (!KitchenDisplay)
            {
                // Matching is case-insensitive, so "KOT" is also shown as "dine".
                foreach (var sec in tables.Sections)
                    foreach (var t in sec.Tables)
                        if (string.Equals(t.Signal, "kot", StringComparison.OrdinalIgnoreCase))
                            t.Signal = "dine";
            }
            return tables;
        }

        public WaitlistResponse LocalWaitlist()
        {
            // Each poll stamps the shared waiting-display heartbeat.
            SqliteStore.Current.StampWaitlistShare();
            // Entries are returned exactly as the store loads them.
            return new WaitlistResponse { Entries = SqliteStore.Current.LoadWaitlist() };
        }

        // Walk-in at the counter or on the phone. Each client stamps its own client_id.
        public WaitlistResponse CreateWaitlist(System.Text.Json.JsonElement? payload)
        {
            // The mobile number may arrive as a JSON number rather than a string.
            var mobileRaw = ReadString(payload, "mobile") ?? "";
            // When no string is read, the raw JSON text is used instead. For example, the number
            // 9876543210 becomes "9876543210".
            if (mobileRaw.Length == 0 && payload is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("mobile", out var mEl)) mobileRaw = mEl.ToString();
            // Only digits are kept: "+91 98765-43210" becomes "919876543210". The check below
            // needs at least 10 digits and sets no upper limit.
            var mobile = new string(mobileRaw.Where(char.IsDigit).ToArray());
            var name = (ReadString(payload, "name") ?? "").Trim();
            var party = ReadInt(payload, "party_size");
            // Checks run in order — mobile, then name, then party size — so only the first problem
            // is reported, and nothing is written.
            if (mobile.Length < 10) throw new InvalidOperationException("Enter a mobile number.");
            if (name.Length == 0) throw new InvalidOperationException("Enter a name.");
            if (party < 1) throw new InvalidOperationException("Enter number of persons.");
            // An absent client_id is stored as "".
            var clientId = ReadString(payload, "client_id") ?? "";
            SqliteStore.Current.InsertWaitlist(mobile, name, party, clientId);
            SqliteStore.Current.StampWaitlistShare();
            var entries = SqliteStore.Current.LoadWaitlist();
            // Takes the last live entry with this mobile in the loaded list. If none is found,
            // null is passed and no visit is queued.
            EnqueueCustomerVisit(entries.LastOrDefault(e => e.Mobile == mobile && e.Status == "live"));
            // Live entry pushed to the waiting-room display over the relay channel — no poll lag.
            PublishWaitlist(entries);
            return new WaitlistResponse { Entries = entries };
        }

        public WaitlistResponse UpdateWaitlist(System.Text.Json.JsonElement? payload) =>
            UpdateWaitlist(ReadInt(payload, "id"), payload);

        /// <summary>
        /// Uses the same parsing and checks as `CreateWaitlist`, but it neither reads client_id nor
        /// stamps the waiting-display heartbeat.
        /// </summary>
        public WaitlistResponse UpdateWaitlist(int id, System.Text.Json.JsonElement? payload)
        {
            var mobileRaw = ReadString(payload, "mobile") ?? "";
            if (mobileRaw.Length == 0 && payload is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("mobile", out var mEl)) mobileRaw = mEl.ToString();
            var mobile = new string(mobileRaw.Where(char.IsDigit).ToArray());
            var name = (ReadString(payload, "name") ?? "").Trim();
            var party = ReadInt(payload, "party_size");
            if (mobile.Length < 10) throw new InvalidOperationException("Enter a mobile number.");
            if (name.Length == 0) throw new InvalidOperationException("Enter a name.");
            if (party < 1) throw new InvalidOperationException("Enter number of persons.");
            var entries = SqliteStore.Current.UpdateWaitlistGuest(id, mobile, name, party);
            // The entry is looked up in the list the store returned after the update.
            EnqueueCustomerVisit(entries.FirstOrDefault(e => e.Id == id));
            PublishWaitlist(entries);
            return new WaitlistResponse { Entries = entries };
        }

        public WaitlistResponse SeatWaitlist(System.Text.Json.JsonElement? payload)
        {
            // Without tables, seating is just a status change to "dine" via `ChangeWaitlist`,
            // which rejects id 0.
            var tables = ReadBookTables(payload);
            if (tables.Count == 0) return ChangeWaitlist(ReadInt(payload, "id"), "dine");
            var id = ReadInt(payload, "id");
            var entries = SqliteStore.Current.SeatWaitlistAtTables(id, tables);
            // The fallback DTO carries only the id, which is all `EnqueueCustomerVisit` needs to
            // look up the visit row.
            var entry = entries.FirstOrDefault(e => e.Id == id) ?? new WaitlistEntryDto { Id = id, Status = "dine" };
            EnqueueCustomerVisit(entry);
            PublishWaitlist(entries);
            // Seating changes table state, so the floor is published as well.
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        public WaitlistResponse CancelWaitlist(System.Text.Json.JsonElement? payload) =>
            ChangeWaitlist(ReadInt(payload, "id"), "cancelled");

        public WaitlistResponse CancelWaitlistGuest(int id) => ChangeWaitlist(id, "cancelled");

        // Release a SEATED guest back to the waiting list — the mistake-undo.
        public WaitlistResponse ReleaseWaitlist(System.Text.Json.JsonElement? payload) =>
            ReleaseWaitlist(ReadInt(payload, "id"));

        public WaitlistResponse ReleaseWaitlist(int id)
        {
            var entries = SqliteStore.Current.ReleaseWaitlist(id);
            // A "live" fallback is used when the released row is absent from the returned list.
            var entry = entries.FirstOrDefault(e => e.Id == id) ?? new WaitlistEntryDto { Id = id, Status = "live" };
            EnqueueCustomerVisit(entry);
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        // UNDO for "Removed".
        public WaitlistResponse RestoreWaitlist(System.Text.Json.JsonElement? payload) =>
            RestoreWaitlist(ReadInt(payload, "id"), ReadString(payload, "client_id"));

        // UNDO. `clientId` fallback: a row with no server id can still be found by the
        // client_id of the row being undone.
        public WaitlistResponse RestoreWaitlist(int id, string? clientId = null)
        {
            // The store receives both the server id and the client id, so a row that has never
            // synced can still be restored.
            var entries = SqliteStore.Current.RestoreCancelledWaitlist(id, clientId);
            // The lookup tries the id first, then a non-blank client id, then a bare "live" DTO.
            var entry = entries.FirstOrDefault(e => e.Id == id)
                ?? entries.FirstOrDefault(e => !string.IsNullOrWhiteSpace(clientId) && e.ClientId == clientId)
                ?? new WaitlistEntryDto { Id = id, Status = "live" };
            EnqueueCustomerVisit(entry);
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        // `ids` is optional: specific bookings can be cleared on their own.
        public WaitlistResponse ClearGuestBookings(System.Text.Json.JsonElement? payload)
        {
            // Only positive 32-bit integers in an "ids" array are kept. Strings, fractions, zero
            // and negatives are dropped. When the property is missing, the store gets an empty
            // list.
            var ids = new List<int>();
            if (payload is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
                foreach (var el in idsEl.EnumerateArray())
                    if (el.TryGetInt32(out var v) && v > 0) ids.Add(v);
            SqliteStore.Current.ClearGuestBookings(ids);
            var entries = SqliteStore.Current.LoadWaitlist();
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        public WaitlistResponse ClearWaitlistRows(System.Text.Json.JsonElement? payload)
        {
            // When "kind" is missing, it defaults to "all". The store decides what each kind
            // removes.
            var entries = SqliteStore.Current.RemoveWaitlistRows(ReadString(payload, "kind") ?? "all");
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        // CAPTAIN guest memory: keeps the guest name/phone the captain entered on this order.
        // Id 0 is a row still waiting on its first sync.
        private void KeepCaptainGuest(OrderDto order, string? name, string? phone)
        {
            // Orders with id 0 have no row to attach the guest to yet.
            if (order.Id == 0) return;
            var n = (name ?? "").Trim();
            var p = (phone ?? "").Trim();
            // Only non-empty values overwrite the order's fields, but the store still receives
            // both trimmed strings, including an empty one.
            if (n.Length == 0 && p.Length == 0) return;
            if (n.Length > 0) order.CustomerName = n;
            if (p.Length > 0) order.CustomerPhone = p;
            SqliteStore.Current.RememberOrderGuest(order.Id, n, p);
        }

        // Applies a captain-enabled offer to the order as a discount percentage.
        private void StampCaptainOffer(OrderDto order, int? offerId)
        {
            // Needs a synced order and a positive offer id. A null or non-positive id leaves the
            // order untouched.
            if (order.Id == 0 || offerId is not int id || id <= 0) return;
            var offer = SqliteStore.Current.FindDiscount(id);
            // Offers that are missing or not enabled for captains are ignored without error.
            if (offer is null || !offer.CaptainOn) return;

            // The total is the undiscounted sum of price × quantity over all items.
            decimal total = 0m;
            foreach (var item in order.Items)
                total += item.Price * item.Qty;

            decimal chosen;
            if (string.Equals(offer.Kind, "fixed", StringComparison.OrdinalIgnoreCase))
            {
                // A fixed amount becomes a percentage of the order total.
                var rupees = Math.Max(0m, Math.Min(offer.Value, total));
                // Rounded to 2 decimals: 100 off 300 gives 33.33. An empty order gives 0%.
                chosen = total > 0m ? Math.Round(rupees / total * 100m, 2) : 0m;
            }
            else
            {
                // Any other kind is treated as a percentage and clamped to 0..100.
                chosen = offer.Value < 0m ? 0m : offer.Value;
                if (chosen > 100m) chosen = 100m;
            }

            order.DiscountPct = chosen;
            order.OfferId = offer.Id;
            // `Recalc` runs before the write, so the stored discount matches the recalculated
            // order.
            Recalc(order);
            SqliteStore.Current.WriteOfferDiscount(order);
        }

        // Fills in the order's guest from the booking on its table, if there is one.
        private void StampBookedGuest(OrderDto order)
        {
            // Unsynced orders and orders without a positive table number are skipped.
            if (order.Id == 0) return;
            var tableNo = order.TableNo ?? 0;
            if (tableNo <= 0) return;
            var booking = SqliteStore.Current.FindBooking(tableNo);
            if (booking == null) return;
            // Only blank name or phone fields are filled, so details the captain already entered
            // win over the booking.
            if (string.IsNullOrWhiteSpace(order.CustomerName))
                order.CustomerName = booking.Name?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(order.CustomerPhone))
                order.CustomerPhone = booking.Mobile?.Trim() ?? "";
            // The guest is written back even when neither field changed.
            SqliteStore.Current.RememberOrderGuest(order.Id, order.CustomerName, order.CustomerPhone);
        }

        // A successful KOT/dine-in move from Booked must clear inside the same publish.
        private void ReleaseBookingForPlacedOrder(OrderDto order)
        {
            // Only placed orders (running, printed or pending, compared case-insensitively)
            // release a booking.
            var status = (order.Status ?? "").Trim().ToLowerInvariant();
            if (status != "running" && status != "printed" && status != "pending") return;
            var type = (order.Type ?? "").Trim().ToLowerInvariant();
            // Takeaway kinds never hold a table.
            if (type is "pickup" or "parcel" or "delivery") return;

            var tableNo = order.TableNo ?? 0;
            var tableId = order.TableId ?? 0;
            // Either a table number or a table id is enough to find the booked table.
            if (tableNo <= 0 && tableId <= 0) return;
            // Nothing is published unless the store reports that a booking was actually cleared.
            if (!SqliteStore.Current.ClearBookedTable(tableNo, tableId)) return;
            PublishWaitlist(SqliteStore.Current.LoadWaitlist());
            PublishFloor();
        }

        public WaitlistResponse BookWaitlist(System.Text.Json.JsonElement? payload)
        {
            // Unlike seating, booking does not queue a customer visit.
            var entries = SqliteStore.Current.BookWaitlist(ReadInt(payload, "id"), ReadBookTables(payload));
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        private WaitlistResponse ChangeWaitlist(int id, string status)
        {
            // An id of 0 means the payload had no usable id.
            if (id == 0) throw new InvalidOperationException("Waiting guest not found.");
            var entries = SqliteStore.Current.SetWaitlistStatus(id, status);
            // A DTO carrying the requested status is used when the changed row is absent from the
            // returned list.
            var entry = entries.FirstOrDefault(e => e.Id == id) ?? new WaitlistEntryDto { Id = id, Status = status };
            EnqueueCustomerVisit(entry);
            PublishWaitlist(entries);
            PublishFloor();
            return new WaitlistResponse { Entries = entries };
        }

        private void EnqueueCustomerVisit(WaitlistEntryDto? entry)
        {
            // Entries without an id or without a stored visit row are skipped.
            if (entry == null || entry.Id == 0) return;
            var visit = SqliteStore.Current.LoadCustomerVisitByWaitlist(entry.Id);
            if (visit == null) return;
            Enqueue("POST", "/customers/visits", new
            {
                waitlist_id = visit.WaitlistId,
                name = visit.Name,
                phone = visit.Phone,
                party_size = visit.PartySize,
                status = visit.Status,
                arrived_at = visit.ArrivedAt,
                seated_at = visit.SeatedAt,
                cancelled_at = visit.CancelledAt,
                wait_seconds = visit.WaitSeconds,
                visit_date = visit.VisitDate,
                weekday = visit.Weekday,
            });
        }

        // Push the current waiting set to the shared waiting-room screen over the relay channel.
        private static void PublishWaitlist(List<WaitlistEntryDto> entries)
        {
            // Each publish has its own try, so a relay failure still lets `WaitlistIngest` run,
            // and neither can fail the waitlist action that called it.
            try { evvoVik.Connectivity.RelayClient.Current.PublishEvent("waitlist.updated", new WaitlistResponse { Entries = entries }); } catch { }
            try { WaitlistIngest.ReportLive(entries); } catch { }
        }

        // Moving a guest onto a table is the FLOOR's truth changing — push that too.
        private static void PublishFloor()
        {
            // The floor goes out through `Current.LocalTables()`, so the kot-to-dine rewrite
            // follows that instance's `KitchenDisplay` setting.
            try { evvoVik.Connectivity.RelayClient.Current.PublishEvent("tables.updated", Current.LocalTables()); } catch { }
            // Publish the compact booked set immediately.
            Current.RefreshBookedDots();
        }
    }
}
