using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// امور مربوط به برگشت از فروش و ابطال فروش
/// </summary>
public class SaleReturnService : ISaleReturnService
{
    private readonly IInvoiceRepository _invoiceRepo;
    private readonly IProductRepository _productRepo;
    private readonly IInventoryTransactionRepository _invTransRepo;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// حداکثر طول علت برگشت/ابطال
    /// </summary>
    public const int ReasonMaxLength = 200;

    public SaleReturnService(IInvoiceRepository invoiceRepo, IProductRepository productRepo, IInventoryTransactionRepository invTransRepo, IUnitOfWork uow)
    {
        _invoiceRepo = invoiceRepo;
        _productRepo = productRepo;
        _invTransRepo = invTransRepo;
        _unitOfWork = uow;
    }

    /// <summary>
    /// برگشت از فروش: کالای برگشت‌داده به انبار، بدهکار شدن مشتری (برای فاکتور حسابدار) و اصلاح مبلغ فاکتور.
    /// </summary>
    /// <returns>شناسه سند برگشت از فروش ایجادشده</returns>
    public Task<int> ReturnAsync(int invoiceId, SaleReturnCreateModel model, RequestScopeModel scope, CancellationToken ct = default)
    {
        if (model.Items == null || model.Items.Count == 0)
        {
            throw new DomainValidationException("هیچ کالایی برای برگشت انتخاب نشده است");
        }
        if (model.Items.Any(i => i.Qty <= 0))
        {
            throw new DomainValidationException("تعداد برگشتی باید بیشتر از صفر باشد");
        }

        // Entries for the same invoice line are summed first, so splitting a line across several
        // entries cannot get past the remaining-quantity check.
        var requested = model.Items.GroupBy(i => i.InvoiceItemId).ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
        return ApplyAsync(invoiceId, scope, isVoid: false, model.Reason, model.RefundMethod, (invoice, remaining) =>
        {
            var picks = new List<(InvoiceItem Item, int Qty)>();
            foreach (var (itemId, qty) in requested)
            {
                var item = invoice.Items.FirstOrDefault(i => i.Id == itemId) ?? throw new DomainValidationException("قلم انتخاب‌شده در این فاکتور نیست");
                var left = remaining[item.Id];
                if (qty > left)
                {
                    throw new DomainValidationException(left == 0
                        ? $"کالای '{item.Product?.Name}' قبلاً کامل برگشت خورده است"
                        : $"تعداد برگشتی کالای '{item.Product?.Name}' بیشتر از باقی‌مانده‌ی آن ({left}) است");
                }
                picks.Add((item, qty));
            }
            return picks;
        }, ct);
    }

    /// <summary>
    /// ابطال کامل فاکتور: همهٔ کالاهایی که هنوز برگشت داده نشده‌اند
    /// </summary>
    public Task<int> VoidAsync(int invoiceId, string reason, RequestScopeModel scope, PaymentMethod? refundMethod = null, CancellationToken ct = default)
    {
        return ApplyAsync(invoiceId, scope, isVoid: true, reason, refundMethod, (invoice, remaining) =>
            invoice.Items.Where(i => remaining[i.Id] > 0).Select(i => (i, remaining[i.Id])).ToList(), ct);
    }

