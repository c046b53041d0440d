/*
 * Gives the category tree either as raw entities or as DTOs with product counts, and forwards
 * create, update and delete to ICategoryService. GetTreeDtoAsync loads the root categories and a
 * map from category id to product count. It then builds the DTO tree recursively, sorting each
 * level by title.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class CategoryFacade : ICategoryFacade
{
    private readonly ICategoryService service;

    public CategoryFacade(ICategoryService service)
    {
        this.service = service;
    }
    /// <summary>
    /// Returns the entities as the service gives them, with no product counts and no sorting.
    /// </summary>
    public async Task<List<Category>> GetTreeAsync(CancellationToken cancellationToken = default)
    {
        return await service.GetTreeAsync(cancellationToken);
    }

    public async Task<List<CategoryResponseDto>> GetTreeDtoAsync(CancellationToken ct = default)
    {
        List<Category> roots = await service.GetTreeAsync(ct);
        // The counts are loaded once and shared by every recursive ToDto call, instead of a query
        // per category.
        Dictionary<int, int> counts = await service.CountProductsByCategoryAsync(ct);
        return roots.OrderBy(c => c.Title).Select(c => ToDto(c, counts)).ToList();
    }

    /// <summary>
    /// A category missing from counts gets ProductCount 0 through GetValueOrDefault. Soft-deleted
    /// children are dropped at every level below the roots, but the roots themselves are not
    /// filtered here. A null Children stays null in the DTO rather than becoming an empty list.
    /// </summary>
    private static CategoryResponseDto ToDto(Category c, Dictionary<int, int> counts) => new()
    {
        Id = c.Id,
        Title = c.Title,
        Description = c.Description,
        ParentId = c.ParentId,
        ImageVersion = ElsaNix.Web.Domain.Models.Common.ImageRules.Version(c.ImageUpdatedAtUtc),
        ProductCount = counts.GetValueOrDefault(c.Id),
        Children = c.Children?.Where(x => !x.IsDeleted).OrderBy(x => x.Title).Select(x => ToDto(x, counts)).ToList(),
    };

    public async Task<int> CreateAsync(CategoryRequestDto dto, CancellationToken cancellationToken = default)
    {
        Category entity = dto.ToEntity();
        return await service.CreateAsync(entity, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken ct = default) => service.DeleteAsync(id, ct);

    public Task UpdateAsync(int id, CategoryUpdateRequestDto dto, CancellationToken ct = default)
        => service.UpdateAsync(id, dto.Title, dto.ParentId, ct);
}
