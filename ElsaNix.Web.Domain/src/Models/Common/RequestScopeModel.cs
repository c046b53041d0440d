namespace ElsaNix.Web.Domain.Models.Common;

/// <summary>
/// The seller and branch a request may act on, built from the caller's claims by ScopeHelper.
/// SellerId and BranchId 0 mean no filter (an admin, or a background job with a new scope);
/// HomeSellerId and HomeBranchId are the caller's own seller and branch, set even for an admin.
/// </summary>
public class RequestScopeModel
{
    public int SellerId { get; set; }
    public int BranchId { get; set; }

    public int? HomeSellerId { get; set; }
    public int? HomeBranchId { get; set; }

    /// <summary>The seller's cashier discount cap applies to this caller's sales.</summary>
    public bool DiscountLimited { get; set; }

    /// <summary>This caller may not change a product's sale price.</summary>
    public bool PriceLocked { get; set; }
}
