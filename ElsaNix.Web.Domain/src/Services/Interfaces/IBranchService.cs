/*
 * Branch management: listing by seller id, creating, updating fields from a Branch object,
 * switching active status, and deleting by id.
 */
using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IBranchService
{
    Task<List<Branch>> GetBySellerAsync(int sellerId, CancellationToken ct = default);

    /// <summary>برمی‌گرداند: شماره شعبه ایجادشده</summary>
    Task<int> CreateAsync(Branch branch, CancellationToken ct = default);
    /// <summary>
    /// The branch is chosen by branchId alone; values only carries the new field contents.
    /// </summary>
    Task UpdateAsync(int branchId, Branch values, CancellationToken ct = default);
    Task UpdateStatusAsync(int branchId, bool isActive, CancellationToken ct = default);
    Task DeleteAsync(int branchId, CancellationToken ct = default);
}
