using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Repositories.Reports;

/// <summary>
/// The threshold is inclusive. With threshold 5, a product holding exactly 5 is listed and one
/// holding 6 is not.
/// </summary>
public interface IStockReportRepository
{
    /// <summary>
    /// Products at or below <paramref name="threshold"/> at the
    /// given branch, ordered by quantity ascending.
    /// </summary>
    Task<List<LowStockItemModel>> GetLowStockAsync(
        int branchId, int threshold, CancellationToken ct = default);

    /// <summary>
    /// The branch's name, or null when it doesn't exist.
    /// </summary>
    Task<string?> GetBranchNameAsync(int branchId, CancellationToken ct = default);
}
