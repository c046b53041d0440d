/*
 * Purchase invoices under a request scope: creation, filtered listing, fetch by id, and returns
 * against an existing purchase given by its id. Creation and return each give back an int.
 */
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IPurchaseService
{
    Task<int> CreateAsync(PurchaseCreateModel model, RequestScopeModel scope, CancellationToken ct = default);
    Task<List<PurchaseInvoice>> GetListAsync(PurchaseFilterModel filter, RequestScopeModel scope, CancellationToken ct = default);
    Task<PurchaseInvoice> GetByIdAsync(int id, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>برگشت از خرید</summary>
    Task<int> ReturnAsync(int purchaseId, PurchaseReturnCreateModel model, RequestScopeModel scope, CancellationToken ct = default);
}
