/*
 * Records supplier purchase invoices, receives their stock into a branch, and handles returns of
 * purchased goods to the supplier. CreateAsync first calls the static Build, which validates the
 * request and prices the lines. Build uses SpreadDiscount to set each line's net unit cost and
 * BuildPayments to produce payments that add up to the payable amount. ReturnAsync checks
 * quantities against what is still unreturned, and BuildReturnItems prices each returned line.
 * Both write paths run inside a single IUnitOfWork transaction and roll it back on any exception.
 * GetListAsync and GetByIdAsync read invoices within the caller's scope.
 */
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Extensions;

namespace ElsaNix.Web.Domain.Services;

public class PurchaseService : IPurchaseService
{
    private readonly IPurchaseRepository _purchases;
    private readonly ISupplierRepository _suppliers;
    private readonly IProductRepository _productRepo;
    private readonly IInventoryTransactionRepository _invTransRepo;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// This is null when the optional constructor argument is omitted; it is only passed to
    /// SubscriptionGuard.Require when a cheque payment is present.
    /// </summary>
    private readonly ISubscriptionProvider _subscription;

    public PurchaseService(
        IPurchaseRepository purchases,
        ISupplierRepository suppliers,
        IProductRepository productRepo,
        IInventoryTransactionRepository invTransRepo,
        IUnitOfWork uow,
        ISubscriptionProvider? subscription = null)
    {
        _purchases = purchases;
        _suppliers = suppliers;
        _productRepo = productRepo;
        _invTransRepo = invTransRepo;
        _uow = uow;
        _subscription = subscription;
    }

