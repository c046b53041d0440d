/*
 * Manages suppliers and their money account. Create, update and delete go through normalization
 * and a unit of work, while payments, receipts and cheque status changes run inside explicit
 * database transactions. A balance is credits minus debits, and its negation caps how much can be
 * received back from a supplier. Account statements sort entries and write a running balance into
 * each one. Paying by cheque also depends on the subscription provider allowing the cheque
 * feature.
 */
using System.Text.RegularExpressions;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// تأمین‌کنندگان: CRUD + موجودی مبلغی و چک تضمین پرداخت ازطرف ما
/// </summary>
public class SupplierService : ISupplierService
{
    private readonly ISupplierRepository _suppliers;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional, and dereferenced only when a cheque payment is requested.
    /// </summary>
    private readonly ISubscriptionProvider? _subscription;

    public SupplierService(ISupplierRepository repo, IUnitOfWork uow,
        ISubscriptionProvider? subscription = null)
    {
        _suppliers = repo;
        _uow = uow;
        _subscription = subscription;
    }

    public async Task<List<SupplierListItemModel>> GetListAsync(CancellationToken ct = default)
    {
        // Two queries run: all suppliers, then the balances for all of them in one call. A
        // supplier missing from the balance map gets the type's default value, zero for a number.
        var suppliers = await _suppliers.GetListAsync(ct);
        var balances = await _suppliers.GetBalancesAsync(ct: ct);
        return suppliers.Select(s => new SupplierListItemModel
        {
            Supplier = s,
            Balance = balances.GetValueOrDefault(s.Id),
        }).ToList();
    }

    public async Task<int> CreateAsync(Supplier supplier, CancellationToken ct = default)
    {
        // Normalization mutates the passed entity in place and throws before anything is added, so
        // an invalid supplier is never added to the repository. A null exceptId means the name
        // must be unique among all suppliers.
        await NormalizeAsync(supplier, null, ct);
        _suppliers.Add(supplier);
        await _uow.SaveChangesAsync(ct);
        return supplier.Id;
    }

    public async Task UpdateAsync(int id, Supplier values, CancellationToken ct = default)
    {
        // The lookup runs before validation, so a missing id reports not found even when the
        // values are also invalid. Validation gets id as exceptId so the supplier's own current
        // name does not count as a duplicate.
        var supplier = await _suppliers.FindAsync(id, ct)
            ?? throw new EntityNotFoundException("تأمین‌کننده یافت نشد");
        await NormalizeAsync(values, id, ct);
        // Only these six fields are copied from values. Any other property on values, including
        // Id, is ignored.
        supplier.Name = values.Name;
        supplier.Mobile = values.Mobile;
        supplier.NationalId = values.NationalId;
        supplier.Address = values.Address;
        supplier.Note = values.Note;
        supplier.IsActive = values.IsActive;
        await _uow.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var supplier = await _suppliers.FindAsync(id, ct)
            ?? throw new EntityNotFoundException("تأمین‌کننده یافت نشد");

        // A nonzero balance in either direction blocks deletion. For example, a balance of -250000
        // is shown in the message by its absolute value, 250000.
        var balance = (await _suppliers.GetBalancesAsync(id, ct)).GetValueOrDefault(id);
        if (balance != 0)
            throw new DomainValidationException(
                $"مانده‌ی حساب این تأمین‌کننده {Math.Abs(balance):#,0} ریال است؛ اول حساب را تسویه کنید");

        _suppliers.Remove(supplier);
        await _uow.SaveChangesAsync(ct);
    }

