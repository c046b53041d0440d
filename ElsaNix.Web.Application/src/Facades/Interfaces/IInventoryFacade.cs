/*
 * Declares manual stock adjustment, for either a single request or a bulk request, within the
 * caller's request scope.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>تعدیل دستی موجودی.</summary>
public interface IInventoryFacade
{
    /// <summary>
    /// Single and bulk adjustment use separate DTO types and return no value.
    /// </summary>
    Task AdjustAsync(InventoryAdjustRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>Bulk count adjustment.</summary>
    Task AdjustBulkAsync(InventoryAdjustBulkRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