    public async Task<int> CreateAsync(PurchaseCreateModel model,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        // The seller and branch from the request scope are stamped on the invoice and on every
        // inventory row, so stock is received into that branch.
        var (sellerId, branchId) = scope.RequireEffectiveIds();

        // The feature check runs before any product loading or transaction, and only when at least
        // one payment uses the cheque method.
        if (model.Payments?.Any(p => p.Method == PaymentMethod.Cheque) == true)
            SubscriptionGuard.Require(_subscription, Feature.Cheques);

        // Products are loaded in one query by distinct id; Build rejects any item whose product id
        // is missing from the resulting dictionary.
        var ids = (model.Items ?? []).Select(i => i.ProductId).Distinct().ToList();
        var products = (await _productRepo.GetByIdsAsync(ids, ct)).ToDictionary(p => p.Id);
        // Build runs outside the transaction, so pure validation failures never open one.
        var purchase = Build(model, products);
        purchase.SellerId = sellerId;
        purchase.BranchId = branchId;

        // All writes from here on share one transaction; if a later line fails, stock already
        // received for earlier lines is rolled back with it.
        await _uow.BeginTransactionAsync(ct);
        try
        {
            // طرف‌حساب‌های هم‌زمان نباید هم‌شماره\u200Cی فاکتور بگیرند؛ قفل سطر تأمین‌کننده
            // بررسی تکراری بودن و ثبت را ردیفی هم\u200Cزمان می\u200Cکند.
            await _suppliers.LockAsync(model.SupplierId, ct);
            var supplier = await _suppliers.FindAsync(model.SupplierId, ct)
                ?? throw new EntityNotFoundException("تأمین\u200Cکننده یافت نشد");
            if (!supplier.IsActive)
                throw new DomainValidationException("این تأمین\u200Cکننده غیرفعال است");
            // The duplicate check is skipped when Build normalised a blank supplier invoice number
            // to null, so invoices without a number never clash with each other.
            if (purchase.SupplierInvoiceNo is not null
                && await _purchases.SupplierInvoiceNoExistsAsync(supplier.Id, purchase.SupplierInvoiceNo, ct))
                throw new DomainValidationException(
                    $"فاکتور شماره\u200Cی {purchase.SupplierInvoiceNo} این تأمین\u200Cکننده قبلاً ثبت شده است");

            _purchases.Add(purchase);
            // This first save comes before the inventory rows are created, and those rows use
            // purchase.Id as their RefId.
            await _uow.SaveChangesAsync(ct);
            foreach (var line in purchase.Items)
            {
                // Stock is received at the line's UnitCost, which SpreadDiscount already reduced
                // by that line's share of the invoice discount. A false result aborts the whole
                // invoice.
                var received = await _productRepo.ReceiveStockAsync(
                    line.ProductId, branchId, line.Qty, line.UnitCost, ct);
                if (!received)
                    throw new DomainValidationException("کالا یافت نشد");
            }

            // One positive inventory movement is written per invoice line, tagged as a purchase
            // and linked to the invoice id.
            await _invTransRepo.AddRangeAsync(purchase.Items.Select(i => new Entities.Inventory.InventoryTransaction
            {
                ProductId = i.ProductId, Qty = i.Qty,
                Reason = Entities.Inventory.InventoryTransactionReason.Purchase,
                RefId = purchase.Id,
                SellerId = sellerId, BranchId = branchId
            }), ct);
            await _uow.SaveChangesAsync(ct);
            await _uow.CommitAsync(ct);
            return purchase.Id;
        }
        catch
        {
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// حداکثر تعداد قلم در هر فاکتور خرید. هر قلم یک به‌روزرسانی موجودی دارد و
    /// همهٔ این‌ها داخل یک تراکنش اجرا می‌شوند.
    /// </summary>
    public const int MaxItems = 500;

    /// <summary>
    /// حداکثر تعداد پرداخت روی یک فاکتور خرید — هر پرداخت یک ردیف جدول مالی است و
    /// عدد بی‌حد و مرز در یک درخواست، انبوهِ رکورد می‌سازد.
    /// </summary>
    public const int MaxPayments = 10;

    /// <summary>
    /// Upper bound on Qty × UnitPrice for a single line, checked in Build before the line is added.
    /// </summary>
    public const decimal MaxLineTotal = 1_000_000_000_000m;

    /// <summary>
    /// Static and free of I/O, so it can be exercised without repositories. It returns an unsaved
    /// invoice whose seller and branch are still unset.
    /// </summary>
    public static PurchaseInvoice Build(PurchaseCreateModel model,
        IReadOnlyDictionary<int, Entities.Inventory.Product> products)
    {
        if (model.SupplierId <= 0)
            throw new DomainValidationException("تأمین\u200Cکننده را انتخاب کنید");
        var rawItems = model.Items ?? [];
        if (rawItems.Count == 0)
            throw new DomainValidationException("حداقل یک قلم کالا لازم است");
        if (rawItems.Count > MaxItems)
            throw new DomainValidationException($"حداکثر {MaxItems} قلم در هر فاکتور خرید مجاز است");

        var items = new List<PurchaseInvoiceItem>();
        // Items are validated in order, so the first bad item's error is the one reported.
        foreach (var item in rawItems)
        {
            if (!products.TryGetValue(item.ProductId, out var product))
                throw new DomainValidationException($"کالا با شناسه {item.ProductId} یافت نشد");
            if (item.Qty <= 0)
                throw new DomainValidationException($"تعداد «{product.Name}» باید بیشتر از صفر باشد");
            if (item.UnitPrice < 0)
                throw new DomainValidationException($"فی خرید «{product.Name}» نمی\u200Cتواند منفی باشد");
            // Prices must be whole rials; 1500.5, for example, is rejected because rounding it to
            // zero decimals changes its value.
            if (decimal.Round(item.UnitPrice, 0) != item.UnitPrice)
                throw new DomainValidationException($"فی خرید «{product.Name}» باید به ریال و بدون اعشار باشد");
            var lineTotal = item.Qty * item.UnitPrice;
            if (lineTotal > MaxLineTotal)
                throw new DomainValidationException($"مبلغ ردیف «{product.Name}» بیش از حد مجاز است");
            items.Add(new PurchaseInvoiceItem
            {
                ProductId = product.Id, Qty = item.Qty,
                UnitPrice = item.UnitPrice, LineTotal = lineTotal
            });
        }

        // For example, lines of 300 and 700 give a subtotal of 1000. A discount of 1200 would then
        // fail the check below.
        var subTotal = items.Sum(l => l.LineTotal);
        if (model.Discount < 0 || model.TaxAmount < 0)
            throw new DomainValidationException("تخفیف و مالیات نمی\u200Cتوانند منفی باشند");
        if (decimal.Round(model.Discount, 0) != model.Discount ||
            decimal.Round(model.TaxAmount, 0) != model.TaxAmount)
            throw new DomainValidationException("تخفیف و مالیات باید به ریال و بدون اعشار باشند");
        if (model.Discount > subTotal)
            throw new DomainValidationException($"تخفیف ({model.Discount:#,0}) از جمع فاکتور ({subTotal:#,0}) بیشتر است");

        // This runs after the discount ≤ subtotal check, so no line's share can exceed what the
        // whole invoice can absorb.
        SpreadDiscount(items, model.Discount);
        var supplierInvoiceNo = string.IsNullOrWhiteSpace(model.SupplierInvoiceNo)
            ? null : model.SupplierInvoiceNo.Trim();
        var note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim();
        if (supplierInvoiceNo?.Length > PurchaseInvoice.SupplierInvoiceNoMaxLength)
            throw new DomainValidationException(
                "شماره\u200Cی فاکتور تأمین\u200Cکننده حداکثر 50 کاراکتر است");
        if (note?.Length > PurchaseInvoice.NoteMaxLength)
            throw new DomainValidationException("توضیح حداکثر 200 کاراکتر است");

        var purchase = new PurchaseInvoice
        {
            SupplierId = model.SupplierId,
            // تاریخ پیش‌فرض از روز کسب‌وکار می\u200Cآید (نه ساعت UTC سرور)
            InvoiceDate = (model.InvoiceDate ?? Time.BusinessClock.Today).Date,
            SupplierInvoiceNo = supplierInvoiceNo,
            SubTotal = subTotal,
            Discount = model.Discount,
            TaxAmount = model.TaxAmount,
            Payable = subTotal - model.Discount + model.TaxAmount,
            Note = note,
            Items = items
        };
        // Payments are built last because they must add up exactly to Payable.
        purchase.Payments = BuildPayments(model.Payments, purchase.Payable);
        return purchase;
    }

    /// <summary>
    /// تخفیف فاکتور به تناسب هر قلم پخش می‌شود و از بهای هر ردیف کاسته می‌گردد؛
    /// بدین ترتیب بهای تمام شدهٔ هر واحد کالا بهای خالص پس از تخفیف است.
    /// </summary>
    public static void SpreadDiscount(IReadOnlyList<PurchaseInvoiceItem> lines, decimal discount)
    {
        // Example: line totals of 300 (qty 3) and 700, with a discount of 100. The first line's
        // share is round(100·300/1000) = 30, giving a UnitCost of (300−30)/3 = 90. The last line
        // takes the remaining 70, so the shares always add up to the discount.
        var subTotal = lines.Sum(l => l.LineTotal);
        var remaining = discount;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // آخرین ردیف باقی‌ماندِ دقیق را می‌گیرد تا مجموع تخفیف‌ها با فاکتور بخواند
            var share = i == lines.Count - 1 ? remaining
                : subTotal == 0 ? 0 : decimal.Round(discount * line.LineTotal / subTotal, 0);
            // The cap keeps a line's net cost from going negative. Whatever a capped line could
            // not absorb carries forward in remaining to the last line.
            share = Math.Min(share, line.LineTotal);
            remaining -= share;
            // The unit cost keeps four decimals, so it can be fractional even though the line
            // totals are whole rials.
            line.UnitCost = decimal.Round((line.LineTotal - share) / line.Qty, 4);
        }
    }

    /// <summary>
    /// پرداخت‌های فاکتور خرید — مجموع باید دقیقاً مبلغ قابل پرداخت باشد. نبودِ هیچ
    /// پرداختی معادل کل مبلغ به حساب تأمین‌کننده است و بدهی بی‌هیچ صندوق
    /// ثبت می‌شود.
    /// </summary>
    public static List<PurchasePayment> BuildPayments(
        IReadOnlyList<InvoicePaymentCreateModel>? payments, decimal payable)
    {
        // Example: no payments with payable 5000 yields a single Credit payment of 5000. With
        // payable 0, an empty list is returned.
        if (payments is null || payments.Count == 0)
            return payable > 0
                ? [new PurchasePayment { Method = PaymentMethod.Credit, Amount = payable }]
                : [];
        if (payments.Count > MaxPayments)
            throw new DomainValidationException(
                $"حداکثر {MaxPayments} پرداخت روی یک فاکتور خرید ثبت می\u200Cشود");
        var result = new List<PurchasePayment>();
        foreach (var payment in payments)
        {
            // Each payment is checked individually, so one bad entry rejects the whole set.
            if (!Enum.IsDefined(payment.Method))
                throw new DomainValidationException("روش پرداخت نامعتبر است");
            if (payment.Amount <= 0)
                throw new DomainValidationException("مبلغ هر پرداخت باید بیشتر از صفر باشد");
            if (decimal.Round(payment.Amount, 0) != payment.Amount)
                throw new DomainValidationException("مبلغ پرداخت باید به ریال و بدون اعشار باشد");
            var reference = string.IsNullOrWhiteSpace(payment.Reference) ? null : payment.Reference.Trim();
            var bankName = string.IsNullOrWhiteSpace(payment.BankName) ? null : payment.BankName.Trim();
            if (reference?.Length > 50)
                throw new DomainValidationException(
                    "شماره\u200Cی پیگیری/چک حداکثر 50 کاراکتر است");
            if (bankName?.Length > 100)
                throw new DomainValidationException("نام بانک حداکثر 100 کاراکتر است");
            var isCheque = payment.Method == PaymentMethod.Cheque;
            if (isCheque && reference is null)
                throw new DomainValidationException("شماره\u200Cی چک را وارد کنید");
            if (isCheque && payment.DueDate is null)
                throw new DomainValidationException("تاریخ سررسید چک را وارد کنید");
            result.Add(new PurchasePayment
            {
                Method = payment.Method, Amount = payment.Amount,
                Reference = payment.Method is PaymentMethod.Card or PaymentMethod.Cheque ? reference : null,
                BankName = isCheque ? bankName : null,
                DueDate = isCheque ? payment.DueDate!.Value.Date : null,
                ChequeStatus = isCheque ? ChequeStatus.Pending : null,
            });
        }
        // The total must match exactly. Payments of 500 and 400 against a payable of 990 are
        // rejected, as is any overpayment.
        var sum = result.Sum(p => p.Amount);
        if (sum != payable)
            throw new DomainValidationException(
                $"جمع پرداخت\u200Cها ({sum:#,0}) با مبلغ قابل پرداخت فاکتور خرید ({payable:#,0}) برابر نیست");
        return result;
    }

    /// <summary>
    /// برگشت فاکتور خرید به تأمین‌کننده: کالاهای انتخاب‌شده از موجودی شعبه کسر می‌شوند
    /// و مبلغ برگشتی به حساب تأمین‌کننده (یا نقد/کارت) اعتبار می‌خورد.
    /// </summary>
    public async Task<int> ReturnAsync(int purchaseId, PurchaseReturnCreateModel model,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        var reason = string.IsNullOrWhiteSpace(model.Reason) ? null : model.Reason.Trim();
        if (reason?.Length > PurchaseReturn.ReasonMaxLength)
            throw new DomainValidationException(
                "علت برگشت حداکثر 200 کاراکتر است");
        // An omitted refund method defaults to Credit, meaning the amount is taken off the
        // supplier's account. Only Credit, Cash and Card are accepted.
        var method = model.RefundMethod ?? PaymentMethod.Credit;
        if (method is not (PaymentMethod.Credit or PaymentMethod.Cash or PaymentMethod.Card))
            throw new DomainValidationException(
                "نحوه\u200Cی تسویه\u200Cی برگشت نامعتبر است (کم از حساب تأمین\u200Cکننده، نقد یا کارت)");
        if (model.Items is null || model.Items.Count == 0)
            throw new DomainValidationException("هیچ کالایی برای برگشت انتخاب نشده است");
        if (model.Items.Count > MaxItems)
            throw new DomainValidationException($"حداکثر {MaxItems} قلم در هر برگشت مجاز است");
        if (model.Items.Any(i => i.Qty <= 0))
            throw new DomainValidationException("تعداد برگشتی باید بیشتر از صفر باشد");
        var requested = model.Items.GroupBy(i => i.PurchaseInvoiceItemId)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        await _uow.BeginTransactionAsync(ct);
        try
        {
            var purchase = await _purchases.GetForReturnAsync(purchaseId, scope, ct)
                ?? throw new EntityNotFoundException("فاکتور خرید یافت نشد");
            // Quantities from all earlier returns are summed per invoice line. remaining is then
            // each line's purchased quantity minus that sum, with 0 for lines never returned.
            var returned = purchase.Returns.SelectMany(r => r.Items)
                .GroupBy(ri => ri.PurchaseInvoiceItemId)
                .ToDictionary(g => g.Key, g => g.Sum(ri => ri.Qty));
            var remaining = purchase.Items.ToDictionary(i => i.Id, i => i.Qty - returned.GetValueOrDefault(i.Id));
            if (remaining.Values.All(q => q == 0))
                throw new DomainValidationException("همه\u200Cی کالاهای این فاکتور خرید قبلاً برگشت خورده\u200Cاند");
            var lines = new List<(PurchaseInvoiceItem line, int qty)>();
            foreach (var (itemId, qty) in requested)
            {
                var line = purchase.Items.FirstOrDefault(i => i.Id == itemId)
                    ?? throw new DomainValidationException("قلم انتخاب\u200Cشده در این فاکتور خرید نیست");
                var left = remaining[line.Id];
                if (qty > left)
                    throw new DomainValidationException(
                        left == 0
                            ? $"کالای «{line.Product?.Name}» قبلاً کامل برگشت خورده است"
                            : $"تعداد برگشتی کالای «{line.Product?.Name}» بیشتر از باقی\u200Cمانده\u200Cی آن در این فاکتور ({left}) است");
                lines.Add((line, qty));
            }

            // Amounts are built before stock moves, so a pricing of the lines exists even if a
            // stock check then fails and the transaction rolls back.
            var items = BuildReturnItems(purchase, remaining, lines);

            // موجودی همان شعبهٔ فاکتور بررسی و کسر می‌شود، نه موجودی همهٔ شعبه‌ها
            var names = lines.GroupBy(l => l.line.ProductId)
                .ToDictionary(g => g.Key, g => g.First().line.Product?.Name);
            // Lines of the same product are combined, and products are handled in ascending id
            // order, so each product's stock is read and updated once.
            var byProduct = items.GroupBy(i => i.ProductId).OrderBy(g => g.Key).ToList();
            var stock = await _productRepo.GetBranchStockAsync(
                purchase.BranchId, byProduct.Select(g => g.Key).ToList(), ct);
            foreach (var g in byProduct)
            {
                var qty = g.Sum(i => i.Qty);
                // This is a weighted average cost. For example, 2 units at 100 and 3 units at 110
                // give (200+330)/5 = 106.
                var cost = g.Sum(i => i.UnitCost * i.Qty) / qty;
                // Branch stock is checked first to build a clear message. A false result from
                // SendBackStockAsync also rejects the request with the same message.
                if (stock.GetValueOrDefault(g.Key) < qty ||
                    !await _productRepo.SendBackStockAsync(g.Key, purchase.BranchId, qty, cost, ct))
                    throw new DomainValidationException(
                        $"از کالای «{names[g.Key]}» فقط {stock.GetValueOrDefault(g.Key)} عدد در انبار این شعبه هست؛ بیشتر از موجودی برگشت نمی\u200Cخورد");
            }
            // The movements carry negative quantities and reference the original purchase id, not
            // the return.
            await _invTransRepo.AddRangeAsync(
                byProduct.Select(g => new Entities.Inventory.InventoryTransaction
                {
                    SellerId = purchase.SellerId,
                    BranchId = purchase.BranchId,
                    ProductId = g.Key,
                    Qty = -g.Sum(i => i.Qty),
                    Reason = Entities.Inventory.InventoryTransactionReason.PurchaseReturn,
                    RefId = purchase.Id
                }).ToList(), ct);

            var purchaseReturn = new PurchaseReturn
            {
                ReturnNo = $"{purchase.PurchaseNo}-R{purchase.Returns.Count + 1}",
                PurchaseInvoiceId = purchase.Id,
                SupplierId = purchase.SupplierId,
                SellerId = purchase.SellerId, BranchId = purchase.BranchId,
                Reason = reason, Amount = items.Sum(i => i.Amount),
                RefundMethod = method, Items = items
            };

            purchase.Returns.Add(purchaseReturn);
            // The running ReturnedAmount is what BuildReturnItems subtracts from Payable on later
            // returns.
            purchase.ReturnedAmount += purchaseReturn.Amount;
            await _uow.SaveChangesAsync(ct);
            await _uow.CommitAsync(ct);
            return purchaseReturn.Id;
        }
        catch
        {
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// مبلغ هر قلم برگشتِ خرید را به نسبت قابل‌پرداخت به خالص فاکتور می‌سازد؛
    /// باقی‌ماندهٔ گرد شدن با آخرین قلمِ انتخاب‌شده رفع می‌شود و جمع برگشت‌ها
    /// هرگز از ماندهٔ قابل‌پرداخت فاکتور بیشتر نمی‌شود.
    /// </summary>
    public static List<PurchaseReturnItem> BuildReturnItems(
        PurchaseInvoice purchase, IReadOnlyDictionary<int, int> remaining,
        IReadOnlyList<(PurchaseInvoiceItem line, int qty)> lines)
    {
        // The ratio scales net cost up to include tax. For example, net 900 with payable 990 gives
        // 1.1, so a partial return of 1 unit at a UnitCost of 90 is refunded round(90·1·1.1) = 99.
        var purchaseNet = purchase.SubTotal - purchase.Discount;
        var ratio = purchaseNet > 0 ? purchase.Payable / purchaseNet : 0m;
        var returnedBefore = purchase.Returns.SelectMany(r => r.Items).ToList();
        var items = lines.Select(l =>
        {
            var line = l.line;
            // برگشت کامل باقی‌ماندهٔ یک قلم، مبلغ دقیق باقی‌ماندهٔ همان قلم را می‌گیرد
            var amount = l.qty == remaining[line.Id]
                ? decimal.Round(line.UnitCost * line.Qty * ratio, 0)
                  - returnedBefore.Where(ri => ri.PurchaseInvoiceItemId == line.Id).Sum(ri => ri.Amount)
                : decimal.Round(line.UnitCost * l.qty * ratio, 0);
            return new PurchaseReturnItem
            {
                PurchaseInvoiceItemId = line.Id, ProductId = line.ProductId,
                Qty = l.qty, UnitCost = line.UnitCost,
                Amount = Math.Max(0, amount)
            };
        }).ToList();
        var refundable = purchase.Payable - purchase.ReturnedAmount;
        // all is true when this request returns every unit still outstanding on every line. Lines
        // with nothing remaining and no request count as satisfied.
        var all = remaining.All(r => r.Value == lines.Where(l => l.line.Id == r.Key).Sum(l => l.qty));
        var sum = items.Sum(i => i.Amount);
        // On a final full return, or when rounding pushes the sum past what is still refundable,
        // the last item absorbs the difference. The total then equals Payable minus ReturnedAmount
        // exactly.
        if (all || sum > refundable)
            items[^1].Amount += refundable - sum;
        return items;
    }

    public Task<List<PurchaseInvoice>> GetListAsync(PurchaseFilterModel filter,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        // بازه بر پایهٔ روز کسب‌وکار نرمال می‌شود و مرز پایان To+1 روز است
        // تا فاکتورهای همان روز هم در بازه بیفتند
        var to = (filter.To ?? Time.BusinessClock.Today).Date;
        // With both dates omitted, the window is the 30 business days ending today, inclusive of
        // both ends.
        var from = (filter.From ?? to.AddDays(-(DefaultListDays - 1))).Date;
        if (from > to)
            throw new DomainValidationException("تاریخ شروع بعد از تاریخ پایان است");
        // Because the limit is 366 days, a from/to span covering a full leap year is still
        // accepted.
        if ((to - from).TotalDays > 366)
            throw new DomainValidationException("بازه\u200Cی جستجو حداکثر یک سال است");
        // The end passed is the day after to, so invoices from any time on the last day fall
        // inside the range.
        var (fromUtc, toUtc) = Time.BusinessClock.RangeUtc(from, to.AddDays(1));
        return _purchases.GetListAsync(fromUtc, toUtc, filter.SupplierId, scope, ct);
    }

    /// <summary>
    /// Length of the default list window in days, counted inclusively back from the end date.
    /// </summary>
    public const int DefaultListDays = 30;

    /// <summary>
    /// Returns the scoped invoice, or throws not-found when the repository returns null, for
    /// example when the id belongs to another scope.
    /// </summary>
    public async Task<PurchaseInvoice> GetByIdAsync(int id, RequestScopeModel scope,
        CancellationToken ct = default) =>
        await _purchases.GetByIdAsync(id, scope, ct)
        ?? throw new EntityNotFoundException("فاکتور خرید یافت نشد");
}
