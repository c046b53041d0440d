using System.Security.Claims;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Models.Common;

public static class ScopeHelper
{
    /// <summary>
    /// Builds the request scope from the "SellerId" and "BranchId" claims and the role claims. An
    /// Admin gets SellerId 0 and BranchId 0 (every seller and branch) and keeps its own ids as
    /// HomeSellerId/HomeBranchId; anyone else is held to the ids of its claims, 0 when missing.
    /// Only an Admin or a Manager may give discounts past the cashier cap or change sale prices.
    /// </summary>
    public static RequestScopeModel BuildScope(ClaimsPrincipal user)
    {
        var sellerId = ReadId(user, "SellerId");
        var branchId = ReadId(user, "BranchId");
        var isAdmin = user.IsInRole(RoleNames.Admin);
        var isManager = isAdmin || user.IsInRole(RoleNames.Manager);

        return new RequestScopeModel
        {
            SellerId = isAdmin ? 0 : sellerId ?? 0,
            BranchId = isAdmin ? 0 : branchId ?? 0,
            HomeSellerId = sellerId,
            HomeBranchId = branchId,
            DiscountLimited = !isManager,
            PriceLocked = !isManager,
        };
    }

    private static int? ReadId(ClaimsPrincipal user, string claimType)
        => int.TryParse(user.FindFirst(claimType)?.Value, out var id) && id > 0 ? id : null;
}
