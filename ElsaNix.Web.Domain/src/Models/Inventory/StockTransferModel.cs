namespace ElsaNix.Web.Domain.Models.Inventory;

/// <summary>
/// Moves stock between two branches of one seller. FromBranchId is honoured only for an
/// unrestricted scope; a branch user always sends from its own branch.
/// </summary>
public class StockTransferModel
{
    public int? FromBranchId { get; set; }
    public int ToBranchId { get; set; }
    public List<StockTransferItemModel> Items { get; set; } = new();
}

public class StockTransferItemModel
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
}
