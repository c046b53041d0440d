/*
 * Builds a ranked list of best-selling products for a date range, optionally narrowed to one
 * seller or branch. Sales are summed per product in the database, returns from ScopedReturns are
 * then subtracted in memory, and the adjusted rows are sorted and trimmed.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports;

public partial class SaleReportRepository : ISaleReportRepository
{
    public async Task<List<TopSaleProductModel>> GetTopSaleProductsAsync(DateTime from, DateTime to, RequestScopeModel scope, int take, CancellationToken ct)
    {
        (from, to) = Domain.Time.BusinessClock.RangeUtc(from, to);

        // Only the item query ignores global query filters; invoices and products keep theirs, and
        // the inner joins drop items without a matching invoice or product.
        var itemQuery = _db.InvoiceItems.AsNoTracking().IgnoreQueryFilters();
        var invoiceQuery = _db.Invoices.AsNoTracking();


        // The range is half-open, so an invoice created exactly at to is excluded.
        var baseQuery = itemQuery.Join(invoiceQuery, item => item.InvoiceId, inv => inv.Id, (item, inv) => new { item, inv })
            .Join(_db.Products.AsNoTracking(), x => x.item.ProductId, p => p.Id, (x, p) => new { x.item, x.inv, p })
            .Where(x => x.inv.CreatedAt >= from && x.inv.CreatedAt < to);

        // Zero means no filter, so a zero scope covers all sellers and branches.
        if (scope.SellerId != 0)
            baseQuery = baseQuery.Where(x => x.inv.SellerId == scope.SellerId);
        if (scope.BranchId != 0)
            baseQuery = baseQuery.Where(x => x.inv.BranchId == scope.BranchId);

        var grouped = await baseQuery
            .GroupBy(x => new { x.item.ProductId, x.p.Name })
            .Select(g => new TopSaleProductModel
            {
                ProductId = g.Key.ProductId,
                ProductName = g.Key.Name,
                QtySold = g.Sum(x => x.item.Qty),
                GrossSales = g.Sum(x => x.item.UnitPrice * x.item.Qty),
                NetSales = g.Sum(x => x.item.LineTotal)
            })
            .ToListAsync(ct);

        // Grouping by ProductId keeps dictionary keys unique; return value is unit price times
        // quantity minus the line discount.
        var returns = await ScopedReturns(from, to, scope)
            .SelectMany(r => r.Items)
            .GroupBy(it => it.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty = g.Sum(x => x.Qty),
                Sales = g.Sum(x => x.UnitPrice * x.Qty - x.Discount)
            })
            .ToDictionaryAsync(x => x.ProductId, ct);

        // Products with returns but no sales in range get no row.
        foreach (var row in grouped)
        {
            if (returns.TryGetValue(row.ProductId, out var ret))
            {
                row.QtyReturned = ret.Qty;
                // Only NetSales is reduced, so GrossSales stays as sold: net 100 with 20 returned
                // gives 80.
                row.NetSales -= ret.Sales;
            }
        }

        // Sorting runs after the return adjustment. take is clamped, so 0 yields one row and 5000
        // yields 1000.
        return grouped
            .OrderByDescending(x => x.NetQty)
            .ThenByDescending(x => x.NetSales)
            .ThenBy(x => x.ProductName)
            .Take(Math.Clamp(take, 1, 1000))
            .ToList();
    }
}
