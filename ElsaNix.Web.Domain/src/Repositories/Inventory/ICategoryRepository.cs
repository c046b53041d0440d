using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Repositories.Inventory;

/// <summary>
/// Delete checks rely on HasChildrenAsync and the product counts. When checking many categories,
/// use the bulk count so there is one query instead of one per row.
/// </summary>
public interface ICategoryRepository : IRepositoryBase<Category> {

    Task<List<Category>> GetTreeAsync(CancellationToken
                                          cancellationToken = default);
    /// <summary>True when <paramref name="id"/> has at least one child category.</summary>
    Task<bool> HasChildrenAsync(int id, CancellationToken ct = default);
 
    /// <summary>How many products reference category <paramref name="id"/>.</summary>
    Task<int> CountProductsAsync(int id, CancellationToken ct = default);
 
    /// <summary>Product count per category, in one query — for the delete guard,
    /// so the tree screen doesn't hit the database once per row.</summary>
    Task<Dictionary<int, int>> CountProductsByCategoryAsync(CancellationToken ct = default);
}
