namespace ElsaNix.Web.Application.Dtos.Inventory;

/// <summary>افزودن کالا؛ InventoryCount موجودی اولیه در شعبهٔ کاربر است.</summary>
public class ProductRequestDto
{
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    public decimal Price { get; set; }
    public decimal PurchasePrice { get; set; }
    public int? CategoryId { get; set; }
    public string? Description { get; set; }
    public bool TaxExempt { get; set; }
    public int? MinStock { get; set; }
    public int InventoryCount { get; set; }
}

/// <summary>ویرایش کالا: همان فیلدهای افزودن، بدون موجودی.</summary>
public class ProductUpdateDto
{
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    public decimal Price { get; set; }
    public decimal PurchasePrice { get; set; }
    public int? CategoryId { get; set; }
    public string? Description { get; set; }
    public bool TaxExempt { get; set; }
    public int? MinStock { get; set; }
}

/// <summary>کالا در فهرست و صندوق؛ InventoryCount موجودی شعبهٔ خواسته‌شده است.</summary>
public class ProductResponseDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public int InventoryCount { get; set; }
    public string? CategoryTitle { get; set; }
    public bool TaxExempt { get; set; }
    public int? MinStock { get; set; }
    public long? ImageVersion { get; set; }
}

/// <summary>جزئیات کالا برای فرم ویرایش (با قیمت خرید).</summary>
public class ProductDetailDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal PurchasePrice { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryTitle { get; set; }
    public string? Description { get; set; }
    public bool TaxExempt { get; set; }
    public int? MinStock { get; set; }
    public long? ImageVersion { get; set; }
}

/// <summary>
/// برچسب بارکد: یا کالاهای انتخابی یا یک دسته، با تعداد نسخه یا پر کردن یک برگه.
/// </summary>
public class BarcodeLabelsRequestDto
{
    public List<int>? ProductIds { get; set; }
    public int? CategoryId { get; set; }
    public int Copies { get; set; } = 1;
    public bool FillSingleSheet { get; set; }
}
