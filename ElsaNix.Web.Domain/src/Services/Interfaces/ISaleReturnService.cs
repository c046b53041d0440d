/*
 * Sales returns against an invoice id. A partial return is driven by a model; a full void takes a
 * reason and an optional refund PaymentMethod. Both return an int.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ISaleReturnService
{
    /// <summary>مرجوعی جزئی</summary>
    Task<int> ReturnAsync(int invoiceId, SaleReturnCreateModel model, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>ابطال کامل فاکتور</summary>
    Task<int> VoidAsync(int invoiceId, string reason, RequestScopeModel scope,
        PaymentMethod? refundMethod = null, CancellationToken ct = default);
}
