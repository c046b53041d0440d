namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// The products of one branch at or below their alert level.
/// </summary>
public class LowStockReportModel
{
    public int BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public int Threshold { get; set; }
    public List<LowStockItemModel> Items { get; set; } = new();
}

/// <summary>
/// MinStock is the product's own alert level when OwnMinStock, else the report threshold;
/// Shortage = MinStock − Qty.
/// </summary>
public class LowStockItemModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public string? CategoryTitle { get; set; }
    public int Qty { get; set; }
    public int MinStock { get; set; }
    public bool OwnMinStock { get; set; }
    public int Shortage { get; set; }
    public decimal PurchasePrice { get; set; }
}
