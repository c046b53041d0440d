/*
 * Turns stock adjustment requests into domain models and hands them to the inventory service
 * within the caller's scope, either one item at a time or as a batch.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

/// <summary>پل تنظیم موجودی؛ DTO ↔ مدل تنظیم.</summary>
public class InventoryFacade : IInventoryFacade {
    private readonly IInventoryService _service;

    public InventoryFacade(IInventoryService service) => _service = service;

    public Task AdjustAsync(InventoryAdjustRequestDto dto, RequestScopeModel scope, CancellationToken ct = default) {
        InventoryAdjustItemModel item = dto.ToModel();
        return _service.AdjustAsync(item, scope, ct);
    }

    /// <summary>
    /// Each item goes through the same ToModel mapping as a single adjustment, keeping request
    /// order, and the whole batch goes to the service in one call.
    /// </summary>
    public Task AdjustBulkAsync(InventoryAdjustBulkRequestDto dto, RequestScopeModel scope, CancellationToken ct = default) =>
        _service.AdjustBulkAsync(new InventoryAdjustBulkModel {
            Items = [.. dto.Items.Select(i => i.ToModel())]
        }, scope, ct);
}
