/*
 * Runs an in-process ASP.NET Core web server that exposes the local POS data over HTTP, plus a
 * WebSocket relay, on the LAN port stored in SqliteStore. StartAsync first stops any previous
 * instance. It then builds a Kestrel host bound to every interface, with open CORS and WebSocket
 * keep-alive, registers the routes through Map, and finally updates IsListening and LastError.
 * Most routes go through Auth or AuthAsync: these resolve a device token with TryAuth, put the
 * device id in HttpContext.Items for the handler, and turn any handler exception into a 400 Fail
 * envelope. Request bodies are read by ReadEnvelope, which accepts either a wrapper object with a
 * payload field or a bare JSON object. Health, owner login, station calls, pairing, PIN and staff
 * login skip the token check, and the LAN snapshot and LAN order routes are gated by the outlet
 * code instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace evvoVik.LocalApi
{
    // Captain's OWN HTTP + WebSocket server, hosted in-process.
    // Listens on every interface at the configured LAN port, so devices on
    // the same Wi-Fi can reach it even if the internet is down.
    public sealed class LocalApiHost
    {
        /// <summary>
        /// Single shared instance; the ready probe reads Current.IsListening, so only this
        /// instance's state is reported there.
        /// </summary>
        public static readonly LocalApiHost Current = new();

        /// <summary>
        /// Both _app and _cts are null while stopped; StopAsync always resets them to null, even
        /// when stopping throws.
        /// </summary>
        private WebApplication? _app;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The 8787 default is overwritten from SqliteStore.Current.LanPort on every StartAsync
        /// before binding, and it keeps that value after a failed start, so it reports the port
        /// that was attempted.
        /// </summary>
        public int Port { get; private set; } = 8787;
        /// <summary>
        /// Set true only after the host has fully started, and cleared at the very start of
        /// StopAsync or on a failed start.
        /// </summary>
        public bool IsListening { get; private set; }
        /// <summary>
        /// Holds the exception message of the last failed start and is cleared by a successful
        /// start; StopAsync leaves it untouched.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Applied only where it is passed explicitly: the typed payload Deserialize calls, the LAN
        /// order body and the waitlist SerializeToElement calls. The Results.Json responses do not
        /// receive these options.
        /// </summary>
        static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public async Task StartAsync()
        {
            // Stopping first makes StartAsync usable as a restart, for example after the LAN port
            // setting changes, and releases the old listener before the port is bound again.
            await StopAsync().ConfigureAwait(false);
            // The port is re-read on each start, so a changed setting takes effect only through
            // another StartAsync.
            Port = SqliteStore.Current.LanPort;
            // This token is handed to _app.StartAsync and cancelled by StopAsync.
            _cts = new CancellationTokenSource();

            try
            {
                // Empty Args keeps the process command line from feeding host configuration.
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    ApplicationName = "Evvovik",
                    Args = Array.Empty<string>()
                });

                // With the logging providers and startup status messages removed, a startup error
                // is visible only through LastError.
                builder.Logging.ClearProviders();
                builder.WebHost.SuppressStatusMessages(true);

                builder.WebHost.UseKestrel(options =>
                {
                    // Binds the any-address endpoint on Port; if the port is taken, the failure
                    // surfaces at _app.StartAsync below and lands in the catch.
                    options.ListenAnyIP(Port);
                });

                // Any origin, header and method is allowed, so browser pages served from another
                // origin can call these endpoints.
                builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
                    .AllowAnyOrigin()
                    .AllowAnyHeader()
                    .AllowAnyMethod()));

                _app = builder.Build();
                // CORS and WebSocket middleware are added before the routes are mapped, so
                // preflight requests and upgrade requests are handled before the endpoints run.
                _app.UseCors();
                // Accepted sockets get a ping frame every 20 seconds while idle.
                _app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

                // Routes are registered after the middleware and before the start, because
                // endpoints cannot be added once the host is running.
                Map(_app);

                // The token only covers the startup itself; once started, the host is shut down
                // through StopAsync.
                await _app.StartAsync(_cts.Token).ConfigureAwait(false);
                IsListening = true;
                LastError = null;
            }
            catch (Exception ex)
            {
                // On failure, _app and _cts may already be assigned, and the next StartAsync or
                // StopAsync disposes them.
                IsListening = false;
                LastError = ex.Message;
            }
        }

        public async Task StopAsync()
        {
            // Cleared first so the ready probe reports "stopped" while shutdown is still in
            // progress.
            IsListening = false;
            // Exceptions from cancel, stop and dispose are swallowed, so StopAsync always reaches
            // the reset of the fields at the end.
            try { _cts?.Cancel(); } catch { }

            if (_app != null)
            {
                // In-flight requests get up to two seconds before the host stops.
                try { await _app.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
                try { await _app.DisposeAsync().ConfigureAwait(false); } catch { }
            }

            _app = null;
            // The token source is disposed only after the app has stopped, so its token is not
            // used by a running host.
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Registers every route; the method is static, so handlers reach instance state only
        /// through Current.
        /// </summary>
        static void Map(WebApplication app)
        {
            // WS relay channel for paired devices
            app.Map("/relay", async ctx =>
            {
                // Plain HTTP requests to the relay get 400 before any token check.
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                // The token is checked before the upgrade, so a client without a valid device
                // token never receives a socket.
                if (!TryAuth(ctx.Request, out _))
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                // LanRelaySession.RunAsync owns the socket until it returns. RequestAborted fires
                // when the client disconnects or the server stops, and the finally block disposes
                // the socket either way.
                var socket = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                try { await LanRelaySession.RunAsync(socket, ctx.RequestAborted).ConfigureAwait(false); }
                finally { socket.Dispose(); }
            });

            // Unauthenticated; ReqId echoes the caller's X-Request-Id header, or null when that
            // header is absent.
            app.MapGet("/api/v1/health", (HttpRequest req) =>
                Results.Json(LanOperations.Ok(ReqId(req), PosStore.Current.LocalHealth())));

            // Always answers "ok" as long as the process is serving requests, regardless of the
            // store state.
            app.MapGet("/api/v1/health/live", () =>
                Results.Json(new { status = "ok" }));

            app.MapGet("/api/v1/health/ready", () =>
                Results.Json(new { status = Current.IsListening ? "ok" : "stopped" }));

            // Owner login
            app.MapPost("/api/v1/owner/login", async (HttpRequest req) =>
            {
                try
                {
                    // Any exception here, including a credential failure inside OwnerLogin, is
                    // reported as 401 with a null request id.
                    var env = await ReadEnvelope(req).ConfigureAwait(false);
                    var data = await LanOperations.OwnerLogin(env.Payload).ConfigureAwait(false);
                    return Results.Json(LanOperations.Ok(env.RequestId, data));
                }
                catch (Exception ex)
                {
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status401Unauthorized);
                }
            });

            // Station calls (no device token)
            app.MapPost("/api/v1/stations/call", async (HttpRequest req) =>
            {
                JsonElement body;
                try
                {
                    // The whole body is parsed as a document. The root is cloned because the
                    // document is disposed when this block ends, which would leave an uncloned
                    // element unusable.
                    using var doc = await JsonDocument.ParseAsync(req.Body).ConfigureAwait(false);
                    body = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Only malformed JSON returns 400 at this point; an empty body also throws
                    // JsonException and lands here.
                    return Results.Json(LanOperations.Fail(null, "Invalid request"), statusCode: StatusCodes.Status400BadRequest);
                }
                try
                {
                    // The StationCall result is returned as it is, not wrapped in an Ok envelope.
                    return Results.Json(LanOperations.StationCall(body));
                }
                catch (UnauthorizedAccessException ex)
                {
                    // UnauthorizedAccessException from StationCall maps to 401, while any other
                    // exception maps to 400.
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status401Unauthorized);
                }
                catch (Exception ex)
                {
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status400BadRequest);
                }
            });

            // Pairing is unauthenticated, because it is how a device obtains its token in the
            // first place.
            app.MapPost("/api/v1/devices/pair", async (HttpRequest req) =>
            {
                try
                {
                    var env = await ReadEnvelope(req).ConfigureAwait(false);
                    return Results.Json(LanOperations.Ok(env.RequestId, LanOperations.Pair(env.Payload)));
                }
                catch (Exception ex)
                {
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status400BadRequest);
                }
            });

            app.MapPost("/api/v1/devices/pin-login", async (HttpRequest req) =>
            {
                try
                {
                    var env = await ReadEnvelope(req).ConfigureAwait(false);
                    return Results.Json(LanOperations.Ok(env.RequestId, LanOperations.PinLogin(env.Payload)));
                }
                catch (Exception ex)
                {
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status400BadRequest);
                }
            });

            app.MapPost("/api/v1/devices/staff-login", async (HttpRequest req) =>
            {
                try
                {
                    var env = await ReadEnvelope(req).ConfigureAwait(false);
                    return Results.Json(LanOperations.Ok(env.RequestId, LanOperations.StaffLogin(env.Payload)));
                }
                catch (Exception ex)
                {
                    return Results.Json(LanOperations.Fail(null, ex.Message), statusCode: StatusCodes.Status400BadRequest);
                }
            });

            app.MapGet("/api/v1/sync", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.LocalSync())));

            // The outlet code takes the place of a device token here, and the snapshot is returned
            // without the Ok envelope.
            app.MapGet("/api/v1/lan/snapshot", (HttpRequest req) =>
            {
                if (!LanCodeOk(req))
                    return Results.Json(LanOperations.Fail(null, "Wrong restaurant"), statusCode: StatusCodes.Status403Forbidden);
                return Results.Json(PosStore.Current.LanSnapshot());
            });

            app.MapPost("/api/v1/lan/orders", async (HttpRequest req) =>
            {
                if (!LanCodeOk(req))
                    return Results.Json(LanOperations.Fail(null, "Wrong restaurant"), statusCode: StatusCodes.Status403Forbidden);

                CreateOrderPayload? payload;
                try
                {
                    // A body of literal null deserializes to null, which is replaced by an empty
                    // payload below.
                    payload = await JsonSerializer.DeserializeAsync<CreateOrderPayload>(req.Body, Json).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(LanOperations.Fail(null, "Invalid order"), statusCode: StatusCodes.Status400BadRequest);
                }

                // Unlike the device routes, this route reads its idempotency key from the header;
                // the key is an empty string when the header is missing.
                var idem = req.Headers["Idempotency-Key"].ToString();
                var order = PosStore.Current.ImportLanOrder(payload ?? new CreateOrderPayload(), idem);
                return Results.Json(order);
            });

            app.MapGet("/api/v1/devices", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), new
                {
                    data = PosStore.Current.LocalPairedDevices().Select(ToDeviceDto)
                })));

            app.MapGet("/api/v1/devices/me", (HttpRequest req) =>
                Auth(req, () =>
                {
                    // TryAuth stored the device id in Items before Auth invoked this lambda.
                    var deviceId = req.HttpContext.Items["device_id"] as string;
                    return LanOperations.Ok(ReqId(req), PosStore.Current.LocalDeviceProfile(deviceId));
                }));

            app.MapGet("/api/v1/tables", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.LocalTables())));

            app.MapGet("/api/v1/menu", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.LocalMenu())));

            app.MapPost("/api/v1/menu/items", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                // This route has no id, so 0 is passed; the /{id} route below passes the route id
                // to the same SaveMenuItem.
                return LanOperations.Ok(env.RequestId ?? ReqId(req), LanOperations.SaveMenuItem(env.Payload, 0));
            }));

            app.MapPost("/api/v1/menu/items/{id:int}", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), LanOperations.SaveMenuItem(env.Payload, id));
            }));

            app.MapPost("/api/v1/employees", (HttpRequest req) => AuthAsync(req, async () =>
            {
                // The owner check runs before the body is read, and any exception it throws
                // becomes a 400 through AuthAsync.
                LanOperations.RequireStaffOwner(req.HttpContext.Items["device_id"] as string);
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), LanOperations.SaveEmployee(env.Payload, 0));
            }));

            app.MapDelete("/api/v1/employees/{id:int}", (int id, HttpRequest req) =>
                Auth(req, () =>
                {
                    LanOperations.RequireStaffOwner(req.HttpContext.Items["device_id"] as string);
                    return LanOperations.Ok(ReqId(req), LanOperations.DeleteEmployee(id));
                }));

            // PATCH reuses SaveEmployee with the route id, while POST passes 0.
            app.MapPatch("/api/v1/employees/{id:int}", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                LanOperations.RequireStaffOwner(req.HttpContext.Items["device_id"] as string);
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), LanOperations.SaveEmployee(env.Payload, id));
            }));

            // BlankToNull turns missing or whitespace query values into null, so each of those
            // filters is passed as null.
            app.MapGet("/api/v1/orders/history", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), new
                {
                    data = SqliteStore.Current.LoadHistory(
                        BlankToNull(req.Query["status"]),
                        BlankToNull(req.Query["from"]),
                        BlankToNull(req.Query["to"]),
                        BlankToNull(req.Query["q"]))
                })));

            app.MapGet("/api/v1/employees", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), new { data = SqliteStore.Current.LoadEmployees() })));

            app.MapGet("/api/v1/owner/data", (HttpRequest req) =>
                Auth(req, () =>
                {
                    var deviceId = req.HttpContext.Items["device_id"] as string;
                    // This exception is caught by Auth and returned as a 400 Fail envelope, not a
                    // 401.
                    if (!SqliteStore.Current.DeviceIsOwner(deviceId))
                        throw new UnauthorizedAccessException("Only the owner can open this data.");
                    return LanOperations.Ok(ReqId(req), new
                    {
                        data = SqliteStore.Current.LoadOwnerData(
                            BlankToNull(req.Query["action"]),
                            BlankToNull(req.Query["area"]),
                            BlankToNull(req.Query["from"]),
                            BlankToNull(req.Query["to"]),
                            BlankToNull(req.Query["q"]))
                    });
                }));

            app.MapGet("/api/v1/books", (HttpRequest req) =>
                Auth(req, () =>
                {
                    var deviceId = req.HttpContext.Items["device_id"] as string;
                    if (!SqliteStore.Current.DeviceIsOwner(deviceId))
                        throw new UnauthorizedAccessException("Only the owner can open this data.");
                    return LanOperations.Ok(ReqId(req), SqliteStore.Current.OwnerBooks(
                        BlankToNull(req.Query["from"]),
                        BlankToNull(req.Query["to"]),
                        BlankToNull(req.Query["ledger"])));
                }));

            app.MapGet("/api/v1/orders/open", (HttpRequest req) =>
                Auth(req, () =>
                {
                    // A failed parse leaves 0; for example, ?table_no=abc gives tableNo 0, and a
                    // missing table_id also gives 0.
                    int.TryParse(req.Query["table_id"], out var tableId);
                    int.TryParse(req.Query["table_no"], out var tableNo);
                    var open = PosStore.Current.GetLocalOpenOrder(tableId, tableNo, null);
                    return LanOperations.Ok(ReqId(req), open);
                }));

            app.MapGet("/api/v1/orders/{id:int}", (int id, HttpRequest req) =>
                Auth(req, () =>
                {
                    // A missing order throws, which Auth turns into a 400 with the message "Order
                    // not found.".
                    var order = PosStore.Current.GetLocalOrder(id) ?? throw new InvalidOperationException("Order not found.");
                    return LanOperations.Ok(ReqId(req), order);
                }));

            app.MapPost("/api/v1/orders", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                // An empty or unparseable body gives a null Payload and therefore a default
                // payload. The idempotency key comes from the envelope body, not from a header.
                var payload = env.Payload?.Deserialize<CreateOrderPayload>(Json) ?? new CreateOrderPayload();
                var order = PosStore.Current.CreateLocalOrder(payload, env.IdempotencyKey, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            app.MapPost("/api/v1/orders/{id:int}/items", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var payload = env.Payload?.Deserialize<AddItemsPayload>(Json) ?? new AddItemsPayload();
                var order = PosStore.Current.AddLocalItems(id, payload, env.IdempotencyKey, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            app.MapPost("/api/v1/orders/{id:int}/running-edit", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var payload = env.Payload?.Deserialize<AddItemsPayload>(Json) ?? new AddItemsPayload();
                var result = PosStore.Current.ApplyRunningEdit(id, payload, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), result);
            }));

            app.MapPost("/api/v1/orders/{id:int}/edit-items", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var payload = env.Payload?.Deserialize<AddItemsPayload>(Json) ?? new AddItemsPayload();
                var order = PosStore.Current.EditLocalItems(id, payload, env.IdempotencyKey, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            app.MapPost("/api/v1/orders/{id:int}/drop-line", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var lineId = 0;
                // A missing or non-integer line_id leaves lineId at 0, which is passed on as it
                // is.
                if (env.Payload is { } el && el.TryGetProperty("line_id", out var lid) && lid.TryGetInt32(out var li))
                    lineId = li;
                var order = PosStore.Current.DropLocalLine(id, lineId, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            // Captain prints or marks a KOT or a bill
            app.MapPost("/api/v1/orders/{id:int}/kot", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.PrintLocalKot(id))));
            // The -mark routes call the Note methods, while the plain kot and print routes call
            // the Print methods.
            app.MapPost("/api/v1/orders/{id:int}/kot-mark", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.NoteCaptainKot(id))));
            app.MapPost("/api/v1/orders/{id:int}/print", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.PrintLocalBill(id))));
            app.MapPost("/api/v1/orders/{id:int}/print-mark", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.NoteCaptainBill(id))));

            // Dispatch builds the whole result, which is returned without an Ok wrapper; this
            // operation is not given the device id, unlike order.move below.
            app.MapPost("/api/v1/orders/kot", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var result = LanOperations.Dispatch("order.kot", env.Payload, env.IdempotencyKey,
                    env.RequestId ?? ReqId(req));
                return result;
            }));

            app.MapPost("/api/v1/orders/{id:int}/pay", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var deviceId = req.HttpContext.Items["device_id"] as string;
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var payload = env.Payload?.Deserialize<PayPayload>(Json) ?? new PayPayload();
                var order = PosStore.Current.PayLocalOrder(id, payload, env.IdempotencyKey, deviceId);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            app.MapPost("/api/v1/orders/move", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var result = LanOperations.Dispatch("order.move", env.Payload, env.IdempotencyKey,
                    env.RequestId ?? ReqId(req),
                    req.HttpContext.Items["device_id"] as string);
                return result;
            }));

            app.MapPost("/api/v1/orders/{id:int}/cancel", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                // Cancellation passes the idempotency key but no device id.
                var order = PosStore.Current.CancelLocalOrder(id, env.IdempotencyKey);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
            }));

            // Kitchen reads pending KOT dispatches, then acks them
            app.MapGet("/api/v1/kot/pending", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.ListPendingKot())));
            // Acknowledges a single pending dispatch by its id.
            app.MapPost("/api/v1/kot/{id:int}/ack", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.AckKotDispatch(id))));

            app.MapGet("/api/v1/waitlist", (HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.LocalWaitlist())));

            app.MapPost("/api/v1/waitlist", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var entry = PosStore.Current.CreateWaitlist(env.Payload);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), entry);
            }));

            app.MapPost("/api/v1/waitlist/{id:int}/update", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var entry = PosStore.Current.UpdateWaitlist(id, env.Payload);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), entry);
            }));

            app.MapPost("/api/v1/waitlist/{id:int}/dine", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var tableNo = 0;
                var tableId = 0;
                var tables = new System.Collections.Generic.List<(int No, int Id)>();
                // Normalizes the seating request. Entries in tables are kept only when they are
                // objects with no > 0; duplicates by no are dropped so the first one wins; and a
                // single table_no/table_id is the fallback when no valid entry remains.
                if (env.Payload is { ValueKind: JsonValueKind.Object } el)
                {
                    if (el.TryGetProperty("table_no", out var tn) && tn.TryGetInt32(out var tno))
                        tableNo = tno;
                    if (el.TryGetProperty("table_id", out var ti) && ti.TryGetInt32(out var tiv))
                        tableId = tiv;
                    if (el.TryGetProperty("tables", out var tablesEl) && tablesEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var t in tablesEl.EnumerateArray())
                        {
                            var itemNo = 0;
                            var itemId = 0;
                            if (t.ValueKind != JsonValueKind.Object) continue;
                            if (t.TryGetProperty("no", out var no) && no.TryGetInt32(out var n))
                                itemNo = n;
                            if (t.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var iid))
                                itemId = iid;
                            // Example: tables [{no:4,id:10},{no:4,id:11},{no:0,id:12}] yields just
                            // (4,10).
                            if (itemNo > 0 && tables.All(table => table.No != itemNo))
                                tables.Add((itemNo, itemId));
                        }
                    }
                }
                if (tables.Count == 0 && tableNo > 0)
                    tables.Add((tableNo, tableId));
                using var ms = new System.IO.MemoryStream();
                // The inner using block disposes the writer, which flushes it, before ms.ToArray
                // reads the buffer; reading earlier could miss buffered bytes.
                using (var body = new System.Text.Json.Utf8JsonWriter(ms))
                {
                    body.WriteStartObject();
                    body.WriteNumber("id", id);
                    // table_no and table_id are rewritten from the first kept table, so payload
                    // table_no 7 with tables [{no:4,id:9}] is sent on as table_no 4, table_id 9.
                    body.WriteNumber("table_no", tables.Count > 0 ? tables[0].No : 0);
                    body.WriteNumber("table_id", tables.Count > 0 ? tables[0].Id : 0);
                    body.WritePropertyName("tables");
                    body.WriteStartArray();
                    foreach (var table in tables)
                    {
                        body.WriteStartObject();
                        body.WriteNumber("no", table.No);
                        body.WriteNumber("id", table.Id);
                        body.WriteEndObject();
                    }
                    body.WriteEndArray();
                    body.WriteEndObject();
                }
                using var bodyDoc = System.Text.Json.JsonDocument.Parse(ms.ToArray());
                // The root is cloned because bodyDoc is disposed when this lambda returns.
                var result = PosStore.Current.SeatWaitlist(bodyDoc.RootElement.Clone());
                return LanOperations.Ok(env.RequestId ?? ReqId(req), result);
            }));

            // Builds a one-property {"id": id} element, because CancelWaitlist takes a JSON
            // element rather than an id.
            app.MapPost("/api/v1/waitlist/{id:int}/cancel", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.CancelWaitlist(
                    JsonSerializer.SerializeToElement(new { id }, Json)))));

            app.MapPost("/api/v1/waitlist/{id:int}/release", (int id, HttpRequest req) =>
                Auth(req, () => LanOperations.Ok(ReqId(req), PosStore.Current.ReleaseWaitlist(id))));

            app.MapPost("/api/v1/waitlist/{id:int}/restore", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                string? clientId = null;
                // client_id is used only when it is a JSON string; otherwise null is passed.
                if (env.Payload is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty("client_id", out var cid) &&
                    cid.ValueKind == JsonValueKind.String)
                    clientId = cid.GetString();
                return LanOperations.Ok(env.RequestId ?? ReqId(req), PosStore.Current.RestoreWaitlist(id, clientId));
            }));

            app.MapPost("/api/v1/waitlist/clear", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), PosStore.Current.ClearWaitlistRows(env.Payload));
            }));

            app.MapPost("/api/v1/waitlist/clear-bookings", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                return LanOperations.Ok(env.RequestId ?? ReqId(req), PosStore.Current.ClearGuestBookings(env.Payload));
            }));

            // Unlike dine, booking keeps duplicate table numbers and leaves table_no/table_id
            // exactly as sent, even when tables is present. For example, table_no 7 with tables
            // [{no:4}] is sent as table_no 7 with a tables list of [{no:4,id:0}].
            app.MapPost("/api/v1/waitlist/{id:int}/book", (int id, HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var tableNo = 0;
                var tableId = 0;
                var tables = new System.Collections.Generic.List<object>();
                if (env.Payload is { ValueKind: JsonValueKind.Object } el)
                {
                    if (el.TryGetProperty("table_no", out var tn) && tn.TryGetInt32(out var tno))
                        tableNo = tno;
                    if (el.TryGetProperty("table_id", out var ti) && ti.TryGetInt32(out var tiv))
                        tableId = tiv;
                    if (el.TryGetProperty("tables", out var tablesEl) && tablesEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var t in tablesEl.EnumerateArray())
                        {
                            var itemNo = 0;
                            var itemId = 0;
                            if (t.ValueKind != JsonValueKind.Object) continue;
                            if (t.TryGetProperty("no", out var no) && no.TryGetInt32(out var n))
                                itemNo = n;
                            if (t.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var iid))
                                itemId = iid;
                            if (itemNo > 0)
                                tables.Add(new { no = itemNo, id = itemId });
                        }
                    }
                }
                if (tables.Count == 0 && tableNo > 0)
                    tables.Add(new { no = tableNo, id = tableId });
                // The property names are already lowercase, so the camelCase policy leaves
                // table_no, table_id and tables unchanged.
                var result = PosStore.Current.BookWaitlist(JsonSerializer.SerializeToElement(
                    new { id, table_no = tableNo, table_id = tableId, tables }, Json));
                return LanOperations.Ok(env.RequestId ?? ReqId(req), result);
            }));

            // Online (web/app) order intake
            app.MapPost("/api/v1/online-orders", (HttpRequest req) => AuthAsync(req, async () =>
            {
                var env = await ReadEnvelope(req).ConfigureAwait(false);
                var dto = env.Payload?.Deserialize<OrderDto>(Json) ?? new OrderDto();
                // An order with no items is treated as a plain CreateOrderPayload and created
                // directly with no device id, bypassing the online queue.
                if (dto.Items.Count == 0)
                {
                    var payload = env.Payload?.Deserialize<CreateOrderPayload>(Json) ?? new CreateOrderPayload();
                    var order = PosStore.Current.CreateLocalOrder(payload, env.IdempotencyKey, null);
                    return LanOperations.Ok(env.RequestId ?? ReqId(req), order);
                }
                // A false result from TryEnqueue becomes a localized error, which AuthAsync
                // returns as 400.
                if (!OnlineOrderIngest.TryEnqueue(dto))
                    throw new InvalidOperationException(Loc.T("online_channel_off"));
                // Returns the newest entry in PosStore.Current.Incoming, or the submitted dto when
                // that list is empty.
                var last = PosStore.Current.Incoming.LastOrDefault();
                return LanOperations.Ok(env.RequestId ?? ReqId(req), last ?? dto);
            }));
        }

        /// <summary>
        /// Authenticates first, so the action only runs with device_id set. A token failure returns
        /// 401, and any exception from the action returns a 400 Fail envelope carrying the request
        /// id.
        /// </summary>
        static IResult Auth(HttpRequest req, Func<object> action)
        {
            if (!TryAuth(req, out var error))
                return Results.Json(LanOperations.Fail(ReqId(req), error), statusCode: StatusCodes.Status401Unauthorized);
            try
            {
                return Results.Json(action());
            }
            catch (Exception ex)
            {
                return Results.Json(LanOperations.Fail(ReqId(req), ex.Message), statusCode: StatusCodes.Status400BadRequest);
            }
        }

        /// <summary>
        /// Same flow as Auth, for handlers that await the body; a failure while reading the body
        /// inside the action also becomes a 400.
        /// </summary>
        static async Task<IResult> AuthAsync(HttpRequest req, Func<Task<object>> action)
        {
            if (!TryAuth(req, out var error))
                return Results.Json(LanOperations.Fail(ReqId(req), error), statusCode: StatusCodes.Status401Unauthorized);
            try
            {
                return Results.Json(await action().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                return Results.Json(LanOperations.Fail(ReqId(req), ex.Message), statusCode: StatusCodes.Status400BadRequest);
            }
        }

        static bool TryAuth(HttpRequest req, out string? error)
        {
            // Preset so that a missing or blank token reports "Device token required.".
            error = "Device token required.";
            var auth = req.Headers.Authorization.ToString();
            string? token = null;
            // A Bearer authorization header takes precedence over X-Device-Token, and its prefix
            // is matched case-insensitively; for example, "bearer  abc " yields "abc".
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = auth["Bearer ".Length..].Trim();
            else
                token = req.Headers["X-Device-Token"].ToString();

            if (string.IsNullOrWhiteSpace(token)) return false;
            // Returns the device id for a known token, or null; its name indicates it also records
            // the device as seen.
            var deviceId = SqliteStore.Current.AuthenticateAndTouch(token);
            if (deviceId == null)
            {
                error = "Unknown device token.";
                return false;
            }
            // Handlers read this Items entry to attribute changes and to run the owner checks.
            req.HttpContext.Items["device_id"] = deviceId;
            // Called on every successful authentication, including relay upgrades.
            PosStore.Current.NoteCaptainSeen();
            return true;
        }

        /// <summary>
        /// Timestamps use the round-trip "o" format; a null LastSeenUtc becomes a JSON null.
        /// </summary>
        static object ToDeviceDto(PairedDevice d) => new
        {
            device_id = d.DeviceId,
            name = d.Name,
            online = d.Online,
            last_seen_utc = d.LastSeenUtc?.ToString("o"),
            created_at = d.CreatedAt.ToString("o"),
            employee_id = d.EmployeeId
        };

        /// <summary>
        /// Passes only when both codes are non-empty after trimming, they match case-insensitively,
        /// and PrivateMode is on. For example, " ab12 " matches "AB12", but any code fails while
        /// PrivateMode is off.
        /// </summary>
        static bool LanCodeOk(HttpRequest req)
        {
            var code = (req.Query["code"].ToString() ?? "").Trim();
            var mine = (PosStore.Current.ResolvedOutletCode() ?? "").Trim();
            return code.Length > 0 && mine.Length > 0 &&
                   string.Equals(code, mine, StringComparison.OrdinalIgnoreCase) &&
                   PosStore.Current.PrivateMode;
        }

        static string? BlankToNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// A whitespace-only header counts as absent.
        /// </summary>
        static string? ReqId(HttpRequest req)
        {
            var v = req.Headers["X-Request-Id"].ToString();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        /// <summary>
        /// Returns an empty envelope, with every field null, for a declared zero length, a null
        /// stream, malformed JSON or a non-object root, so handlers go on with default payloads
        /// instead of failing. A body sent without Content-Length is still parsed.
        /// </summary>
        static async Task<LanEnvelope> ReadEnvelope(HttpRequest req)
        {
            if (req.ContentLength == 0 || req.Body == Stream.Null)
                return new LanEnvelope();
            try
            {
                using var doc = await JsonDocument.ParseAsync(req.Body).ConfigureAwait(false);
                // Cloned so the values outlive the disposed document.
                var root = doc.RootElement.Clone();
                var env = new LanEnvelope();
                if (root.ValueKind != JsonValueKind.Object) return env;
                if (root.TryGetProperty("request_id", out var rid)) env.RequestId = rid.GetString();
                if (root.TryGetProperty("device_id", out var did)) env.DeviceId = did.GetString();
                if (root.TryGetProperty("idempotency_key", out var idem)) env.IdempotencyKey = idem.GetString();
                if (root.TryGetProperty("operation", out var op)) env.Operation = op.GetString();
                // A body without a payload property becomes the payload as a whole, so
                // {"table_no":3} yields Payload {"table_no":3} and a null RequestId.
                if (root.TryGetProperty("payload", out var pl)) env.Payload = pl.Clone();
                else env.Payload = root.Clone();
                return env;
            }
            catch (JsonException)
            {
                return new LanEnvelope();
            }
        }
    }
}
