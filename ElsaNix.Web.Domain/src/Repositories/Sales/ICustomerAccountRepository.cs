using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Repositories.Sales;

/// <summary>
/// At checkout, call LockCustomerAsync, then read the balance, then write, all in one transaction.
/// Reading before locking lets two checkouts see the same balance and both pass the credit limit.
/// </summary>
public interface ICustomerAccountRepository
{
    Task<Customer?> GetCustomerAsync(int customerId, CancellationToken ct = default);

    /// <summary>Takes a row lock on a customer for the rest of the
    /// current transaction, so two concurrent checkouts crossing the
    /// credit limit serialize instead of both passing. Call it
    /// first, before reading the balance.</summary>
    Task LockCustomerAsync(int customerId, CancellationToken ct = default);

    /// <summary>One customer's account: credit sales, refunds,
    /// payments and receipts.</summary>
    Task<List<CustomerAccountEntryModel>> GetEntriesAsync(
        int customerId, CancellationToken ct = default);

    /// <summary>
    /// Net balance per customer. Without a customer id,
    /// every customer comes back, zero or not.
    /// </summary>
    Task<Dictionary<int, decimal>> GetBalancesAsync(
        int? customerId = null, CancellationToken ct = default);

    Task<List<Customer>> GetAccountCustomersAsync(CancellationToken ct = default);

    /// <summary>
    /// This does not take the customer lock; take it first whenever the write depends on the
    /// current balance.
    /// </summary>
    void Add(CustomerTransaction transaction);

    Task<List<ChequeModel>> GetChequesAsync(ChequeStatus? status,
        RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Cheques from a sale are fetched through the invoice payment. Those from a standalone receipt
    /// are fetched through the customer transaction in the next method.
    /// </summary>
    Task<InvoicePayment?> GetSaleChequeForUpdateAsync(int paymentId,
        RequestScopeModel scope, CancellationToken ct = default);

    Task<CustomerTransaction?> GetReceiptChequeForUpdateAsync(int transactionId,
        RequestScopeModel scope, CancellationToken ct = default);
}
