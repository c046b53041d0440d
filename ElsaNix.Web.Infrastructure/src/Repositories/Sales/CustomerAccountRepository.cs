using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Sales;

public class CustomerAccountRepository : ICustomerAccountRepository
{
	private readonly ApplicationDbContext _db;

	public CustomerAccountRepository(ApplicationDbContext db)
	{
		_db = db;
	}

	/// <summary>
	/// Returns null when no customer has this id. The result is untracked and cannot be saved
	/// through this context.
	/// </summary>
	public Task<Customer> GetCustomerAsync(int customerId, CancellationToken ct = default(CancellationToken))
	{
		return EntityFrameworkQueryableExtensions.FirstOrDefaultAsync<Customer>(EntityFrameworkQueryableExtensions.AsNoTracking<Customer>((IQueryable<Customer>)_db.Customers), (System.Linq.Expressions.Expression<Func<Customer, bool>>)((Customer c) => c.Id == customerId), ct);
	}

	/// <summary>
	/// UPDLOCK with HOLDLOCK keeps the row, or the key range if the id does not exist, locked until
	/// the surrounding transaction ends. Outside a transaction the lock is released when this
	/// statement finishes.
	/// </summary>
	public Task LockCustomerAsync(int customerId, CancellationToken ct = default(CancellationToken))
	{
		return RelationalDatabaseFacadeExtensions.ExecuteSqlInterpolatedAsync(_db.Database, $"SELECT Id FROM Sales.Customers WITH (UPDLOCK, HOLDLOCK) WHERE Id = {customerId}", ct);
	}

