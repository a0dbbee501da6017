/*
 * Carries one page of order history rows with an integer total and paid count, plus decimal
 * amounts split by cash, UPI and bank.
 */
using evvoVik.Models;

namespace evvoVik.Data;

public sealed class HistoryPage
{
    public List<OrderHistoryRow> Rows { get; set; } = new();
    public int Total { get; set; }
    public int Paid { get; set; }
    public decimal Amount { get; set; }
    public decimal Cash { get; set; }
    public decimal Upi { get; set; }
    public decimal Bank { get; set; }
}
