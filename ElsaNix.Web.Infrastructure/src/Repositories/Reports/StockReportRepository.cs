/*
 * Builds read-only stock reports for one branch through the EF Core context, with change tracking
 * turned off. The low-stock query totals each active product's stock in the branch and compares
 * that total with the product's own minimum, or with the caller's threshold when the product has
 * none. It sorts items by how far they fall below that minimum, then by name. A second query looks
 * up the branch's display name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Models.Report;
using Microsoft.EntityFrameworkCore;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Domain.Repositories.Reports;

namespace ElsaNix.Web.Infrastructure.Repositories.Reports
{
    public class StockReportRepository : IStockReportRepository
    {

        private ApplicationDbContext db;

        public StockReportRepository(ApplicationDbContext db)
        {
            this.db = db;
        }

              public System.Threading.Tasks.Task<List<ElsaNix.Web.Domain.Models.Report.LowStockItemModel>> GetLowStockAsync(int branchId, int threshold, System.Threading.CancellationToken ct = default)
              {
                  var q = db.Products.AsNoTracking().Where(p => p.IsActive);
                  return q
                      .Select(p => new
                      {
                          p.Id,
                          p.Name,
                          p.Barcode,
                          Category = p.Category != null ? p.Category.Title : null,
                          p.MinStock,
                          p.PurchasePrice,
                          Qty = p.Stocks.Where(s => s.BranchId == branchId).Sum(s => (int?)s.Qty) ?? 0
                      })
                      .Where(x => x.Qty <= (x.MinStock ?? threshold))
                      .OrderBy(x => x.Qty - (x.MinStock ?? threshold))
                      .ThenBy(x => x.Name)
                      .Select(x => new LowStockItemModel
                      {
                          ProductId = x.Id,
                          ProductName = x.Name,
                          Barcode = x.Barcode,
                          CategoryTitle = x.Category,
                          Qty = x.Qty,
                          MinStock = x.MinStock ?? threshold,
                          OwnMinStock = x.MinStock != null,
                          Shortage = (x.MinStock ?? threshold) - x.Qty,
                          PurchasePrice = x.PurchasePrice
                      })
                      .ToListAsync(ct);
              }
              public System.Threading.Tasks.Task<string> GetBranchNameAsync(int branchId, System.Threading.CancellationToken ct = default)
              {
                  // Yields null when no branch has this id.
                  return db.Branches.AsNoTracking().Where(b => b.Id == branchId).Select(b => (string)b.Name).FirstOrDefaultAsync(ct);
              }
    }
}
