/*
 * Finds, adds and removes the catalog image kept for one owner, keyed by owner kind and owner id,
 * through the EF Core context. Add and Remove only stage changes until SaveChanges runs on the
 * same context.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Inventory;

public class CatalogImageRepository : ICatalogImageRepository
{
    private readonly ApplicationDbContext _context;

    public CatalogImageRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns the first image matching both keys, or null when the owner has none.
    /// </summary>
    public Task<CatalogImage?> GetAsync(CatalogImageOwner ownerType, int ownerId, CancellationToken ct = default)
    {
        return _context.CatalogImages.FirstOrDefaultAsync(
            x => x.OwnerType == ownerType && x.OwnerId == ownerId,
            ct);
    }

    public void Add(CatalogImage image)
    {
        _context.CatalogImages.Add(image);
    }

    public void Remove(CatalogImage image)
    {
        _context.CatalogImages.Remove(image);
    }
}
