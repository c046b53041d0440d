using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Repositories.Purchasing;

/// <summary>
/// This does not extend IRepositoryBase, so nothing here commits the staged invoice; saving has to
/// happen outside this interface.
/// </summary>
public interface IPurchaseRepository
{
    /// <summary>Stages the whole invoice — its lines — for insert.</summary>
    void Add(PurchaseInvoice purchase);

    /// <summary>Whether this supplier's invoice number is already in
    /// use. Check-then-insert, race at the edges — the unique index
    /// is the backstop.</summary>
    Task<bool> SupplierInvoiceNoExistsAsync(int supplierId,
        string supplierInvoiceNo, CancellationToken ct = default);
    /// <summary>
    /// Both bounds are UTC, and scope limits the list to what the current request may see.
    /// </summary>
    Task<List<PurchaseInvoice>> GetListAsync(
        DateTime fromUtc, DateTime toUtc, int? supplierId,
        RequestScopeModel scope, CancellationToken ct = default);
 
    /// <summary>A past purchase with supplier and lines.</summary>
    Task<PurchaseInvoice?> GetByIdAsync(int id,
        RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>Return view of a purchase. Lines carry the bought
    /// quantity and what's already come back.</summary>
    Task<PurchaseInvoice?> GetForReturnAsync(int id, RequestScopeModel scope,
        CancellationToken ct = default);
}