    private async Task<int> ApplyAsync(int invoiceId, RequestScopeModel scope, bool isVoid, string? reason, PaymentMethod? refundMethod, Func<Invoice, Dictionary<int, int>, List<(InvoiceItem Item, int Qty)>> pickLines, CancellationToken ct)
    {
        // A blank reason is stored as null, and the length limit applies after trimming.
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (reason?.Length > ReasonMaxLength)
        {
            throw new DomainValidationException($"علت برگشت حداکثر {ReasonMaxLength} کاراکتر است");
        }

        await _unitOfWork.BeginTransactionAsync(ct);
        try
        {
            var invoice = await _invoiceRepo.GetForReturnAsync(invoiceId, scope, ct) ?? throw new EntityNotFoundException("فاکتور یافت نشد");
            if (invoice.VoidedAt.HasValue)
            {
                throw new DomainValidationException("این فاکتور باطل شده است");
            }

            var method = PickRefundMethod(invoice, refundMethod);
            var returned = invoice.Returns.SelectMany(r => r.Items).GroupBy(ri => ri.InvoiceItemId).ToDictionary(g => g.Key, g => g.Sum(ri => ri.Qty));
            var remaining = invoice.Items.ToDictionary(i => i.Id, i => i.Qty - returned.GetValueOrDefault(i.Id));

            var lines = pickLines(invoice, remaining);
            if (lines.Count == 0)
            {
                throw new DomainValidationException("همه‌ی کالاهای این فاکتور قبلاً برگشت خورده‌اند");
            }

            var items = BuildItems(invoice, remaining, lines);
            // Returns.Count is read before the new return is added below, so numbering runs R1, R2
            // and so on.
            var saleReturn = new SaleReturn
            {
                ReturnNo = $"{invoice.InvoiceNo}-R{invoice.Returns.Count + 1}",
                InvoiceId = invoice.Id,
                SellerId = invoice.SellerId,
                BranchId = invoice.BranchId,
                IsVoid = isVoid,
                Reason = reason,
                Amount = items.Sum(i => i.Amount),
                RefundMethod = method,
                Items = items
            };

            // برگرداندن کالا به انبار با میانگین موزون بهای تمام‌شده‌ی اقلام برگشتی
            foreach (var g in items.GroupBy(i => i.ProductId).OrderBy(g => g.Key))
            {
                // The quantity is never zero: ReturnAsync rejects Qty <= 0, and a void picks only
                // lines with something remaining. With 2 units at cost 10 and 1 at cost 16, the
                // cost is (20 + 16) / 3 = 12.
                var qty = g.Sum(i => i.Qty);
                var cost = g.Sum(i => i.UnitCost * i.Qty) / qty;
                // A false result throws, so the whole return is rolled back and no stock moves.
                if (!await _productRepo.ReturnStockAsync(g.Key, invoice.BranchId, qty, cost, ct))
                {
                    throw new DomainValidationException($"کالای '{lines.First(l => l.Item.ProductId == g.Key).Item.Product?.Name}' حذف شده است و به انبار برنمی‌گردد");
                }
            }
            await _invTransRepo.AddRangeAsync(items.GroupBy(i => i.ProductId).Select(g => new InventoryTransaction
            {
                SellerId = invoice.SellerId,
                BranchId = invoice.BranchId,
                ProductId = g.Key,
                Qty = g.Sum(i => i.Qty),
                Reason = InventoryTransactionReason.SaleReturn,
                RefId = invoice.Id
            }).ToList(), ct);

            invoice.Returns.Add(saleReturn);
            // BuildItems read RefundedAmount before this addition, so its remaining amount
            // excluded this return.
            invoice.RefundedAmount += saleReturn.Amount;
            if (isVoid)
            {
                // Once this is set, any later return or void of this invoice is rejected.
                invoice.VoidedAt = DateTime.UtcNow;
            }

            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitAsync(ct);
            return saleReturn.Id;
        }
        catch
        {
            await _unitOfWork.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// انتخاب روش بازپرداخت: اگر روشی خواسته نشده باشد، برای فاکتور مشتری مشخص که همهٔ پرداخت‌هایش نسیه است نسیه و وگرنه نقد.
    /// فقط نقد، کارت یا نسیه مجاز است و نسیه فقط برای فاکتوری که مشتری مشخص دارد
    /// </summary>
    public static PaymentMethod PickRefundMethod(Invoice invoice, PaymentMethod? requested)
    {
        var isDebt = invoice.Customer is { IsDefault: false };
        // All() is true on an empty list, so an invoice with no payments defaults to cash.
        var method = requested ?? (isDebt && invoice.Payments.Count > 0 && invoice.Payments.All(p => p.Method == PaymentMethod.Credit) ? PaymentMethod.Credit : PaymentMethod.Cash);
        if (method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Credit))
        {
            throw new DomainValidationException("روش بازپرداخت نامعتبر است (نقد، کارت یا نسیه)");
        }
        if (method == PaymentMethod.Credit && !isDebt)
        {
            throw new DomainValidationException("بازپرداخت نسیه فقط برای فاکتوری که مشتری مشخص دارد ممکن است");
        }
        return method;
    }

    /// <summary>
    /// سطرهای برگشت‌داده: مبلغ هر سطر به سهم همان سطر در فاکتور و با نسبت تخفیف فاکتور محاسبه می‌شود و تخفیف، مالیات و عوارض هر سطر به همان نسبت برمی‌گردد.
    /// در ابطال کامل یا وقتی جمع برگشت از مانده‌ی فاکتور بیشتر شود، اختلاف به سطر آخر افزوده می‌شود
    /// </summary>
    public static List<SaleReturnItem> BuildItems(Invoice invoice, Dictionary<int, int> remaining, List<(InvoiceItem Item, int Qty)> lines)
    {
        var preDiscount = invoice.Items.Sum(i => i.LineTotal);
        // The invoice-level discount is spread by each line's share of the pre-discount total.
        // With line totals of 1000 and Discount 100 the ratio is 0.9, so returning half of a 400
        // line refunds 180 plus its tax and duty. With no pre-discount total the ratio is 0, so
        // only tax and duty come back.
        var ratio = preDiscount > 0 ? (preDiscount - invoice.Discount) / preDiscount : 0;
        var returnedBefore = invoice.Returns.SelectMany(r => r.Items).ToList();

        var items = lines.Select(l =>
        {
            var item = l.Item;
            // When the pick empties a line, its discount, tax and duty are the line total minus
            // what earlier returns took, so partial returns add up to the line total despite
            // rounding. With a line of Qty 3 and TaxAmount 100 returned one unit at a time, the
            // first two take RoundRial(100 * 1 / 3) each and the third takes whatever is left.
            var emptiesLine = l.Qty == remaining[item.Id];
            // اگر سطر کامل خالی شود باقی‌مانده‌ی خود سطر، وگرنه سهم نسبی
            decimal ProRata(decimal ofLine, Func<SaleReturnItem, decimal> returned)
                => emptiesLine ? ofLine - returnedBefore.Where(ri => ri.InvoiceItemId == item.Id).Sum(returned) : InvoiceService.RoundRial(ofLine * l.Qty / item.Qty);
            var tax = ProRata(item.TaxAmount, ri => ri.TaxAmount);
            var duty = ProRata(item.DutyAmount, ri => ri.DutyAmount);
            return new SaleReturnItem
            {
                InvoiceItemId = item.Id,
                ProductId = item.ProductId,
                Qty = l.Qty,
                UnitPrice = item.UnitPrice,
                UnitCost = item.UnitCost,
                Discount = ProRata(item.Discount, ri => ri.Discount),
                TaxAmount = tax,
                DutyAmount = duty,
                Amount = InvoiceService.RoundRial(item.LineTotal * l.Qty / item.Qty * ratio) + tax + duty
            };
        }).ToList();

        // اگر همه‌ی باقی‌مانده‌ی فاکتور برگشت می‌خورد یا جمع از مانده بیشتر است، اختلاف با مانده‌ی فاکتور به سطر آخر می‌رود
        var rest = invoice.Payable - invoice.RefundedAmount;
        // Lines not picked here compare 0 with 0 only if nothing of them remains, so this is true
        // only when the pick empties every line of the invoice.
        var fullVoid = remaining.All(r => r.Value == lines.Where(l => l.Item.Id == r.Key).Sum(l => l.Qty));
        var total = items.Sum(i => i.Amount);
        if (fullVoid || total > rest)
        {
            // The last line absorbs the gap so the return total equals exactly what is still
            // payable (Payable minus RefundedAmount). Per-line rounding would otherwise leave a
            // remainder on a full void or refund more than is left.
            items[^1].Amount += rest - total;
        }
        return items;
    }
}
