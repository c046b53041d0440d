/*
 * Reads category data from the application database through Entity Framework Core: active
 * top-level categories with their direct children, whether a category has subcategories, and
 * product counts for one category or for all categories in one grouped query.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Inventory;

public class CategoryRepository(ApplicationDbContext context) : RepositoryBase<Category>(context), ICategoryRepository
{

    /// <summary>
    /// Only root categories (null ParentId) that are active are returned; Include loads one level
    /// of Children, and the IsActive filter does not apply to those children.
    /// </summary>
    public async Task<List<Category>> GetTreeAsync(CancellationToken cancellationToken = default)
    {
        return await DbContext.Categories
            .Include(c => c.Children)
            .Where(c => c.ParentId == null && c.IsActive)
            .ToListAsync(cancellationToken);
    }

    public Task<bool> HasChildrenAsync(int id, CancellationToken ct = default) =>
        DbContext.Categories
            .AnyAsync(c => c.ParentId == id, ct);

    public Task<int> CountProductsAsync(int id, CancellationToken ct = default) =>
        DbContext.Products
            .CountAsync(p => p.CategoryId == id, ct);

    /// <summary>
    /// Products with no category are dropped, so a category without products has no key in the
    /// dictionary rather than a zero count.
    /// </summary>
    public Task<Dictionary<int, int>> CountProductsByCategoryAsync(CancellationToken ct = default) =>
        DbContext.Products
            .Where(p => p.CategoryId != null)
            .GroupBy(p => p.CategoryId!.Value)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CategoryId, x => x.Count, ct);
}
