/*
 * Declares purchase creation, a purchase list, a lookup by id and purchase returns, each within
 * the caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IPurchaseFacade
{
    Task<int> CreateAsync(PurchaseCreateRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// The list takes nullable from and to dates and a nullable supplier id as its filters.
    /// </summary>
    Task<List<PurchaseResponseDto>> GetListAsync(DateTime? from, DateTime? to, int? supplierId, RequestScopeModel scope, CancellationToken ct = default);
    Task<PurchaseResponseDto> GetByIdAsync(int id, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>Purchase return.</summary>
    Task<int> ReturnAsync(int id, PurchaseReturnRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
