/*
 * Builds a per-product profit report for a period. Invoice line items and return items are each
 * grouped by product in the database, then merged in memory by product id so that returns reduce
 * quantities, sales and cost. Names and barcodes come from one product lookup over the combined
 * ids. Invoice-level discount stays out of the per-product figures and is netted separately.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports;

public partial class SaleReportRepository : ISaleReportRepository
{
    public async Task<ProductProfitReportModel> GetProductProfitAsync(DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct = default)
    {
        // invoiceIds is still an unexecuted query, so the Contains below becomes a SQL subquery
        // rather than a loaded list of ids.
        var invoices = ScopedInvoices(from, to, scope);
        var invoiceIds = invoices.Select(i => i.Id);

        var profitQuery = _db.InvoiceItems
            .AsNoTracking()
            .Where(it => invoiceIds.Contains(it.InvoiceId))
            .GroupBy(it => it.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty = g.Sum(x => x.Qty),
                Sales = g.Sum(x => x.LineTotal),
                Cost = g.Sum(x => x.UnitCost * x.Qty)
            });

        var profitResult = await profitQuery.ToListAsync(ct);

        // InvoiceDiscount recovers each returned line's share of invoice discount as its gross
        // after line discount plus tax and duty, minus its stored Amount; price 10, qty 2,
        // discount 1, tax 2, duty 0, amount 20 gives 19 + 2 - 20 = 1.
        var returnsQuery = ScopedReturns(from, to, scope)
            .SelectMany(r => r.Items)
            .GroupBy(it => it.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty = g.Sum(x => x.Qty),
                Sales = g.Sum(x => (x.UnitPrice * x.Qty) - x.Discount),
                Cost = g.Sum(x => x.UnitCost * x.Qty),
                InvoiceDiscount = g.Sum(x => ((x.UnitPrice * x.Qty) - x.Discount + x.TaxAmount + x.DutyAmount) - x.Amount)
            });

        var returnResult = await returnsQuery.ToListAsync(ct);

        var productIds = profitResult.Select(x => x.ProductId).Union(returnResult.Select(x => x.ProductId)).ToList();
        // Query filters are ignored so that every id in productIds resolves, because products[pid]
        // below indexes the dictionary directly.
        var products = await _db.Products
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Barcode })
            .ToDictionaryAsync(p => p.Id, ct);

        var soldBy = profitResult.ToDictionary(x => x.ProductId);
        var backBy = returnResult.ToDictionary(x => x.ProductId);
        // A missing side counts as zero, so a product that was only returned ends up with negative
        // sales and cost.
        var items = productIds.Select(pid => new ProductProfitModel()
        {
            ProductId = pid,
            ProductName = products[pid].Name,
            Barcode = products[pid].Barcode,
            QtySold = soldBy.GetValueOrDefault(pid)?.Qty ?? 0,
            QtyReturned = backBy.GetValueOrDefault(pid)?.Qty ?? 0,
            Sales = (soldBy.GetValueOrDefault(pid)?.Sales ?? 0) - (backBy.GetValueOrDefault(pid)?.Sales ?? 0),
            Cost = (soldBy.GetValueOrDefault(pid)?.Cost ?? 0) - (backBy.GetValueOrDefault(pid)?.Cost ?? 0),
        }).ToList();

        // The nullable cast makes an empty invoice set sum to 0 instead of failing.
        decimal invoiceDiscount = (await invoices.SumAsync(i => (decimal?)i.Discount, ct) ?? 0) - returnResult.Sum(x => x.InvoiceDiscount);

        var totalProfit = items.Sum(x => x.Profit);

        return new ProductProfitReportModel
        {
            From = from,
            To = to,
            TotalProducts = items.Count,
            Items = items,
            TotalSales = items.Sum(x => x.Sales),
            TotalCost = items.Sum(x => x.Cost),
            TotalProfit = totalProfit,
            InvoiceDiscount = invoiceDiscount,
            ProfitAfterInvoiceDiscount = totalProfit - invoiceDiscount
        };
    }
}
