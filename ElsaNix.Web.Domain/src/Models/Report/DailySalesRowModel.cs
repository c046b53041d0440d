/*
 * Holds one day's sales totals as a report row: counts of invoices and items, the money amounts,
 * cost and profit, all set by the caller.
 */
namespace ElsaNix.Web.Domain.Models.Report;

public class DailySalesRowModel
{
    public DateTime Day { get; set; }

    public int Invoices { get; set; }

    public int ItemsQty { get; set; }

    public decimal Gross { get; set; }

    public decimal Discount { get; set; }

    public decimal Returns { get; set; }

    public decimal Net { get; set; }

    public decimal Cost { get; set; }

    public decimal Profit { get; set; }
}
