/*
 * Resolves the seller and branch pair an operation runs under, preferring the request scope, then
 * explicit arguments, then the user's home ids, and rejecting incomplete pairs with
 * DomainValidationException.
 */
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Extensions;

public static class ScopeResolveExtensions
{
    public static (int SellerId, int BranchId) RequireEffectiveIds(this RequestScopeModel scope, int? sellerId = null, int? branchId = null)
    {
        // Any nonzero scope id wins and the arguments are ignored, so scope (5, 0) returns (5, 0)
        // without further checks.
        if (scope.SellerId != 0 || scope.BranchId != 0)
            return (scope.SellerId, scope.BranchId);

        int resolvedSeller;
        int resolvedBranch;

        if (sellerId.HasValue || branchId.HasValue)
        {
            // The pattern is true for null or non-positive values, so sellerId 3 with branchId
            // null throws here.
            if (sellerId is not > 0 || branchId is not > 0)
                throw new DomainValidationException("فروشنده و شعبه باید با هم مشخص شوند");

            resolvedSeller = sellerId.Value;
            resolvedBranch = branchId.Value;
        }
        else
        {
            // Missing home ids become 0, which the check below rejects.
            resolvedSeller = scope.HomeSellerId ?? 0;
            resolvedBranch = scope.HomeBranchId ?? 0;
        }

        if (resolvedSeller <= 0 || resolvedBranch <= 0)
            throw new DomainValidationException("فروشنده و شعبه\u200Cی این کاربر مشخص نیست؛ ابتدا برای کاربر فروشنده و شعبه تعیین کنید");

        return (resolvedSeller, resolvedBranch);
    }
}
