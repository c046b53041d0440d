/*
 * Builds a sales summary for one business day, optionally narrowed to one seller or branch.
 * Invoice and item totals come from separate read-only queries over that day's invoices, then
 * three helper steps update the same summary object with returns, payments and account totals.
 */
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public partial class SaleReportRepository : ISaleReportRepository
    {
        public async Task<SalesSummaryModel?> GetSummaryAsync(
            DateTime day,
            RequestScopeModel scope,
            CancellationToken ct)
        {
            // The filter below treats this range as half-open: an invoice stamped exactly at to is
            // left out.
            var range = BusinessClock.DayRangeUtc(day);
            var from = range.FromUtc;
            var to = range.ToUtc;

            var invoicesQuery = _db.Invoices
                .AsNoTracking()
                .Where(i => i.CreatedAt >= from && i.CreatedAt < to);

            // A zero id means no filter, so a scope with both ids zero covers every invoice of the
            // day.
            if (scope.SellerId != 0)
                invoicesQuery = invoicesQuery.Where(i => i.SellerId == scope.SellerId);

            if (scope.BranchId != 0)
                invoicesQuery = invoicesQuery.Where(i => i.BranchId == scope.BranchId);

            // This is not run here; it stays a query and is embedded as a subquery in the item
            // filter and in the payment step.
            var invoiceIds = invoicesQuery.Select(i => i.Id);

            var itemsQuery = _db.InvoiceItems
                .AsNoTracking()
                .Where(it => invoiceIds.Contains(it.InvoiceId));

            var summary = new SalesSummaryModel
            {
                From = from,
                To = to
            };

            summary.TotalInvoices = await invoicesQuery.CountAsync(ct);
            // The nullable casts make an empty set sum to null, which ?? turns into 0.
            summary.TotalItemsQty = await itemsQuery.SumAsync(x => (int?)x.Qty, ct) ?? 0;
            summary.TotalGross = await itemsQuery.SumAsync(
                x => (decimal?)(x.UnitPrice * x.Qty), ct) ?? 0;
            summary.TotalDiscount = await invoicesQuery.SumAsync(
                x => (decimal?)(x.Discount + x.ItemsDiscount), ct) ?? 0;
            summary.TotalTax = await invoicesQuery.SumAsync(
                x => (decimal?)x.TaxAmount, ct) ?? 0;
            summary.TotalDuty = await invoicesQuery.SumAsync(
                x => (decimal?)x.DutyAmount, ct) ?? 0;

            await ApplyReturnsAsync(summary, scope, ct);
            await ApplyPaymentsAsync(summary, invoiceIds, scope, ct);
            await ApplyAccountTotalsAsync(summary, scope, ct);

            return summary;
        }
    }
}
