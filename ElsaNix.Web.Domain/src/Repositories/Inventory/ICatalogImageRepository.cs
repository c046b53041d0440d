using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Repositories.Inventory;

/// <summary>
/// Access to <see cref="CatalogImage"/> rows — one per owner, where the
/// owner is a product or a category.
/// </summary>
public interface ICatalogImageRepository
{
    /// <summary>The image carried by the given owner, or <c>null</c>.</summary>
    Task<CatalogImage?> GetAsync(CatalogImageOwner ownerType, int ownerId, CancellationToken ct = default);

    /// <summary>
    /// Images are keyed by owner type and id together, because a product and a category can share
    /// an id number.
    /// </summary>
    void Add(CatalogImage image);

    void Remove(CatalogImage image);
}