	public Task<List<Customer>> GetAccountCustomersAsync(CancellationToken ct = default(CancellationToken))
	{
		// Customers flagged IsDefault are left out. The list is sorted by FullName.
		return EntityFrameworkQueryableExtensions.ToListAsync<Customer>((IQueryable<Customer>)Queryable.OrderBy(Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<Customer>((IQueryable<Customer>)_db.Customers), (System.Linq.Expressions.Expression<Func<Customer, bool>>)((Customer c) => !c.IsDefault)), (System.Linq.Expressions.Expression<Func<Customer, string>>)((Customer c) => c.FullName)), ct);
	}

	/// <summary>
	/// Entries come back unsorted: invoices, refunds, returned sale cheques, then transactions with
	/// any returned-cheque row directly after its own transaction. Callers order them by date.
	/// </summary>
	public async Task<List<CustomerAccountEntryModel>> GetEntriesAsync(int customerId, CancellationToken ct = default(CancellationToken))
	{
		IQueryable<InvoicePayment> onAccountPayments = Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<InvoicePayment>((IQueryable<InvoicePayment>)_db.InvoicePayments),
			(InvoicePayment p) => p.Method == PaymentMethod.Credit && p.Invoice.CustomerId == (int?)customerId);
		// Grouping per invoice turns several on-account payments on one invoice into one debit
		// row. Two payments of 30 and 20 give a single debit of 50.
		List<CustomerAccountEntryModel> list = await EntityFrameworkQueryableExtensions.ToListAsync<CustomerAccountEntryModel>(Queryable.Select(
			Queryable.GroupBy(onAccountPayments, (InvoicePayment p) => new { p.InvoiceId, p.Invoice.InvoiceNo, p.Invoice.CreatedAt }),
			g => new CustomerAccountEntryModel
			{
				Date = g.Key.CreatedAt,
				Type = CustomerAccountEntryType.CreditSale,
				DocumentNo = g.Key.InvoiceNo,
				InvoiceId = g.Key.InvoiceId,
				Method = PaymentMethod.Credit,
				Debit = g.Sum((InvoicePayment p) => p.Amount)
			}), ct);
		IQueryable<SaleReturn> baseQuery4 = EntityFrameworkQueryableExtensions.AsNoTracking<SaleReturn>((IQueryable<SaleReturn>)_db.SaleReturns);
		List<CustomerAccountEntryModel> list2 = await EntityFrameworkQueryableExtensions.ToListAsync<CustomerAccountEntryModel>((IQueryable<CustomerAccountEntryModel>)Queryable.Select(Queryable.Where(baseQuery4, (System.Linq.Expressions.Expression<Func<SaleReturn, bool>>)((SaleReturn r) => r.RefundMethod == PaymentMethod.Credit && r.Invoice.CustomerId == (int?)customerId)), (System.Linq.Expressions.Expression<Func<SaleReturn, CustomerAccountEntryModel>>)((SaleReturn r) => new CustomerAccountEntryModel
		{
			Date = r.CreatedAt,
			Type = CustomerAccountEntryType.CreditRefund,
			DocumentNo = r.ReturnNo,
			InvoiceId = r.InvoiceId,
			Method = PaymentMethod.Credit,
			Note = r.Reason,
			Credit = r.Amount
		})), ct);
		IQueryable<InvoicePayment> returnedCheques = Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<InvoicePayment>((IQueryable<InvoicePayment>)_db.InvoicePayments),
			(InvoicePayment p) => p.Method == PaymentMethod.Cheque && p.ChequeStatus == ChequeStatus.Bounced && p.Invoice.CustomerId == (int?)customerId);
		// Dated when the cheque status changed, or at the invoice date when no status date was
		// recorded.
		List<CustomerAccountEntryModel> list3 = await EntityFrameworkQueryableExtensions.ToListAsync<CustomerAccountEntryModel>(Queryable.Select(returnedCheques, (InvoicePayment p) => new CustomerAccountEntryModel
		{
			Date = p.ChequeStatusAt ?? p.Invoice.CreatedAt,
			Type = CustomerAccountEntryType.BouncedCheque,
			DocumentNo = p.Invoice.InvoiceNo,
			InvoiceId = p.InvoiceId,
			Method = PaymentMethod.Cheque,
			Reference = p.Reference,
			Debit = p.Amount
		}), ct);
		List<CustomerTransaction> transactions = await EntityFrameworkQueryableExtensions.ToListAsync<CustomerTransaction>((IQueryable<CustomerTransaction>)Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<CustomerTransaction>((IQueryable<CustomerTransaction>)_db.CustomerTransactions), (System.Linq.Expressions.Expression<Func<CustomerTransaction, bool>>)((CustomerTransaction t) => t.CustomerId == customerId)), ct);
		List<CustomerAccountEntryModel> entries = Enumerable.ToList<CustomerAccountEntryModel>(Enumerable.Concat<CustomerAccountEntryModel>(Enumerable.Concat<CustomerAccountEntryModel>(list, list2), list3));
		foreach (CustomerTransaction t2 in transactions)
		{
			// Any kind other than Receipt is shown as a Payment debit.
			bool isReceipt = t2.Kind == CustomerTransactionKind.Receipt;
			entries.Add(new CustomerAccountEntryModel
			{
				Date = t2.CreatedAt,
				Type = (isReceipt ? CustomerAccountEntryType.Receipt : CustomerAccountEntryType.Payment),
				DocumentNo = t2.DocumentNo,
				TransactionId = t2.Id,
				Method = t2.Method,
				Reference = t2.Reference,
				Note = t2.Note,
				Debit = (isReceipt ? decimal.Zero : t2.Amount),
				Credit = (isReceipt ? t2.Amount : decimal.Zero)
			});
			// A returned cheque keeps its original receipt credit and adds a matching debit, so
			// the two cancel. Without a status date it falls back to the transaction date.
			if (t2.ChequeStatus == ChequeStatus.Bounced)
			{
				entries.Add(new CustomerAccountEntryModel
				{
					Date = ((DateTime?)t2.ChequeStatusAt).GetValueOrDefault(t2.CreatedAt),
					Type = CustomerAccountEntryType.BouncedCheque,
					DocumentNo = t2.DocumentNo,
					TransactionId = t2.Id,
					Method = PaymentMethod.Cheque,
					Reference = t2.Reference,
					Debit = t2.Amount
				});
			}
		}
		return entries;
	}

	/// <summary>
	/// Positive balance means the customer owes. On-account invoice payments and returned sale
	/// cheques add, on-account returns subtract, and transactions are netted below. Customers with
	/// no matching rows are absent from the result, so callers must treat a missing key as zero. A
	/// null customerId returns every customer.
	/// </summary>
	public async Task<Dictionary<int, decimal>> GetBalancesAsync(int? customerId = null, CancellationToken ct = default(CancellationToken))
	{
		// The CustomerId null check lets the grouping below read CustomerId.Value. Returned
		// cheques count for any invoice payment, not only on-account ones.
		IQueryable<InvoicePayment> payments = Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<InvoicePayment>((IQueryable<InvoicePayment>)_db.InvoicePayments),
			(InvoicePayment p) => p.Invoice.CustomerId != null && (p.Method == PaymentMethod.Credit || (p.Method == PaymentMethod.Cheque && p.ChequeStatus == ChequeStatus.Bounced)));
		IQueryable<SaleReturn> saleReturns = Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking<SaleReturn>((IQueryable<SaleReturn>)_db.SaleReturns), (System.Linq.Expressions.Expression<Func<SaleReturn, bool>>)((SaleReturn r) => r.RefundMethod == PaymentMethod.Credit && r.Invoice.CustomerId != null));
		IQueryable<CustomerTransaction> transactions = EntityFrameworkQueryableExtensions.AsNoTracking<CustomerTransaction>((IQueryable<CustomerTransaction>)_db.CustomerTransactions);
		if (customerId.HasValue)
		{
			int cid = customerId.Value;
			payments = Queryable.Where(payments, (System.Linq.Expressions.Expression<Func<InvoicePayment, bool>>)((InvoicePayment p) => p.Invoice.CustomerId == cid));
			saleReturns = Queryable.Where(saleReturns, (System.Linq.Expressions.Expression<Func<SaleReturn, bool>>)((SaleReturn r) => r.Invoice.CustomerId == cid));
			transactions = Queryable.Where(transactions, (System.Linq.Expressions.Expression<Func<CustomerTransaction, bool>>)((CustomerTransaction t) => t.CustomerId == cid));
		}
		var rows = await EntityFrameworkQueryableExtensions.ToListAsync(Queryable.Select(Queryable.GroupBy(payments, (InvoicePayment p) => p.Invoice.CustomerId.Value),
			(IGrouping<int, InvoicePayment> g) => new { CustomerId = g.Key, Amount = g.Sum((InvoicePayment p) => p.Amount) }), ct);
		var refunds = await EntityFrameworkQueryableExtensions.ToListAsync(Queryable.Select(Queryable.GroupBy(saleReturns, (SaleReturn r) => r.Invoice.CustomerId.Value),
			(IGrouping<int, SaleReturn> g) => new { CustomerId = g.Key, Amount = g.Sum((SaleReturn r) => r.Amount) }), ct);
		// Transactions net per customer: Payment adds its amount and every other kind
		// subtracts it, then any transaction whose cheque Bounced adds its amount back. A 100
		// receipt by cheque later returned nets −100 + 100 = 0.
		var net = await EntityFrameworkQueryableExtensions.ToListAsync(Queryable.Select(Queryable.GroupBy(transactions, (CustomerTransaction t) => t.CustomerId),
			(IGrouping<int, CustomerTransaction> g) => new { CustomerId = g.Key, Amount = g.Sum((CustomerTransaction t) => (t.Kind == CustomerTransactionKind.Payment) ? t.Amount : (-t.Amount)) + g.Sum((CustomerTransaction t) => (t.ChequeStatus == ChequeStatus.Bounced) ? t.Amount : 0m) }), ct);
		// The three sets can name different customers, so each loop starts an unseen key at 0
		// through GetValueOrDefault.
		Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
		foreach (var row in rows)
		{
			balances[row.CustomerId] = balances.GetValueOrDefault(row.CustomerId) + row.Amount;
		}
		foreach (var row2 in refunds)
		{
			balances[row2.CustomerId] = balances.GetValueOrDefault(row2.CustomerId) - row2.Amount;
		}
		foreach (var row3 in net)
		{
			balances[row3.CustomerId] = balances.GetValueOrDefault(row3.CustomerId) + row3.Amount;
		}
		return balances;
	}

	/// <summary>
	/// Only stages the insert. The caller saves the context.
	/// </summary>
	public void Add(CustomerTransaction transaction)
	{
		_db.CustomerTransactions.Add(transaction);
	}

	/// <summary>
	/// Lists cheques from sales and from customer receipts. A null status returns every status, and
	/// a SellerId or BranchId of 0 means no filter on that field.
	/// </summary>
	public async Task<List<ChequeModel>> GetChequesAsync(ChequeStatus? status, RequestScopeModel scope, CancellationToken ct = default(CancellationToken))
	{
		// Global query filters on the context are bypassed for both sources.
		IQueryable<InvoicePayment> chequesQ = Queryable.Where(EntityFrameworkQueryableExtensions.IgnoreQueryFilters<InvoicePayment>(EntityFrameworkQueryableExtensions.AsNoTracking<InvoicePayment>((IQueryable<InvoicePayment>)_db.InvoicePayments)),
			(InvoicePayment p) => p.Method == PaymentMethod.Cheque);
		if (status.HasValue)
			chequesQ = Queryable.Where(chequesQ, (InvoicePayment p) => (p.ChequeStatus ?? ChequeStatus.Pending) == status);
		if (scope.SellerId != 0)
			chequesQ = Queryable.Where(chequesQ, (InvoicePayment p) => p.Invoice.SellerId == scope.SellerId);
		if (scope.BranchId != 0)
			chequesQ = Queryable.Where(chequesQ, (InvoicePayment p) => p.Invoice.BranchId == scope.BranchId);

		IQueryable<CustomerTransaction> receiptsQ = Queryable.Where(EntityFrameworkQueryableExtensions.IgnoreQueryFilters<CustomerTransaction>(
			EntityFrameworkQueryableExtensions.AsNoTracking<CustomerTransaction>((IQueryable<CustomerTransaction>)_db.CustomerTransactions)),
			(CustomerTransaction t) => t.Method == PaymentMethod.Cheque);
		if (status.HasValue)
			receiptsQ = Queryable.Where(receiptsQ, (CustomerTransaction t) => (t.ChequeStatus ?? ChequeStatus.Pending) == status);
		if (scope.SellerId != 0)
			receiptsQ = Queryable.Where(receiptsQ, (CustomerTransaction t) => t.SellerId == scope.SellerId);
		if (scope.BranchId != 0)
			receiptsQ = Queryable.Where(receiptsQ, (CustomerTransaction t) => t.BranchId == scope.BranchId);

		List<ChequeModel> saleCheques = await EntityFrameworkQueryableExtensions.ToListAsync<ChequeModel>(Queryable.Select(chequesQ,
			(InvoicePayment p) => new ChequeModel
		{
			Source = ChequeSource.Sale,
			Id = p.Id,
			CustomerId = p.Invoice.CustomerId,
			CustomerName = p.Invoice.Customer != null ? p.Invoice.Customer.FullName : null,
			HasAccount = (p.Invoice.Customer != null && !p.Invoice.Customer.IsDefault),
			DocumentNo = p.Invoice.InvoiceNo,
			InvoiceId = p.InvoiceId,
			BranchId = p.Invoice.BranchId,
			Amount = p.Amount,
			Reference = p.Reference,
			BankName = p.BankName,
			DueDate = p.DueDate,
			Status = p.ChequeStatus ?? ChequeStatus.Pending,
			StatusAt = p.ChequeStatusAt,
			ReceivedAt = p.Invoice.CreatedAt
		}), ct);

		var receiptRows = await EntityFrameworkQueryableExtensions.ToListAsync(Queryable.Select(receiptsQ,
			(CustomerTransaction t) => new
			{
				Id = t.Id,
				CustomerId = t.CustomerId,
				FullName = t.Customer.FullName,
				BranchId = t.BranchId,
				Amount = t.Amount,
				Reference = t.Reference,
				BankName = t.BankName,
				DueDate = t.DueDate,
				ChequeStatus = t.ChequeStatus,
				ChequeStatusAt = t.ChequeStatusAt,
				CreatedAt = t.CreatedAt
			}), ct);

		// The merge and sort run in memory. Cheques without a due date sort first, and ties are
		// broken by received date.
		return Enumerable.ToList<ChequeModel>(Enumerable.ThenBy(Enumerable.OrderBy(Enumerable.Concat<ChequeModel>(saleCheques, Enumerable.Select(receiptRows, t => new ChequeModel
		{
			Source = ChequeSource.Receipt,
			Id = t.Id,
			CustomerId = t.CustomerId,
			CustomerName = t.FullName,
			HasAccount = true,
			DocumentNo = $"RC-{t.Id}",
			BranchId = t.BranchId,
			Amount = t.Amount,
			Reference = t.Reference,
			BankName = t.BankName,
			DueDate = t.DueDate,
			Status = t.ChequeStatus ?? ChequeStatus.Pending,
			StatusAt = t.ChequeStatusAt,
			ReceivedAt = t.CreatedAt
		})),
			(ChequeModel c) => c.DueDate),
			(ChequeModel c) => c.ReceivedAt));
	}

	public async Task<InvoicePayment> GetSaleChequeForUpdateAsync(int paymentId, RequestScopeModel scope, CancellationToken ct = default(CancellationToken))
	{
		// The lock is taken before the scope check, so a row outside the caller's seller or branch
		// is still locked even though null is returned. The load is tracked, so changes to the
		// payment and its invoice are saved with the context.
		await RelationalDatabaseFacadeExtensions.ExecuteSqlInterpolatedAsync(_db.Database, $"SELECT Id FROM Sales.InvoicePayments WITH (UPDLOCK, HOLDLOCK) WHERE Id = {paymentId}", ct);
		return await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync<InvoicePayment>(EntityFrameworkQueryableExtensions.Include<InvoicePayment, Invoice>((IQueryable<InvoicePayment>)_db.InvoicePayments, (System.Linq.Expressions.Expression<Func<InvoicePayment, Invoice>>)((InvoicePayment p) => p.Invoice)), (InvoicePayment p) => p.Id == paymentId && p.Method == PaymentMethod.Cheque
			&& (scope.SellerId == 0 || p.Invoice.SellerId == scope.SellerId)
			&& (scope.BranchId == 0 || p.Invoice.BranchId == scope.BranchId), ct);
	}

	public async Task<CustomerTransaction> GetReceiptChequeForUpdateAsync(int transactionId, RequestScopeModel scope, CancellationToken ct = default(CancellationToken))
	{
		// As with sale cheques, the row is locked before scope filtering and loaded tracked for
		// update.
		await RelationalDatabaseFacadeExtensions.ExecuteSqlInterpolatedAsync(_db.Database, $"SELECT Id FROM Sales.CustomerTransactions WITH (UPDLOCK, HOLDLOCK) WHERE Id = {transactionId}", ct);
		return await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync<CustomerTransaction>((IQueryable<CustomerTransaction>)_db.CustomerTransactions,
			(CustomerTransaction t) => t.Id == transactionId && t.Method == PaymentMethod.Cheque
			&& (scope.SellerId == 0 || t.SellerId == scope.SellerId)
			&& (scope.BranchId == 0 || t.BranchId == scope.BranchId), ct);
	}
}
