/*
 * Handles supplier data through EF Core: listing and looking up suppliers, checking name
 * uniqueness, taking row locks, building a supplier's account ledger, computing balances, and
 * listing or loading paid cheques. The ledger and the balances draw on the same four sources:
 * on-credit purchase payments, bounced purchase cheques, returns refunded as credit, and supplier
 * transactions. GetEntriesAsync lists them as debit and credit rows, while GetBalancesAsync nets
 * the same sources per supplier in the database. The lock methods run a raw SELECT with UPDLOCK
 * and HOLDLOCK. That lock only outlasts the statement when the caller has a database transaction
 * open.
 */
using System.Linq.Expressions;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Purchasing;

public class SupplierRepository(ApplicationDbContext context)
    : RepositoryBase<Supplier>(context), ISupplierRepository
{
    /// <summary>
    /// The list is untracked and ordered by name, so changes made to the returned entities are not
    /// picked up by SaveChanges.
    /// </summary>
    public Task<List<Supplier>> GetListAsync(CancellationToken ct = default) =>
        DbContext.Suppliers.AsNoTracking().OrderBy(s => s.Name).ToListAsync(ct);

    /// <summary>
    /// Unlike GetListAsync, this query is tracked, so edits to the returned supplier are saved when
    /// the context saves. An unknown id gives null.
    /// </summary>
    public Task<Supplier?> FindAsync(int id, CancellationToken ct = default) =>
        DbContext.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// A null exceptId is compared as 0, so no real supplier is excluded. Passing the edited
    /// supplier's own id lets it keep its current name without counting as a duplicate.
    /// </summary>
    public Task<bool> NameExistsAsync(string name, int? exceptId, CancellationToken ct = default) =>
        DbContext.Suppliers.AnyAsync(s => s.Name == name && s.Id != (exceptId ?? 0), ct);

    /// <summary>
    /// The selected Id is discarded and only the lock matters. A second caller locking the same
    /// supplier waits until the first transaction ends. The interpolated form sends supplierId as a
    /// SQL parameter.
    /// </summary>
    public Task LockAsync(int supplierId, CancellationToken ct = default) =>
        DbContext.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT Id FROM Purchasing.Suppliers WITH (UPDLOCK, HOLDLOCK) WHERE Id = {supplierId}", ct);

    /// <summary>
    /// Rows are added in source order (invoice credits, bounced purchase cheques, returns, then
    /// transactions with their bounces) and the list is not sorted by date, so callers must order
    /// it themselves.
    /// </summary>
    public async Task<List<SupplierAccountEntryModel>> GetEntriesAsync(int supplierId,
        CancellationToken ct = default)
    {
        // On-credit payments are summed per invoice, so each invoice gives one credit line
        // however many payments it has.
        var invoiceEntries = await DbContext.PurchasePayments.AsNoTracking()
            .Where(p => p.Method == PaymentMethod.Credit
                        && p.PurchaseInvoice.SupplierId == supplierId)
            .GroupBy(p => new
            {
                p.PurchaseInvoiceId, p.PurchaseInvoice.SupplierInvoiceNo, p.PurchaseInvoice.CreatedAt
            })
            .Select(g => new SupplierAccountEntryModel
            {
                Date = g.Key.CreatedAt, Type = SupplierAccountEntryType.CreditPurchase,
                PurchaseId = g.Key.PurchaseInvoiceId, Method = PaymentMethod.Credit,
                Reference = g.Key.SupplierInvoiceNo, Credit = g.Sum(p => p.Amount)
            })
            .ToListAsync(ct);

        // The document number is built in memory after the query, so invoice 42 gives "PU-42".
        foreach (var e in invoiceEntries)
        {
            e.DocumentNo = $"PU-{e.PurchaseId}";
        }

        // A bounced purchase cheque is added back as a credit because the payment did not clear.
        // If no status date was recorded, the invoice's creation date is used instead.
        var paymentEntries = await DbContext.PurchasePayments.AsNoTracking()
            .Where(p => p.Method == PaymentMethod.Cheque
                        && p.ChequeStatus == ChequeStatus.Bounced
                        && p.PurchaseInvoice.SupplierId == supplierId)
            .Select(p => new SupplierAccountEntryModel
            {
                Date = p.ChequeStatusAt ?? p.PurchaseInvoice.CreatedAt, Type = SupplierAccountEntryType.BouncedCheque,
                PurchaseId = p.PurchaseInvoiceId, Method = PaymentMethod.Cheque,
                Reference = p.Reference, Credit = p.Amount
            })
            .ToListAsync(ct);

        foreach (var e in paymentEntries)
        {
            e.DocumentNo = $"PU-{e.PurchaseId}";
        }

        // Returns refunded as credit go in the Debit column and lower what is owed. Their
        // reference is the supplier's own invoice number, not the return number.
        var returnEntries = await DbContext.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId
                        && r.RefundMethod == PaymentMethod.Credit)
            .Select(r => new SupplierAccountEntryModel
            {
                Date = r.CreatedAt, Type = SupplierAccountEntryType.PurchaseReturn,
                DocumentNo = r.ReturnNo, PurchaseId = r.PurchaseInvoiceId, Method = PaymentMethod.Credit,
                Reference = r.PurchaseInvoice.SupplierInvoiceNo, Note = r.Reason, Debit = r.Amount
            })
            .ToListAsync(ct);

        // Transactions are mapped in memory rather than projected in SQL, because one transaction
        // can produce two ledger entries.
        var transactions = await DbContext.SupplierTransactions.AsNoTracking()
            .Where(t => t.SupplierId == supplierId)
            .ToListAsync(ct);

        var entries = invoiceEntries.Concat(paymentEntries).Concat(returnEntries).ToList();
        foreach (var t in transactions)
        {
            // A Payment-kind transaction lowers what is owed. It is shown as a Payment entry
            // with the amount in the Debit column, matching the subtraction in GetBalancesAsync.
            var isPayment = t.Kind == SupplierTransactionKind.Payment;
            entries.Add(new SupplierAccountEntryModel
            {
                Date = t.CreatedAt,
                Type = isPayment
                    ? SupplierAccountEntryType.Payment
                    : SupplierAccountEntryType.Receipt,
                DocumentNo = t.DocumentNo,
                TransactionId = t.Id,
                Method = t.Method,
                Reference = t.Reference,
                Note = t.Note,
                Debit = isPayment ? t.Amount : 0,
                Credit = isPayment ? 0 : t.Amount
            });
            // This test looks only at the cheque status, whatever the kind. A bounced transaction
            // keeps its first entry and gains an offsetting credit, so a 300 Payment that bounces
            // shows 300 debit and 300 credit and nets to zero.
            if (t.ChequeStatus == ChequeStatus.Bounced)
            {
                entries.Add(new SupplierAccountEntryModel
                {
                    Date = t.ChequeStatusAt ?? t.CreatedAt,
                    Type = SupplierAccountEntryType.BouncedCheque,
                    DocumentNo = t.DocumentNo,
                    TransactionId = t.Id,
                    Method = PaymentMethod.Cheque,
                    Reference = t.Reference,
                    Credit = t.Amount
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// A positive balance means money owed to the supplier. For example, 1000 on credit, a 200
    /// return and a 300 Payment-kind payment give 500. A supplier with no matching rows gets no key
    /// at all. A null supplierId covers every supplier.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetBalancesAsync(int? supplierId = null,
        CancellationToken ct = default)
    {
        // Each source starts as its own query, so the optional supplier filter below can be added
        // to all three before any of them runs.
        IQueryable<PurchasePayment> paymentQuery = DbContext.PurchasePayments.AsNoTracking()
            .Where(p => p.Method == PaymentMethod.Credit
                        || (p.Method == PaymentMethod.Cheque && p.ChequeStatus == ChequeStatus.Bounced));
        IQueryable<SupplierTransaction> transactionQuery =
            DbContext.SupplierTransactions.AsNoTracking();
        IQueryable<PurchaseReturn> returnQuery = DbContext.PurchaseReturns.AsNoTracking()
            .Where(r => r.RefundMethod == PaymentMethod.Credit); // lowers the owed

        if (supplierId.HasValue)
        {
            // The supplier is reached through the invoice here, but through the row's own
            // SupplierId for transactions and returns.
            paymentQuery = paymentQuery.Where(p => p.PurchaseInvoice.SupplierId == supplierId.Value);
            transactionQuery = transactionQuery.Where(t => t.SupplierId == supplierId.Value);
            returnQuery = returnQuery.Where(r => r.SupplierId == supplierId.Value);
        }

        // Grouping and summing run in the database, giving at most one row per supplier for each
        // source.
        var payments = await paymentQuery
            .GroupBy(p => p.PurchaseInvoice.SupplierId)
            .Select(g => new { SupplierId = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToListAsync(ct);
        // A Payment subtracts and any other kind adds; a bounced row then adds its amount again. A
        // bounced 300 Payment therefore gives -300 + 300 = 0, and a bounced 300 Receipt gives 600.
        var transactions = await transactionQuery
            .GroupBy(t => t.SupplierId)
            .Select(g => new
            {
                SupplierId = g.Key,
                Amount = g.Sum(t => t.Kind == SupplierTransactionKind.Payment
                        ? -t.Amount
                        : t.Amount) +
                         g.Sum(t => t.ChequeStatus == ChequeStatus.Bounced ? t.Amount : 0)
            })
            .ToListAsync(ct);
        var returns = await returnQuery
            .GroupBy(r => r.SupplierId)
            .Select(g => new { SupplierId = g.Key, Amount = g.Sum(r => r.Amount) })
            .ToListAsync(ct);

        // Keys come only from the three result lists, and GetValueOrDefault starts a missing key
        // at 0. A supplier whose only row is a 200 credit return ends at -200.
        var balances = new Dictionary<int, decimal>();
        foreach (var p in payments)
        {
            balances[p.SupplierId] = balances.GetValueOrDefault(p.SupplierId) + p.Amount;
        }

        foreach (var t in transactions)
        {
            balances[t.SupplierId] = balances.GetValueOrDefault(t.SupplierId) + t.Amount;
        }

        foreach (var r in returns)
        {
            balances[r.SupplierId] = balances.GetValueOrDefault(r.SupplierId) - r.Amount;
        }

        return balances;
    }

    /// <summary>
    /// This only queues the insert in the change tracker; nothing is written until the context is
    /// saved.
    /// </summary>
    public void AddTransaction(SupplierTransaction transaction) =>
        DbContext.SupplierTransactions.Add(transaction);

    /// <summary>
    /// IgnoreQueryFilters turns off any global filters on both queries, so the only restriction
    /// comes from the scope checks below, where a SellerId or BranchId of 0 means no restriction.
    /// </summary>
    public async Task<List<ChequeModel>> GetPaidChequesAsync(ChequeStatus? status,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        var paymentQuery = DbContext.PurchasePayments.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.Method == PaymentMethod.Cheque);
        if (status.HasValue)
        {
            // A null status is matched as Pending, so asking for Pending also returns cheques that
            // have no recorded status.
            paymentQuery = paymentQuery.Where(p => (p.ChequeStatus ?? ChequeStatus.Pending) == status.Value);
        }

        if (scope.SellerId != 0)
        {
            // Purchase cheques are scoped through their invoice's seller and branch.
            paymentQuery = paymentQuery.Where(p => p.PurchaseInvoice.SellerId == scope.SellerId);
        }

        if (scope.BranchId != 0)
        {
            paymentQuery = paymentQuery.Where(p => p.PurchaseInvoice.BranchId == scope.BranchId);
        }

        // A cheque with no recorded status is reported as Pending.
        var credits = await paymentQuery
            .Select(p => new ChequeModel
            {
                Source = ChequeSource.Purchase,
                Direction = ChequeDirection.Paid,
                Id = p.Id,
                SupplierId = p.PurchaseInvoice.SupplierId,
                SupplierName = p.PurchaseInvoice.Supplier.Name,
                PurchaseId = p.PurchaseInvoiceId,
                BranchId = p.PurchaseInvoice.BranchId,
                Amount = p.Amount,
                Reference = p.Reference,
                BankName = p.BankName,
                DueDate = p.DueDate,
                Status = p.ChequeStatus ?? ChequeStatus.Pending,
                StatusAt = p.ChequeStatusAt,
                ReceivedAt = p.PurchaseInvoice.CreatedAt
            })
            .ToListAsync(ct);
        foreach (var c in credits)
        {
            // The number is built in memory, so payment rows for invoice 42 all show "PU-42".
            c.DocumentNo = $"PU-{c.PurchaseId}";
        }

        // Supplier-payment cheques use the transaction's own SellerId and BranchId, and the same
        // status and scope rules as purchase cheques.
        var transactionQuery = DbContext.SupplierTransactions.AsNoTracking().IgnoreQueryFilters()
            .Where(t => t.Method == PaymentMethod.Cheque);
        if (status.HasValue)
        {
            transactionQuery = transactionQuery.Where(t => (t.ChequeStatus ?? ChequeStatus.Pending) == status.Value);
        }

        if (scope.SellerId != 0)
        {
            transactionQuery = transactionQuery.Where(t => t.SellerId == scope.SellerId);
        }

        if (scope.BranchId != 0)
        {
            transactionQuery = transactionQuery.Where(t => t.BranchId == scope.BranchId);
        }

        // This projects to an anonymous type and builds the models in memory, where DocumentNo is
        // formatted, for example Id 7 gives "SP-7".
        var debits = await transactionQuery
            .Select(t => new
            {
                t.Id, t.SupplierId, Name = t.Supplier.Name, t.BranchId, t.Amount, t.Reference, t.BankName,
                t.DueDate, t.ChequeStatus, t.ChequeStatusAt, t.CreatedAt
            })
            .ToListAsync(ct);

        // Ids come from two different tables and can repeat, so Source tells the rows apart.
        // Purchase cheques come first, and the combined list is not sorted.
        return credits.Concat(debits.Select(t => new ChequeModel
        {
            Source = ChequeSource.SupplierPayment,
            Direction = ChequeDirection.Paid,
            Id = t.Id,
            SupplierId = t.SupplierId,
            SupplierName = t.Name,
            DocumentNo = $"SP-{t.Id}",
            BranchId = t.BranchId,
            Amount = t.Amount,
            Reference = t.Reference,
            BankName = t.BankName,
            DueDate = t.DueDate,
            Status = t.ChequeStatus ?? ChequeStatus.Pending,
            StatusAt = t.ChequeStatusAt,
            ReceivedAt = t.CreatedAt
        })).ToList();
    }

    /// <summary>
    /// The lock is taken before the cheque and scope checks. An id that is not a cheque, or is
    /// outside the scope, stays locked until the transaction ends even though null is returned. The
    /// payment is returned tracked, with its invoice loaded, so status changes can be saved.
    /// </summary>
    public async Task<PurchasePayment?> GetPurchaseChequeForUpdateAsync(int paymentId,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        await DbContext.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT Id FROM Purchasing.PurchasePayments WITH (UPDLOCK, HOLDLOCK) WHERE Id = {paymentId}", ct);
        return await DbContext.PurchasePayments.Include(p => p.PurchaseInvoice)
            .FirstOrDefaultAsync(p => p.Id == paymentId && p.Method == PaymentMethod.Cheque
                                      && (scope.SellerId == 0 || p.PurchaseInvoice.SellerId == scope.SellerId)
                                      && (scope.BranchId == 0 || p.PurchaseInvoice.BranchId == scope.BranchId), ct);
    }

    public async Task<SupplierTransaction?> GetPaymentChequeForUpdateAsync(int transactionId,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        // Same lock-then-load order as for purchase cheques, but scope is checked on the
        // transaction's own SellerId and BranchId, and no related rows are loaded.
        await DbContext.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT Id FROM Purchasing.SupplierTransactions WITH (UPDLOCK, HOLDLOCK) WHERE Id = {transactionId}",
            ct);
        return await DbContext.SupplierTransactions
            .FirstOrDefaultAsync(t => t.Id == transactionId && t.Method == PaymentMethod.Cheque
                                      && (scope.SellerId == 0 || t.SellerId == scope.SellerId)
                                      && (scope.BranchId == 0 || t.BranchId == scope.BranchId), ct);
    }
}
