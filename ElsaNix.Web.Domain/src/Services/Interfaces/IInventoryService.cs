/*
 * Stock adjustments under a request scope, either one item per call or several through a bulk
 * model.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IInventoryService
{
    Task AdjustAsync(InventoryAdjustItemModel model, RequestScopeModel scope, CancellationToken ct = default);

    Task AdjustBulkAsync(InventoryAdjustBulkModel model, RequestScopeModel scope, CancellationToken ct = default);
}