    private async Task NormalizeAsync(Supplier s, int? exceptId, CancellationToken ct)
    {
        // Null names become empty strings so the length checks below catch them. Clean turns blank
        // or whitespace-only optional fields into null, so they skip their format checks.
        s.Name = (s.Name ?? "").Trim();
        s.Mobile = Clean(s.Mobile);
        s.NationalId = Clean(s.NationalId);
        s.Address = Clean(s.Address);
        s.Note = Clean(s.Note);
        if (s.Name.Length == 0)
            throw new DomainValidationException("نام تأمین‌کننده الزامی است");
        if (s.Name.Length > Supplier.NameMaxLength)
            throw new DomainValidationException("نام تأمین‌کننده حداکثر 200 کاراکتر است");
        // A mobile number may have one leading plus sign, then 4 to 19 digits. "+12345" passes,
        // but "123-4567" fails because of the inner hyphen. In .NET, \d also accepts non-ASCII
        // decimal digits.
        if (s.Mobile != null && !Regex.IsMatch(s.Mobile, @"^\+?\d{4,19}$"))
            throw new DomainValidationException("شماره‌ی تماس نامعتبر است (فقط رقم)");
        if (s.NationalId != null && !Regex.IsMatch(s.NationalId, @"^\d{1,20}$"))
            throw new DomainValidationException("کد ملی/شناسه‌ی اقتصادی فقط رقم است");
        // The uniqueness query runs only after every format check passes. exceptId excludes the
        // supplier being updated.
        if (await _suppliers.NameExistsAsync(s.Name, exceptId, ct))
            throw new DomainValidationException("تأمین‌کننده‌ای با این نام قبلاً ثبت شده است");
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ======================= کارت حساب =======================

    public async Task<SupplierAccountModel> GetAccountAsync(int supplierId, CancellationToken ct = default)
    {
        var supplier = await _suppliers.FindAsync(supplierId, ct)
            ?? throw new EntityNotFoundException("تأمین‌کننده یافت نشد");

        // Statement sorts the entries and fills in running balances. The account balance is the
        // last row's running total, or 0 when the supplier has no entries.
        var statement = Statement(await _suppliers.GetEntriesAsync(supplierId, ct));
        return new SupplierAccountModel
        {
            SupplierId = supplier.Id,
            Name = supplier.Name,
            Mobile = supplier.Mobile,
            Balance = statement.Count > 0 ? statement[^1].Balance : 0,
            Entries = statement,
        };
    }

    /// <summary>
    /// مانده‌ی ردیفی کارت حساب تأمین‌کننده: مانده = جمع بستانکار منهای جمع بدهکار تا هر ردیف
    /// </summary>
    public static List<SupplierAccountEntryModel> Statement(IEnumerable<SupplierAccountEntryModel> entries)
    {
        // Ties on date are broken by Type, then by DocumentNo compared ordinally, so identical
        // input always yields the same row order and running balances.
        var ordered = entries.OrderBy(e => e.Date)
            .ThenBy(e => e.Type)
            .ThenBy(e => e.DocumentNo, StringComparer.Ordinal)
            .ToList();
        var running = 0m;
        foreach (var entry in ordered)
        {
            // Credits raise the running total and debits lower it. For two sorted rows, a credit
            // of 1000 and then a debit of 400, the balances read 1000 and 600. The input entries
            // are modified in place and returned in sorted order.
            running += entry.Credit - entry.Debit;
            entry.Balance = running;
        }
        return ordered;
    }

    public Task<int> PayAsync(int supplierId, CustomerTransactionCreateModel model,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        // Payments to a supplier accept cash, card or cheque. A cheque also needs the cheque
        // feature from the subscription, and that check runs before any database work.
        if (model.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Cheque))
            throw new DomainValidationException("روش پرداخت به تأمین‌کننده نامعتبر است (نقد، کارت یا چک)");
        if (model.Method == PaymentMethod.Cheque)
            SubscriptionGuard.Require(_subscription!, Feature.Cheques);
        return AddAsync(supplierId, SupplierTransactionKind.Payment, model, scope, ct);
    }

    /// <summary>
    /// Receipts from a supplier accept only cash or card. Every other method, cheque included, is
    /// rejected without touching the database.
    /// </summary>
    public Task<int> ReceiveAsync(int supplierId, CustomerTransactionCreateModel model,
        RequestScopeModel scope, CancellationToken ct = default) =>
        model.Method switch
        {
            PaymentMethod.Cash or PaymentMethod.Card => AddAsync(
                supplierId, SupplierTransactionKind.Receipt, model, scope, ct),
            _ => throw new DomainValidationException("روش دریافت از تأمین‌کننده نامعتبر است (نقد یا کارت)")
        };

