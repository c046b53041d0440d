/*
 * Declares storing and reading one catalog image, addressed by the pair of a CatalogImageOwner
 * kind and an owner id.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>تصویر کالا/دسته.</summary>
public interface ICatalogImageFacade
{
    Task SetAsync(CatalogImageOwner ownerType, int ownerId, ImageRequestDto dto, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no image comes back.
    /// </summary>
    Task<ElsaNix.Web.Application.Dtos.Inventory.CatalogImageFile?> GetAsync(CatalogImageOwner ownerType, int ownerId, CancellationToken ct = default);
}
