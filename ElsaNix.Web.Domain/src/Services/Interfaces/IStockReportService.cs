/*
 * Declares a low-stock report query whose threshold and branch arguments are nullable, so callers
 * may pass null for either.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;

namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface IStockReportService
    {
        Task<LowStockReportModel> GetLowStockAsync(int? threshold, int? branchId, RequestScopeModel scope, CancellationToken ct = default);
    }
}
