/*
 * Adds branch queries on top of the generic base repository. They cover per-seller lists and
 * lookups, counts over branches, and a count over stock rows. Lists load their Seller and are
 * sorted.
 */
using Microsoft.EntityFrameworkCore;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Repositories;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Infrastructure.DbContexts;

namespace ElsaNix.Web.Infrastructure.Repositories.Org;

public class BranchRepository(ApplicationDbContext context) : RepositoryBase<Branch>(context), IBranchRepository
{
    /// <summary>
    /// The list is untracked, so edits to the returned branches are not saved. It is sorted by
    /// branch name.
    /// </summary>
    public Task<List<Branch>> GetBySellerAsync(int sellerId, CancellationToken ct = default)
    {
        return context.Branches
            .AsNoTracking()
            .Include(b => b.Seller)
            .Where(b => b.SellerId == sellerId)
            .OrderBy(b => b.Name)
            .ToListAsync(ct);
    }

    /// <summary>
    /// This lookup is tracked, so a caller can change the returned branch and save it. The name
    /// must be matched within the given seller only.
    /// </summary>
    public Task<Branch?> GetByNameAsync(int sellerId, string name, CancellationToken ct = default)
    {
        return context.Branches
            .FirstOrDefaultAsync(x => x.SellerId == sellerId && x.Name == name, ct);
    }

    public Task<int> CountBySellerAsync(int sellerId, CancellationToken ct = default)
    {
        return context.Branches.CountAsync(x => x.SellerId == sellerId, ct);
    }

    /// <summary>
    /// Counts active branches across every seller.
    /// </summary>
    public Task<int> CountActiveAsync(CancellationToken ct = default)
    {
        return context.Branches.CountAsync(x => x.IsActive, ct);
    }

    /// <summary>
    /// Sorts by seller name first and then by branch name, so each seller's branches end up grouped
    /// together.
    /// </summary>
    public Task<List<Branch>> GetAllWithSellerAsync(CancellationToken ct = default)
    {
        return context.Branches
            .AsNoTracking()
            .Include(b => b.Seller)
            .OrderBy(b => b.Seller.Name)
            .ThenBy(b => b.Name)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Qty != 0 also counts rows with negative quantity. For example, quantities 5, 0 and -2 give a
    /// count of 2.
    /// </summary>
    public Task<int> CountProductsWithStockAsync(int branchId, CancellationToken ct = default)
    {
        return context.Stocks.CountAsync(s => s.BranchId == branchId && s.Qty != 0, ct);
    }
}
