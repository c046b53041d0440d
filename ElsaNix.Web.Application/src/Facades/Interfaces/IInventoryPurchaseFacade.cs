/*
 * Declares one scoped operation that adjusts stock from a purchase request made of barcodes, and
 * returns no value.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// Stock purchase by barcode.
/// </summary>
public interface IInventoryPurchaseFacade
{
    Task AdjustByBarcodesAsync(PurchaseByBarcodeRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
