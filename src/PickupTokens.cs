using evvoVik.Data;

namespace evvoVik;

/// <summary>The token a pickup customer is called by.</summary>
public static class PickupTokens
{
    /// <summary>
    /// With the token switch on, the order's first kitchen ticket number; blank otherwise, so the
    /// bill shows its order number.
    /// </summary>
    public static string Number(int orderId, bool tokenOn)
    {
        if (!tokenOn || orderId == 0) return "";
        var tickets = SqliteStore.Current.KotTicketNumbers(orderId);
        return tickets.Count > 0 ? tickets[0].ToString() : "";
    }
}