    private async Task<int> AddAsync(int supplierId, SupplierTransactionKind kind,
        CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct)
    {
        // The draft is built by the customer account builder with the Receipt kind, whichever
        // supplier kind was requested. Only its fields are copied over, and the supplier kind
        // comes from the kind parameter.
        var draft = CustomerAccountService.Build(CustomerTransactionKind.Receipt, model);
        if (draft.Note?.Length > SupplierTransaction.NoteMaxLength)
            throw new DomainValidationException("توضیح حداکثر 200 کاراکتر است");
        // RequireEffectiveIds supplies the seller and branch ids from the request scope before the
        // transaction opens.
        var (sellerId, branchId) = scope.RequireEffectiveIds();
        var transaction = new SupplierTransaction
        {
            SupplierId = supplierId,
            SellerId = sellerId,
            BranchId = branchId,
            Kind = kind,
            Method = draft.Method,
            Amount = draft.Amount,
            Reference = draft.Reference,
            BankName = draft.BankName,
            DueDate = draft.DueDate,
            ChequeStatus = draft.ChequeStatus,
            Note = draft.Note,
        };

        await _uow.BeginTransactionAsync(ct);
        try
        {
            // The lock is taken first inside the transaction and existence is checked after it.
            // The balance read and the insert below therefore both follow the lock within the same
            // transaction.
            await _suppliers.LockAsync(supplierId, ct);
            if (await _suppliers.FindAsync(supplierId, ct) == null)
                throw new EntityNotFoundException("تأمین‌کننده یافت نشد");
            if (kind == SupplierTransactionKind.Receipt)
            {
                var balance = (await _suppliers.GetBalancesAsync(supplierId, ct))
                    .GetValueOrDefault(supplierId);
                // Receipts are capped at the negated balance. A balance of -500 allows receiving
                // up to 500, so 600 is rejected. A balance of zero or above leaves nothing
                // receivable, so any positive amount is rejected.
                var receivable = -balance;
                if (draft.Amount > receivable)
                    throw new DomainValidationException(receivable > 0
                        ? $"بدهی تأمین‌کننده به ما {receivable:#,0} ریال است؛ بیشتر از آن دریافت نمی‌شود"
                        : "تأمین‌کننده به ما بدهکار نیست؛ دریافت از تأمین‌کننده فقط تا مبلغ بدهی او ممکن است");
            }
            _suppliers.AddTransaction(transaction);
            await _uow.SaveChangesAsync(ct);
            await _uow.CommitAsync(ct);
            return transaction.Id;
        }
        catch
        {
            // Any failure, including the validation errors thrown above, rolls back the
            // transaction and rethrows the original exception.
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    public Task<List<ChequeModel>> GetPaidChequesAsync(ChequeStatus? status, RequestScopeModel scope,
        CancellationToken ct = default)
    {
        // Enum.IsDefined rejects numeric values that match no ChequeStatus member, such as a cast
        // 99. A null status is passed to the repository unchanged.
        if (status is not null && !Enum.IsDefined(status.Value))
            throw new DomainValidationException("وضعیت چک نامعتبر است");
        return _suppliers.GetPaidChequesAsync(status, scope, ct);
    }

    public async Task SetChequeStatusAsync(ChequeSource source, int id, ChequeStatus status,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        // وصول یا برگشت چک؛ تسویه یک‌باره در تراکنش (رکورد چک قفل می‌شود تا
        // دوبار وصول/برگشت همزمان ممکن نباشد)
        if (status is not ChequeStatus.Cleared and not ChequeStatus.Bounced)
            throw new DomainValidationException("وضعیت جدید چک باید «وصول‌شده» یا «برگشتی» باشد");
        // Both arguments are validated before the transaction opens, so bad input never starts a
        // transaction.
        if (source is not ChequeSource.Purchase and not ChequeSource.SupplierPayment)
            throw new DomainValidationException("نوع چک نامعتبر است");

        await _uow.BeginTransactionAsync(ct);
        try
        {
            if (source == ChequeSource.Purchase)
            {
                // Each branch loads its record through a for-update query that takes the request
                // scope. A null result becomes a not-found error.
                var p = await _suppliers.GetPurchaseChequeForUpdateAsync(id, scope, ct)
                    ?? throw new EntityNotFoundException("چک یافت نشد");
                EnsurePending(p.ChequeStatus);
                p.ChequeStatus = status;
                // The change time is stored in UTC.
                p.ChequeStatusAt = DateTime.UtcNow;
            }
            else
            {
                var t = await _suppliers.GetPaymentChequeForUpdateAsync(id, scope, ct)
                    ?? throw new EntityNotFoundException("چک یافت نشد");
                EnsurePending(t.ChequeStatus);
                t.ChequeStatus = status;
                t.ChequeStatusAt = DateTime.UtcNow;
            }
            await _uow.SaveChangesAsync(ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>چک وصول‌شده یا برگشتی دیگر قابل تغییر وضعیت نیست</summary>
    private static void EnsurePending(ChequeStatus? current)
    {
        // Only Cleared and Bounced are final. A null status or any other value counts as pending
        // and passes.
        if (current == ChequeStatus.Cleared)
            throw new DomainValidationException("این چک قبلاً وصول شده است");
        if (current == ChequeStatus.Bounced)
            throw new DomainValidationException("این چک قبلاً برگشت خورده است");
    }
}
