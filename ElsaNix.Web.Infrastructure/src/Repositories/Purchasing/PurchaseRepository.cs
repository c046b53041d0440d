/*
 * Stages new purchase invoices and checks supplier invoice numbers for duplicates. It also reads
 * invoices narrowed by a seller and branch scope. Scoped builds the shared read query, which
 * GetListAsync and GetByIdAsync filter further. GetForReturnAsync locks the invoice row in the
 * database first and then loads it tracked, so return data can be attached and saved.
 */
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Purchasing;

public class PurchaseRepository : IPurchaseRepository
{
    private readonly ApplicationDbContext _db;

    public PurchaseRepository(ApplicationDbContext db)
    {
        _db = db;
    }

    public void Add(PurchaseInvoice purchase)
    {
        _db.PurchaseInvoices.Add(purchase);
    }

    /// <summary>
    /// Checks for a duplicate supplier invoice number within one supplier. This check is not
    /// narrowed by seller or branch scope.
    /// </summary>
    public Task<bool> SupplierInvoiceNoExistsAsync(int supplierId, string supplierInvoiceNo, CancellationToken ct = default)
    {
        return _db.PurchaseInvoices.AnyAsync(p =>
            p.SupplierId == supplierId && p.SupplierInvoiceNo == supplierInvoiceNo, ct);
    }

    /// <summary>
    /// Builds an untracked query that bypasses global filters and loads supplier, items with
    /// products, payments, and returns with their items. A split query keeps these collections from
    /// multiplying rows in one join.
    /// </summary>
    private IQueryable<PurchaseInvoice> Scoped(RequestScopeModel scope)
    {
        var q = _db.PurchaseInvoices
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Include(p => p.Supplier)
            .Include(p => p.Items).ThenInclude(i => i.Product)
            .Include(p => p.Payments)
            .Include(p => p.Returns).ThenInclude(r => r.Items)
            .AsSplitQuery();

        // A zero id means no restriction at that level, so a scope with both ids zero sees every
        // invoice.
        if (scope.SellerId != 0)
        {
            q = q.Where(p => p.SellerId == scope.SellerId);
        }

        if (scope.BranchId != 0)
        {
            q = q.Where(p => p.BranchId == scope.BranchId);
        }

        return q;
    }

    public Task<List<PurchaseInvoice>> GetListAsync(
        DateTime fromUtc,
        DateTime toUtc,
        int? supplierId,
        RequestScopeModel scope,
        CancellationToken ct = default)
    {
        // The range is half-open. With fromUtc at the start of day 1 and toUtc at the start of day
        // 2, exactly one day is returned.
        var q = Scoped(scope).Where(p => p.CreatedAt >= fromUtc && p.CreatedAt < toUtc);
        if (supplierId.HasValue)
        {
            // Copies the value into a plain int so the query captures it directly, not the
            // nullable.
            var supplierKey = supplierId.GetValueOrDefault();
            q = q.Where(p => p.SupplierId == supplierKey);
        }

        // Sorted newest first. Id breaks ties between equal timestamps so the order stays stable.
        return q.OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Id).ToListAsync(ct);
    }

    public Task<PurchaseInvoice?> GetByIdAsync(int id, RequestScopeModel scope, CancellationToken ct = default)
    {
        return Scoped(scope).FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    /// <summary>
    /// The UPDLOCK/HOLDLOCK select holds the row lock until the enclosing transaction ends. This
    /// makes concurrent returns against the same invoice wait on each other, but only when the
    /// caller has a transaction open.
    /// </summary>
    public async Task<PurchaseInvoice?> GetForReturnAsync(int id, RequestScopeModel scope, CancellationToken ct = default)
    {
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT Id FROM Purchasing.PurchaseInvoices WITH (UPDLOCK, HOLDLOCK) WHERE Id = {id}", ct);

        // Tracked and unfiltered. Each scope condition is skipped when its id is zero, matching
        // the rule used in Scoped.
        return await _db.PurchaseInvoices
            .IgnoreQueryFilters()
            .Include(p => p.Items).ThenInclude(i => i.Product)
            .Include(p => p.Returns).ThenInclude(r => r.Items)
            .AsSplitQuery()
            .FirstOrDefaultAsync(p =>
                p.Id == id &&
                (scope.SellerId == 0 || p.SellerId == scope.SellerId) &&
                (scope.BranchId == 0 || p.BranchId == scope.BranchId), ct);
    }
}
