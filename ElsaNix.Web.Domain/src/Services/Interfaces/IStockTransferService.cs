/*
 * Declares an asynchronous stock transfer described by a StockTransferModel, plus a query
 * returning Branch entities; both take the caller's RequestScopeModel.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;

namespace ElsaNix.Web.Domain.Services.Interfaces
{

    public interface IStockTransferService
    {
        Task TransferAsync(StockTransferModel model, RequestScopeModel scope, CancellationToken ct = default);
        Task<List<Branch>> GetBranchesAsync(RequestScopeModel scope, CancellationToken ct = default);
    }
}
