namespace ElsaNix.Web.Application.Dtos.Org;

public class SellerRequestDto
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class SellerResponseDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }
    public decimal CashierMaxDiscountPercent { get; set; }
}

/// <summary>قواعد فروش فروشنده: درصد مالیات، عوارض و سقف تخفیف صندوق‌دار.</summary>
public class SellerSaleSettingsRequestDto
{
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }
    public decimal CashierMaxDiscountPercent { get; set; }
}

/// <summary>
/// نام و لوگوی فروشگاه؛ لوگوی null دست نمی‌خورد، "" حذف می‌شود و data URL جایگزین می‌شود.
/// </summary>
public class ShopProfileRequestDto
{
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
}

/// <summary>Logo به صورت data URL برمی‌گردد.</summary>
public class ShopProfileResponseDto
{
    public int SellerId { get; set; }
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public DateTime? LogoUpdatedAtUtc { get; set; }
}
