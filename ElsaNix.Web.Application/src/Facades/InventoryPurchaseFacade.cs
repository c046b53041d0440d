/*
 * Turns a barcode-keyed purchase request into one bulk inventory adjustment. Barcodes are trimmed
 * and deduplicated, and the matching products are loaded in one call. Each request item is checked
 * and mapped to a product id with the Purchase reason, and the whole list goes to the inventory
 * service.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class InventoryPurchaseFacade : IInventoryPurchaseFacade
    {
        private readonly IProductService _productService;
        private readonly IInventoryService _inventoryService;
        public InventoryPurchaseFacade(IProductService productService, IInventoryService inventoryService)
        {
            _productService = productService;
            _inventoryService = inventoryService;
        }

        public async Task AdjustByBarcodesAsync(PurchaseByBarcodeRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
        {
            // A null request, a null item list or an empty list is rejected before any product
            // lookup.
            if (dto?.Items == null || dto.Items.Count == 0)
                throw new DomainValidationException("آیتمی ارسال نشده است");

            // Blank barcodes are left out of the lookup, so items carrying them fail the map check
            // below.
            var barcodes = dto.Items.Select(i => i.Barcode?.Trim()).Where(b => !string.IsNullOrWhiteSpace(b)).Distinct().ToList();
            var products = await _productService.GetByBarcodesAsync(barcodes!, ct);
            // ToDictionary throws if two returned products share a barcode.
            var map = products.ToDictionary(p => p.Barcode);

            var model = new InventoryAdjustBulkModel
            {
                Items = dto.Items.Select(it =>
                {
                    // Items are not merged, so a barcode listed twice yields two adjust items.
                    // ToList runs every check before AdjustBulkAsync, so one bad item stops the
                    // whole batch.
                    if (!map.TryGetValue(it.Barcode?.Trim() ?? string.Empty, out var p))
                        throw new DomainValidationException($"کالا با بارکد '{it.Barcode}' یافت نشد");
                    if (it.Qty <= 0)
                        throw new DomainValidationException($"تعداد برای بارکد '{it.Barcode}' باید بیشتر از صفر باشد");
                    return new InventoryAdjustItemModel
                    {
                        ProductId = p.Id,
                        Qty = it.Qty,
                        RefId = it.RefId,
                        PurchasePrice = it.PurchasePrice,
                        Reason = InventoryTransactionReason.Purchase
                    };
                }).ToList()
            };
            await _inventoryService.AdjustBulkAsync(model, scope, ct);
        }
    }
}
