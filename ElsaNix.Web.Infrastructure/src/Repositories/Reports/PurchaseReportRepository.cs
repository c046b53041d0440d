/*
 * Builds purchasing reports with EF Core queries over inventory transactions, purchase invoices,
 * purchase returns and products. The daily and monthly summaries turn their periods into UTC
 * ranges through BusinessClock and share one range summary. That summary counts receipts and
 * quantities from inventory transactions but takes its money totals from invoices minus returns.
 * Every query uses a half-open window (from inclusive, to exclusive) and narrows by seller or
 * branch only when that scope value is nonzero.
 */
using Microsoft.EntityFrameworkCore;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports;

public class PurchaseReportRepository : IPurchaseReportRepository
{
    /// <summary>
    /// The one injected context serves every query here, and each query is awaited before the next
    /// starts.
    /// </summary>
    private ApplicationDbContext _db;

    public PurchaseReportRepository(ApplicationDbContext db)
    {
        _db = db;
    }
    public Task<PurchaseSummaryModel> GetDailySummaryAsync(DateTime day, RequestScopeModel scope,
        CancellationToken ct = default)
    {
        var (from, to) = BusinessClock.DayRangeUtc(day);
        return GetRangeSummaryAsync(from, to, scope, ct);
    }

    public Task<PurchaseSummaryModel> GetMonthlySummaryAsync(int year, int month, RequestScopeModel scope,
        CancellationToken ct = default, bool persian = false)
    {
        var (from, to) = BusinessClock.MonthRangeUtc(year, month, persian);
        return GetRangeSummaryAsync(from, to, scope, ct);
    }

    private async Task<PurchaseSummaryModel> GetRangeSummaryAsync(
        DateTime from, DateTime to, RequestScopeModel scope, CancellationToken ct)
    {
        var trx = _db.InventoryTransactions.AsNoTracking()
            .Where(t => (t.Reason == InventoryTransactionReason.Purchase || t.Reason == InventoryTransactionReason.PurchaseReturn)
                        && t.OccurredAt >= from && t.OccurredAt < to);

        // A SellerId or BranchId of 0 adds no filter, so the summary spans all sellers or all
        // branches.
        if (scope.SellerId != 0) trx = trx.Where(t => t.SellerId == scope.SellerId);
        if (scope.BranchId != 0) trx = trx.Where(t => t.BranchId == scope.BranchId);

        // TotalReceipts counts distinct RefId values among Purchase rows only, so an invoice with
        // three lines counts once. TotalItemsQty sums Qty over both purchase and return rows, and
        // an empty set gives 0.
        var summary = new PurchaseSummaryModel
        {
            From = from,
            To = to,
            TotalReceipts = await trx.Where(t => t.Reason == InventoryTransactionReason.Purchase)
                .Select(t => t.RefId).Distinct().CountAsync(ct),
            TotalItemsQty = await trx.SumAsync(t => (int?)t.Qty, ct) ?? 0,
        };


        var purchases = await PurchaseTotalAsync(from, to, scope, ct);
        var returns   = await ReturnTotalAsync(from, to, scope, ct);
        // Invoice Payable total minus return Amount total, for example 1000 − 150 = 850. The
        // result is negative when returns outweigh purchases in the range.
        summary.TotalGross = purchases - returns;

        return summary;
    }
    
    // مجموع مرجوعی خرید در بازه
    private async Task<decimal> ReturnTotalAsync(DateTime from, DateTime to,
        RequestScopeModel scope, CancellationToken ct)
    {
        var q = _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.CreatedAt >= from && r.CreatedAt < to);

        if (scope.SellerId != 0) q = q.Where(r => r.SellerId == scope.SellerId);
        if (scope.BranchId != 0) q = q.Where(r => r.BranchId == scope.BranchId);

        // The nullable cast lets an empty range sum to null, which becomes 0 instead of failing.
        return await q.SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;
    }

    // مجموع فاکتورهای خرید در بازه
    private async Task<decimal> PurchaseTotalAsync(DateTime from, DateTime to,
        RequestScopeModel scope, CancellationToken ct)
    {
        var q = _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.CreatedAt >= from && p.CreatedAt < to);

        if (scope.SellerId != 0) q = q.Where(p => p.SellerId == scope.SellerId);
        if (scope.BranchId != 0) q = q.Where(p => p.BranchId == scope.BranchId);

        return await q.SumAsync(p => (decimal?)p.Payable, ct) ?? 0m;
    }

    public async Task<List<TopPurchasedProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take,
        RequestScopeModel scope, CancellationToken ct = default)
    {
        (from, to) = BusinessClock.RangeUtc(from, to);
        // Unlike the summary query, this one bypasses global query filters on inventory
        // transactions.
        var trx = _db.InventoryTransactions.AsNoTracking().IgnoreQueryFilters()
            .Where(t => (t.Reason == InventoryTransactionReason.Purchase || t.Reason == InventoryTransactionReason.PurchaseReturn)
                        && t.OccurredAt >= from && t.OccurredAt < to);


        if (scope.SellerId != 0) trx = trx.Where(t => t.SellerId == scope.SellerId);
        if (scope.BranchId != 0) trx = trx.Where(t => t.BranchId == scope.BranchId);

        var join = from t in trx
            join p in _db.Products.AsNoTracking() on t.ProductId equals p.Id
            select new { t, p };

        // Grouping by both id and name keeps the name available for projection. Purchase and
        // return rows are summed together per product.
        var grouped =
            from x in @join
            group x by new { x.t.ProductId, x.p.Name }
            into g
            select new TopPurchasedProductModel
            {
                ProductId = g.Key.ProductId,
                ProductName = g.Key.Name,
                QtyPurchased = g.Sum(x => x.t.Qty)
            };
        
        // Products whose summed Qty is 0 or less are dropped, and the rest are ranked by quantity,
        // keeping at most take of them.
        return await grouped.Where(x => x.QtyPurchased > 0)
            .OrderByDescending(x => x.QtyPurchased)
            .Take(take)
            .ToListAsync(ct);
    }
}
