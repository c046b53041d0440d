using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

	/// <summary>
	/// عملیات فروش: صدور فاکتور (کسر موجودی + ثبت تراکنش انبار + محاسبهٔ جمع‌ها) و مشاهدهٔ فاکتور.
	/// قیمت فروش همیشه از سرور خوانده می‌شود.
	/// </summary>
	public class InvoiceService : IInvoiceService
	{
	    private readonly IInvoiceRepository _invoiceRepo;
	    private readonly IProductRepository _productRepo;
	    private readonly ICustomerRepository _customerRepo;
	    private readonly IInventoryTransactionRepository _invTransRepo;
	    private readonly IBranchRepository _branchRepo;
	    private readonly ISellerRepository _sellerRepo;
	    private readonly IUnitOfWork _uow;
	    private readonly ISubscriptionProvider _subscription;

	    public InvoiceService(
	        IInvoiceRepository invoiceRepo,
	        IProductRepository productRepo,
	        ICustomerRepository customerRepo,
	        IInventoryTransactionRepository invTransRepo,
	        IBranchRepository branchRepo,
	        ISellerRepository sellerRepo,
	        IUnitOfWork uow,
	        ISubscriptionProvider subscription = null)
	    {
	        _invoiceRepo = invoiceRepo;
	        _productRepo = productRepo;
	        _customerRepo = customerRepo;
	        _invTransRepo = invTransRepo;
	        _branchRepo = branchRepo;
	        _sellerRepo = sellerRepo;
	        _uow = uow;
	        _subscription = subscription;
	    }

	    public const int MaxPayments = 10;

	    public async Task<int> CreateAsync(InvoiceCreateModel model, RequestScopeModel scope, CancellationToken ct = default)
	    {
	        if (model.Items == null || model.Items.Count == 0)
	            throw new DomainValidationException("هیچ کالایی انتخاب نشده است");

	        (int sellerId, int branchId) = scope.RequireEffectiveIds(model.SellerId, model.BranchId);

	        // This check runs only when the scope itself carries no seller and no branch, so a
	        // branch from the request must belong to the effective seller.
	        if (scope.SellerId == 0 && scope.BranchId == 0 && model.BranchId is int bid)
	        {
	            var branch = await _branchRepo.GetByIdAsync(branchId, ct);
	            if (branch == null || branch.SellerId != sellerId)
	                throw new DomainValidationException("شعبه‌ی انتخاب‌شده برای این فروشنده یافت نشد");
	        }

	        if (model.ClientInvoiceId is { } clientInvoiceId && clientInvoiceId == Guid.Empty)
	            throw new DomainValidationException("شناسه‌ی فاکتور کلاینت نامعتبر است");

	        // فست‌فود آفلاین/ناهمگام: این فاکتور قبلاً همگام‌سازی شده و نتیجه‌اش (همان شماره‌ی فاکتور) از دست رفته.
	        // پیش از هر نوشتن در پایگاه‌داده، وجود آن را با شناسه‌ی فاکتور کلاینت می‌پرسیم تا همگام‌سازی تکرار، موجودی را دوباره کم نکند.
	        if (model.ClientInvoiceId is { } requestedId
	            && await FindExistingAsync(requestedId, sellerId, branchId, ct) is { } existingId)
	            return existingId;

	        int? customerId = model.CustomerId;
	        Customer customer = null;
	        if (customerId is { } chosenCustomerId)
	        {
	            customer = await _customerRepo.GetByIdAsync(chosenCustomerId, ct)
	                       ?? throw new DomainValidationException("مشتری انتخاب‌شده یافت نشد");
	        }
	        else
	        {
	            // With no chosen customer, only the id of the default customer is stored. customer
	            // stays null, so a credit payment is rejected later.
	            var defaultCustomer = await _customerRepo.GetDefaultAsync(ct);
	            if (defaultCustomer != null)
	                customerId = defaultCustomer.Id;
	        }

	        // The same product may appear on several lines, so ids are loaded once.
	        var productIds = model.Items.Select(i => i.ProductId).Distinct().ToList();
	        var products = await _productRepo.GetByIdsAsync(productIds, ct);
	        var productsById = products.ToDictionary(p => p.Id);

	        var branchStock = await _productRepo.GetBranchStockAsync(branchId, productIds, ct);

	        decimal totalPrice = 0;
	        var items = new List<InvoiceItem>();
	        var invTrans = new List<InventoryTransaction>();
	        var pendingDeduction = new Dictionary<int, int>();

	        foreach (var input in model.Items)
	        {
	            if (!productsById.TryGetValue(input.ProductId, out var product))
	                throw new DomainValidationException($"کالای {input.ProductId} یافت نشد");

	            if (input.Qty <= 0)
	                throw new DomainValidationException("تعداد نامعتبر است");

	            // قیمت فروش از سرور خوانده می‌شود.
	            var unitPrice = product.Price;

	            // فست‌فود با صف آفلاین: صف‌کش قیمت ثبت‌شده‌ی هر کالا را پیش از نمایش فاکتور می‌گیرد. اگر در همان صف
	            // بازنشانی/تغییر قیمت رخ داده باشد، فاکتور برای جلوگیری از فروش با قیمت ناخواسته رد می‌شود. فاکتورهای بدون
	            // این میدان (فروش عادی) رفتار فعلی را نگه می‌دارند.
	            if (model.ExpectedUnitPrices != null
	                && (!product.IsActive || model.ExpectedUnitPrices.GetValueOrDefault(product.Id) != unitPrice))
	                throw new DomainValidationException("کالا یا قیمت آن از زمان ثبت درخواست تغییر کرده است.");

	            if (unitPrice <= 0)
	                throw new DomainValidationException($"قیمت فروش کالای '{product.Name}' تعریف نشده است");

	            // Quantities are summed per product across lines. Example: stock 5 and two lines
	            // of 3 for the same product fail on the second line, because 6 > 5.
	            var previouslyConsumed = pendingDeduction.GetValueOrDefault(product.Id);
	            if (previouslyConsumed > 0)
	                pendingDeduction[product.Id] = previouslyConsumed + input.Qty;
	            else
	                pendingDeduction[product.Id] = input.Qty;

	            // A product with no stock row in this branch counts as stock 0.
	            var stock = branchStock.GetValueOrDefault(product.Id);
	            if (stock < pendingDeduction[product.Id])
	                throw new DomainValidationException($"موجودی کالا '{product.Name}' کافی نیست");

	            var lineGross = unitPrice * input.Qty;
	            if (input.Discount < 0)
	                throw new DomainValidationException("تخفیف ردیف نمی‌تواند منفی باشد");
	            // This keeps every LineTotal at zero or above, which Spread relies on for its
	            // weights.
	            if (input.Discount > lineGross)
	                throw new DomainValidationException($"تخفیف ردیف کالای '{product.Name}' نمی‌تواند بیشتر از مبلغ آن باشد");
	            totalPrice += lineGross;

	            items.Add(new InvoiceItem
	            {
	                ProductId = product.Id,
	                Qty = input.Qty,
	                UnitPrice = unitPrice,
	                Discount = input.Discount,
	                LineTotal = lineGross - input.Discount,
	                UnitCost = product.PurchasePriceAvg ?? 0,
	            });

	            invTrans.Add(new InventoryTransaction
	            {
	                SellerId = sellerId,
	                BranchId = branchId,
	                ProductId = product.Id,
	                Qty = -input.Qty,
	                Reason = InventoryTransactionReason.Sale
	            });
	        }

	        if (model.Discount < 0)
	            throw new DomainValidationException("تخفیف نمی‌تواند منفی باشد");
	        if (model.DeliveryCharge < 0)
	            throw new DomainValidationException("هزینه ارسال نمی‌تواند منفی باشد");
	        var itemsDiscountTotal = items.Sum(i => i.Discount);
	        // The invoice discount is capped at the total after line discounts, so the amount
	        // before tax and delivery is never negative.
	        if (model.Discount > totalPrice - itemsDiscountTotal)
	            throw new DomainValidationException(
	                itemsDiscountTotal > 0
	                    ? "تخفیف فاکتور نمی‌تواند بیشتر از جمع فاکتور بعد از تخفیف ردیف‌ها باشد"
	                    : "تخفیف نمی‌تواند بیشتر از جمع فاکتور باشد");

	        var seller = await _sellerRepo.GetByIdAsync(sellerId, ct);
	        var maxDiscountPercent = seller?.CashierMaxDiscountPercent ?? 100m;
	        // The comparison is cross-multiplied, so there is no division. Example: a 200000
	        // invoice with a 10% limit allows at most 20000 of line and invoice discounts
	        // together. A missing seller falls back to 100%.
	        if (scope.DiscountLimited && (itemsDiscountTotal + model.Discount) * 100m > totalPrice * maxDiscountPercent)
	            throw new DomainValidationException(
	                $"جمع تخفیف‌ها بیشتر از سقف مجاز صندوق‌دار ({maxDiscountPercent:0.##}٪ مبلغ فاکتور) است");

	        var invoice = new Invoice
	        {
	            SellerId = sellerId,
	            BranchId = branchId,
	            CustomerId = customerId,
	            TotalPrice = totalPrice,
	            ItemsDiscount = itemsDiscountTotal,
	            Discount = model.Discount,
	            // مالیات/حقوق گمرکی فقط از پروفایل فروشنده و فقط روی محصولات مشمول محاسبه می‌شوند.
	            TaxPercent = seller?.TaxPercent ?? 0,
	            DutyPercent = seller?.DutyPercent ?? 0,
	            DeliveryCharge = model.DeliveryCharge,
	            ClientInvoiceId = model.ClientInvoiceId,
	            Items = items,
	        };
	        ApplyTax(invoice, productsById.Values.Where(p => p.TaxExempt).Select(p => p.Id).ToHashSet());

	        // روش‌پرداخت چک نیاز به امکان دارد — فاکتور با پرداخت چک رد می‌شود، اگر امکان خاموش باشد.
	        if (model.Payments != null && model.Payments.Any(p => p.Method == PaymentMethod.Cheque))
	            SubscriptionGuard.Require(_subscription, Feature.Cheques);
	        // This must run after ApplyTax, because it needs the final Payable.
	        invoice.Payments = BuildPayments(model.Payments, invoice.Payable, customer);

	        await _uow.BeginTransactionAsync(ct);
	        try
	        {
	            // The stock check above read a snapshot, so each deduction is checked again inside
	            // the transaction. Going in ascending product id means concurrent invoices change
	            // the same products in the same order.
	            foreach (var (productId, qty) in pendingDeduction.OrderBy(x => x.Key))
	            {
	                var ok = await _productRepo.TryChangeStockAsync(productId, branchId, -qty, ct);
	                if (!ok)
	                    throw new DomainValidationException($"موجودی کالا '{productsById[productId].Name}' کافی نیست");
	            }

	            // The invoice number is taken inside the same transaction that saves the invoice,
	            // so a rollback leaves no saved invoice with that number.
	            invoice.InvoiceNo = await _invoiceRepo.GetNextInvoiceNoAsync(sellerId, branchId, ct);
	            _invoiceRepo.Add(invoice);
	            await _invTransRepo.AddRangeAsync(invTrans, ct);

	            await _uow.SaveChangesAsync(ct);
	            await _uow.CommitAsync(ct);
	        }
	        catch (Exception ex)
	        {
	            // The transaction is rolled back first. A concurrent submission with the same
	            // ClientInvoiceId may have committed meanwhile, so its invoice is returned instead
	            // of the error. Otherwise the original exception is rethrown.
	            await _uow.RollbackAsync(ct);
	            if (model.ClientInvoiceId is { } pendingId)
	            {
	                // فاکتور هم‌زمان دوباره ارسال شده — نتیجه‌اش همین فاکتور قبلی است، نه یک خطای تکراری.
	                if (await FindExistingAsync(pendingId, sellerId, branchId, ct) is { } createdId)
	                    return createdId;
	            }
	            throw;
	        }

	        return invoice.Id;
	    }

	    /// <summary>اگر این شناسه‌ی فاکتور کلاینت قبلاً ثبت شده باشد، شناسه‌ی همین فاکتور را برمی‌گرداند؛ در غیر این صورت null.</summary>
	    /// <exception cref="DomainValidationException">اگر فاکتور با این شناسه برای شعبه‌ی دیگری ثبت شده باشد.</exception>
	    private async Task<int?> FindExistingAsync(Guid clientInvoiceId, int sellerId, int branchId, CancellationToken ct)
	    {
	        var existing = await _invoiceRepo.FindByClientInvoiceIdAsync(clientInvoiceId, ct);
	        if (existing is null)
	            return null;
	        // A ClientInvoiceId already stored for another seller or branch is rejected rather
	        // than returning someone else's invoice.
	        if (existing.SellerId != sellerId || existing.BranchId != branchId)
	            throw new DomainValidationException("این شناسه‌ی فاکتور کلاینت قبلاً برای شعبه‌ی دیگری ثبت شده است");
	        return existing.Id;
	    }

	    public async Task<Invoice> GetAsync(int id, RequestScopeModel scope, CancellationToken ct = default)
	    {
	        var invoice = await _invoiceRepo.GetByIdWithItemsAsync(id, scope, ct);
	        if (invoice == null)
	            throw new EntityNotFoundException("فاکتور یافت نشد");
	        return invoice;
	    }

	    /// <summary>جستجوی فاکتور بر اساس شماره‌ی سریالی مستقر در همان فروشنده/شعبه.</summary>
	    public async Task<Invoice> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default)
	    {
	        var invoice = await _invoiceRepo.FindByNoAsync(invoiceNo.Trim(), scope, ct);
	        if (invoice == null)
	            throw new EntityNotFoundException("فاکتوری با این شماره یافت نشد");
	        return invoice;
	    }

	    public Task<List<Invoice>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
	        => _invoiceRepo.GetDailyAsync(day, scope, ct);

	    public Task<DateTime?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default)
	        => _invoiceRepo.GetLastSaleDayAsync(beforeDay.Date, scope, ct);

	    /// <summary>
	    /// مالیات بر ارزش افزوده و حقوق گمرکی را (با نرخ فروشنده‌ی صادرکننده) روی هر ردیف و روی کل فاکتور محاسبه می‌کند.
	    /// هر دو اضافه بر فاکتور محاسبه می‌شوند و جمع قابل پرداخت = قبل از مالیات + مالیات + حقوق گمرکی + هزینه ارسال.
	    /// مالیات روی مبلغ تخفیف‌خورده‌ی هر ردیف است و تخفیف فاکتور پس از سهم هر ردیف (هم‌سهمی، آخرین ردیف باقیمانده) کم می‌شود.
	    /// کالاهایی که در <paramref name="taxExemptProductIds"/> هستند همواره بدون مالیات/حقوق گمرکی‌اند.
	    /// مبالغ در ریال پس از گردکردن بر اساس ۰ دقت (رند) فاکتور می‌مانند.
	    /// </summary>
	    public static void ApplyTax(Invoice invoice, IReadOnlySet<int> taxExemptProductIds)
	    {
	        var items = invoice.Items.ToList();
	        // The invoice discount is split across lines in proportion to each discounted line
	        // total. The shares add up exactly to Discount, so tax is charged on what is really
	        // sold.
	        var shares = Spread(invoice.Discount, items.Select(i => i.LineTotal).ToList());

	        for (var i = 0; i < items.Count; i++)
	        {
	            var item = items[i];
	            var taxable = item.LineTotal - shares[i];
	            var exempt = taxExemptProductIds.Contains(item.ProductId);
	            // Tax and duty are rounded per line, and the invoice totals below are sums of
	            // these rounded values. Example: a line of 1000 with a share of 100 at 9% gives
	            // 81.
	            item.TaxAmount = exempt ? 0 : RoundRial(taxable * invoice.TaxPercent / 100m);
	            item.DutyAmount = exempt ? 0 : RoundRial(taxable * invoice.DutyPercent / 100m);
	        }

	        invoice.TaxAmount = items.Sum(i => i.TaxAmount);
	        invoice.DutyAmount = items.Sum(i => i.DutyAmount);
	        // Because each LineTotal is gross minus its line discount, TotalPrice − ItemsDiscount
	        // equals the sum of the line totals.
	        invoice.Payable = invoice.TotalPrice - invoice.ItemsDiscount - invoice.Discount + invoice.TaxAmount + invoice.DutyAmount + invoice.DeliveryCharge;
	    }

	    /// <summary>
	    /// پرداخت‌های ثبت‌شده را اعتبارسنجی می‌کند و رکوردهای پرداخت فاکتور را می‌سازد.
	    /// اگر پرداختی داده نشده، کل مبلغ قابل پرداخت نقداً ثبت می‌شود.
	    /// </summary>
	    public static List<InvoicePayment> BuildPayments(IReadOnlyList<InvoicePaymentCreateModel> payments, decimal payable, Customer customer)
	    {
	        // With no payments given, the whole payable is recorded as one cash payment. A payable
	        // of zero gives an empty list.
	        if (payments == null || payments.Count == 0)
	            return payable > 0
	                ? [new InvoicePayment { Method = PaymentMethod.Cash, Amount = payable }]
	                : [];

	        if (payments.Count > MaxPayments)
	            throw new DomainValidationException($"حداکثر {MaxPayments} پرداخت روی یک فاکتور ثبت می‌شود");

	        var result = new List<InvoicePayment>();
	        foreach (var pay in payments)
	        {
	            if (!Enum.IsDefined(pay.Method))
	                throw new DomainValidationException("روش پرداخت نامعتبر است");
	            // Only positive amounts are accepted. If payable is zero, any supplied payment
	            // makes the total differ from it, so the invoice is rejected.
	            if (pay.Amount <= 0)
	                throw new DomainValidationException("مبلغ هر پرداخت باید بیشتر از صفر باشد");

	            var reference = string.IsNullOrWhiteSpace(pay.Reference) ? null : pay.Reference.Trim();
	            var bankName = string.IsNullOrWhiteSpace(pay.BankName) ? null : pay.BankName.Trim();
	            if (reference?.Length > 50)
	                throw new DomainValidationException("شماره‌ی پیگیری/چک حداکثر 50 کاراکتر است");
	            if (bankName?.Length > 100)
	                throw new DomainValidationException("نام بانک حداکثر 100 کاراکتر است");

	            switch (pay.Method)
	            {
	                // Credit needs a real, non-default customer. customer is null whenever no
	                // CustomerId was sent.
	                case PaymentMethod.Credit when customer == null || customer.IsDefault:
	                    throw new DomainValidationException("فروش نسیه فقط برای مشتری مشخص (نه مشتری نقدی) ممکن است");
	                case PaymentMethod.Cheque:
	                    if (reference == null)
	                        throw new DomainValidationException("شماره‌ی چک را وارد کنید");
	                    if (pay.DueDate == null)
	                        throw new DomainValidationException("تاریخ سررسید چک را وارد کنید");
	                    break;
	            }

	            var isCheque = pay.Method == PaymentMethod.Cheque;
	            result.Add(new InvoicePayment
	            {
	                Method = pay.Method,
	                Amount = pay.Amount,
	                Reference = pay.Method is PaymentMethod.Card or PaymentMethod.Cheque ? reference : null,
	                BankName = isCheque ? bankName : null,
	                DueDate = isCheque ? pay.DueDate.Value.Date : null,
	                ChequeStatus = isCheque ? ChequeStatus.Pending : null
	            });
	        }

	        var total = result.Sum(p => p.Amount);
	        // The match must be exact. Amounts are whole rials after rounding, so there is no
	        // tolerance.
	        if (total != payable)
	            throw new DomainValidationException($"جمع پرداخت‌ها ({total:#,0}) با مبلغ قابل پرداخت فاکتور ({payable:#,0}) برابر نیست");

	        return result;
	    }

	    /// <summary>مبلغ را متناسب با وزن‌ها بین آیتم‌ها تقسیم می‌کند (هم‌سهمی، آخرین وزن مثبت باقیمانده را می‌گیرد).</summary>
	    public static decimal[] Spread(decimal amount, IReadOnlyList<decimal> weights)
	    {
	        var shares = new decimal[weights.Count];
	        var total = weights.Sum();
	        if (amount == 0 || total <= 0)
	            return shares;

	        // تخفیف ردیف برابر با مبلغ ردیف می‌تواند وزن آن ردیف را به صفر برساند، پس آخرین خط با وزن مثبت
	        // را به‌جای آخرین خط در نظر می‌گیریم تا باقیمانده به ردیفی با مبلغ صفر نرسد.
	        var anchor = weights.Count - 1;
	        // The loop always stops at a line with a positive weight, because total is greater
	        // than zero here. A line whose discount equals its amount has weight zero and must not
	        // receive the remainder.
	        while (weights[anchor] <= 0)
	            anchor--;

	        // Example: amount 10 over weights 1, 1, 1 gives shares 3 and 3, and the anchor line
	        // gets 10 − 6 = 4. The shares always add up to amount exactly, whatever the rounding.
	        for (var i = 0; i < anchor; i++)
	            shares[i] = RoundRial(amount * weights[i] / total);
	        shares[anchor] = amount - shares.Sum();
	        return shares;
	    }

	    /// <summary>
	    /// Halves round away from zero: 2.5 gives 3 and −2.5 gives −3, where the default rounding
	    /// would give 2.
	    /// </summary>
	    public static decimal RoundRial(decimal value)
	        => Math.Round(value, 0, MidpointRounding.AwayFromZero);
	}
