/*
 * Loads and numbers sales invoices under a request scope in which a SellerId or BranchId of 0
 * means no filter on that field. Lookups by id or number bypass global query filters, apply the
 * scope by hand and load the full invoice graph. Return handling first takes a SQL Server update
 * lock on the invoice row, then reloads it. Invoice numbers come from an atomic per-seller,
 * per-branch, per-year counter. The daily and last-sale-day queries turn business days into UTC
 * ranges through BusinessClock.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Sales;

public class InvoiceRepository : RepositoryBase<Invoice>, IInvoiceRepository, IReturnRepository, ICounterRepository, IInvoiceChangeRepository
{
    public InvoiceRepository(ApplicationDbContext ctx) : base(ctx) { }

    /// <summary>
    /// Split query loads the items, returns and payments collections in separate queries rather
    /// than one multiplied join. With scope (0, 5), any seller's invoice in branch 5 matches.
    /// </summary>
    public Task<Invoice?> GetByIdWithItemsAsync(int id, RequestScopeModel scope, CancellationToken ct = default) =>
        DbContext.Invoices.IgnoreQueryFilters()
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Include(x => x.Customer)

            .Include(x => x.Returns).ThenInclude(r => r.Items)
            .Include(x => x.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(
                x => x.Id == id
                     && (scope.SellerId == 0 || x.SellerId == scope.SellerId)
                     && (scope.BranchId == 0 || x.BranchId == scope.BranchId),
                ct);

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the row locked until the surrounding transaction ends, so
    /// concurrent return handlers for the same invoice wait here before reading it. The
    /// interpolated id is sent as a parameter.
    /// </summary>
    public async Task<Invoice?> GetForReturnAsync(int id, RequestScopeModel scope, CancellationToken ct = default)
    {
        await DbContext.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT Id FROM Sales.Invoices WITH (UPDLOCK, HOLDLOCK) WHERE Id = {id}", ct);
        return await GetByIdWithItemsAsync(id, scope, ct);
    }

    /// <summary>
    /// If several invoices in scope share a number, the highest Id wins. Only that id is fetched
    /// first, then the full graph is loaded by id.
    /// </summary>
    public async Task<Invoice?> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default)
    {
        var id = await DbContext.Invoices.AsNoTracking()
            .Where(x => x.InvoiceNo == invoiceNo
                        && (scope.SellerId == 0 || x.SellerId == scope.SellerId)
                        && (scope.BranchId == 0 || x.BranchId == scope.BranchId))
            .OrderByDescending(x => x.Id)
            .Select(x => (int?)x.Id)
            .FirstOrDefaultAsync(ct);

        return id is null ? null : await GetByIdWithItemsAsync(id.Value, scope, ct);
    }

    public async Task<string> GetNextInvoiceNoAsync(RequestScopeModel scope, CancellationToken ct = default)
    {
        // Numbering needs a concrete seller and branch, because the scope's 0 wildcard cannot key
        // a counter.
        if (scope.SellerId == 0 || scope.BranchId == 0)
            throw new InvalidOperationException("برای تولید شماره فاکتور، SellerId و BranchId باید مشخص باشد.");

        return await GetNextInvoiceNoAsync(scope.SellerId, scope.BranchId, ct);
    }

    public async Task<string> GetNextInvoiceNoAsync(int sellerId, int branchId, CancellationToken ct = default)
    {
        var year = BusinessClock.Today.Year;

        // MERGE with HOLDLOCK increments or creates the counter atomically, so concurrent callers
        // get distinct values. A new seller, branch and year combination starts at 1, so numbering
        // restarts each business year.
        var values = await DbContext.Database.SqlQuery<int>(
                $"""
                 MERGE Sales.InvoiceSequences WITH (HOLDLOCK) AS t
                 USING (SELECT {sellerId} AS SellerId, {branchId} AS BranchId, {year} AS [Year]) AS s
                     ON t.SellerId = s.SellerId AND t.BranchId = s.BranchId AND t.[Year] = s.[Year]
                 WHEN MATCHED THEN UPDATE SET LastNo = t.LastNo + 1
                 WHEN NOT MATCHED THEN INSERT (SellerId, BranchId, [Year], LastNo) VALUES (s.SellerId, s.BranchId, s.[Year], 1)
                 OUTPUT inserted.LastNo AS [Value];
                 """)
            .ToListAsync(ct);

        var next = values.Single();
        // Branch 4 with counter 17 gives S-<year>-B4-000017. D6 sets a minimum width, so values
        // above 999999 simply grow longer.
        return $"S-{year}-B{branchId}-{next:D6}";
    }

    public Task<Invoice?> FindByClientInvoiceIdAsync(Guid clientInvoiceId, CancellationToken ct = default) =>
        DbContext.Invoices.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ClientInvoiceId == clientInvoiceId, ct);

    public Task<List<Invoice>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
    {
        // The day becomes a half-open UTC range [from, to). Voided invoices are not excluded here,
        // and results come newest Id first.
        var (from, to) = BusinessClock.DayRangeUtc(day);
        IQueryable<Invoice> q = DbContext.Invoices.IgnoreQueryFilters().AsNoTracking()
            .Include(x => x.Payments)
            .Include(x => x.Customer)
            .Where(x => x.CreatedAt >= from && x.CreatedAt < to);
        if (scope.SellerId != 0) q = q.Where(x => x.SellerId == scope.SellerId);
        if (scope.BranchId != 0) q = q.Where(x => x.BranchId == scope.BranchId);
        return q.OrderByDescending(x => x.Id).ToListAsync(ct);
    }

    public async Task<DateTime?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default)
    {
        // Only the start of beforeDay is used, so sales on that day itself are excluded. Voided
        // invoices are skipped. The latest timestamp is converted back to a local business date,
        // and null means no earlier sale.
        var (before, _) = BusinessClock.DayRangeUtc(beforeDay);
        IQueryable<Invoice> q = DbContext.Invoices.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.CreatedAt < before && x.VoidedAt == null);
        if (scope.SellerId != 0) q = q.Where(x => x.SellerId == scope.SellerId);
        if (scope.BranchId != 0) q = q.Where(x => x.BranchId == scope.BranchId);
        var last = await q.OrderByDescending(x => x.CreatedAt).Select(x => (DateTime?)x.CreatedAt).FirstOrDefaultAsync(ct);
        return last.HasValue ? BusinessClock.ToLocal(last.Value).Date : null;
    }
}
