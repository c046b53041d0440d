/*
 * Seller queries on top of the generic base repository. The list is an untracked snapshot sorted
 * by name. The single-seller lookups are tracked, so their results can be changed and saved.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Repositories;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Org;

public class SellerRepository(ApplicationDbContext context) : RepositoryBase<Seller>(context), ISellerRepository
{
    public Task<List<Seller>> GetListAsync(CancellationToken ct = default)
        => context.Sellers.AsNoTracking()
            .OrderBy(x => x.Name)
            .ToListAsync(ct);

    public Task<Seller?> GetByNameAsync(string name, CancellationToken ct = default)
        => context.Sellers.FirstOrDefaultAsync(x => x.Name == name, ct);

    /// <summary>
    /// Picks the seller with the lowest Id, or null when the table is empty.
    /// </summary>
    public Task<Seller?> GetFirstAsync(CancellationToken ct = default)
        => context.Sellers.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
}
