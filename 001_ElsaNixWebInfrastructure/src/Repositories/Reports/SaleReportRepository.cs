using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Enums;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public class SaleReportRepository : ISaleReportRepository
    {
        private readonly ApplicationDbContext _db;
        public SaleReportRepository(ApplicationDbContext db) => this._db = db;

        /// <summary>خلاصه‌ی فروش یک روز اجرایی</summary>
        public async Task<SalesSummaryModel> GetDailySummaryAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
        {
            (DateTime from, DateTime to) = BusinessClock.DayRangeUtc(day);
            // The business day is turned into a UTC half-open range before querying.
            return await GetRangeSummaryAsync(from, to, scope, ct);
        }

        /// <summary>خلاصه‌ی فروش یک ماه تقویمی (کالندر فارسی/میلادی)</summary>
        public Task<SalesSummaryModel> GetMonthlySummaryAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
        {
            (DateTime from, DateTime to) = BusinessClock.MonthRangeUtc(year, month, persian);
            // With persian set, year and month are read in the Persian calendar. The range is
            // still UTC and half-open.
            return GetRangeSummaryAsync(from, to, scope, ct);
        }

        /// <summary>
        /// خلاصه‌ی فروش در بازه‌ی [from,to): فروش‌ها، مرجوعی‌ها و صورت‌حساب‌های بازه.
        /// </summary>
        private async Task<SalesSummaryModel> GetRangeSummaryAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct)
        {
            IQueryable<Invoice> invoices = ScopedInvoices(from, to, scope);

            // Grouping on a constant folds every matching invoice into one row. When nothing
            // matches, the query yields no row and a zeroed model with only From and To set is
            // used instead. Gross, discount, tax and duty include Returned invoices as well as
            // Confirmed ones, but InvoiceCount counts Confirmed only.
            var summary = await invoices
                .Where(Invoice => Invoice.State == InvoiceState.Confirmed || Invoice.State == InvoiceState.Returned)
                .GroupBy(Invoice => 1)
                .Select(Group => new SalesSummaryModel
                {
                    From              = from,
                    To                = to,
                    InvoiceCount      = Group.Count(Invoice => Invoice.State == InvoiceState.Confirmed),
                    TotalGross        = Group.Sum(Invoice => (decimal?)Invoice.Gross) ?? decimal.Zero,
                    TotalDiscount     = Group.Sum(Invoice => (decimal?)Invoice.TotalDiscount) ?? decimal.Zero,
                    TotalTax          = Group.Sum(Invoice => (decimal?)Invoice.TotalTax) ?? decimal.Zero,
                    TotalDuty         = Group.Sum(Invoice => (decimal?)Invoice.TotalDuty) ?? decimal.Zero,
                }).FirstOrDefaultAsync(ct) ?? new SalesSummaryModel { From = from, To = to };

            // This must run before AverageInvoice is computed, because it is what sets TotalNet.
            // It also assumes TotalTax and TotalDuty already hold the invoice sums, since it
            // subtracts from them.
            await ApplyReturnsAsync(summary, scope, ct);

            // A range with no confirmed invoice gets an average of 0. For example, TotalNet 900
            // over 3 invoices gives 300.
            summary.AverageInvoice = summary.InvoiceCount == 0 ? 0 : summary.TotalNet / summary.InvoiceCount;

            // Both branches select ids of every invoice in the range and scope, whatever its
            // state. The query stays unexecuted and is used as a subquery by ApplyPaymentsAsync.
            IQueryable<int> invoiceIds = scope.SellerId == 0 && scope.BranchId == 0
                ? invoices.Select(Invoice => Invoice.Id)
                : ScopedInvoices(from, to, scope).Select(Invoice => Invoice.Id);

            await ApplyPaymentsAsync(summary, invoiceIds, scope, ct);
            await ApplyAccountTotalsAsync(summary, scope, ct);
            return summary;
        }

        /// <summary>
        /// تسویه‌ی نقدی بازه: دریافت‌های صورت‌حساب‌های بازه به تفکیک روش پرداخت.
        /// </summary>
        private async Task ApplyPaymentsAsync(SalesSummaryModel summary, IQueryable<int> invoiceIds, RequestScopeModel scope, CancellationToken ct)
        {
            // Only positive payment rows are summed. Refunded is always zero in this list.
            var received = await _db.InvoicePayments
                .Where(P => invoiceIds.Contains(P.SaleInvoiceId) && P.AmountMoney > decimal.Zero)
                .GroupBy(P => P.Method)
                .Select(Group => new { Method = Group.Key, Value = Group.Sum(P => P.AmountMoney) })
                .ToListAsync(ct);

            summary.PaymentTotals = received
                .Select(Group => new PaymentMethodTotalModel { Method = Group.Method, Received = Group.Value, Refunded = decimal.Zero })
                .Where(Total => Total.Received != decimal.Zero || Total.Refunded != decimal.Zero)
                .OrderBy(Total => Total.Method)
                .ToList();
        }

        /// <summary>
        /// تسویه‌ی حساب مشتری در بازه: دریافت‌ها و پرداخت‌های حساب مشتری به تفکیک روش پرداخت.
        /// </summary>
        private async Task ApplyAccountTotalsAsync(SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
        {
            // The window comes from summary.From and summary.To, so the summary must be built
            // first. Rows are grouped in memory after loading.
            var raw = await _db.CustomerTransactions.AsNoTracking()
                .Where(T => T.CreatedAt >= summary.From && T.CreatedAt < summary.To && (T.Kind == CustomerTransactionKind.PaymentReceived || T.Kind == CustomerTransactionKind.PaymentRefund))
                .Select(T => new { T.Method, T.Kind, T.Amount })
                .ToListAsync(ct);

            summary.AccountTotals = raw
                .GroupBy(T => T.Method)
                .Select(Group => new AccountMethodTotalModel
                {
                    Method = (int)Group.Key,
                    Received = Group.Where(T => T.Kind == CustomerTransactionKind.PaymentReceived).Sum(T => T.Amount),
                    Paid     = Group.Where(T => T.Kind == CustomerTransactionKind.PaymentRefund).Sum(T => T.Amount),
                })
                .OrderBy(Total => Total.Method)
                .ToList();
        }

        /// <summary>
        /// Returns are selected by the return's own CreatedAt, not by the date of the original
        /// invoice. The tax and duty carried by returned items are taken out of the invoice totals,
        /// and only the remaining return amount reduces net. For example, gross 1000, discount 100,
        /// and returns of 230 carrying tax 20 and duty 10 give TotalNet = 1000 − 100 − 200 = 700.
        /// </summary>
        private async Task ApplyReturnsAsync(SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
        {
            IQueryable<SaleReturn> returns = _db.SaleReturns.AsNoTracking()
                .Where(R => R.CreatedAt >= summary.From && R.CreatedAt < summary.To);
            if (scope.SellerId != 0) returns = returns.Where(R => R.SellerId == scope.SellerId);
            if (scope.BranchId != 0) returns = returns.Where(R => R.BranchId == scope.BranchId);

            summary.TotalReturns = await returns.SumAsync(R => (decimal?)R.Amount, ct) ?? decimal.Zero;
            // Each SumAsync is its own query. The nullable cast makes an empty set sum to null,
            // which becomes 0, instead of throwing.
            summary.TotalReturnedQty = await returns.SelectMany(R => R.Items)
                .SumAsync(I => (int?)I.Qty, ct) ?? 0;

            // مرجوعی: سهم مالیات/عوارض آن از فروشِ کل کسر می‌شود تا روی سند خروجی درست محاسبه شود.
            decimal returnedTax = await returns.SelectMany(R => R.Items).SumAsync(I => (decimal?)I.TaxAmount, ct) ?? decimal.Zero;
            decimal returnedDuty = await returns.SelectMany(R => R.Items).SumAsync(I => (decimal?)I.DutyAmount, ct) ?? decimal.Zero;
            summary.TotalTax -= returnedTax;
            summary.TotalDuty -= returnedDuty;
            summary.TotalNet = summary.TotalGross - summary.TotalDiscount - (summary.TotalReturns - returnedTax - returnedDuty);
        }

        /// <summary>
        /// A SellerId or BranchId of 0 applies no filter on that field. The range is half-open, so
        /// a row at exactly `to` belongs to the next range.
        /// </summary>
        private IQueryable<Invoice> ScopedInvoices(DateTime from, DateTime to, RequestScopeModel scope)
        {
            IQueryable<Invoice> q = _db.Invoices.AsNoTracking()
                .Where(Invoice => Invoice.CreatedAt >= from && Invoice.CreatedAt < to);
            if (scope.SellerId != 0) q = q.Where(Invoice => Invoice.SellerId == scope.SellerId);
            if (scope.BranchId != 0) q = q.Where(Invoice => Invoice.BranchId == scope.BranchId);
            return q;
        }

        private IQueryable<SaleReturn> ScopedReturns(DateTime from, DateTime to, RequestScopeModel scope)
        {
            IQueryable<SaleReturn> q = _db.SaleReturns.AsNoTracking()
                .Where(Return => Return.CreatedAt >= from && Return.CreatedAt < to);
            if (scope.SellerId != 0) q = q.Where(Return => Return.SellerId == scope.SellerId);
            if (scope.BranchId != 0) q = q.Where(Return => Return.BranchId == scope.BranchId);
            return q;
        }

        /// <summary>خلاصه‌ی فروش خالصِ هر روز در بازه [from,to)</summary>
        public async Task<List<DailySalesRowModel>> GetDailyBreakdownAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct = default)
        {
            var invoices = await ScopedInvoices(from, to, scope)
                .Where(Invoice => Invoice.State == InvoiceState.Confirmed || Invoice.State == InvoiceState.Returned)
                .Select(Invoice => new { Invoice.CreatedAt, Invoice.Id, Invoice.Gross, Invoice.TotalDiscount })
                .ToListAsync(ct);

            var returns = await ScopedReturns(from, to, scope)
                .Select(R => new { R.CreatedAt, R.Amount })
                .ToListAsync(ct);

            // Rows are bucketed by the business-local calendar date from BusinessClock.ToLocal
            // rather than by the UTC date.
            static DateTime local(DateTime DateTime) => BusinessClock.ToLocal(DateTime).Date;

            var invByDay = invoices.GroupBy(Invoice => local(Invoice.CreatedAt))
                .ToDictionary(g => g.Key, g => new { InvoiceCount = g.Count(), Sales = g.Sum(Invoice => Invoice.Gross), Discounts = g.Sum(Invoice => Invoice.TotalDiscount) });
            var retByDay = returns.GroupBy(R => local(R.CreatedAt))
                .ToDictionary(g => g.Key, g => g.Sum(R => R.Amount));

            // The union of both key sets means a day with returns but no invoices still gets a
            // row. Days with neither are left out rather than shown as zero. SortedSet keeps the
            // days ascending.
            var days = new SortedSet<DateTime>(invByDay.Keys.Concat(retByDay.Keys));
            return days.Select(Day =>
            {
                var inv = invByDay.GetValueOrDefault(Day);
                decimal returns = retByDay.GetValueOrDefault(Day);
                // Here only the return amount is subtracted. For example, sales 500, discounts 50
                // and returns 100 give 350. InvoiceCount in this method counts both Confirmed and
                // Returned invoices.
                decimal net = (inv?.Sales ?? 0) - (inv?.Discounts ?? 0) - returns;
                return new DailySalesRowModel
                {
                    Day = Day,
                    InvoiceCount = inv?.InvoiceCount ?? 0,
                    SalesGross = inv?.Sales ?? 0,
                    TotalReturns = returns,
                    NetSales = net,
                    AverageInvoice = inv is { InvoiceCount: > 0 } ? net / inv.InvoiceCount : null
                };
            }).ToList();
        }

        /// <summary>گزارش منفعت به تفکیک محصول در بازه [from,to)</summary>
        public async Task<ProductProfitReportModel> GetProductProfitAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct = default)
        {
            // اقلام خالصِ فاکتور = فروش اصلی منهای مرجوعی تا منفعت همان عددی باشد که کاربر
            // پس از مرجوعی به عنوان فروش خالص می‌بیند.
            var soldRaw = await ScopedInvoices(from, to, scope)
                .Where(Invoice => Invoice.State == InvoiceState.Confirmed || Invoice.State == InvoiceState.Returned)
                .SelectMany(Invoice => Invoice.Lines)
                .Select(Invoice => new { Invoice.ProductId, Invoice.Qty, Invoice.LineTotal, Invoice.Cost })
                .ToListAsync(ct);
            var sold = soldRaw.GroupBy(X => X.ProductId)
                .Select(g => new { ProductId = g.Key, Qty = g.Sum(X => X.Qty), Sales = g.Sum(X => X.LineTotal), Cost = g.Sum(X => X.Cost) })
                .ToList();

            IQueryable<SaleReturn> returns = _db.SaleReturns.AsNoTracking()
                .Where(R => R.CreatedAt >= from && R.CreatedAt < to);
            if (scope.SellerId != 0) returns = returns.Where(R => R.SellerId == scope.SellerId);
            if (scope.BranchId != 0) returns = returns.Where(R => R.BranchId == scope.BranchId);

            var backRaw = await returns.SelectMany(R => R.Items)
                .Select(I => new { I.ProductId, I.Qty, I.LineTotal, I.InvoiceLine.Cost, I.InvoiceLine.InvoiceDiscount })
                .ToListAsync(ct);
            var backByProduct = backRaw.GroupBy(X => X.ProductId)
                .Select(g => new
                {
                    ProductId = g.Key,
                    Qty = g.Sum(X => X.Qty),
                    Sales = g.Sum(X => X.LineTotal),
                    Cost = g.Sum(X => X.Cost),
                    InvoiceDiscount = g.Sum(X => (X.InvoiceDiscount / X.Qty) * X.Qty)
                })
                .ToList();
            var backIds = backByProduct.Select(X => X.ProductId).ToList();

            // Products that were only returned in the range still get a row, with negative sales
            // and cost.
            var ids = sold.Select(X => X.ProductId).Concat(backIds).Distinct().ToList();
            var products = await _db.Products.AsNoTracking().Where(P => ids.Contains(P.Id))
                .Select(P => new { P.Id, P.Name, P.Barcode }).ToDictionaryAsync(P => P.Id, ct);

            var soldBy = sold.ToDictionary(X => X.ProductId);
            var backBy = backByProduct.ToDictionary(X => X.ProductId);

            ProductProfitModel build(int id)
            {
                var soldItem = soldBy.GetValueOrDefault(id);
                var backItem = backBy.GetValueOrDefault(id);
                // A product missing from the lookup is labelled "#id" and has a null barcode.
                var product = products.GetValueOrDefault(id);
                var item = new ProductProfitModel
                {
                    ProductId = id,
                    ProductName = product?.Name ?? $"#{id}",
                    Barcode = product?.Barcode,
                    QtySold = soldItem?.Qty ?? 0,
                    QtyReturned = backItem?.Qty ?? 0,
                    Sales = (soldItem?.Sales ?? 0) - (backItem?.Sales ?? 0),
                    Cost = (soldItem?.Cost ?? 0) - (backItem?.Cost ?? 0),
                };
                item.Profit = item.Sales - item.Cost;
                // The margin is null when net sales are zero or negative. Otherwise it is rounded
                // to one decimal. For example, sales 200 and cost 150 give profit 50 and margin
                // 25.0.
                item.MarginPercent = item.Sales > 0 ? Math.Round(item.Profit * 100 / item.Sales, 1) : null;
                return item;
            }

            return new ProductProfitReportModel
            {
                From = from,
                To = to,
                Items = ids.Select(build).OrderByDescending(Item => Item.Profit).ToList()
            };
        }

        /// <summary>محصولات پرفروش (تعداد و مبلغ خالص) — برای داشبوردها و ریپورت‌ها</summary>
        public async Task<List<TopSaleProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default)
        {
            var soldRaw = await ScopedInvoices(from, to, scope)
                .Where(Invoice => Invoice.State == InvoiceState.Confirmed || Invoice.State == InvoiceState.Returned)
                .SelectMany(Invoice => Invoice.Lines)
                .Select(Line => new
                {
                    Line.ProductId,
                    Qty = Line.Qty,
                    Sales = Line.LineTotal
                })
                .ToListAsync(ct);

            IQueryable<SaleReturn> returns = _db.SaleReturns.AsNoTracking()
                .Where(R => R.CreatedAt >= from && R.CreatedAt < to);
            if (scope.SellerId != 0) returns = returns.Where(R => R.SellerId == scope.SellerId);
            if (scope.BranchId != 0) returns = returns.Where(R => R.BranchId == scope.BranchId);
            var backRaw = await returns.SelectMany(R => R.Items)
                .Select(I => new { I.ProductId, I.Qty, I.LineTotal })
                .ToListAsync(ct);

            // Returned quantities and amounts are negated and merged with sales, so each product
            // sums to a net figure. For example, 10 sold and 3 returned gives NetQty 7. The join
            // drops any product id with no matching product. Ties on quantity fall back to net
            // sales, then to name.
            return soldRaw
                .Concat(backRaw.Select(X => new { X.ProductId, Qty = -X.Qty, Sales = -X.LineTotal }))
                .GroupBy(X => X.ProductId)
                .Select(g => new { ProductId = g.Key, NetQty = g.Sum(X => X.Qty), NetSales = g.Sum(X => X.Sales) })
                .Join(_db.Products.AsNoTracking(), X => X.ProductId, P => P.Id,
                      (X, P) => new TopSaleProductModel { ProductId = X.ProductId, ProductName = P.Name, Barcode = P.Barcode, NetQty = X.NetQty, NetSales = X.NetSales })
                .OrderByDescending(X => X.NetQty).ThenByDescending(X => X.NetSales).ThenBy(X => X.ProductName)
                .Take(take)
                .ToList();
        }
    }
}
