/*
 * Stores and serves the image of a catalog owner, identified by owner type and id. SetAsync
 * decodes the request's data URL before handing it to the service. GetAsync packs the stored
 * bytes, the content type and a version number taken from the update time.
 */
using ElsaNix.Web.Application.Common;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class CatalogImageFacade : ICatalogImageFacade
{
    private readonly ICatalogImageService service;

    public CatalogImageFacade(ICatalogImageService service)
    {
        this.service = service;
    }

    public Task SetAsync(CatalogImageOwner ownerType, int ownerId, ImageRequestDto dto, CancellationToken ct = default)
        => service.SetAsync(ownerType, ownerId, DataUrlImage.Decode(dto.Image ?? "", "تصویر"), ct);

    public async Task<CatalogImageFile?> GetAsync(CatalogImageOwner ownerType, int ownerId,
        CancellationToken ct = default)
    {
        CatalogImage? img = await service.GetAsync(ownerType, ownerId, ct);
        // Returns null when the owner has no image. If ImageRules.Version gives null, the version
        // falls back to 0.
        return img == null ? null : new CatalogImageFile(img.Data, img.ContentType,
            ElsaNix.Web.Domain.Models.Common.ImageRules.Version(img.UpdatedAtUtc) ?? 0);
    }
}
