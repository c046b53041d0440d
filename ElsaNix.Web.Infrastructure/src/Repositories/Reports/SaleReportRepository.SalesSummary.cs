/*
 * Summarizes invoices created in a time window, optionally narrowed by seller and branch, through
 * separate count and sum queries over those invoices and their items, then passes the filled model
 * to the returns and payments steps.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public partial class SaleReportRepository : ISaleReportRepository
    {
        public async Task<SalesSummaryModel> GetSalesSummaryAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct = default)
        {
            // Half-open window: an invoice created exactly at to is left out.
            var invoicesQuery = _db.Invoices
                .AsNoTracking()
                .Where(i => i.CreatedAt >= from && i.CreatedAt < to);

            // A zero id leaves that filter off.
            if (scope.SellerId != 0)
            {
                invoicesQuery = invoicesQuery.Where(i => i.SellerId == scope.SellerId);
            }
            if (scope.BranchId != 0)
            {
                invoicesQuery = invoicesQuery.Where(i => i.BranchId == scope.BranchId);
            }

            // This is still an unexecuted query, so the item filter below becomes a subquery on
            // the same invoice filters.
            var invoiceIds = invoicesQuery.Select(i => i.Id);

            var itemsQuery = _db.InvoiceItems
                .AsNoTracking()
                .Where(it => invoiceIds.Contains(it.InvoiceId));

            var summary = new SalesSummaryModel
            {
                From = from,
                To = to,
                TotalInvoices = await invoicesQuery.CountAsync(ct),
                TotalItemsQty = (await itemsQuery.SumAsync(x => (int?)x.Qty, ct)) ?? 0,
                TotalGross = (await itemsQuery.SumAsync(x => (decimal?)(x.UnitPrice * x.Qty), ct)) ?? 0,
                TotalDiscount = (await invoicesQuery.SumAsync(x => (decimal?)(x.Discount + x.ItemsDiscount), ct)) ?? 0,
                TotalTax = (await invoicesQuery.SumAsync(x => (decimal?)x.TaxAmount, ct)) ?? 0,
                TotalDuty = (await invoicesQuery.SumAsync(x => (decimal?)x.DutyAmount, ct)) ?? 0
            };
            // Called only after the initializer has set every total.
            await ApplyReturnsAsync(summary, scope, ct);
            await ApplyPaymentsAsync(summary, invoiceIds, scope, ct);
            return summary;
        }
    }
}
