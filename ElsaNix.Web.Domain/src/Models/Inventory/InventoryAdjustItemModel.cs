using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Models.Inventory;

/// <summary>
/// One stock adjustment at the caller's branch. A positive Qty with reason Purchase or
/// ManualAdjust is a receipt and needs PurchasePrice; any other Qty changes stock only if it stays
/// non-negative.
/// </summary>
public class InventoryAdjustItemModel
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public InventoryTransactionReason Reason { get; set; }
    public int? RefId { get; set; }
    public decimal? PurchasePrice { get; set; }
}

/// <summary>Adjustments applied together in one transaction, in list order.</summary>
public class InventoryAdjustBulkModel
{
    public List<InventoryAdjustItemModel> Items { get; set; } = new();
}
