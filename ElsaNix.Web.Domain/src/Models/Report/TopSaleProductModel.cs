namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// One product's sales over a range. NetSales is after line discounts and returns; NetQty is the
/// quantity sold less the quantity returned.
/// </summary>
public class TopSaleProductModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int QtySold { get; set; }
    public decimal GrossSales { get; set; }
    public decimal NetSales { get; set; }
    public int QtyReturned { get; set; }
    public int NetQty => QtySold - QtyReturned;
}
