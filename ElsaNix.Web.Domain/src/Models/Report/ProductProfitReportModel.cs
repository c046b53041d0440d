namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// Per-product profit over a range, returns subtracted. InvoiceDiscount (the invoice-level
/// discounts, net of the share given back by returns) is kept apart from the product rows.
/// </summary>
public class ProductProfitReportModel
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalProducts { get; set; }
    public List<ProductProfitModel> Items { get; set; } = new();
    public decimal TotalSales { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalProfit { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal ProfitAfterInvoiceDiscount { get; set; }
}

/// <summary>
/// Sales and Cost are net of returns. MarginPercent is Profit as a percentage of Sales, to one
/// decimal, and null when the product has no revenue.
/// </summary>
public class ProductProfitModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public int QtySold { get; set; }
    public int QtyReturned { get; set; }
    public decimal Sales { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit => Sales - Cost;
    public decimal? MarginPercent => Sales > 0 ? Math.Round(Profit * 100 / Sales, 1) : null;
}
