using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Repositories.Purchasing;

/// <summary>
/// For a payment, call LockAsync, then read the balance, then AddTransaction, all in one
/// transaction; otherwise two payments can pass the same balance check. For example, a 1,000 credit
/// purchase followed by a 400 payment leaves 600 owed.
/// </summary>
public interface ISupplierRepository : IRepositoryBase<Supplier>
{
    /// <summary>
    /// Purchase-settlement cheques and standalone-payment cheques are updated through different
    /// methods below, so pick the one that matches the cheque's origin.
    /// </summary>
    Task<List<Supplier>> GetListAsync(CancellationToken ct = default);
 
    /// <summary>A supplier by id, or <c>null</c> if it doesn't
    /// exist.</summary>
    Task<Supplier?> FindAsync(int id, CancellationToken ct = default);
 
    /// <summary>Whether a supplier with this name already exists,
    /// optionally ignoring one (by id) — so a supplier isn't
    /// flagged as its own duplicate when its name is saved
    /// unchanged on an edit.</summary>
    Task<bool> NameExistsAsync(string name, int? exceptId,
        CancellationToken ct = default);
 
    /// <summary>Takes a row lock on the supplier so the balance that
    /// guards a payment holds until commit — the customer-side
    /// equivalent lives on <c>ICustomerAccountRepository</c>.
    /// Must run in the same transaction as the write it protects.</summary>
    Task LockAsync(int supplierId, CancellationToken ct = default);

    // --- what is owed, read off the invoices ---

    /// <summary>One supplier's account: credit purchases, payments,
    /// receipts and returns.</summary>
    Task<List<SupplierAccountEntryModel>> GetEntriesAsync(
        int supplierId, CancellationToken ct = default);
 
    /// <summary>Net balance per supplier, positive when we owe the
    /// supplier. Without a supplier id, every supplier comes back,
    /// zero or not.</summary>
    Task<Dictionary<int, decimal>> GetBalancesAsync(
        int? supplierId = null, CancellationToken ct = default);
 
    /// <summary>Stages a supplier payment or receipt — the direction
    /// is set by the entity.</summary>
    void AddTransaction(SupplierTransaction transaction);
 
    /// <summary>Cheques on the supplier side, optionally narrowed
    /// to one status.</summary>
    Task<List<ChequeModel>> GetPaidChequesAsync(ChequeStatus? status,
        RequestScopeModel scope, CancellationToken ct = default);
 
    /// <summary>The purchase settlement behind a cheque, for update.
    /// <c>null</c> when it isn't found.</summary>
    Task<PurchasePayment?> GetPurchaseChequeForUpdateAsync(int paymentId,
        RequestScopeModel scope, CancellationToken ct = default);
 
    /// <summary>The standalone supplier transaction behind a cheque,
    /// for update. <c>null</c> when it isn't found.</summary>
    Task<SupplierTransaction?> GetPaymentChequeForUpdateAsync(
        int transactionId, RequestScopeModel scope, CancellationToken ct = default);
}
