namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>
/// ورودی خام فرم مشتری دفتر فروشنده.
/// </summary>
public sealed record CustomerInput(
    string Id,
    string Name,
    string? Phone,
    string? City,
    string? Notes,
    bool Cloud,
    string? CloudShop,
    string? ServerId,
    string? Email = null);
