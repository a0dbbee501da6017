/*
 * Maps order operations onto REST endpoints of the shared API client. Each method returns the
 * client's task without awaiting it, so request and status failures surface to the caller. Create
 * and add-items forward an optional idempotency key, while pay, print, reopen and cancel send
 * none. History assembles a query string from whichever filters are set. The pending-online pair
 * lets the online ingest list parked website and QR orders and acknowledge each one after storing
 * it locally.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace evvoVik.Bridge;

public static class OrdersBridge
{
    public static Task<OrderResponse> OpenAsync(int tableId, int tableNo)
    {
        // The table id wins when positive. Table 12 sends "table_id=12" and ignores the number,
        // while id 0 with number 7 sends "table_no=7".
        var q = tableId > 0 ? $"table_id={tableId}" : $"table_no={tableNo}";
        return ApiClient.Current.GetAsync<OrderResponse>("/orders?" + q);
    }

    public static Task<OrderResponse> CreateAsync(CreateOrderPayload body, string? idem = null)
        => ApiClient.Current.PostAsync<OrderResponse>("/orders", body, idem);

    public static Task<OrderResponse> AddItemsAsync(int orderId, AddItemsPayload body, string? idem = null)
        => ApiClient.Current.PostAsync<OrderResponse>($"/orders/{orderId}/items", body, idem);

    /// <param name="body">e.g. new { customer_gstin = ... } or null for none.</param>
    public static Task<OrderResponse> PrintAsync(int orderId, object? body = null)
        => ApiClient.Current.PostAsync<OrderResponse>($"/orders/{orderId}/print", body ?? new { });

    /// <summary>
    /// These action endpoints take an empty JSON object as their body.
    /// </summary>
    public static Task<OrderResponse> ReopenAsync(int orderId)
        => ApiClient.Current.PostAsync<OrderResponse>($"/orders/{orderId}/reopen", new { });

    public static Task<OrderResponse> PayAsync(int orderId, PayPayload body)
        => ApiClient.Current.PostAsync<OrderResponse>($"/orders/{orderId}/pay", body);

    public static Task<OrderResponse> CancelAsync(int orderId)
        => ApiClient.Current.PostAsync<OrderResponse>($"/orders/{orderId}/cancel", new { });

    public static Task<OrderResponse> GetAsync(int id)
        => ApiClient.Current.GetAsync<OrderResponse>($"/orders/{id}");

    public static Task<LiveOrdersResponse> LiveAsync()
        => ApiClient.Current.GetAsync<LiveOrdersResponse>("/orders/live");

    /// <summary>
    /// Server-filtered order history. <paramref name="all"/> lifts the date gate;
    /// <paramref name="page"/>/<paramref name="perPage"/> page through the results
    /// (0 = API default).
    /// </summary>
    public static Task<OrderHistoryResponse> HistoryAsync(
        string? status = null, string? from = null, string? to = null,
        string? q = null, bool all = false, int page = 0, int perPage = 0)
    {
        // Filters are added in a fixed order and each text value is URI-escaped. For example,
        // status "paid" with page 2 gives "/orders/history?status=paid&page=2", and "a&b" as q
        // becomes "q=a%26b".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(status)) parts.Add("status=" + System.Uri.EscapeDataString(status));
        if (!string.IsNullOrWhiteSpace(from))   parts.Add("from="   + System.Uri.EscapeDataString(from));
        if (!string.IsNullOrWhiteSpace(to))     parts.Add("to="     + System.Uri.EscapeDataString(to));
        if (!string.IsNullOrWhiteSpace(q))      parts.Add("q="      + System.Uri.EscapeDataString(q));
        if (all)                                parts.Add("all=1");
        if (page > 0)                           parts.Add("page="     + page);
        if (perPage > 0)                        parts.Add("per_page=" + perPage);
        // With no filters set, the bare path is requested and the server applies its defaults.
        var query = parts.Count == 0 ? "" : "?" + string.Join("&", parts);
        return ApiClient.Current.GetAsync<OrderHistoryResponse>("/orders/history" + query);
    }

    /// <summary>Website / QR orders parked for the desktop POS to pull in.</summary>
    public static Task<OnlinePendingResponse> PendingOnlineAsync()
        => ApiClient.Current.GetAsync<OnlinePendingResponse>("/online-orders/pending");

    /// <summary>
    /// Marks a parked online order as pulled so it stops appearing in the pending list.
    /// </summary>
    public static Task<OnlinePulledResponse> AckOnlinePendingAsync(int id)
        => ApiClient.Current.PostAsync<OnlinePulledResponse>($"/online-orders/{id}/pulled", new { });

}
