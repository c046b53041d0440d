/*
 * Keeps a running account for each named customer. Receipts from the customer and payments to the
 * customer are stored as CustomerTransaction rows, and balances and statements are read back
 * through the repository. ReceiveAsync and PayAsync check the payment method and then share
 * AddAsync, which validates and builds the row with Build and stamps seller and branch from the
 * request scope. AddAsync then inserts the row in a unit-of-work transaction after locking the
 * customer. Statement computes balance as debit minus credit, so a negative balance is money owed
 * to the customer. SetChequeStatusAsync settles a pending sale or receipt cheque in its own
 * transaction.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services
{
    /// <summary>
    /// حساب مشتری: دریافت، پرداخت، چک‌ها و صورت‌حساب با مانده‌ی خط‌به‌خط.
    /// </summary>
    public class CustomerAccountService : ICustomerAccountService
    {
        private readonly ICustomerAccountRepository _repo;
        private readonly IUnitOfWork _uow;
        /// <summary>
        /// Optional. It is passed to SubscriptionGuard.Require only when a receipt is made by
        /// cheque.
        /// </summary>
        private readonly ISubscriptionProvider? _subscription;

        public CustomerAccountService(
            ICustomerAccountRepository repo, IUnitOfWork uow,
            ISubscriptionProvider? subscription = null)
        {
            _repo = repo;
            _uow = uow;
            _subscription = subscription;
        }

        public async Task<List<CustomerBalanceModel>> GetBalancesAsync(CancellationToken ct = default)
        {
            var customers = await _repo.GetAccountCustomersAsync(ct);
            // Passing null asks for balances across customers, keyed by customer id. A customer
            // with no entry in that dictionary gets a balance of 0 through GetValueOrDefault.
            var balances = await _repo.GetBalancesAsync(null, ct);
            return customers.Select(c => new CustomerBalanceModel
            {
                CustomerId = c.Id,
                FullName = c.FullName,
                Mobile = c.Mobile,
                Balance = balances.GetValueOrDefault(c.Id)
            }).ToList();
        }

        public async Task<CustomerAccountModel> GetAccountAsync(int customerId, CancellationToken ct = default)
        {
            // The default cash customer is refused before any entries are read.
            var customer = await RequireAccountCustomerAsync(customerId, ct);
            var statement = Statement(await _repo.GetEntriesAsync(customerId, ct));
            return new CustomerAccountModel
            {
                CustomerId = customer.Id,
                FullName = customer.FullName,
                Mobile = customer.Mobile,
                Balance = statement.Count > 0 ? statement[^1].Balance : 0m,
                Entries = statement
            };
        }

        /// <summary>
        /// صورت‌حساب: ترتیب زمانی، سپس نوع و شماره‌ی سند؛ بدهکار منهای
        /// بستانکار، مانده خط‌به‌خط.
        /// </summary>
        public static List<CustomerAccountEntryModel> Statement(IEnumerable<CustomerAccountEntryModel> entries)
        {
            // Entries on the same date are ordered by Type and then by DocumentNo, which gives a
            // fixed order. DocumentNo is compared ordinally, character by character, so "10" sorts
            // before "9".
            var list = entries.OrderBy(e => e.Date)
                .ThenBy(e => e.Type)
                .ThenBy(e => e.DocumentNo, StringComparer.Ordinal)
                .ToList();
            decimal balance = 0;
            foreach (var e in list)
            {
                // Example: a debit of 500,000 followed by a credit of 200,000 gives running
                // balances of 500,000 and then 300,000.
                balance += e.Debit - e.Credit;
                // The incoming entry objects themselves receive the running balance, and the
                // returned list holds those same instances.
                e.Balance = balance;
            }
            return list;
        }

        public Task<int> ReceiveAsync(int customerId, CustomerTransactionCreateModel model,
            RequestScopeModel scope, CancellationToken ct = default)
        {
            // Receipts accept cash, card or cheque. A cheque receipt must also pass the Cheques
            // feature check before anything is built.
            if (model.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Cheque))
                throw new DomainValidationException("روش دریافت نامعتبر است (نقد، کارت یا چک)");
            if (model.Method == PaymentMethod.Cheque)
                SubscriptionGuard.Require(_subscription, Feature.Cheques);
            return AddAsync(customerId, CustomerTransactionKind.Receipt, model, scope, ct);
        }

        public Task<int> PayAsync(int customerId, CustomerTransactionCreateModel model,
            RequestScopeModel scope, CancellationToken ct = default)
        {
            // A payment to the customer may only be made in cash or by card.
            if (model.Method is not (PaymentMethod.Cash or PaymentMethod.Card))
                throw new DomainValidationException("روش پرداخت به مشتری نامعتبر است (نقد یا کارت)");
            return AddAsync(customerId, CustomerTransactionKind.Payment, model, scope, ct);
        }

        private async Task<int> AddAsync(int customerId, CustomerTransactionKind kind,
            CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct)
        {
            // Build validates the amount and text fields, and the scope ids are resolved, before
            // any transaction is opened. Invalid input therefore throws without touching the
            // database.
            var entity = Build(kind, model);

            var (sellerId, branchId) = scope.RequireEffectiveIds();
            entity.CustomerId = customerId;
            entity.SellerId = sellerId;
            entity.BranchId = branchId;

            await _uow.BeginTransactionAsync(ct);
            try
            {
                // The lock is taken before the customer check and the balance read, so the balance
                // compared below is read while the lock is held.
                await _repo.LockCustomerAsync(customerId, ct);
                await RequireAccountCustomerAsync(customerId, ct);
                if (kind == CustomerTransactionKind.Payment)
                {
                    // The stored balance is negated to give the customer's credit. Example: a
                    // stored balance of -300,000 gives 300,000, so a payment of 400,000 is refused
                    // with a message quoting 300,000. When the credit is zero or negative, the
                    // generic not-a-creditor message is used instead.
                    var balance = -(await _repo.GetBalancesAsync(customerId, ct))
                        .GetValueOrDefault(customerId);
                    if (entity.Amount > balance)
                        throw new DomainValidationException(balance > 0
                            ? $"بستانکاری مشتری {balance:#,0} ریال است؛ بیشتر از آن به مشتری پرداخت نمی‌شود"
                            : "مشتری بستانکار نیست؛ پرداخت به مشتری فقط تا مبلغ بستانکاری او ممکن است");
                }
                _repo.Add(entity);
                await _uow.SaveChangesAsync(ct);
                await _uow.CommitAsync(ct);
                return entity.Id;
            }
            catch
            {
                // Any failure after the transaction begins rolls it back, including the balance
                // check, and the exception is rethrown.
                await _uow.RollbackAsync(ct);
                throw;
            }
        }

        public static CustomerTransaction Build(CustomerTransactionKind kind, CustomerTransactionCreateModel model)
        {
            // Amounts must be positive whole rials. 1500.5 differs from its rounded value and is
            // refused, while 1500.00 compares equal and passes.
            if (model.Amount <= 0)
                throw new DomainValidationException("مبلغ باید بیشتر از صفر باشد");
            if (decimal.Round(model.Amount, 0) != model.Amount)
                throw new DomainValidationException("مبلغ باید به ریال و بدون اعشار باشد");

            // Blank optional texts become null and the others are trimmed, so the length limits
            // below apply to trimmed values.
            var reference = string.IsNullOrWhiteSpace(model.Reference) ? null : model.Reference.Trim();
            var bankName = string.IsNullOrWhiteSpace(model.BankName) ? null : model.BankName.Trim();
            var note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim();
            if (reference?.Length > 50) throw new DomainValidationException($"شماره‌ی پیگیری/چک حداکثر {50} کاراکتر است");
            if (bankName?.Length > 100) throw new DomainValidationException($"نام بانک حداکثر {100} کاراکتر است");
            if (note?.Length > CustomerTransaction.NoteMaxLength) throw new DomainValidationException($"توضیح حداکثر {CustomerTransaction.NoteMaxLength} کاراکتر است");

            var isCheque = model.Method == PaymentMethod.Cheque;
            // A cheque needs both a number and a due date. Card and cash entries need neither.
            if (isCheque && reference is null)
                throw new DomainValidationException("شماره‌ی چک را وارد کنید");
            if (isCheque && model.DueDate is null)
                throw new DomainValidationException("تاریخ سررسید چک را وارد کنید");

            // Fields that do not fit the method are dropped. A reference is kept only for card or
            // cheque, so one given with cash is discarded. Bank name, due date (with its time part
            // removed) and Pending status are set only for cheques.
            return new CustomerTransaction
            {
                Kind = kind,
                Method = model.Method,
                Amount = model.Amount,
                Reference = model.Method is PaymentMethod.Card or PaymentMethod.Cheque ? reference : null,
                BankName = isCheque ? bankName : null,
                DueDate = isCheque ? model.DueDate!.Value.Date : null,
                ChequeStatus = isCheque ? ChequeStatus.Pending : null,
                Note = note
            };
        }

        public Task<List<ChequeModel>> GetChequesAsync(ChequeStatus? status, RequestScopeModel scope,
            CancellationToken ct = default)
        {
            // Enum.IsDefined refuses numeric values that have no named ChequeStatus member. A null
            // status is passed through as is.
            if (status.HasValue && !Enum.IsDefined(status.Value))
                throw new DomainValidationException("وضعیت چک نامعتبر است");
            return _repo.GetChequesAsync(status, scope, ct);
        }

        /// <summary>
        /// وصول یا برگشت یک چک در انتظار، چه چک فروش و چه چک دریافت،
        /// با قفل ردیف و بازبینی وضعیت در یک تراکنش. فقط دو وضعیت نهایی
        /// مجازند و یک چک یک‌بار حل می‌شود.
        /// </summary>
        public async Task SetChequeStatusAsync(ChequeSource source, int id, ChequeStatus status,
            RequestScopeModel scope, CancellationToken ct = default)
        {
            // Only the two final states may be set, so a cheque cannot be put back to Pending
            // through this method.
            if (status is not (ChequeStatus.Cleared or ChequeStatus.Bounced))
                throw new DomainValidationException("وضعیت جدید چک باید «وصول‌شده» یا «برگشتی» باشد");
            if (source is not (ChequeSource.Sale or ChequeSource.Receipt))
                throw new DomainValidationException("نوع چک نامعتبر است");

            await _uow.BeginTransactionAsync(ct);
            try
            {
                if (source == ChequeSource.Sale)
                {
                    var cheque = await _repo.GetSaleChequeForUpdateAsync(id, scope, ct)
                        ?? throw new EntityNotFoundException("چک یافت نشد");
                    // A null result from the locked lookup is reported as not found. EnsurePending
                    // then stops a second settlement of the same cheque.
                    EnsurePending(cheque.ChequeStatus);
                    cheque.ChequeStatus = status;
                    // The settlement time is recorded in UTC.
                    cheque.ChequeStatusAt = DateTime.UtcNow;
                }
                else
                {
                    var cheque = await _repo.GetReceiptChequeForUpdateAsync(id, scope, ct)
                        ?? throw new EntityNotFoundException("چک یافت نشد");
                    EnsurePending(cheque.ChequeStatus);
                    cheque.ChequeStatus = status;
                    cheque.ChequeStatusAt = DateTime.UtcNow;
                }

                // The save and commit happen after the chosen branch has changed the status. Any
                // exception, including the not-found and already-settled errors, rolls the
                // transaction back.
                await _uow.SaveChangesAsync(ct);
                await _uow.CommitAsync(ct);
            }
            catch
            {
                await _uow.RollbackAsync(ct);
                throw;
            }
        }

        private static void EnsurePending(ChequeStatus? current)
        {
            // Only Cleared and Bounced are refused here. Pending and null both pass as unsettled.
            if (current.HasValue && current.Value == ChequeStatus.Cleared)
                throw new DomainValidationException("این چک قبلاً وصول شده است");
            if (current.HasValue && current.Value == ChequeStatus.Bounced)
                throw new DomainValidationException("این چک قبلاً برگشت خورده است");
        }

        private async Task<Customer> RequireAccountCustomerAsync(int customerId, CancellationToken ct)
        {
            var customer = await _repo.GetCustomerAsync(customerId, ct)
                ?? throw new EntityNotFoundException("مشتری یافت نشد");
            // The default cash customer has no account, so every path that uses this helper
            // rejects it.
            if (customer.IsDefault)
                throw new DomainValidationException("مشتری نقدی حساب ندارد؛ یک مشتری مشخص انتخاب کنید");
            return customer;
        }
    }
}
