/*
 * Category tree upkeep: reading the tree, creating, renaming or moving a category by id, deleting,
 * and a map of product counts per category.
 */
using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ICategoryService
{
    Task<List<Category>> GetTreeAsync(CancellationToken cancellationToken = default);

    /// <summary>برمی‌گرداند: شماره دسته ایجادشده</summary>
    Task<int> CreateAsync(Category category, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// The title and the parent change together in one call, and parentId accepts null.
    /// </summary>
    Task UpdateAsync(int id, string title, int? parentId, CancellationToken ct = default);
    Task<Dictionary<int, int>> CountProductsByCategoryAsync(CancellationToken ct = default);
}
