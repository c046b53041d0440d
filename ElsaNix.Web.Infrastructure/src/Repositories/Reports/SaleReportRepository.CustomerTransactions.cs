/*
 * Totals customer transactions whose CreatedAt lies between From and To on the passed summary, per
 * payment method. The database groups the scoped rows by method and kind and sums their amounts.
 * The summary then gets two lists built from those rows. AccountTotals holds only the methods
 * found, ordered by method, each with its net. CustomerTransactionsTotals holds every
 * PaymentMethod value, with zeros where nothing was found.
 */
#nullable enable

using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public partial class SaleReportRepository:ISaleReportRepository
    {
        /// <summary>
        /// Fills AccountTotals and CustomerTransactionsTotals on the passed summary in place;
        /// transactions whose Kind is neither Receipt nor Payment are counted in neither.
        /// </summary>
        public async Task GetCustomerTransactionsSummary(SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
        {
            // The range is half-open, so a transaction stamped exactly at To falls into the next
            // period.
            var q = _db.CustomerTransactions.AsNoTracking()
                .Where(t => t.CreatedAt >= summary.From && t.CreatedAt < summary.To);

            // A zero SellerId or BranchId means no filter on that field.
            if (scope.SellerId != 0) q = q.Where(t => t.SellerId == scope.SellerId);
            if (scope.BranchId != 0) q = q.Where(t => t.BranchId == scope.BranchId);

            // This yields one row per method and kind pair, with the summing done in the database.
            var rows = await q.GroupBy(t => new { t.Method, t.Kind })
                .Select(g => new
                {
                    g.Key.Method,
                    g.Key.Kind,
                    Amount = g.Sum(t => t.Amount)
                })
                .ToListAsync(ct);

            // رصيد طريقة الدفع = Receipt - Payout
            summary.AccountTotals = rows
                .GroupBy(r => r.Method)
                .OrderBy(g => g.Key)
                .Select(g => new AccountMethodTotalModel
                {
                    Method = (int)g.Key,
                    Received = g.Where(r => r.Kind == CustomerTransactionKind.Receipt).Sum(r => r.Amount),
                    Paid = g.Where(r => r.Kind == CustomerTransactionKind.Payment).Sum(r => r.Amount),
                })
                .ToList();

            // Net is filled only after the list exists; for example, Received 500 and Paid 120
            // give a Net of 380.
            foreach (var x in summary.AccountTotals)
                x.Net = x.Received - x.Paid;

            var received = rows.Where(r => r.Kind == CustomerTransactionKind.Receipt).Select(r => new { r.Method, r.Amount }).ToList();
            var refunded = rows.Where(r => r.Kind == CustomerTransactionKind.Payment).Select(r => new { r.Method, r.Amount }).ToList();

            // A method with no rows still appears here, with Received and Refunded both 0.
            summary.CustomerTransactionsTotals = Enum.GetValues<PaymentMethod>()
                          .Select(m => new PaymentMethodTotalModel
                          {
                              Method = (int)m,
                              Received = received.Where(x => x.Method == m).Sum(x => x.Amount),
                              Refunded = refunded.Where(x => x.Method == m).Sum(x => x.Amount),
                          }).ToList();
        }
    }
}
