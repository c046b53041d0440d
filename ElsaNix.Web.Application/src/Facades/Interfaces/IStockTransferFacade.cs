using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// Stock transfer between branches.
/// </summary>
public interface IStockTransferFacade
{
    /// <summary>
    /// Returns no result, since the details travel in StockTransferRequestDto, and a scope is
    /// required.
    /// </summary>
    Task TransferAsync(StockTransferRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>Branches of the current seller.</summary>
    Task<List<BranchResponseDto>> GetBranchesAsync(RequestScopeModel scope, CancellationToken ct = default);
}
