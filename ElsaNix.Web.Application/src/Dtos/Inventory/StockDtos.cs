namespace ElsaNix.Web.Application.Dtos.Inventory;

/// <summary>
/// تعدیل دستی موجودی؛ Reason همان عدد InventoryTransactionReason است (۱ تا ۳).
/// </summary>
public class InventoryAdjustRequestDto
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public int Reason { get; set; }
    public int? RefId { get; set; }
    public decimal? PurchasePrice { get; set; }
}

/// <summary>شمارش انبار: چند تعدیل با هم.</summary>
public class InventoryAdjustBulkRequestDto
{
    public List<InventoryAdjustRequestDto> Items { get; set; } = new();
}

/// <summary>ورود کالای خریداری‌شده با بارکد.</summary>
public class PurchaseByBarcodeRequestDto
{
    public List<PurchaseByBarcodeItemDto> Items { get; set; }
}

public class PurchaseByBarcodeItemDto
{
    public string Barcode { get; set; } = "";
    public int Qty { get; set; }
    public int? RefId { get; set; }
    public decimal? PurchasePrice { get; set; }
}

/// <summary>انتقال موجودی بین شعبه‌ها؛ بی شعبهٔ مبدأ، شعبهٔ کاربر مبدأ است.</summary>
public class StockTransferRequestDto
{
    public int? FromBranchId { get; set; }
    public int ToBranchId { get; set; }
    public List<StockTransferItemDto>? Items { get; set; }
}

public class StockTransferItemDto
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
}
