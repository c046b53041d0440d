/*
 * Declares reads of the category tree and category create, update and delete.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface ICategoryFacade
{
    /// <summary>
    /// The two tree reads differ only in the shape they return: domain Category entities here, and
    /// CategoryResponseDto objects in GetTreeDtoAsync.
    /// </summary>
    Task<List<Category>> GetTreeAsync(CancellationToken cancellationToken = default);
    Task<List<CategoryResponseDto>> GetTreeDtoAsync(CancellationToken ct = default);
    Task<int> CreateAsync(CategoryRequestDto dto, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task UpdateAsync(int id, CategoryUpdateRequestDto dto, CancellationToken ct = default);
}
