using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Repositories.Org;

/// <summary>
/// Seller-scoped lookups sit beside cross-seller ones; pick deliberately, since the licence check
/// counts across all sellers.
/// </summary>
public interface IBranchRepository : IRepositoryBase<Branch> {

    Task<List<Branch>> GetBySellerAsync(
        int sellerId,
        CancellationToken ct = default);
    /// <summary>
    /// The lookup is scoped to one seller; a branch with this name under another seller is not
    /// returned.
    /// </summary>
    Task<Branch?> GetByNameAsync(int sellerId, string name, CancellationToken ct = default);
    /// <summary>
    /// Per-seller count, whereas the licence seat check uses CountActiveAsync across all sellers.
    /// </summary>
    Task<int> CountBySellerAsync(int sellerId, CancellationToken ct = default);

    /// <summary>Branches across all sellers that are IsActive == true.
    /// Used by the licence's seat-limit check.</summary>
    Task<int> CountActiveAsync(CancellationToken ct = default);

    /// <summary>All branches across every seller, with Seller included —
    /// for maintenance (e.g. the machine identity audit).</summary>
    Task<List<Branch>> GetAllWithSellerAsync(CancellationToken ct = default);
    /// <summary>
    /// Counts per branch, unlike the seller-wide counts above.
    /// </summary>
    Task<int> CountProductsWithStockAsync(int branchId, CancellationToken ct = default);
}
