using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface ICatalogImageService
{
    /// <param name="image">همهٔ بایت‌های تصویر؛ <see langword="null"/> یا خالی یعنی حذف تصویر</param>
    Task SetAsync(CatalogImageOwner ownerType, int ownerId, byte[] image, CancellationToken ct = default);
    /// <summary>
    /// Returns a single image for each owner type and owner id pair.
    /// </summary>
    Task<CatalogImage> GetAsync(CatalogImageOwner ownerType, int ownerId, CancellationToken ct = default);
}
