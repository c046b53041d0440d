/*
 * Builds sales report data over a half-open UTC time range [from, to). Daily and monthly entry
 * points turn a calendar day or month into that range with BusinessClock, then pass it to one
 * shared range summary. The range summary first gets a summary from GetSalesSummaryAsync and then
 * adds customer account totals to that same object. Invoices and returns are filtered by the
 * request scope's seller and branch, where an id of zero means no filter on that field.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public partial class SaleReportRepository : ISaleReportRepository
    {
        /// <summary>
        /// Injected context shared by all queries in this partial class; every query here uses
        /// AsNoTracking, so nothing read is tracked for saving.
        /// </summary>
        private readonly ApplicationDbContext _db;
        public SaleReportRepository(ApplicationDbContext db) => this._db = db;

        /// <summary>خلاصه‌ی فروش یک روز اجرایی</summary>
        public async Task<SalesSummaryModel> GetDailySummaryAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
        {
            (DateTime from, DateTime to) = BusinessClock.DayRangeUtc(day);
            // The day becomes UTC bounds first, so the range summary never sees local dates.
            return await GetRangeSummaryAsync(from, to, scope, ct);
        }

        /// <summary>خلاصه‌ی فروش یک ماه تقویمی (کالندر فارسی/میلادی)</summary>
        public Task<SalesSummaryModel> GetMonthlySummaryAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
        {
            (DateTime from, DateTime to) = BusinessClock.MonthRangeUtc(year, month, persian);
            // Returns the task without awaiting it, so any exception surfaces only when the caller
            // awaits.
            return GetRangeSummaryAsync(from, to, scope, ct);
        }

        /// <summary>
        /// خلاصه‌ی فروش در بازه‌ی [from,to): فروش‌ها، مرجوعی‌ها و صورت‌حساب‌های بازه.
        /// </summary>
        private async Task<SalesSummaryModel> GetRangeSummaryAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct)
        {
            SalesSummaryModel summary = await GetSalesSummaryAsync(from, to, scope, ct);
            // Must run after the summary exists, because the account totals are written into that
            // object rather than returned.
            await ApplyAccountTotalsAsync(summary, scope, ct);
            return summary;
        }

        /// <summary>
        /// تسویه‌ی نقدی بازه: دریافت‌های صورت‌حساب‌های بازه به تفکیک روش پرداخت.
        /// </summary>
        private Task ApplyPaymentsAsync(SalesSummaryModel summary, IQueryable<int> invoiceIds, RequestScopeModel scope, CancellationToken ct)
            => FillPaymentTotalsAsync(invoiceIds, summary, scope, ct);

        /// <summary>
        /// تسویه‌ی حساب مشتری در بازه: دریافت‌ها و پرداخت‌های حساب مشتری به تفکیک روش پرداخت.
        /// </summary>
        private Task ApplyAccountTotalsAsync(SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
            => GetCustomerTransactionsSummary(summary, scope, ct);

        /// <summary>
        /// Reads summary.From and summary.To, and adjusts TotalGross, TotalDiscount, TotalTax and
        /// TotalDuty, so the sales totals must already be filled before this runs.
        /// </summary>
        private async Task ApplyReturnsAsync(SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
        {
            IQueryable<SaleReturn> returns = _db.SaleReturns.AsNoTracking()
                .Where(R => R.CreatedAt >= summary.From && R.CreatedAt < summary.To);
            // A zero seller or branch id adds no filter, so the report covers every seller or
            // branch.
            if (scope.SellerId != 0) returns = returns.Where(R => R.SellerId == scope.SellerId);
            if (scope.BranchId != 0) returns = returns.Where(R => R.BranchId == scope.BranchId);

            // The nullable cast with ?? makes a range with no returns give zero.
            summary.TotalReturns = await returns.SumAsync(R => (decimal?)R.Amount, ct) ?? decimal.Zero;
            // Quantities are summed over the line items of every return in the range.
            summary.TotalReturnedQty = await returns.SelectMany(R => R.Items)
                .SumAsync(I => (int?)I.Qty, ct) ?? 0;

            // مرجوعی: سهم مالیات/عوارض آن از فروشِ کل کسر می‌شود تا روی سند خروجی درست محاسبه شود.
            decimal returnedTax = await returns.SelectMany(R => R.Items).SumAsync(I => (decimal?)I.TaxAmount, ct) ?? decimal.Zero;
            // Tax and duty come from the return items, not from the return headers.
            decimal returnedDuty = await returns.SelectMany(R => R.Items).SumAsync(I => (decimal?)I.DutyAmount, ct) ?? decimal.Zero;
            summary.TotalTax -= returnedTax;
            summary.TotalDuty -= returnedDuty;
            // Only the part of the returned amount left after removing tax and duty reduces net
            // sales. For example, gross 1000, discount 100 and returns of 230 with 20 tax and 10
            // duty give 1000 - 100 - 200 = 700.
            summary.TotalNet = summary.TotalGross - summary.TotalDiscount - (summary.TotalReturns - returnedTax - returnedDuty);
        }

        /// <summary>
        /// Invoices created inside [from, to), narrowed by seller and branch when those ids are
        /// non-zero.
        /// </summary>
        private IQueryable<Invoice> ScopedInvoices(DateTime from, DateTime to, RequestScopeModel scope)
        {
            IQueryable<Invoice> q = _db.Invoices.AsNoTracking()
                .Where(Invoice => Invoice.CreatedAt >= from && Invoice.CreatedAt < to);
            if (scope.SellerId != 0) q = q.Where(Invoice => Invoice.SellerId == scope.SellerId);
            if (scope.BranchId != 0) q = q.Where(Invoice => Invoice.BranchId == scope.BranchId);
            return q;
        }

        /// <summary>
        /// Same filtering as ScopedInvoices, applied to sale returns.
        /// </summary>
        private IQueryable<SaleReturn> ScopedReturns(DateTime from, DateTime to, RequestScopeModel scope)
        {
            IQueryable<SaleReturn> q = _db.SaleReturns.AsNoTracking()
                .Where(Return => Return.CreatedAt >= from && Return.CreatedAt < to);
            if (scope.SellerId != 0) q = q.Where(Return => Return.SellerId == scope.SellerId);
            if (scope.BranchId != 0) q = q.Where(Return => Return.BranchId == scope.BranchId);
            return q;
        }

        /// <summary>خلاصه‌ی فروش خالصِ هر روز در بازه [from,to)</summary>
        public Task<List<DailySalesRowModel>> GetDailyBreakdownAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct = default)
            => DailySalesAsync(from, to, scope, ct);

        /// <summary>محصولات پرفروش (تعداد و مبلغ خالص) — برای داشبوردها و ریپورت‌ها</summary>
        public Task<List<TopSaleProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default)
            => GetTopSaleProductsAsync(from, to, scope, take, ct);
    }
}
