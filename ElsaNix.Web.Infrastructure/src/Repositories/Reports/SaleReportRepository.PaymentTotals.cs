/*
 * Builds per-payment-method totals for a sales summary. Payments on the given invoices are summed
 * by method, and sale returns in the summary's period are summed by refund method, both in the
 * database; the two lists are then merged in memory over every PaymentMethod value.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports;

public partial class SaleReportRepository : ISaleReportRepository
{
    private async Task FillPaymentTotalsAsync(IQueryable<int> invoiceIds, SalesSummaryModel summary, RequestScopeModel scope, CancellationToken ct)
    {
        var payments = _db.InvoicePayments.AsNoTracking();
        // invoiceIds is still an unexecuted query, so the Contains filter is translated into the
        // database query.
        var received = await payments
            .Where(p => invoiceIds.Contains(p.InvoiceId))
            .GroupBy(p => p.Method)
            .Select(g => new
            {
                Method = g.Key,
                Amount = g.Sum(p => p.Amount)
            })
            .ToListAsync(ct);
        // The period is half-open: From is included, To is excluded.
        var saleReturns = _db.SaleReturns.AsNoTracking()
            .Where(r => r.CreatedAt >= summary.From && r.CreatedAt < summary.To);
        // A zero id means no seller or branch filter.
        if (scope.SellerId != 0)
            saleReturns = saleReturns.Where(r => r.SellerId == scope.SellerId);
        if (scope.BranchId != 0)
            saleReturns = saleReturns.Where(r => r.BranchId == scope.BranchId);
        var refunded = await saleReturns
            .GroupBy(r => r.RefundMethod)
            .Select(g => new
            {
                Method = g.Key,
                Amount = g.Sum(r => r.Amount)
            })
            .ToListAsync(ct);
        summary.PaymentTotals = Enum.GetValues<PaymentMethod>()
            .Select(m => new PaymentMethodTotalModel
            {
                Method = (int)m,
                Received = received.Where(x => x.Method == m).Sum(x => x.Amount),
                Refunded = refunded.Where(x => x.Method == m).Sum(x => x.Amount)
            })
            .Where(t => t.Received != 0 || t.Refunded != 0)
            .ToList();
        // For example, Received 100 and Refunded 30 gives Net 70.
        foreach (var t in summary.PaymentTotals)
            t.Net = t.Received - t.Refunded;
    }
}
