namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// Purchases over the half-open UTC range From..To. TotalReceipts counts purchase invoices,
/// TotalItemsQty nets returned units, and TotalGross is purchases payable less returns.
/// </summary>
public class PurchaseSummaryModel
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalReceipts { get; set; }
    public int TotalItemsQty { get; set; }
    public decimal TotalGross { get; set; }
}

public class TopPurchasedProductModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int QtyPurchased { get; set; }
}
