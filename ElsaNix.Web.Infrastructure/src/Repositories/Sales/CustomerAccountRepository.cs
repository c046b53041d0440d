/*
 * Reads and updates customer account data for sales through an Entity Framework Core context:
 * customer lookups, a statement of account entries, per-customer balances, and cheque listings.
 * Entries and balances draw on the same three sources: invoice payments made on credit or by
 * bounced cheque, sale returns refunded to credit, and customer transactions. Entries are
 * assembled in memory, while balances are summed in the database. The lock methods issue a SQL
 * Server SELECT with UPDLOCK and HOLDLOCK before reading, and those locks last until the enclosing
 * database transaction ends. Add only stages a transaction; nothing here saves changes.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Sales;

public class CustomerAccountRepository : ICustomerAccountRepository
{
	/// <summary>
	/// One context serves every query, lock statement and tracked read here, so the lock calls and
	/// the later saves by callers run on the same connection.
	/// </summary>
	private readonly ApplicationDbContext _db;

	public CustomerAccountRepository(ApplicationDbContext db)
	{
		_db = db;
	}

	public Task<Customer> GetCustomerAsync(int customerId, CancellationToken ct = default)
	{
		// Returns null when no customer has this id; the entity is untracked, so edits to it are
		// not saved through this context.
		return _db.Customers.AsNoTracking().FirstOrDefaultAsync((Customer c) => c.Id == customerId, ct);
	}

	public Task LockCustomerAsync(int customerId, CancellationToken ct = default)
	{
		// The selected row is discarded and only the locks matter; the interpolated id is sent as
		// a SQL parameter.
		return _db.Database.ExecuteSqlInterpolatedAsync($"SELECT Id FROM Sales.Customers WITH (UPDLOCK, HOLDLOCK) WHERE Id = {customerId}", ct);
	}

	public Task<List<Customer>> GetAccountCustomersAsync(CancellationToken ct = default)
	{
		// Leaves out the customer flagged IsDefault and sorts the rest by full name.
		return _db.Customers.AsNoTracking().Where((Customer c) => !c.IsDefault).OrderBy((Customer c) => c.FullName).ToListAsync(ct);
	}

	public async Task<List<CustomerAccountEntryModel>> GetEntriesAsync(int customerId, CancellationToken ct = default)
	{
		// Only credit payments on this customer's invoices count as sales on account.
		IQueryable<InvoicePayment> onAccountPayments = _db.InvoicePayments.AsNoTracking()
			.Where((InvoicePayment p) => p.Method == PaymentMethod.Credit && p.Invoice.CustomerId == customerId);
		// Grouping by invoice merges several credit payment rows into one entry, so payments of 30
		// and 70 on one invoice give a single CreditSale with Debit 100.
		List<CustomerAccountEntryModel> creditSales = await onAccountPayments
			.GroupBy((InvoicePayment p) => new { p.InvoiceId, p.Invoice.InvoiceNo, p.Invoice.CreatedAt })
			.Select(g => new CustomerAccountEntryModel
			{
				Date = g.Key.CreatedAt,
				Type = CustomerAccountEntryType.CreditSale,
				DocumentNo = g.Key.InvoiceNo,
				InvoiceId = g.Key.InvoiceId,
				Method = PaymentMethod.Credit,
				Debit = g.Sum((InvoicePayment p) => p.Amount)
			}).ToListAsync(ct);
		// A return refunded to credit lowers what the customer owes, so its amount goes on the
		// credit side.
		List<CustomerAccountEntryModel> creditRefunds = await _db.SaleReturns.AsNoTracking().Where((SaleReturn r) => r.RefundMethod == PaymentMethod.Credit && r.Invoice.CustomerId == customerId).Select((SaleReturn r) => new CustomerAccountEntryModel
		{
			Date = r.CreatedAt,
			Type = CustomerAccountEntryType.CreditRefund,
			DocumentNo = r.ReturnNo,
			InvoiceId = r.InvoiceId,
			Method = PaymentMethod.Credit,
			Note = r.Reason,
			Credit = r.Amount
		}).ToListAsync(ct);
		// A bounced cheque on an invoice payment debits the customer again, because the payment it
		// stood for never arrived.
		IQueryable<InvoicePayment> returnedCheques = _db.InvoicePayments.AsNoTracking()
			.Where((InvoicePayment p) => p.Method == PaymentMethod.Cheque && p.ChequeStatus == ChequeStatus.Bounced && p.Invoice.CustomerId == customerId);
		// The entry is dated when the cheque status changed, or at the invoice date if no status
		// time is set.
		List<CustomerAccountEntryModel> bouncedCheques = await returnedCheques.Select((InvoicePayment p) => new CustomerAccountEntryModel
		{
			Date = p.ChequeStatusAt ?? p.Invoice.CreatedAt,
			Type = CustomerAccountEntryType.BouncedCheque,
			DocumentNo = p.Invoice.InvoiceNo,
			InvoiceId = p.InvoiceId,
			Method = PaymentMethod.Cheque,
			Reference = p.Reference,
			Debit = p.Amount
		}).ToListAsync(ct);
		// Transactions are loaded into memory because each one may produce one or two entries.
		List<CustomerTransaction> transactions = await _db.CustomerTransactions.AsNoTracking().Where((CustomerTransaction t) => t.CustomerId == customerId).ToListAsync(ct);
		// Entries are not sorted here; they follow the order of the source groups, with
		// transactions appended after them.
		List<CustomerAccountEntryModel> entries = creditSales.Concat(creditRefunds).Concat(bouncedCheques).ToList();
		foreach (CustomerTransaction transaction in transactions)
		{
			// Any kind other than Receipt is shown as a Payment debit.
			bool isReceipt = transaction.Kind == CustomerTransactionKind.Receipt;
			entries.Add(new CustomerAccountEntryModel
			{
				Date = transaction.CreatedAt,
				Type = (isReceipt ? CustomerAccountEntryType.Receipt : CustomerAccountEntryType.Payment),
				DocumentNo = transaction.DocumentNo,
				TransactionId = transaction.Id,
				Method = transaction.Method,
				Reference = transaction.Reference,
				Note = transaction.Note,
				Debit = (isReceipt ? decimal.Zero : transaction.Amount),
				Credit = (isReceipt ? transaction.Amount : decimal.Zero)
			});
			// A bounced cheque adds a second entry that debits the same amount, so a 100 receipt
			// by cheque that bounced shows Credit 100 and then Debit 100, netting to zero.
			if (transaction.ChequeStatus == ChequeStatus.Bounced)
			{
				entries.Add(new CustomerAccountEntryModel
				{
					Date = transaction.ChequeStatusAt.GetValueOrDefault(transaction.CreatedAt),
					Type = CustomerAccountEntryType.BouncedCheque,
					DocumentNo = transaction.DocumentNo,
					TransactionId = transaction.Id,
					Method = PaymentMethod.Cheque,
					Reference = transaction.Reference,
					Debit = transaction.Amount
				});
			}
		}
		// Callers must order the entries by date themselves if they need a running statement.
		return entries;
	}

	/// <summary>
	/// Maps each customer id to debits minus credits, matching the sides used in GetEntriesAsync. A
	/// null id covers every customer. A customer with no matching rows is absent from the result
	/// rather than mapped to zero.
	/// </summary>
	public async Task<Dictionary<int, decimal>> GetBalancesAsync(int? customerId = null, CancellationToken ct = default)
	{
		// Filtering out null customer ids keeps the CustomerId.Value used in the grouping below
		// from ever being null.
		IQueryable<InvoicePayment> payments = _db.InvoicePayments.AsNoTracking()
			.Where((InvoicePayment p) => p.Invoice.CustomerId != null && (p.Method == PaymentMethod.Credit || (p.Method == PaymentMethod.Cheque && p.ChequeStatus == ChequeStatus.Bounced)));
		IQueryable<SaleReturn> saleReturns = _db.SaleReturns.AsNoTracking().Where((SaleReturn r) => r.RefundMethod == PaymentMethod.Credit && r.Invoice.CustomerId != null);
		IQueryable<CustomerTransaction> transactions = _db.CustomerTransactions.AsNoTracking();
		if (customerId.HasValue)
		{
			int cid = customerId.Value;
			payments = payments.Where((InvoicePayment p) => p.Invoice.CustomerId == cid);
			saleReturns = saleReturns.Where((SaleReturn r) => r.Invoice.CustomerId == cid);
			transactions = transactions.Where((CustomerTransaction t) => t.CustomerId == cid);
		}
		// Credit payments and bounced invoice cheques are summed together per customer, since both
		// add to the balance.
		var rows = await payments.GroupBy((InvoicePayment p) => p.Invoice.CustomerId.Value)
			.Select((IGrouping<int, InvoicePayment> g) => new { CustomerId = g.Key, Amount = g.Sum((InvoicePayment p) => p.Amount) }).ToListAsync(ct);
		var refunds = await saleReturns.GroupBy((SaleReturn r) => r.Invoice.CustomerId.Value)
			.Select((IGrouping<int, SaleReturn> g) => new { CustomerId = g.Key, Amount = g.Sum((SaleReturn r) => r.Amount) }).ToListAsync(ct);
		// Transactions net per customer: Payment adds its amount and every other kind
		// subtracts it, then any transaction whose cheque Bounced adds its amount back. A 100
		// receipt by cheque later returned nets −100 + 100 = 0.
		var net = await transactions.GroupBy((CustomerTransaction t) => t.CustomerId)
			.Select((IGrouping<int, CustomerTransaction> g) => new { CustomerId = g.Key, Amount = g.Sum((CustomerTransaction t) => (t.Kind == CustomerTransactionKind.Payment) ? t.Amount : (-t.Amount)) + g.Sum((CustomerTransaction t) => (t.ChequeStatus == ChequeStatus.Bounced) ? t.Amount : 0m) }).ToListAsync(ct);
		// Each pass starts from GetValueOrDefault, which gives 0 for a new key; for example, sales
		// of 500, refunds of 50 and a transaction net of −200 give 250.
		Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
		foreach (var row in rows)
		{
			balances[row.CustomerId] = balances.GetValueOrDefault(row.CustomerId) + row.Amount;
		}
		foreach (var row in refunds)
		{
			balances[row.CustomerId] = balances.GetValueOrDefault(row.CustomerId) - row.Amount;
		}
		foreach (var row in net)
		{
			balances[row.CustomerId] = balances.GetValueOrDefault(row.CustomerId) + row.Amount;
		}
		return balances;
	}

	/// <summary>
	/// Only stages the insert; the row is written when the shared context saves.
	/// </summary>
	public void Add(CustomerTransaction transaction)
	{
		_db.CustomerTransactions.Add(transaction);
	}

	/// <summary>
	/// Lists cheques from invoice payments and from customer transactions. IgnoreQueryFilters turns
	/// off the context's global filters, so scope is applied here instead, and a SellerId or
	/// BranchId of 0 means no restriction. A null status returns every status, and a cheque with no
	/// status counts as Pending.
	/// </summary>
	public async Task<List<ChequeModel>> GetChequesAsync(ChequeStatus? status, RequestScopeModel scope, CancellationToken ct = default)
	{
		IQueryable<InvoicePayment> chequesQ = _db.InvoicePayments.AsNoTracking().IgnoreQueryFilters()
			.Where((InvoicePayment p) => p.Method == PaymentMethod.Cheque);
		if (status.HasValue)
			chequesQ = chequesQ.Where((InvoicePayment p) => (p.ChequeStatus ?? ChequeStatus.Pending) == status);
		if (scope.SellerId != 0)
			chequesQ = chequesQ.Where((InvoicePayment p) => p.Invoice.SellerId == scope.SellerId);
		if (scope.BranchId != 0)
			chequesQ = chequesQ.Where((InvoicePayment p) => p.Invoice.BranchId == scope.BranchId);

		IQueryable<CustomerTransaction> receiptsQ = _db.CustomerTransactions.AsNoTracking().IgnoreQueryFilters()
			.Where((CustomerTransaction t) => t.Method == PaymentMethod.Cheque);
		if (status.HasValue)
			receiptsQ = receiptsQ.Where((CustomerTransaction t) => (t.ChequeStatus ?? ChequeStatus.Pending) == status);
		if (scope.SellerId != 0)
			receiptsQ = receiptsQ.Where((CustomerTransaction t) => t.SellerId == scope.SellerId);
		if (scope.BranchId != 0)
			receiptsQ = receiptsQ.Where((CustomerTransaction t) => t.BranchId == scope.BranchId);

		// Walk-in invoices may have no customer, so the name stays null, and HasAccount is true
		// only for a customer who is not flagged IsDefault.
		List<ChequeModel> saleCheques = await chequesQ.Select(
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
		}).ToListAsync(ct);

		// Receipt cheques are read into plain rows first and turned into ChequeModel in memory,
		// where id 42 gets DocumentNo RC-42 and HasAccount is always true.
		var receiptRows = await receiptsQ.Select(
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
			}).ToListAsync(ct);

		// The two lists are merged and sorted in memory by due date, then by the date the cheque
		// was received.
		return saleCheques.Concat(receiptRows.Select(t => new ChequeModel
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
		}))
			.OrderBy((ChequeModel c) => c.DueDate)
			.ThenBy((ChequeModel c) => c.ReceivedAt)
			.ToList();
	}

	/// <summary>
	/// Locks the payment row, then loads it tracked with its invoice so the caller's changes are
	/// saved. It returns null when the id does not exist, is not a cheque, or falls outside scope,
	/// even though the lock is still taken.
	/// </summary>
	public async Task<InvoicePayment> GetSaleChequeForUpdateAsync(int paymentId, RequestScopeModel scope, CancellationToken ct = default)
	{
		await _db.Database.ExecuteSqlInterpolatedAsync($"SELECT Id FROM Sales.InvoicePayments WITH (UPDLOCK, HOLDLOCK) WHERE Id = {paymentId}", ct);
		return await _db.InvoicePayments.Include((InvoicePayment p) => p.Invoice).FirstOrDefaultAsync((InvoicePayment p) => p.Id == paymentId && p.Method == PaymentMethod.Cheque
			&& (scope.SellerId == 0 || p.Invoice.SellerId == scope.SellerId)
			&& (scope.BranchId == 0 || p.Invoice.BranchId == scope.BranchId), ct);
	}

	public async Task<CustomerTransaction> GetReceiptChequeForUpdateAsync(int transactionId, RequestScopeModel scope, CancellationToken ct = default)
	{
		// Same lock-then-load order as the sale cheque, for a customer transaction; no related
		// data is included.
		await _db.Database.ExecuteSqlInterpolatedAsync($"SELECT Id FROM Sales.CustomerTransactions WITH (UPDLOCK, HOLDLOCK) WHERE Id = {transactionId}", ct);
		return await _db.CustomerTransactions
			.FirstOrDefaultAsync((CustomerTransaction t) => t.Id == transactionId && t.Method == PaymentMethod.Cheque
			&& (scope.SellerId == 0 || t.SellerId == scope.SellerId)
			&& (scope.BranchId == 0 || t.BranchId == scope.BranchId), ct);
	}
}
