/*
 * Declares creating a point-of-sale sale, which returns an int, and reading the POS settings, both
 * within the caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IPOSFacade
{
    Task<int> CreateSaleAsync(PosSaleRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
    Task<PosSettingsResponseDto> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default);
}
