/*
 * Computes profit and stock-value figures by summing invoice lines and sale-return lines within a
 * UTC window from BusinessClock, filtered by the caller's scope. Gross figures take invoice line
 * totals and subtract each returned line's price times quantity less its discount. Net figures
 * also subtract unit cost on both sides, then subtract invoice-level discounts adjusted by
 * NetInvoiceDiscountAsync. Every time filter is half-open, from start inclusive to end exclusive.
 * Stock value ignores time and reads current stock rows.
 */
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;

using Microsoft.EntityFrameworkCore;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public class FinanceReportRepository : IFinanceReportRepository
    {
        private readonly ApplicationDbContext db;

        public FinanceReportRepository(ApplicationDbContext db)
        {
            this.db = db;
        }

        public async Task<decimal> GetDailyGrossProfitAsync(DateTime day, RequestScopeModel scope, CancellationToken ct)
        {
            var (start, end) = BusinessClock.DayRangeUtc(day);
            var gross = await db.Invoices.WhereScoped(scope)
                .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
                .SelectMany(x => x.Items)
                .SumAsync(i => i.LineTotal, ct);

            var retItems = ReturnItems(scope, start, end);
            var retGross = await retItems
                .SumAsync(i => (decimal?)(i.UnitPrice * (int)i.Qty - i.Discount), ct);
            return gross - (retGross ?? 0m);
        }

        public async Task<decimal> GetMonthlyGrossProfitAsync(DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false)
        {
            // Only the year and month of the argument are used, and the persian flag is passed
            // through to MonthRangeUtc to pick the month bounds.
            var (start, end) = BusinessClock.MonthRangeUtc(month.Year, month.Month, persian);
            var gross = await db.Invoices.WhereScoped(scope)
                .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
                .SelectMany(x => x.Items)
                .SumAsync(i => i.LineTotal, ct);

            var retItems = ReturnItems(scope, start, end);
            var retGross = await retItems
                .SumAsync(i => (decimal?)(i.UnitPrice * (int)i.Qty - i.Discount), ct);
            return gross - (retGross ?? 0m);
        }

        public async Task<decimal> GetDailyNetProfitAsync(DateTime day, RequestScopeModel scope, CancellationToken ct)
        {
            var (start, end) = BusinessClock.DayRangeUtc(day);
            // Margin per line is the line total less unit cost times quantity; LineTotal 100,
            // UnitCost 30 and Qty 2 give 40.
            var gross = await db.Invoices.WhereScoped(scope)
                .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
                .SelectMany(x => x.Items)
                .SumAsync(i => i.LineTotal - i.UnitCost * (int)i.Qty, ct);

            var retItems = ReturnItems(scope, start, end);
            // Returned margin is (UnitPrice - UnitCost) * Qty - Discount; price 50, cost 30, qty 2
            // and discount 5 give 35, subtracted from the margin.
            var retGross = await retItems
                .SumAsync(i => (decimal?)((i.UnitPrice - i.UnitCost) * (int)i.Qty - i.Discount), ct);
            gross -= retGross ?? 0m;

            // Invoice-level discounts are taken off only here, so they lower net profit but not
            // gross profit.
            var invDisc    = await NetInvoiceDiscountAsync(scope, start, end, ct);
            return gross - invDisc;
        }

        public async Task<decimal> GetMonthlyNetProfitAsync(DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false)
        {
            var (start, end) = BusinessClock.MonthRangeUtc(month.Year, month.Month, persian);
            var gross = await db.Invoices.WhereScoped(scope)
                .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
                .SelectMany(x => x.Items)
                .SumAsync(i => i.LineTotal - i.UnitCost * (int)i.Qty, ct);

            var retItems = ReturnItems(scope, start, end);
            var retGross = await retItems
                .SumAsync(i => (decimal?)((i.UnitPrice - i.UnitCost) * (int)i.Qty - i.Discount), ct);
            gross -= retGross ?? 0m;

            var invDisc    = await NetInvoiceDiscountAsync(scope, start, end, ct);
            return gross - invDisc;
        }

        private async Task<decimal> NetInvoiceDiscountAsync(RequestScopeModel scope, DateTime start, DateTime end, CancellationToken ct)
        {
            var invDisc = await db.Invoices.WhereScoped(scope)
                .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
                .SumAsync(x => (decimal?)x.Discount, ct) ?? 0;
            // For each return line, price times quantity less discount plus tax and duty minus
            // Amount; 100 - 0 + 9 + 0 - 104 gives 5, which offsets the invoice discounts.
            var retInvDisc = await ReturnItems(scope, start, end)
                .SumAsync(i => (decimal?)(i.UnitPrice * (int)i.Qty - i.Discount + i.TaxAmount + i.DutyAmount - i.Amount), ct) ?? 0;
            return invDisc - retInvDisc;
        }

        /// <summary>
        /// Filters on the return's own date, so a return counts in the window it was made, whatever
        /// the date of its invoice.
        /// </summary>
        private IQueryable<ElsaNix.Web.Domain.Entities.Sales.SaleReturnItem> ReturnItems(
            RequestScopeModel scope, DateTime start, DateTime end) =>
            db.SaleReturns.WhereScoped(scope)
                .Where(r => r.CreatedAt >= start && r.CreatedAt < end)
                .SelectMany(r => r.Items);

        public async Task<decimal> GetCurrentStockValueAsync(RequestScopeModel scope, CancellationToken ct)
        {
            // Scope is applied by hand here; a SellerId or BranchId of zero or less skips that
            // filter.
            var query = db.Stocks.AsQueryable();
            if (scope.SellerId > 0) query = query.Where(s => s.Branch.SellerId == scope.SellerId);
            if (scope.BranchId > 0) query = query.Where(s => s.BranchId == scope.BranchId);
            // Products with no average purchase price add nothing to the total.
            return await query.SumAsync(s => s.Qty * (s.Product.PurchasePriceAvg ?? 0), ct);
        }
    }
}
