/*
 * Builds one sales summary row per local calendar day for the given range and scope. Two database
 * queries project per-invoice and per-return totals, which are then grouped in memory by the local
 * date of CreatedAt. Every day from the local start date up to `to` gets a row, even when it has
 * no activity.
 */
using System.Linq.Expressions;

using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;

using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public partial class SaleReportRepository : ISaleReportRepository
    {
        /// <summary>
        /// Item sums are cast to nullable so that an invoice with no items gives null, which is
        /// then coalesced to zero.
        /// </summary>
        public async Task<List<DailySalesRowModel>> DailySalesAsync(
                DateTime from,
                DateTime to,
                RequestScopeModel scope,
                CancellationToken ct = default)
        {
            // بازه محلی روی تاریخ ثبت نمایش داده می‌شود (نه InvoiceDate)
            var invoiceRows = await ScopedInvoices(from, to, scope)
                .Select(i => new
                {
                    i.CreatedAt,
                    Qty = i.Items.Sum(x => (int?)x.Qty) ?? 0,
                    Gross = i.Items.Sum(x => (decimal?)(x.UnitPrice * x.Qty)) ?? 0m,
                    Discount = i.Discount + i.ItemsDiscount,
                    Cost = i.Items.Sum(x => (decimal?)(x.UnitCost * x.Qty)) ?? 0m
                })
                .ToListAsync(ct);

            var returnRows = await ScopedReturns(from, to, scope)
                .Select(r => new
                {
                    r.CreatedAt,
                    r.Amount,
                    TaxDuty = r.Items.Sum(x => (decimal?)(x.TaxAmount + x.DutyAmount)) ?? 0m,
                    Cost = r.Items.Sum(x => (decimal?)(x.UnitCost * x.Qty)) ?? 0m
                })
                .ToListAsync(ct);

            // A lookup returns an empty sequence for a missing key, so a day with no invoices or
            // returns still yields a row of zeros.
            var invoicesByDay = invoiceRows.ToLookup(x => x.CreatedAt.ToLocal().Date);
            var returnsByDay = returnRows.ToLookup(x => x.CreatedAt.ToLocal().Date);

            var result = new List<DailySalesRowModel>();
            // Each local day's start is converted back to UTC before comparing it with `to`. If
            // `to` is local midnight of the 5th, the loop ends after the 4th.
            for (var day = from.ToLocal().Date; day.ToUtc() < to; day = day.AddDays(1))
            {
                var invoices = invoicesByDay[day];
                var returns = returnsByDay[day];

                var row = new DailySalesRowModel
                {
                    Day = day,
                    Invoices = invoices.Count(),
                    ItemsQty = invoices.Sum(x => x.Qty),
                    Gross = invoices.Sum(x => x.Gross),
                    Discount = invoices.Sum(x => x.Discount),
                    Returns = returns.Sum(x => x.Amount),
                    Cost = invoices.Sum(x => x.Cost) -
                           returns.Sum(x => x.Cost)
                };

                // Only the part of each return that excludes tax and duty is deducted. For
                // example, gross 1000, discount 100 and returns 230 with 30 tax/duty give net
                // 1000-100-200 = 700.
                row.Net = row.Gross - row.Discount - (row.Returns - returns.Sum(x => x.TaxDuty));

                row.Profit = row.Net - row.Cost;

                result.Add(row);
            }

            return result;
        }
    }
}
